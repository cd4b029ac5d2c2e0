/*
 * A Harmony postfix on MainMenuAgony.Start attaches one MainMenuMultiplayerButton to the menu. The
 * component polls every quarter second of unscaled time until it finds the native play and museum
 * buttons under LeftSide. It then clones the play button into a BLOODLINK button and splits the
 * museum slot using MainMenuButtonRow. It also inserts the clone into the native activation
 * sequence after the museum button and wires gamepad navigation between the two. Every museum
 * setting it changes is saved first and put back in OnDestroy. MainMenuButtonHover fades the
 * clone's black fill while the pointer is over it.
 */
using HarmonyLib;
using System;
using System.Collections;
using TMPro;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.UI;

[HarmonyPatch(typeof(MainMenuAgony), "Start")]
internal static class MainMenuMultiplayerButtonPatch
{
    private static void Postfix(MainMenuAgony __instance)
    {
        // Guards against adding a second component if Start runs again on the same object.
        if (__instance.GetComponent<MainMenuMultiplayerButton>() != null) return;
        __instance.gameObject.AddComponent<MainMenuMultiplayerButton>();
    }
}

// Add a native-styled BLOODLINK button beside the museum button once the menu
// objects exist. The museum button's original layout is restored on destroy.
internal sealed class MainMenuMultiplayerButton : MonoBehaviour
{
    private GameObject bloodlinkObject;
    private RectTransform museumRect;
    private Vector2 museumPosition;
    private Vector2 museumSize;
    private Vector2 museumPivot;
    private Vector3 museumScale;
    private HudOpenEffect museumEffect;
    private bool museumEffectEnabled;
    private ObjectActivateInSequence sequence;
    private GameObject[] originalSequence;
    private Button museumButton;
    private Navigation originalMuseumNavigation;
    private bool injected;
    private float nextSearch;
    private float nextDiagnostic;
    /// <summary>
    /// The property is static, so it is shared by every instance, and whichever instance wrote last
    /// decides its value.
    /// </summary>
    internal static bool UiPresent { get; private set; }

    private void Update()
    {
        // Unscaled time keeps the search going even while Time.timeScale is 0. Once injected is
        // set, Update does nothing more.
        if (injected || Time.unscaledTime < nextSearch) return;
        nextSearch = Time.unscaledTime + 0.25f;

        MainMenuAgony menu = GetComponent<MainMenuAgony>();
        if (menu == null || menu.mainMenu == null) return;
        Transform side = menu.mainMenu.transform.Find("LeftSide");
        if (side == null) return;

        // Look up by object name first, then by label among direct children.
        Button play = FindNativeButton(side, "Continue", "PLAY", "START");
        Button museum = FindNativeButton(side, "Credits", "MUSEUM");
        if (play == null || museum == null)
        {
            if (Time.unscaledTime >= nextDiagnostic)
            {
                // The diagnostic is rescheduled before the plugin check, so a missing plugin still
                // holds off the next attempt by five seconds.
                nextDiagnostic = Time.unscaledTime + 5f;
                BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
                if (plugin == null) return;
                plugin.LogMainMenuButtonSearch(
                    side.GetComponentsInChildren<Button>(true).Length,
                    play != null, museum != null, "LeftSide native controls");
            }
            return;
        }

        RectTransform nativePlayRect = play.transform as RectTransform;
        RectTransform nativeMuseumRect = museum.transform as RectTransform;
        // Checking the width here avoids the exception the MainMenuButtonRow constructor throws
        // when width is not above Gap.
        if (nativePlayRect == null || nativeMuseumRect == null
            || nativeMuseumRect.rect.width <= MainMenuButtonRow.Gap) return;
        Inject(side, play, museum, nativeMuseumRect);
    }

