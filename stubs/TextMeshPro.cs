// Stand-in for TextMeshPro (TMPro): texts that keep their string and settings, an input field
// whose text change is announced to its listeners, and a dropdown with options and a value.
// Nothing is laid out or drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        private string _text = "";
        public string text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                if (textComponent != null) textComponent.text = _text;
                onValueChanged.Invoke(_text);
            }
        }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public Color caretColor { get; set; } = new(0.2f, 0.2f, 0.2f);
        public Color selectionColor { get; set; } = new(0.66f, 0.8f, 1f, 0.75f);
        public bool customCaretColor { get; set; }
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }
        /// <summary>
        /// Focus changes at once here, while TextMeshPro's input field only takes focus at its next
        /// update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }

    public class TMP_Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int> { }
        public class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }
        private int _value;
        public List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();
        public int value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                SetValueWithoutNotify(value);
                onValueChanged.Invoke(_value);
            }
        }
        public void SetValueWithoutNotify(int input) => _value = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
        public void ClearOptions() { options.Clear(); _value = 0; }
        public void AddOptions(List<string> texts) { foreach (var t in texts) options.Add(new OptionData(t)); }
    }
}
