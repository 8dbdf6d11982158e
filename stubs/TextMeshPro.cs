// Stand-in for TextMeshPro (namespace TMPro): text components that hold their text and settings
// and measure it roughly, font and sprite assets with their glyph and character tables, and the
// global settings. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 0x202 }

    public enum TextWrappingModes { NoWrap = 0 }

    public enum TextOverflowModes { Overflow = 0 }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_SpriteGlyph : Glyph { }

    public class TMP_SpriteCharacter
    {
        public uint unicode;
        public Glyph glyph;
        public string name;
        public float scale;

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            this.glyph = glyph;
        }
    }

    // Sprites drawable in text with <sprite name="...">. The plug-in fills the private fields by reflection.
    public class TMP_SpriteAsset : TMP_Asset
    {
        private string m_Version;
        private List<TMP_SpriteGlyph> m_GlyphTable;
        private List<TMP_SpriteCharacter> m_SpriteCharacterTable;

        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;

        public List<TMP_SpriteGlyph> spriteGlyphTable { get { return m_GlyphTable; } }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get { return m_SpriteCharacterTable; } }

        // Nothing here looks sprites up by name or code point, so there are no tables to build.
        public void UpdateLookupTables() { }
    }

    public static class TMP_Settings
    {
        public static TMP_SpriteAsset defaultSpriteAsset { get; } // none here
    }

    // Sizes are measured roughly (see TextMeasure).
    public abstract class TMP_Text : Graphic
    {
        private string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public bool richText;
        public TMP_SpriteAsset spriteAsset;

        public Vector2 GetPreferredValues(string text) { return TextMeasure.Measure(text, fontSize); }

        // The measured text centred in its rectangle (local space); empty text has empty bounds.
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues(m_Text);
                if (size.x <= 0f) return new Bounds(Vector3.zero, Vector3.zero);
                Vector2 c = rectTransform.rect.center;
                return new Bounds(new Vector3(c.x, c.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
