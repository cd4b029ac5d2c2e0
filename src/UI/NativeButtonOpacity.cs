using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.UI;

/// <summary>
/// Terminal buttons tint white in every state, so the native hover feedback is carried by the
/// image's own alpha instead: the native normal alpha at rest and the native highlighted alpha
/// while the pointer is over an interactable button, faded over the native fade duration.
/// </summary>
internal sealed class NativeButtonOpacity : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Image image;
    private Button button;
    private ColorBlock nativeColors;
    private bool hovered;

    internal void Initialize(Image target, Button owner, ColorBlock colors)
    {
        image = target;
        button = owner;
        nativeColors = colors;
        Apply(true);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
    }

    private void OnDisable()
    {
        hovered = false;
        Apply(true);
    }

    private void Update()
    {
        Apply(false);
    }

    private void Apply(bool instant)
    {
        if (image == null || button == null) return;
        Color state = hovered && button.IsInteractable() ? nativeColors.highlightedColor : nativeColors.normalColor;
        float target = Mathf.Clamp01(state.a);
        Color color = image.color;
        // Unscaled time keeps the fade running while the game is paused.
        float step = instant || nativeColors.fadeDuration <= 0f ? 1f : Time.unscaledDeltaTime / nativeColors.fadeDuration;
        color.a = Mathf.MoveTowards(color.a, target, step);
        image.color = color;
    }
}
