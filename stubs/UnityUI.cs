// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems), UnityEngine.Events and
// UnityEngine.TextCore: widgets that hold their state and fire their events at once, an event
// system that tracks the selected object, layout components that keep their values, and the
// glyph structs used by TextMeshPro sprite assets. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Invoking runs a snapshot of the listeners, in order.
    public class UnityEvent
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { m_Calls.Add(call); }
        public void Invoke() { foreach (UnityAction a in m_Calls.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { m_Calls.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in m_Calls.ToArray()) a(arg0); }
    }
}

namespace UnityEngine.TextCore
{
    public record struct GlyphMetrics(float width, float height, float horizontalBearingX, float horizontalBearingY, float horizontalAdvance);

    public record struct GlyphRect(int x, int y, int width, int height);

    public class Glyph
    {
        public uint index;
        public GlyphMetrics metrics;
        public GlyphRect glyphRect;
        public float scale;
        public int atlasIndex;
    }
}

namespace UnityEngine.EventSystems
{
    // The most recently enabled event system is current.
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        /// <summary>
        /// Each enable sets current, and nothing here ever clears it, so a disabled or destroyed
        /// event system stays current; Unity stops reporting an event system as current once it is
        /// disabled.
        /// </summary>
        private void OnEnable() { current = this; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    // A rough text measure: rich-text tags are left out, glyphs are half the font size wide, lines 1.2 font sizes high.
    internal static class TextMeasure
    {
        public static Vector2 Measure(string text, float fontSize)
        {
            string s = Regex.Replace(text ?? "", "<[^>]*>", "");
            if (s.Length == 0) return Vector2.zero;
            string[] lines = s.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public float fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }
        public Mode mode;
    }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        private string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font;
        public int fontSize = 14;
        public bool supportRichText;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize, resizeTextMaxSize;

        /// <summary>
        /// The width comes from TextMeasure, so font, wrapping and supportRichText have no effect
        /// and tags are always stripped; Unity's Text measures with the font's glyphs and counts
        /// tags as text when rich text is off.
        /// </summary>
        public float preferredWidth { get { return TextMeasure.Measure(m_Text, fontSize).x; } }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Navigation navigation;
        public Graphic targetGraphic;

        /// <summary>
        /// Only the field is read; Unity's Selectable also answers false when a parent CanvasGroup
        /// blocks interaction.
        /// </summary>
        public bool IsInteractable() { return interactable; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    // Setting isOn to a new value fires onValueChanged; the check mark (graphic) is enabled while on.
    public class Toggle : Selectable
    {
        private bool m_IsOn;
        private Graphic m_Graphic;

        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();

        public Graphic graphic
        {
            get { return m_Graphic; }
            set { m_Graphic = value; if (value != null) value.enabled = m_IsOn; }
        }

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                // The check mark is switched through enabled here; Unity's Toggle leaves the
                // graphic enabled and fades its alpha to 1 or 0 instead.
                if (m_Graphic != null) m_Graphic.enabled = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    // Setting text keeps what typing it would leave and fires onValueChanged when that changed;
    // ActivateInputField gives the box the keyboard, losing it fires onEndEdit.
    public class InputField : Selectable
    {
        public enum ContentType { Standard = 0, IntegerNumber = 2 }
        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }

        private string m_Text = "";
        private bool m_Focused;

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public Text textComponent;
        public Graphic placeholder;

        public bool isFocused { get { return m_Focused; } }

        public string text
        {
            get { return m_Text; }
            set
            {
                string v = value ?? "";
                if (lineType == LineType.SingleLine) v = v.Replace("\r", "").Replace("\n", "");
                var sb = new StringBuilder();
                foreach (char c in v)
                {
                    if (contentType != ContentType.IntegerNumber || char.IsDigit(c) || (c == '-' && sb.Length == 0)) sb.Append(c);
                }
                if (characterLimit > 0 && sb.Length > characterLimit) sb.Length = characterLimit;
                if (sb.ToString() == m_Text) return;
                m_Text = sb.ToString();
                onValueChanged.Invoke(m_Text);
            }
        }

        public void ActivateInputField()
        {
            if (!enabled || !gameObject.activeInHierarchy || !interactable) return;
            // Focus is taken at once; Unity's ActivateInputField only schedules activation, so
            // isFocused turns true on the field's next update.
            m_Focused = true;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }

        private void OnDisable() { DeactivateInputField(); }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content, viewport;
        public bool horizontal, vertical;
        public float scrollSensitivity;
    }

    public class RectMask2D : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight, preferredHeight;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding;
        public TextAnchor childAlignment;
        public float spacing;
        public bool childForceExpandWidth, childForceExpandHeight, childControlWidth, childControlHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }
        public FitMode horizontalFit, verticalFit;
    }
}
