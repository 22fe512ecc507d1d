// Stands in for TextMeshPro (TMPro): texts that keep their words and style, an input field that keeps its text and
// raises its events, and the default input field's object tree. No glyph is laid out; sizes are estimates.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Right,
        BottomLeft
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public enum FontStyles
    {
        Normal
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        public float preferredWidth
        {
            get { return GetPreferredValues(text, 0, 0).x; }
        }

        /// <summary>
        /// The room the words want: a letter is about 0.55 of the font size wide and a line 1.2 of it tall; a width
        /// above zero wraps each line to it.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float letter = fontSize * 0.55f, widest = 0, lines = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                float wide = line.Length * letter;
                bool wraps = width > 0 && textWrappingMode == TextWrappingModes.Normal;
                lines += wraps ? Mathf.Max(1, Mathf.Ceil(wide / width)) : 1;
                widest = Mathf.Max(widest, wraps ? Mathf.Min(wide, width) : wide);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        private string _text = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public bool customCaretColor;
        public Color caretColor, selectionColor;
        public int characterLimit;
        /// <summary>Asked for each typed character; '\0' drops it. Whoever types (the host) calls it.</summary>
        public OnValidateInput onValidateInput;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();

        /// <summary>Typed into while the event system has it selected and it is shown.</summary>
        public bool isFocused
        {
            get { return EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject && gameObject.activeInHierarchy; }
        }

        public string text
        {
            get { return _text; }
            set
            {
                if ((value ?? "") == _text) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            _text = input ?? "";
        }
    }

    public static class TMP_DefaultControls
    {
        public struct Resources
        {
            public Sprite inputField;
        }

        /// <summary>An input field as TextMeshPro makes it: a backed box, a text area, and in it the hint and the text.</summary>
        public static GameObject CreateInputField(Resources resources)
        {
            var root = new GameObject("InputField (TMP)", typeof(RectTransform));
            root.AddComponent<Image>().sprite = resources.inputField;
            var field = root.AddComponent<TMP_InputField>();
            var area = new GameObject("Text Area", typeof(RectTransform));
            area.transform.SetParent(root.transform, false);
            area.AddComponent<RectMask2D>();
            var hint = Child(area, "Placeholder");
            hint.text = "Enter text...";
            hint.color = new Color(0.2f, 0.2f, 0.2f, 0.5f);
            field.placeholder = hint;
            field.textComponent = Child(area, "Text");
            field.targetGraphic = root.GetComponent<Image>();
            return root;
        }

        private static TMP_Text Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child.AddComponent<TextMeshProUGUI>();
        }
    }
}
