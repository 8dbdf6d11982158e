// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems), UnityEngine.Events and
// UnityEngine.TextCore: widgets that hold their state and fire their events at once, an event
// system that tracks the selected object, layout components that keep their values, and the
// glyph structs used by TextMeshPro sprite assets. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listener list shared by the event kinds; invoking runs a snapshot of the list, in order.</summary>
    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> m_Calls = new List<Delegate>();

        protected void Add(Delegate call)
        {
            if (call != null) m_Calls.Add(call);
        }

        protected void Remove(Delegate call)
        {
            int i = m_Calls.LastIndexOf(call);
            if (i >= 0) m_Calls.RemoveAt(i);
        }

        protected Delegate[] Snapshot()
        {
            return m_Calls.ToArray();
        }

        public void RemoveAllListeners()
        {
            m_Calls.Clear();
        }

        /// <summary>Number of listeners added from code.</summary>
        public int GetListenerCount()
        {
            return m_Calls.Count;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        public void RemoveListener(UnityAction call) { Remove(call); }

        public void Invoke()
        {
            foreach (Delegate d in Snapshot()) ((UnityAction)d)();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        public void RemoveListener(UnityAction<T0> call) { Remove(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }

}

namespace UnityEngine.TextCore
{
    /// <summary>Placement of a glyph: size, bearings and advance.</summary>
    [Serializable]
    public struct GlyphMetrics
    {
        private float m_Width, m_Height, m_HorizontalBearingX, m_HorizontalBearingY, m_HorizontalAdvance;

        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            m_Width = width;
            m_Height = height;
            m_HorizontalBearingX = bearingX;
            m_HorizontalBearingY = bearingY;
            m_HorizontalAdvance = advance;
        }

        public float width { get { return m_Width; } set { m_Width = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        public float horizontalBearingX { get { return m_HorizontalBearingX; } set { m_HorizontalBearingX = value; } }
        public float horizontalBearingY { get { return m_HorizontalBearingY; } set { m_HorizontalBearingY = value; } }
        public float horizontalAdvance { get { return m_HorizontalAdvance; } set { m_HorizontalAdvance = value; } }
    }

    /// <summary>A glyph's rectangle in its atlas texture, in pixels.</summary>
    [Serializable]
    public struct GlyphRect
    {
        private int m_X, m_Y, m_Width, m_Height;

        public GlyphRect(int x, int y, int width, int height)
        {
            m_X = x;
            m_Y = y;
            m_Width = width;
            m_Height = height;
        }

        public int x { get { return m_X; } set { m_X = value; } }
        public int y { get { return m_Y; } set { m_Y = value; } }
        public int width { get { return m_Width; } set { m_Width = value; } }
        public int height { get { return m_Height; } set { m_Height = value; } }
    }

    /// <summary>One glyph of an atlas.</summary>
    [Serializable]
    public class Glyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of every uGUI component.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>True while the component is enabled on an active object.</summary>
        public virtual bool IsActive()
        {
            return this != null && enabled && gameObject.activeInHierarchy;
        }

        public bool IsDestroyed()
        {
            return this == null;
        }
    }

    public class BaseEventData
    {
        private readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }

        public bool used { get; private set; }

        public void Use() { used = true; }
        public void Reset() { used = false; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    /// <summary>
    /// Tracks the selected object. The most recently enabled event system is <see cref="current"/>;
    /// selecting tells the old object it was deselected and the new one that it was selected.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        [NonSerialized] private GameObject m_CurrentSelected;
        [NonSerialized] private bool m_Selecting;

        public static EventSystem current
        {
            get
            {
                for (int i = s_Systems.Count - 1; i >= 0; i--)
                {
                    if (s_Systems[i] == null) s_Systems.RemoveAt(i);
                }
                return s_Systems.Count > 0 ? s_Systems[s_Systems.Count - 1] : null;
            }
            set
            {
                if (value == null) return;
                s_Systems.Remove(value);
                s_Systems.Add(value);
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_CurrentSelected != null ? m_CurrentSelected : null; }
        }

        public bool alreadySelecting { get { return m_Selecting; } }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting) return;
            GameObject previous = currentSelectedGameObject;
            if (selected == previous) return;
            m_Selecting = true;
            try
            {
                if (previous != null)
                {
                    foreach (IDeselectHandler h in previous.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
                }
                m_CurrentSelected = selected;
                if (selected != null)
                {
                    foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
                }
            }
            finally
            {
                m_Selecting = false;
            }
        }

        protected virtual void OnEnable()
        {
            current = this;
        }

        protected virtual void OnDisable()
        {
            s_Systems.Remove(this);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    /// <summary>A rough text measure: rich-text tags are left out, glyphs are half the font size wide.</summary>
    internal static class TextMeasure
    {
        public static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i + 1 && IsTag(s.Substring(i + 1, end - i - 1)))
                    {
                        // A sprite tag stands for one glyph.
                        if (s.Substring(i + 1, end - i - 1).StartsWith("sprite", StringComparison.OrdinalIgnoreCase)) sb.Append('\uE000');
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            string t = inner.TrimStart('/').ToLowerInvariant();
            string[] known = { "b", "i", "u", "s", "color", "size", "sprite", "material", "quad", "sup", "sub", "mark", "alpha", "font", "voffset", "line-height", "nobr", "noparse", "align", "cspace", "mspace", "indent", "pos", "space", "width", "lowercase", "uppercase", "smallcaps", "link", "style", "rotate", "margin", "br" };
            foreach (string k in known)
            {
                if (t == k || t.StartsWith(k + "=") || t.StartsWith(k + " ")) return true;
            }
            return false;
        }

        public static Vector2 Measure(string text, float fontSize, bool richText, float lineSpacing)
        {
            string s = richText ? StripTags(text) : (text ?? "");
            if (s.Length == 0) return new Vector2(0f, 0f);
            string[] lines = s.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f * lineSpacing);
        }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 1f),
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
                    selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation
        {
            get { return new Navigation { mode = Mode.Automatic }; }
        }
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    /// <summary>Anything drawn on a canvas: a colour and whether it takes pointer hits.</summary>
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private Material m_Material;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get { return m_Material; } set { m_Material = value; } }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }

        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetLayoutDirty() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    /// <summary>The legacy text label.</summary>
    public class Text : MaskableGraphic
    {
        private string m_Text = "";

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool alignByGeometry { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public virtual float preferredWidth
        {
            get { return TextMeasure.Measure(m_Text, fontSize, supportRichText, lineSpacing).x; }
        }

        public virtual float preferredHeight
        {
            get { return TextMeasure.Measure(m_Text, fontSize, supportRichText, lineSpacing).y; }
        }
    }

    /// <summary>
    /// Something the player can operate. <see cref="IsInteractable"/> also honours CanvasGroups
    /// above it that switch interaction off.
    /// </summary>
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private bool m_Interactable = true;

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            Transform t = transform;
            while (t != null)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.enabled && g.ignoreParentGroups) return true;
                }
                t = t.parent;
            }
            return true;
        }

        /// <summary>Makes this the event system's selected object.</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>A push button: a click on an active, interactable button invokes onClick.</summary>
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        // Listeners added from code are not carried over to a copy made by Instantiate.
        [NonSerialized] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }
    }

    /// <summary>A check box: setting isOn to a new value fires onValueChanged; a click flips it.</summary>
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None, Fade }
        public class ToggleEvent : UnityEvent<bool> { }

        private bool m_IsOn;

        [field: NonSerialized] public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        private Graphic m_Graphic;

        /// <summary>The check mark: shown (enabled) while the toggle is on.</summary>
        public Graphic graphic
        {
            get { return m_Graphic; }
            set { m_Graphic = value; if (m_Graphic != null) m_Graphic.enabled = m_IsOn; }
        }

        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;

        public bool isOn
        {
            get { return m_IsOn; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Graphic != null) m_Graphic.enabled = m_IsOn;
            if (notify) onValueChanged.Invoke(m_IsOn);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            InternalToggle();
        }
    }

    /// <summary>
    /// A one- or multi-line text box. Setting <see cref="text"/> applies the line type, the content
    /// type and the character limit, then fires onValueChanged when the value changed. Focus comes
    /// with <see cref="ActivateInputField"/> (or selecting it); losing it fires onEndEdit.
    /// </summary>
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";
        private Text m_TextComponent;
        private Graphic m_Placeholder;
        private ContentType m_ContentType = ContentType.Standard;
        private int m_CharacterLimit;
        [NonSerialized] private bool m_Focused;

        [field: NonSerialized] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: NonSerialized] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        [field: NonSerialized] public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public LineType lineType { get; set; } = LineType.SingleLine;
        public InputType inputType { get; set; } = InputType.Standard;
        public CharacterValidation characterValidation { get; set; } = CharacterValidation.None;
        public bool readOnly { get; set; }
        public Color selectionColor { get; set; } = new Color(0.65882355f, 0.80784315f, 1f, 0.7529412f);
        public Color caretColor { get; set; } = new Color(0.19607843f, 0.19607843f, 0.19607843f, 1f);
        public int caretWidth { get; set; } = 1;
        public int caretPosition { get; set; }

        public bool multiLine { get { return lineType != LineType.SingleLine; } }
        public bool isFocused { get { return m_Focused && this != null; } }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.IntegerNumber: characterValidation = CharacterValidation.Integer; lineType = LineType.SingleLine; break;
                    case ContentType.DecimalNumber: characterValidation = CharacterValidation.Decimal; lineType = LineType.SingleLine; break;
                    case ContentType.Alphanumeric: characterValidation = CharacterValidation.Alphanumeric; lineType = LineType.SingleLine; break;
                    case ContentType.Name: characterValidation = CharacterValidation.Name; lineType = LineType.SingleLine; break;
                    case ContentType.EmailAddress: characterValidation = CharacterValidation.EmailAddress; lineType = LineType.SingleLine; break;
                    case ContentType.Pin: characterValidation = CharacterValidation.Integer; lineType = LineType.SingleLine; inputType = InputType.Password; break;
                    case ContentType.Password: characterValidation = CharacterValidation.None; lineType = LineType.SingleLine; inputType = InputType.Password; break;
                    case ContentType.Custom: break;
                    default: characterValidation = CharacterValidation.None; inputType = InputType.Standard; break;
                }
            }
        }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text, true);
            }
        }

        public Text textComponent
        {
            get { return m_TextComponent; }
            set { m_TextComponent = value; UpdateLabel(); }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set { m_Placeholder = value; UpdateLabel(); }
        }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool notify)
        {
            string clean = Validate(value ?? "");
            if (clean == m_Text) return;
            m_Text = clean;
            caretPosition = m_Text.Length;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        /// <summary>What typing the given text would leave in the box.</summary>
        private string Validate(string value)
        {
            value = value.Replace("\0", "");
            if (lineType == LineType.SingleLine) value = value.Replace("\r", "").Replace("\n", "");
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (m_CharacterLimit > 0 && sb.Length >= m_CharacterLimit) break;
                if (Accepts(sb, c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private bool Accepts(StringBuilder sofar, char c)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Integer:
                    return char.IsDigit(c) || (c == '-' && sofar.Length == 0);
                case CharacterValidation.Decimal:
                    if (char.IsDigit(c)) return true;
                    if (c == '-' && sofar.Length == 0) return true;
                    return (c == '.' || c == ',') && sofar.ToString().IndexOfAny(new[] { '.', ',' }) < 0;
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(c);
                case CharacterValidation.Name:
                    return char.IsLetter(c) || c == ' ' || c == '\'' || c == '-';
                case CharacterValidation.EmailAddress:
                    return char.IsLetterOrDigit(c) || "@._-+!#$%&'*/=?^`{|}~".IndexOf(c) >= 0;
                default:
                    return true;
            }
        }

        /// <summary>Shows the value in the text component; the placeholder shows while it is empty.</summary>
        private void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = inputType == InputType.Password ? new string('*', m_Text.Length) : m_Text;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = m_Text.Length == 0;
            }
        }

        /// <summary>Gives the box the keyboard and makes it the selected object.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || readOnly) return;
            m_Focused = true;
            caretPosition = m_Text.Length;
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Takes the keyboard away; ending an edit fires onEndEdit with the value.</summary>
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        /// <summary>Enter: a single-line box submits its value and ends the edit.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!m_Focused)
            {
                ActivateInputField();
                return;
            }
            if (lineType != LineType.MultiLineNewline) onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        protected virtual void OnDisable()
        {
            DeactivateInputField();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        private float m_Value;
        private float m_Size = 0.2f;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; } = Direction.LeftToRight;
        public int numberOfSteps { get; set; }
        [field: NonSerialized] public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get { return m_Value; }
            set { SetValue(value, true); }
        }

        public float size
        {
            get { return m_Size; }
            set { m_Size = Mathf.Clamp01(value); }
        }

        public void SetValueWithoutNotify(float input)
        {
            SetValue(input, false);
        }

        private void SetValue(float v, bool notify)
        {
            v = Mathf.Clamp01(v);
            if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(m_Value);
        }
    }

    /// <summary>A scrolling view: holds its content, viewport, scrollbars and position.</summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 m_Normalized = new Vector2(0f, 1f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        [field: NonSerialized] public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        public Vector2 normalizedPosition
        {
            get { return m_Normalized; }
            set
            {
                Vector2 v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == m_Normalized) return;
                m_Normalized = v;
                if (horizontalScrollbar != null) horizontalScrollbar.SetValueWithoutNotify(v.x);
                if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(v.y);
                onValueChanged.Invoke(m_Normalized);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return m_Normalized.x; }
            set { normalizedPosition = new Vector2(value, m_Normalized.y); }
        }

        public float verticalNormalizedPosition
        {
            get { return m_Normalized.y; }
            set { normalizedPosition = new Vector2(m_Normalized.x, value); }
        }

        public void StopMovement()
        {
            velocity = new Vector2(0f, 0f);
        }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        private RectOffset m_Padding = new RectOffset();

        public RectOffset padding { get { return m_Padding; } set { m_Padding = value; } }
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public class GraphicRaycaster : UIBehaviour
    {
        public bool ignoreReversedGraphics { get; set; } = true;
    }
}
