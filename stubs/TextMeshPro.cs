// Stand-in for TextMeshPro (namespace TMPro): text components that hold their text and settings
// and measure it roughly, font and sprite assets with their glyph and character tables and
// lookups, and the global settings. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Horizontal part (low byte) and vertical part (high bits) of an alignment.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108, TopFlush = 0x110, TopGeoAligned = 0x120,
        Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208, Flush = 0x210, CenterGeoAligned = 0x220,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408, BottomFlush = 0x410, BottomGeoAligned = 0x420,
        BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804, BaselineJustified = 0x808, BaselineFlush = 0x810, BaselineGeoAligned = 0x820,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004, MidlineJustified = 0x1008, MidlineFlush = 0x1010, MidlineGeoAligned = 0x1020,
        CaplineLeft = 0x2001, Capline = 0x2002, CaplineRight = 0x2004, CaplineJustified = 0x2008, CaplineFlush = 0x2010, CaplineGeoAligned = 0x2020,
        Converted = 0xFFFF
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextElementType : byte { Character = 1, Sprite = 2 }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
    }

    /// <summary>Base of font and sprite assets: the material they draw with.</summary>
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    /// <summary>One sprite of a sprite asset.</summary>
    [Serializable]
    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite;

        public TMP_SpriteGlyph()
        {
        }
    }

    /// <summary>A character of a font or sprite asset: its code point and glyph.</summary>
    [Serializable]
    public class TMP_TextElement
    {
        public TextElementType elementType { get; protected set; }
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public float scale { get; set; } = 1f;
    }

    [Serializable]
    public class TMP_SpriteCharacter : TMP_TextElement
    {
        public string name { get; set; } = "";

        public TMP_SpriteCharacter()
        {
            elementType = TextElementType.Sprite;
        }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            elementType = TextElementType.Sprite;
            this.unicode = unicode;
            this.glyph = glyph;
            glyphIndex = glyph != null ? glyph.index : 0u;
            scale = 1f;
        }
    }

    /// <summary>
    /// Sprites drawable in text with &lt;sprite name="..."&gt;. The tables are plain lists;
    /// <see cref="UpdateLookupTables"/> indexes them by name, code point and glyph index.
    /// </summary>
    public class TMP_SpriteAsset : TMP_Asset
    {
        private string m_Version;
        private List<TMP_SpriteGlyph> m_GlyphTable;
        private List<TMP_SpriteCharacter> m_SpriteCharacterTable;
        private Dictionary<int, int> m_NameLookup;
        private Dictionary<uint, int> m_UnicodeLookup;
        private Dictionary<uint, int> m_GlyphIndexLookup;

        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;

        public string version { get { return m_Version; } }

        public List<TMP_SpriteGlyph> spriteGlyphTable
        {
            get { return m_GlyphTable; }
            set { m_GlyphTable = value; }
        }

        public List<TMP_SpriteCharacter> spriteCharacterTable
        {
            get { return m_SpriteCharacterTable; }
            set { m_SpriteCharacterTable = value; }
        }

        /// <summary>Indexes the characters by name and code point and links each character to its glyph.</summary>
        public void UpdateLookupTables()
        {
            m_NameLookup = new Dictionary<int, int>();
            m_UnicodeLookup = new Dictionary<uint, int>();
            m_GlyphIndexLookup = new Dictionary<uint, int>();
            if (m_GlyphTable != null)
            {
                for (int i = 0; i < m_GlyphTable.Count; i++)
                {
                    if (m_GlyphTable[i] != null && !m_GlyphIndexLookup.ContainsKey(m_GlyphTable[i].index))
                        m_GlyphIndexLookup.Add(m_GlyphTable[i].index, i);
                }
            }
            if (m_SpriteCharacterTable == null) return;
            for (int i = 0; i < m_SpriteCharacterTable.Count; i++)
            {
                TMP_SpriteCharacter c = m_SpriteCharacterTable[i];
                if (c == null) continue;
                int glyph;
                if (m_GlyphIndexLookup.TryGetValue(c.glyphIndex, out glyph)) c.glyph = m_GlyphTable[glyph];
                int hash = HashName(c.name);
                if (!m_NameLookup.ContainsKey(hash)) m_NameLookup.Add(hash, i);
                if (!m_UnicodeLookup.ContainsKey(c.unicode)) m_UnicodeLookup.Add(c.unicode, i);
            }
        }

        private static int HashName(string name)
        {
            return (name ?? "").ToLowerInvariant().GetHashCode();
        }

        /// <summary>Index in the character table of the sprite with this name, or -1.</summary>
        public int GetSpriteIndexFromName(string name)
        {
            if (m_NameLookup == null) UpdateLookupTables();
            int i;
            return m_NameLookup.TryGetValue(HashName(name), out i) ? i : -1;
        }

        /// <summary>Index in the character table of the sprite with this code point, or -1.</summary>
        public int GetSpriteIndexFromUnicode(uint unicode)
        {
            if (m_UnicodeLookup == null) UpdateLookupTables();
            int i;
            return m_UnicodeLookup.TryGetValue(unicode, out i) ? i : -1;
        }
    }

    /// <summary>Project-wide TextMeshPro settings.</summary>
    public static class TMP_Settings
    {
        /// <summary>The sprite asset used by texts that have none of their own (none until the host sets one).</summary>
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    /// <summary>
    /// A TextMeshPro text: holds its text and settings. Sizes are measured roughly (tags left out,
    /// glyphs half the font size wide, lines 1.2 font sizes high).
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }

        public Vector2 GetPreferredValues()
        {
            return GetPreferredValues(m_Text);
        }

        public Vector2 GetPreferredValues(string text)
        {
            return TextMeasure.Measure(text, fontSize, richText, 1f + lineSpacing / 100f);
        }

        public float preferredWidth { get { return GetPreferredValues().x; } }
        public float preferredHeight { get { return GetPreferredValues().y; } }

        /// <summary>
        /// Where the text sits in its rectangle (local space): its measured size, placed by the
        /// alignment. Empty text has empty bounds.
        /// </summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues();
                if (size.x <= 0f || size.y <= 0f) return new Bounds(Vector3.zero, Vector3.zero);
                RectTransform rt = rectTransform;
                Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
                int a = (int)alignment;
                float x = (a & 0x01) != 0 ? r.xMin + size.x / 2f
                        : (a & 0x04) != 0 ? r.xMax - size.x / 2f
                        : r.center.x;
                float y = (a & 0x100) != 0 ? r.yMax - size.y / 2f
                        : (a & 0x400) != 0 ? r.yMin + size.y / 2f
                        : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
