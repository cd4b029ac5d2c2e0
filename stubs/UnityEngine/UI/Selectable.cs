// Stand-in for the game engine (UnityEngine.UI): selectables; buttons and sliders raise real events.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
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
    }

    [Serializable]
    public struct Navigation
    {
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
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public virtual bool IsInteractable() => interactable;

        /// <summary>
        /// Unity also returns early while the EventSystem is already selecting; this stub lacks
        /// that check.
        /// </summary>
        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>
        /// Unity reacts only to the left button; this stub selects on any button.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
            {
                Select();
            }
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Unity presses only on a left-button click; this stub presses on any button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Press();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float current;

        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public virtual float value
        {
            get => current;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// Unity also re-clamps the value when minValue, maxValue or wholeNumbers change, and it
        /// moves the fill and handle; this stub does neither.
        /// </summary>
        private void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
            {
                next = (float)Math.Round(next);
            }
            if (next == current)
            {
                return;
            }
            current = next;
            if (notify)
            {
                onValueChanged.Invoke(next);
            }
        }
    }

    public class InputField : Selectable
    {
    }
}
