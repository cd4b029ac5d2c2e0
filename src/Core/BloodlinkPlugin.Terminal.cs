/*
 * Builds the plugin's terminal UI from code out of top-left anchored rects, cards, labels, buttons
 * cloned from the template button, input fields, scroll areas and modal choice dialogs. Setting
 * rows register refresh callbacks through BindTerminal, so their text and interactability follow
 * relay, search and network state. A modal blocks the page behind it by switching off the page
 * CanvasGroup, and it restores the earlier selection when it closes. While the terminal is open it
 * runs its own EventSystem and disables every other enabled one, then re-enables them on restore.
 * It also drives a throttled V1 appearance preview that can be retried, and it scales the local
 * player's walk speed by a multiplier that the host sets and broadcasts.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Only one modal exists at a time, because any open one is closed first. The overlay covers
    /// the full 1180x650 panel, and the card is centred in it: x 330 plus width 520 leaves 330 on
    /// the right, and with height 240 the card's y is (650-240)/2 = 205. The error label sits 28
    /// units above the card's bottom edge.
    /// </summary>
    private RectTransform OpenTerminalModal(string title, float height = 240f)
    {
        CloseTerminalModal();
        // terminalFlow must accept the modal, or the call throws before any UI is built.
        if (!terminalFlow.OpenModal())
            throw new InvalidOperationException("A terminal modal requires an open page.");
        // Saved so CloseTerminalModal can put keyboard or gamepad focus back where it was.
        terminalPreviousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // Cleared so the first input field built inside this modal takes focus (see
        // TerminalInput).
        terminalModalFocused = false;
        // With the page group off, clicks and navigation can't reach page controls behind the
        // overlay.
        if (terminalPageGroup != null) { terminalPageGroup.interactable = false; terminalPageGroup.blocksRaycasts = false; }
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        var overlay = TerminalRect("Modal input shield", terminalPanel, 0, 0, 1180, 650);
        overlay.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .82f);
        terminalModal = overlay.gameObject;
        var panel = TerminalCard(overlay, title, 330, (650 - height) / 2f, 520, height);
        terminalModalError = TerminalLabel(panel, "", 24, height - 28, 472, 24, 14);
        terminalModalError.color = new Color(1, .45f, .45f);
        return panel;
    }
    private void CloseTerminalModal()
    {
        // Destroy is deferred to the end of the frame, so SetActive(false) hides the overlay at
        // once.
        if (terminalModal != null) { terminalModal.SetActive(false); UnityEngine.Object.Destroy(terminalModal); terminalModal = null; }
        terminalModalError = null;
        terminalFlow.CloseModal();
        if (terminalPageGroup != null) { terminalPageGroup.interactable = true; terminalPageGroup.blocksRaycasts = true; }
        // The earlier selection is only restored if it still exists and is active. A destroyed or
        // hidden object would leave navigation stuck.
        if (terminalPreviousSelection != null && terminalPreviousSelection.activeInHierarchy && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(terminalPreviousSelection);
        terminalPreviousSelection = null;
    }
    /// <summary>
    /// The rect is anchored and pivoted at the parent's top-left, and y counts downward: x 24, y 64
    /// gives anchoredPosition (24, -64).
    /// </summary>
    private static RectTransform TerminalRect(string name, Transform parent, float x, float y, float width, float height)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }
    /// <summary>
    /// Children of a card should start below y 46, because the title sits at y 12 with height 32
    /// and a divider is drawn at y 46.
    /// </summary>
    private RectTransform TerminalCard(Transform parent, string title, float x, float y, float width, float height)
    {
        var card = TerminalRect(title, parent, x, y, width, height);
        card.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .45f);
        TerminalBorder(card);
        TerminalLabel(card, title, 16, 12, width - 32, 32, 20);
        TerminalLine(card, 16, 46, width - 32, new Color(1, 1, 1, .7f));
        return card;
    }
    private RectTransform TerminalCard(Transform parent, string title, TerminalBounds bounds)
        => TerminalCard(parent, title, bounds.X, bounds.Y, bounds.Width, bounds.Height);
    private void TerminalBorder(RectTransform parent)
    {
        // The anchors stretch from 0 to 1 and the offsets are zero, so the border fills its parent
        // whatever size is passed here.
        var border = TerminalRect("Native sliced border", parent, 0, 0, 0, 0);
        border.anchorMin = Vector2.zero; border.anchorMax = Vector2.one;
        border.offsetMin = Vector2.zero; border.offsetMax = Vector2.zero;
        var image = border.gameObject.AddComponent<Image>();
        // Uses terminalTemplate's Image sprite, so the template must carry an Image.
        var source = terminalTemplate.GetComponent<Image>();
        image.sprite = source.sprite;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        // Only the sliced frame is drawn. Turning off raycasts keeps the border from swallowing
        // clicks meant for controls under it.
        image.fillCenter = false;
        image.color = Color.white;
        image.raycastTarget = false;
    }
    private static void TerminalLine(Transform parent, float x, float y, float width, Color color, float height = 1)
    {
        var image = TerminalRect("Divider", parent, x, y, width, height).gameObject.AddComponent<Image>();
        image.color = color; image.raycastTarget = false;
    }
    private TMP_Text TerminalLabel(Transform parent, string value, float x, float y, float width, float height, float size, bool translate = true)
    {
        var text = TerminalRect("Label", parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = terminalFont;
        // The config scale is clamped to 0.85–1.25: size 20 with a config of 2.0 gives 25, and
        // with 0.5 gives 17.
        text.fontSize = size * Mathf.Clamp(terminalFontScaleConfig.Value, .85f, 1.25f);
        text.text = value;
        text.color = Color.white;
        // Rich text is off, so values such as names or codes are shown literally.
        text.richText = false;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = true;
        text.overflowMode = TextOverflowModes.Ellipsis;
        // Labels get localized unless translate is false. Input text and other verbatim values
        // turn this off.
        if (translate)
            text.gameObject.AddComponent<BloodlinkLocalizedLabel>();
        return text;
    }
    private Button TerminalButton(Transform parent, string label, float x, float y, float width, float height, UnityEngine.Events.UnityAction clicked)
    {
        // The clone is made under terminalBank and then reparented, with the same top-left layout
        // rules as TerminalRect.
        var button = NativeMenuButtonFactory.Clone(terminalTemplate, terminalBank.transform, label, label, clicked);
        var rect = (RectTransform)button.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        rect.localScale = Vector3.one;
        // Every text child, including inactive ones, gets localization, the given label, and
        // auto-sizing between 14 and 26 times the clamped scale. Word wrapping is off so long
        // labels shrink or end in an ellipsis.
        foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.GetComponent<BloodlinkLocalizedLabel>() == null)
                text.gameObject.AddComponent<BloodlinkLocalizedLabel>();
            text.text = label;
            text.enableAutoSizing = true;
            text.fontSizeMin = 14;
            text.fontSizeMax = 26 * Mathf.Clamp(terminalFontScaleConfig.Value, .85f, 1.25f);
            text.enableWordWrapping = false;
            text.margin = new Vector4(10, 0, 10, 0);
            text.overflowMode = TextOverflowModes.Ellipsis;
        }
        var effect = button.GetComponent<HudOpenEffect>();
        // A HudOpenEffect on the clone is set to unit dimensions with speed 30 and then enabled,
        // so it doesn't keep the template's values.
        if (effect != null)
        {
            effect.targetDimensions = effect.originalDimensions = Vector2.one;
            effect.gotValues = true;
            effect.skip = false;
            effect.reverse = false;
            effect.dontUseScale = false;
            effect.originalSpeed = effect.speed = 30;
            effect.enabled = true;
        }
        button.SetActive(true);
        var result = button.GetComponent<Button>();
        var image = button.GetComponent<Image>();
        // Normal, selected and highlighted tints are all white. The visible state change comes
        // from NativeButtonOpacity, which receives the template's colour block.
        if (image != null)
        {
            image.color = Color.white;
            result.targetGraphic = image;
            result.transition = Selectable.Transition.ColorTint;
            var colors = result.colors;
            colors.normalColor = colors.selectedColor = colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(.8f, .8f, .8f, 1f);
            colors.disabledColor = new Color(.7f, .7f, .7f, .35f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = .12f;
            result.colors = colors;
            var opacity = button.AddComponent<NativeButtonOpacity>();
            opacity.Initialize(image, result, terminalTemplate.colors);
        }
        return result;
    }
    /// <summary>
    /// Text is written only when it differs, so repeated binding refreshes don't reassign unchanged
    /// text.
    /// </summary>
    private static void SetTerminalButtonText(Button button, string text)
    {
        var label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null && label.text != text) label.text = text;
    }
    /// <summary>
    /// The value function runs once to build the button and again on every binding refresh. The
    /// change action runs on click.
    /// </summary>
    private void TerminalSetting(Transform parent, string name, float y, Func<string> value, Action change)
    {
        TerminalLabel(parent, name, 0, y + 8f, 175f, 34f, 17);
        var button = TerminalButton(parent, value(), 184f, y, 290f, 42f, () => change());
        // The room code must show exactly as it is, so its localization components are removed
        // immediately, before any of them can translate it.
        if (name == "CÓDIGO RELAY" || name == "ROOM CODE")
            foreach (var label in button.GetComponentsInChildren<BloodlinkLocalizedLabel>(true))
                UnityEngine.Object.DestroyImmediate(label);
        BindTerminal(() =>
        {
            SetTerminalButtonText(button, value());
            // Connection, player and visibility settings are locked while a relay start or EOS
            // search is pending, or while a session runs that isn't just discovering. Gameplay
            // rules stay editable offline, while discovering, or for the host. Other names keep
            // their default interactability.
            if (name == "CONEXÃO" || name == "PLAYERS" || name == "VISIBILIDADE")
                button.interactable = !relayStartPending && !eosSearchPending && (!network.IsRunning || network.IsDiscovering);
            else if (name is "FOGO AMIGO" or "DIFICULDADE" or "PERFIL CO-OP" or "VELOCIDADE" or "GAME MODE")
                button.interactable = !network.IsRunning || network.IsDiscovering || network.IsHost;
        });
        TerminalLine(parent, 0, y + 49f, 474, new Color(1, 1, 1, .3f));
    }
    /// <summary>
    /// Clicking the row opens a modal of height 128 + 48 per choice. With 3 choices that is 272:
    /// options at y 64, 112 and 160, Cancel at 76+144 = 220 (ending at 260), and the error label at
    /// 244.
    /// </summary>
    private void TerminalChoice(Transform parent, string name, float y, Func<string> value, string[] choices, Action<int> selected)
    {
        TerminalSetting(parent, name, y, () => value() + "  v", () =>
        {
            var panel = OpenTerminalModal(name, 128 + choices.Length * 48);
            for (int i = 0; i < choices.Length; i++)
            {
                // Copied into a local so each option's lambda captures its own index, not the loop
                // variable.
                int choice = i;
                var option = TerminalButton(panel, choices[i], 24, 64 + i * 48, 472, 40,
                    () => { CloseTerminalModal(); selected(choice); });
                // The first option gets focus so keyboard and gamepad users can pick right away.
                if (i == 0 && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(option.gameObject);
            }
            TerminalButton(panel, "CANCELAR", 24, 76 + choices.Length * 48, 472, 40, CloseTerminalModal);
        });
    }
    /// <summary>
    /// The refresh runs once now to set the initial state, and stays in terminalBindings until
    /// DestroyNativeTerminal clears the list.
    /// </summary>
    private void BindTerminal(Action refresh)
    {
        terminalBindings.Add(refresh);
        refresh();
    }
    private void TerminalFieldRow(Transform parent, string name, float y, string value, int limit, Action<string> changed, bool secret = false)
    {
        TerminalLabel(parent, name, 0, y + 8f, 175f, 34f, 17);
        var field = TerminalInput(parent, name, value, 184f, y, 290f, 42f, limit, changed, secret);
        // On the appearance screen, colour fields are checked only when editing ends, so
        // half-typed values are allowed while typing.
        if (terminalScreen == TerminalScreen.Appearance && (name == "ARMADURA" || name == "DETALHES" || name == "LUZES"))
        {
            field.onEndEdit.AddListener(edited =>
            {
                if (TerminalInputRules.IsRgb(edited)) return;
                string restored = name == "ARMADURA" ? primaryColorConfig.Value :
                    name == "DETALHES" ? secondaryColorConfig.Value : lightColorConfig.Value;
                // SetTextWithoutNotify does not fire onValueChanged, so changed is called once by
                // hand with the restored config value.
                field.SetTextWithoutNotify(restored);
                changed(restored);
                status = "Cor inválida. Use #RRGGBB; a última cor válida foi restaurada.";
            });
        }
        // Server fields are locked while a relay start is pending or a session is running and not
        // discovering. Secret fields are also locked whenever terminalRelay is set.
        if (terminalScreen == TerminalScreen.Server)
            BindTerminal(() =>
            {
                field.interactable = !relayStartPending && (!network.IsRunning || network.IsDiscovering) && (!secret || !terminalRelay);
                // A connected client's room-name field follows the host's lobbyName, but not while
                // it has focus, so the user's typing isn't overwritten.
                if (name == "NOME DA SALA" && network.IsConnected && !network.IsHost && !field.isFocused)
                    field.SetTextWithoutNotify(lobbyName);
            });
        TerminalLine(parent, 0, y + 49f, 474, new Color(1, 1, 1, .3f));
    }
    /// <summary>
    /// The root stays inactive while components are added and wired. TMP_InputField's OnEnable
    /// therefore runs only once its viewport, text and placeholder are set.
    /// </summary>
    private TMP_InputField TerminalInput(Transform parent, string hint, string value, float x, float y, float width, float height, int limit, Action<string> changed, bool secret = false)
    {
        var root = TerminalRect("Input " + hint, parent, x, y, width, height);
        root.gameObject.SetActive(false);
        var image = root.gameObject.AddComponent<Image>();
        var source = terminalTemplate.GetComponent<Image>();
        image.sprite = source.sprite; image.type = source.type;
        image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        image.color = Color.white;
        var field = root.gameObject.AddComponent<TMP_InputField>();
        var textArea = TerminalRect("Text viewport", root, 12, 4, width - 24, height - 8);
        textArea.gameObject.AddComponent<RectMask2D>();
        var text = TerminalLabel(textArea, "", 0, 0, width - 24, height - 8, 20);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        var hintLabel = TerminalLabel(textArea, hint, 0, 0, width - 24, height - 8, 18);
        hintLabel.alignment = TextAlignmentOptions.MidlineLeft;
        hintLabel.color = new Color(1, 1, 1, .45f);
        // Typed text must not be translated, so the localization on the text component is removed.
        // The placeholder hint keeps its localization.
        var inputText = text.GetComponent<BloodlinkLocalizedLabel>();
        if (inputText != null) UnityEngine.Object.DestroyImmediate(inputText);
        field.textViewport = textArea; field.textComponent = text; field.placeholder = hintLabel;
        field.targetGraphic = image; field.characterLimit = limit;
        // A null value becomes an empty field. Assigning text here goes through onValueChanged
        // only after the listener below is added, so changed isn't called for the initial value.
        field.contentType = secret ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard; field.text = value ?? "";
        field.onValueChanged.AddListener(textValue => changed(textValue));
        root.gameObject.SetActive(true);
        // Only the first field built inside the current modal grabs focus and starts editing.
        // terminalModalFocused stops later fields from taking it.
        if (terminalModal != null && root.IsChildOf(terminalModal.transform) && !terminalModalFocused)
        {
            terminalModalFocused = true;
            field.Select(); field.ActivateInputField();
        }
        return field;
    }
    /// <summary>
    /// Returns the content rect, where callers place rows. Scrolling is vertical only and clamped,
    /// and it has effect only when contentHeight exceeds height.
    /// </summary>
    private RectTransform TerminalScroll(Transform parent, float x, float y, float width, float height, float contentHeight)
    {
        var viewport = TerminalRect("Scroll viewport", parent, x, y, width, height);
        viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .15f);
        viewport.gameObject.AddComponent<RectMask2D>();
        var scroll = viewport.gameObject.AddComponent<ScrollRect>();
        var content = TerminalRect("Content", viewport, 0, 0, width, contentHeight);
        scroll.viewport = viewport; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        return content;
    }
    private void DestroyNativeTerminal()
    {
        // Input is restored first, so the game's EventSystems are working again before the
        // terminal's objects are destroyed.
        RestoreTerminalInput();
        terminalProfileGeneration++;
        if (appearancePreview != null) { appearancePreview.Dispose(); appearancePreview = null; }
        if (terminalPreviewAsset.IsValid()) Addressables.Release(terminalPreviewAsset);
        // Avatar textures are destroyed explicitly, because they are not children of the canvas.
        foreach (var texture in terminalAvatars.Values)
            if (texture != null) UnityEngine.Object.Destroy(texture);
        // Bindings are cleared so no refresh callback keeps references to controls that are about
        // to be destroyed.
        terminalBindings.Clear();
        if (terminalCanvas != null) UnityEngine.Object.Destroy(terminalCanvas);
        if (terminalBank != null) UnityEngine.Object.Destroy(terminalBank);
    }
    private void UpdateTerminalPreview()
    {
        // Unscaled time keeps the preview updating when the game is paused with timeScale 0. The
        // 0.05 s gap caps rendering at about 20 frames per second.
        if (Time.unscaledTime < terminalNextRender || terminalPreview == null) return;
        terminalNextRender = Time.unscaledTime + .05f;
        UpdateAppearanceConfig();
        // A preview that is no longer available is dropped, so the block below can rebuild it.
        if (appearancePreview != null && !appearancePreview.IsAvailable)
        {
            appearancePreview.Dispose();
            appearancePreview = null;
        }
        // A new preview is tried at most once per second, and not at all after an error until
        // RetryTerminalPreview clears it.
        if (appearancePreview == null && Time.unscaledTime >= terminalNextPreviewAttempt && terminalPreviewError == null)
        {
            terminalNextPreviewAttempt = Time.unscaledTime + 1;
            try
            {
                // The rig is searched for in order: an active PlayerAnimations, then any loaded
                // one (inactive included) that has an Animator. Only if both fail is the player
                // prefab loaded.
                var animations = UnityEngine.Object.FindObjectOfType<PlayerAnimations>();
                if (animations == null)
                    animations = Resources.FindObjectsOfTypeAll<PlayerAnimations>().FirstOrDefault(candidate =>
                        candidate != null && candidate.GetComponent<Animator>() != null);
                if (animations == null)
                {
                    // The async load starts once. Until it is done, animations stays null and the
                    // next attempt a second later checks again.
                    if (!terminalPreviewLoadStarted)
                    {
                        terminalPreviewLoadStarted = true;
                        terminalPreviewAsset = Addressables.LoadAssetAsync<GameObject>(
                            "Assets/Prefabs/Player/Player.prefab");
                    }
                    if (terminalPreviewAsset.IsValid() && terminalPreviewAsset.IsDone)
                    {
                        if (terminalPreviewAsset.Status !=
                            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                            throw new InvalidOperationException("The game's V1 prefab could not be loaded.",
                                terminalPreviewAsset.OperationException);
                        animations = terminalPreviewAsset.Result.GetComponentInChildren<PlayerAnimations>(true);
                        if (animations == null) throw new InvalidOperationException("The game's V1 prefab has no PlayerAnimations rig.");
                    }
                }
                if (animations != null)
                {
                    appearancePreview = V1AppearancePreview.Create(animations);
                    if (appearancePreview == null)
                        throw new InvalidOperationException("The V1 preview rig could not be created.");
                }
            }
            catch (Exception exception)
            {
                // Any failure in lookup, loading or creation ends up here. It shows the retry
                // message, which also stops further automatic attempts.
                terminalPreviewError = "MODELO INDISPONÍVEL. TENTE CARREGAR NOVAMENTE.";
                Logger.LogWarning("Native terminal preview: " + exception);
            }
        }
        if (appearancePreview != null)
        {
            appearancePreview.Render(localPrimaryColor, localSecondaryColor, localLightColor,
                localGlowIntensity, previewWeaponSlot, previewWeaponVariation);
            terminalPreview.texture = appearancePreview.Texture;
            terminalPreviewStatus.text = "ARRASTE PARA GIRAR / RODA PARA ZOOM";
        }
        else
            terminalPreviewStatus.text = terminalPreviewError ?? "CARREGANDO MODELO V1...";
        // The retry button is shown only while an error is set.
        if (terminalPreviewRetry != null) terminalPreviewRetry.gameObject.SetActive(terminalPreviewError != null);
    }
    /// <summary>
    /// Resets all preview state so the next UpdateTerminalPreview call tries again at once, because
    /// terminalNextPreviewAttempt is 0, and starts a new prefab load.
    /// </summary>
    private void RetryTerminalPreview()
    {
        if (appearancePreview != null) { appearancePreview.Dispose(); appearancePreview = null; }
        if (terminalPreviewAsset.IsValid()) Addressables.Release(terminalPreviewAsset);
        // Reset to default so IsValid is false and the same handle is never released twice.
        terminalPreviewAsset = default;
        terminalPreviewLoadStarted = false;
        terminalPreviewError = null;
        terminalNextPreviewAttempt = 0;
    }

    /// <summary>
    /// The object stays inactive until both the EventSystem and the pointer module exist, so
    /// neither is enabled half set up. Parenting it under the canvas ties its lifetime to the
    /// canvas.
    /// </summary>
    private void BuildTerminalInput()
    {
        var eventObject = new GameObject("Bloodlink UI EventSystem");
        eventObject.SetActive(false);
        eventObject.transform.SetParent(terminalCanvas.transform, false);
        terminalEventSystem = eventObject.AddComponent<EventSystem>();
        terminalEventSystem.sendNavigationEvents = true;
        terminalInputModule = eventObject.AddComponent<NativeTerminalPointerModule>();
        eventObject.SetActive(true);
    }

    /// <summary>
    /// Remembers the current EventSystem, then disables every other enabled one in the scene and
    /// records its selection.
    /// </summary>
    private void CaptureTerminalInput()
    {
        terminalPreviousEventSystem = EventSystem.current;
        terminalInputLogged = false;
        foreach (var system in UnityEngine.Object.FindObjectsOfType<EventSystem>())
            PauseTerminalForeignInput(system);
    }

    private void PauseTerminalForeignInput(EventSystem system)
    {
        if (system == null || system == terminalEventSystem || !system.enabled) return;
        // Only the first pause records a selection. A second pause of the same system keeps that
        // entry instead of adding a duplicate key.
        if (!terminalPausedEventSystems.ContainsKey(system))
            terminalPausedEventSystems.Add(system, system.currentSelectedGameObject);
        system.enabled = false;
    }

    private void EnsureTerminalInput()
    {
        // Nothing runs while the game is loading a scene or before BuildTerminalInput has created
        // the system and module.
        if (SceneLoadPatch.IsGameLoading ||
            terminalEventSystem == null || terminalInputModule == null) return;
        // If the game made another EventSystem current, that one is paused and the terminal's
        // system takes over again.
        if (EventSystem.current != terminalEventSystem)
        {
            PauseTerminalForeignInput(EventSystem.current);
            EventSystem.current = terminalEventSystem;
        }
        terminalEventSystem.enabled = true;
        terminalInputModule.enabled = true;
        // The terminal's pointer module is pumped directly on every call.
        terminalInputModule.Pump();
        if (!terminalInputLogged)
        {
            terminalInputLogged = true;
            Logger.LogInfo("Native terminal input active: direct Unity pointer event delivery.");
        }
    }

    private void RestoreTerminalInput()
    {
        if (terminalEventSystem != null) terminalEventSystem.SetSelectedGameObject(null);
        foreach (var paused in terminalPausedEventSystems)
        {
            // Systems destroyed while paused are skipped. Their selection is restored only if that
            // object is still active.
            if (paused.Key == null) continue;
            paused.Key.enabled = true;
            if (paused.Value != null && paused.Value.activeInHierarchy)
                paused.Key.SetSelectedGameObject(paused.Value);
        }
        terminalPausedEventSystems.Clear();
        // The earlier current system is put back only if it is still active and enabled.
        if (terminalPreviousEventSystem != null && terminalPreviousEventSystem.isActiveAndEnabled)
            EventSystem.current = terminalPreviousEventSystem;
        terminalPreviousEventSystem = null;
    }

    /// <summary>
    /// Connected clients use the host's terminalRemoteSpeed. The host or an offline player uses the
    /// config value if valid, and 1 otherwise.
    /// </summary>
    private float TerminalPlayerSpeed =>
        network.IsConnected && !network.IsHost
            ? terminalRemoteSpeed
            : (PlayerMovementRuleCodec.IsValid(terminalMovementSpeedConfig.Value)
                ? terminalMovementSpeedConfig.Value
                : 1f);

    /// <summary>
    /// Walk speed is always recomputed from the captured base, so repeated calls don't compound:
    /// base 10 with a multiplier of 1.5 stays 15.
    /// </summary>
    private void UpdateTerminalMovementRule()
    {
        // Without a connection or a local player, any changed speed is put back to its base.
        if (!network.IsConnected || localPlayer == null)
        {
            RestoreTerminalMovementRule();
            return;
        }
        // When the player object changes, the old one gets its base speed back and the new one's
        // base is captured before it is scaled.
        if (terminalMovementTarget != localPlayer)
        {
            RestoreTerminalMovementRule();
            terminalMovementTarget = localPlayer;
            terminalBaseWalkSpeed = localPlayer.walkSpeed;
        }
        terminalMovementTarget.walkSpeed = terminalBaseWalkSpeed * TerminalPlayerSpeed;
    }

    private void RestoreTerminalMovementRule()
    {
        // terminalBaseWalkSpeed belongs to terminalMovementTarget, so it is only written back to
        // that same object.
        if (terminalMovementTarget != null) terminalMovementTarget.walkSpeed = terminalBaseWalkSpeed;
        terminalMovementTarget = null;
    }

    private void SetTerminalPlayerSpeed(float multiplier)
    {
        // Invalid multipliers and changes from connected clients are ignored, because clients
        // follow the host's value.
        if (!PlayerMovementRuleCodec.IsValid(multiplier) || (network.IsConnected && !network.IsHost)) return;
        terminalMovementSpeedConfig.Value = multiplier;
        // The host sends the new rule reliably to peers, then applies it to its own player.
        if (network.IsHost)
            network.BroadcastReliable(MessageType.PlayerMovementRule,
                PlayerMovementRuleCodec.Encode(multiplier));
        UpdateTerminalMovementRule();
    }
}
