// Stand-in for TextMeshPro (the engine's text labels and input fields), written from how src/ calls it.
// Not TextMeshPro's code: text is kept as a string, and measured with a plain per-character estimate.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, TopLeft, BottomLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Component
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public Color color = Color.white;
        public TextAlignmentOptions alignment;
        public bool richText = true;
        public bool raycastTarget = true;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode;

        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>Width and wrapped height of a text, at about half the font size a character.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float charW = fontSize * 0.5f;
            int perLine = Math.Max(1, (int)(width / charW));
            int lines = 0;
            foreach (var line in (value ?? "").Split('\n')) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return new Vector2(Math.Min(width, (value ?? "").Length * charW), lines * fontSize * 1.25f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        /// <summary>The field that has the keyboard; a click elsewhere takes it away.</summary>
        public static TMP_InputField Focused;

        private string _text = "";
        private bool _allSelected;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public TMP_Text placeholder;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public LineType lineType;
        public int characterLimit;
        public bool richText;
        public bool customCaretColor;
        public Color caretColor;
        public int caretWidth;
        public Color selectionColor;

        public string text
        {
            get => _text;
            set
            {
                value = value ?? "";
                if (value == _text) return;
                _text = value;
                ForceLabelUpdate();
                onValueChanged.Invoke(_text);
            }
        }

        public bool isFocused => Focused == this && gameObject != null && gameObject.activeInHierarchy;
        /// <summary>Takes the keyboard and selects all of the text, so what is typed next replaces it.</summary>
        public void ActivateInputField() { Focused = this; _allSelected = true; }
        public void DeactivateInputField() { if (Focused == this) Focused = null; }

        /// <summary>Shows the text, or the placeholder while there is none.</summary>
        public void ForceLabelUpdate()
        {
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.gameObject.SetActive(_text.Length == 0);
        }

        /// <summary>Keys typed into the focused field: they replace a selection, else they add on; cut at the character limit.</summary>
        public void Type(string typed)
        {
            string t = (_allSelected ? "" : _text) + typed;
            _allSelected = false;
            if (characterLimit > 0 && t.Length > characterLimit) t = t.Substring(0, characterLimit);
            text = t;
        }

        private void OnEnable() => ForceLabelUpdate();

        // Backspace deletes the selection, or else the last character.
        private void Update()
        {
            if (!isFocused || !Input.GetKeyDown(KeyCode.Backspace)) return;
            text = _allSelected || _text.Length == 0 ? "" : _text.Substring(0, _text.Length - 1);
            _allSelected = false;
        }
    }
}