    private void Inject(Transform side, Button play, Button museum,
        RectTransform nativeMuseumRect)
    {
        BloodlinkPlugin.Instance?.RegisterNativeTerminalTemplate(
            museum, side.parent.gameObject);
        museumRect = nativeMuseumRect;
        museumButton = museum;
        // These values are captured before any change, so OnDestroy can restore the museum
        // exactly.
        museumPosition = museumRect.anchoredPosition;
        museumSize = museumRect.sizeDelta;
        museumPivot = museumRect.pivot;
        museumScale = museumRect.localScale;
        originalMuseumNavigation = museum.navigation;
        var row = new MainMenuButtonRow(
            museumRect.rect.width, museumRect.rect.height,
            museumPosition.x, museumPosition.y, museumPivot.x, museumPivot.y);

        // The inactive staging object keeps the clone inactive while it is
        // being configured.
        GameObject staging = new GameObject("Bloodlink menu staging",
            typeof(RectTransform));
        staging.SetActive(false);
        staging.transform.SetParent(side, false);
        bloodlinkObject = NativeMenuButtonFactory.Clone(
            play, staging.transform, "Bloodlink", "BLOODLINK", OpenPanel);
        bloodlinkObject.name = "Bloodlink";
        // The clone is deactivated before it leaves the inactive staging parent, so it stays
        // hidden until RevealWithNativeMenu or the native sequence activates it.
        bloodlinkObject.SetActive(false);

        // Selectors copied from the play button are disabled at once, because Destroy takes effect
        // only at the end of the frame.
        foreach (GamepadObjectSelector selector in
                 bloodlinkObject.GetComponentsInChildren<GamepadObjectSelector>(true))
        {
            selector.enabled = false;
            UnityEngine.Object.Destroy(selector);
        }
        // Open effects copied from the play button are stopped here. ConfigureOpeningAnimation
        // later sets up the one on the root.
        foreach (HudOpenEffect effect in
                 bloodlinkObject.GetComponentsInChildren<HudOpenEffect>(true))
        {
            effect.animating = false;
            effect.enabled = false;
        }
        Button bloodlink = bloodlinkObject.GetComponent<Button>();
        // A fresh event discards every listener copied from the play button, so a click only opens
        // the panel.
        bloodlink.onClick = new Button.ButtonClickedEvent();
        bloodlink.onClick.AddListener(OpenPanel);
        bloodlink.enabled = true;
        bloodlink.interactable = true;
        SetNativeLabel(bloodlinkObject, "BLOODLINK");
        ApplyOutlinedStyle(bloodlink, museum);

        RectTransform rect = (RectTransform)bloodlinkObject.transform;
        rect.SetParent(side, false);
        // Placing the clone directly after the museum in sibling order keeps it next to the museum
        // in draw order.
        rect.SetSiblingIndex(museumRect.GetSiblingIndex() + 1);

        // Museum left, Bloodlink right.
        rect.anchorMin = museumRect.anchorMin;
        rect.anchorMax = museumRect.anchorMax;
        // A top-left pivot makes anchoredPosition the top-left corner, matching the BloodlinkLeft
        // and Top edges that MainMenuButtonRow computes.
        rect.pivot = new Vector2(0f, 1f);
        rect.localRotation = museumRect.localRotation;
        rect.localScale = Vector3.one;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, row.BloodlinkWidth);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, row.Height);
        rect.anchoredPosition = new Vector2(row.BloodlinkLeft, row.Top);

        ConfigureOpeningAnimation(rect, play.GetComponent<HudOpenEffect>());
        museumEffect = museumRect.GetComponent<HudOpenEffect>();
        if (museumEffect != null)
        {
            // Disable the museum's open effect so it keeps the shortened
            // geometry; its state is restored on destroy.
            museumEffectEnabled = museumEffect.enabled;
            museumEffect.animating = false;
            museumEffect.enabled = false;
        }
        // The museum gets the same top-left pivot and unit scale, so row.Left and row.Top place
        // its corner directly.
        museumRect.pivot = new Vector2(0f, 1f);
        museumRect.localScale = Vector3.one;
        museumRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, row.MuseumWidth);
        museumRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, row.Height);
        museumRect.anchoredPosition = new Vector2(row.Left, row.Top);
        // This must run after bloodlinkObject is assigned, because that object is inserted into
        // the sequence array.
        RegisterOpeningSequence(side, museum.gameObject);
        ConnectNavigation(side, museum, bloodlink);
        StartCoroutine(RevealWithNativeMenu(museum));
        // The staging object is destroyed only after the clone has been reparented to side, so the
        // clone survives.
        UnityEngine.Object.Destroy(staging);
        injected = true;
        // The clone is still inactive at this point, so this is normally false until
        // RevealWithNativeMenu updates it.
        UiPresent = isActiveAndEnabled && bloodlinkObject.activeInHierarchy;

        BloodlinkPlugin.Instance?.LogMainMenuButtonSearch(
            side.GetComponentsInChildren<Button>(true).Length, true, true,
            $"Native LeftSide row: MUSEUM={row.MuseumWidth}, BLOODLINK={row.BloodlinkWidth}, gap={MainMenuButtonRow.Gap}, top={row.Top}, height={row.Height}");
        BloodlinkPlugin.Instance?.LogMainMenuInjected();
    }

    private static Button FindNativeButton(Transform side, string name, params string[] labels)
    {
        // The child named name counts only when one of its labels matches. Otherwise, the first
        // direct child of side with a matching label is used, and deeper descendants are ignored.
        Transform child = side.Find(name);
        Button direct = child != null ? child.GetComponent<Button>() : null;
        if (direct != null && HasLabel(direct, labels)) return direct;
        foreach (Button candidate in side.GetComponentsInChildren<Button>(true))
            if (candidate.transform.parent == side && HasLabel(candidate, labels))
                return candidate;
        return null;
    }

    private static bool HasLabel(Button button, string[] labels)
    {
        foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
            foreach (string label in labels)
                if (string.Equals(text.text.Trim(), label,
                        StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void SetNativeLabel(GameObject root, string value)
    {
        // Labels reading PLAY, START or the target value are rewritten, so running this again on
        // the clone changes nothing.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            if (string.Equals(text.text.Trim(), "PLAY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text.text.Trim(), "START", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text.text.Trim(), value, StringComparison.OrdinalIgnoreCase))
            {
                text.text = value;
                text.enableWordWrapping = false;
                text.enableAutoSizing = true;
                // Auto-sizing ranges from 20 up to the current size. For example, size 36 gives 20
                // to 36, while size 16 gives 16 to 16.
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = Math.Min(20f, text.fontSize);
                text.margin = new Vector4(8f, 0f, 8f, 0f);
                text.color = Color.white;
            }
    }

    private static void ApplyOutlinedStyle(Button button, Button museum)
    {
        var fill = button.GetComponent<Image>();
        var border = museum.GetComponent<Image>();
        if (fill == null || border == null) return;

        fill.color = Color.black;
        fill.fillCenter = true;
        fill.raycastTarget = true;

        // The outline is the first child, so it draws over the parent's black fill but under the
        // label.
        GameObject outline = new GameObject("Native white border",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        var outlineRect = (RectTransform)outline.transform;
        outlineRect.SetParent(button.transform, false);
        outlineRect.SetAsFirstSibling();
        outlineRect.anchorMin = Vector2.zero;
        outlineRect.anchorMax = Vector2.one;
        outlineRect.offsetMin = Vector2.zero;
        outlineRect.offsetMax = Vector2.zero;
        var outlineImage = outline.GetComponent<Image>();
        outlineImage.sprite = border.sprite;
        outlineImage.type = Image.Type.Sliced;
        outlineImage.pixelsPerUnitMultiplier = border.pixelsPerUnitMultiplier;
        outlineImage.fillCenter = false;
        outlineImage.color = Color.white;
        outlineImage.raycastTarget = false;

        // Color tinting acts on the outline alone. The fill's hover fade is handled separately by
        // MainMenuButtonHover.
        button.targetGraphic = outlineImage;
        button.transition = Selectable.Transition.ColorTint;
        var colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.65f);
        colors.selectedColor = Color.white;
        colors.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
        colors.disabledColor = new Color(1f, 1f, 1f, 0.4f);
        colors.colorMultiplier = 1f;
        button.colors = colors;

        button.gameObject.AddComponent<MainMenuButtonHover>().Initialize(fill, button);
    }

    // The effect opens at its fixed resting size, taking axis order and speed
    // from the source effect when there is one.
    private static void ConfigureOpeningAnimation(RectTransform rect, HudOpenEffect source)
    {
        var effect = rect.GetComponent<HudOpenEffect>();
        if (effect == null) effect = rect.gameObject.AddComponent<HudOpenEffect>();
        effect.originalDimensions = Vector2.one;
        effect.targetDimensions = Vector2.one;
        effect.gotValues = true;
        effect.animating = false;
        effect.reverse = false;
        effect.skip = false;
        effect.dontUseScale = false;
        effect.YFirst = source != null && source.YFirst;
        // If the source effect is missing or its speed is not positive, the speed falls back to
        // 30.
        effect.originalSpeed = source != null && source.speed > 0f ? source.speed : 30f;
        effect.speed = effect.originalSpeed;
        effect.enabled = true;
    }

    private IEnumerator RevealWithNativeMenu(Button museum)
    {
        // Wait until the museum button becomes active.
        while (museum != null && bloodlinkObject != null && !museum.gameObject.activeInHierarchy)
            yield return null;
        if (museum == null || bloodlinkObject == null) yield break;
        // The sequence delay is waited once, if it is positive.
        if (sequence != null && sequence.delay > 0f)
            yield return new WaitForSeconds(sequence.delay);

        // Then show Bloodlink after one step of the native sequence delay.
        if (bloodlinkObject != null) bloodlinkObject.SetActive(true);
        UiPresent = isActiveAndEnabled && bloodlinkObject != null && bloodlinkObject.activeInHierarchy;
    }

    private void RegisterOpeningSequence(Transform side, GameObject museum)
    {
        sequence = side.GetComponent<ObjectActivateInSequence>();
        if (sequence == null || sequence.objectsToActivate == null) return;

        // The original array is kept so OnDestroy can put it back unchanged.
        originalSequence = sequence.objectsToActivate;
        int index = Array.IndexOf(originalSequence, museum);
        if (index < 0) return; // Preserve native startup instead of guessing.

        // Example: [A, museum, C] with museum at index 1 becomes [A, museum, bloodlink, C].
        var replacement = new GameObject[originalSequence.Length + 1];
        Array.Copy(originalSequence, 0, replacement, 0, index + 1);
        replacement[index + 1] = bloodlinkObject;
        Array.Copy(originalSequence, index + 1, replacement, index + 2,
            originalSequence.Length - index - 1);
        sequence.objectsToActivate = replacement;
    }

    private static void ConnectNavigation(Transform side, Button museum, Button bloodlink)
    {
        // Both buttons lead up to Options and down to Quit, and left/right
        // switch between the two sibling buttons.
        Transform options = side.Find("Options");
        Transform quit = side.Find("Quit");
        Navigation museumNavigation = museum.navigation;
        museumNavigation.mode = Navigation.Mode.Explicit;
        // If Options or Quit is missing, that direction is left with no target.
        museumNavigation.selectOnUp = options != null
            ? options.GetComponent<Button>() : null;
        museumNavigation.selectOnDown = quit != null
            ? quit.GetComponent<Button>() : null;
        museumNavigation.selectOnLeft = bloodlink;
        museumNavigation.selectOnRight = bloodlink;
        museum.navigation = museumNavigation;

        // Navigation is a struct, so this is a copy. The Bloodlink button shares the museum's up
        // and down targets, and only left and right change.
        Navigation bloodlinkNavigation = museumNavigation;
        bloodlinkNavigation.mode = Navigation.Mode.Explicit;
        bloodlinkNavigation.selectOnLeft = museum;
        bloodlinkNavigation.selectOnRight = museum;
        bloodlink.navigation = bloodlinkNavigation;
    }

    private static void OpenPanel() => BloodlinkPlugin.Instance?.OpenMultiplayerPanel();
    private void OnEnable()
    {
        // This re-reports presence only after injection, when the clone is actually active in the
        // hierarchy.
        UiPresent = injected && bloodlinkObject != null && bloodlinkObject.activeInHierarchy;
    }
    private void OnDisable() => UiPresent = false;

    private void OnDestroy()
    {
        UiPresent = false;
        if (sequence != null && originalSequence != null)
            sequence.objectsToActivate = originalSequence;
        if (museumRect != null)
        {
            museumRect.pivot = museumPivot;
            museumRect.anchoredPosition = museumPosition;
            museumRect.sizeDelta = museumSize;
            museumRect.localScale = museumScale;
        }
        if (museumButton != null)
            museumButton.navigation = originalMuseumNavigation;
        // Only the enabled state is restored here. The animating flag cleared in Inject stays
        // false.
        if (museumEffect != null)
            museumEffect.enabled = museumEffectEnabled;
        if (bloodlinkObject != null) Destroy(bloodlinkObject);
    }
}

// The white outline stays the targetGraphic; pointer hover fades the black
// fill behind it.
internal sealed class MainMenuButtonHover : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Hovering fades the fill to alpha 0.65 over 0.12 seconds, and exiting returns it to full
    /// alpha.
    /// </summary>
    private const float HoverAlpha = .65f;
    private const float FadeDuration = .12f;
    private Image background;
    private Button button;

    internal void Initialize(Image image, Button owner)
    {
        background = image;
        button = owner;
        RestoreOpaque();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A non-interactable button does not fade, but exiting always restores full alpha.
        if (background != null && button != null && button.IsInteractable())
            background.CrossFadeAlpha(HoverAlpha, FadeDuration, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (background != null)
            background.CrossFadeAlpha(1f, FadeDuration, true);
    }

    private void OnEnable() => RestoreOpaque();
    private void OnDisable() => RestoreOpaque();
    /// <summary>
    /// A zero-length fade sets full alpha immediately, so no partial fade survives enabling or
    /// disabling.
    /// </summary>
    private void RestoreOpaque()
    {
        if (background != null)
            background.CrossFadeAlpha(1f, 0f, true);
    }
}
