// Stand-in for the game engine (TMPro): text components holding their settings and an input field with real events.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Font sourceFontFile { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }

        /// <summary>
        /// Estimates width as half the font size per character and wraps into whole lines once a
        /// positive width is exceeded, unlike TextMesh Pro, which measures the font's glyphs; for
        /// example 10 characters at size 36 give 180 by 36, or 100 by 72 in a width of 100.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float lineWidth = (text?.Length ?? 0) * fontSize * 0.5f;
            if (width <= 0f || lineWidth <= width)
            {
                return new Vector2(lineWidth, fontSize);
            }
            return new Vector2(width, fontSize * Mathf.Max(1, (int)Math.Ceiling(lineWidth / width)));
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable, IUpdateSelectedHandler
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string current = string.Empty;

        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public Graphic placeholder { get; set; }
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => current;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public void ActivateInputField()
        {
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(current);
        }

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        /// <summary>
        /// Edits only at the end of the text, handling typed characters and backspace with no
        /// caret, selection or line breaks, unlike TextMesh Pro's input field.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused)
            {
                return;
            }
            foreach (char c in Input.inputString)
            {
                if (c == '\b')
                {
                    text = current.Length > 0 ? current.Substring(0, current.Length - 1) : current;
                }
                else if (c != '\n' && c != '\r')
                {
                    text = current + c;
                }
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.inputString.IndexOf('\n') >= 0 || Input.inputString.IndexOf('\r') >= 0)
            {
                onSubmit.Invoke(current);
                DeactivateInputField();
            }
        }

        private void SetText(string input, bool notify)
        {
            string next = input ?? string.Empty;
            if (characterLimit > 0 && next.Length > characterLimit)
            {
                next = next.Substring(0, characterLimit);
            }
            if (next == current)
            {
                return;
            }
            current = next;
            if (textComponent != null)
            {
                textComponent.text = contentType == ContentType.Password ? new string('*', next.Length) : next;
            }
            if (placeholder != null)
            {
                placeholder.enabled = next.Length == 0;
            }
            if (notify)
            {
                onValueChanged.Invoke(next);
            }
        }
    }
}
