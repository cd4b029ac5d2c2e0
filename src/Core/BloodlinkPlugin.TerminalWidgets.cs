/*
 * Builds the in-game terminal's widgets: positioned rects, bordered cards, labels, buttons cloned
 * from a native menu button, settings rows, input fields, scroll areas and modal dialogs. It also
 * draws the IMGUI spectator panel shown while the local player is dead in co-op, and relays the
 * host's next destination scene to clients. Widgets use top-left anchors with y measured downward.
 * Settings rows store refresh callbacks in terminalBindings, and each callback runs once when it
 * is registered. OpenTerminalModal and CloseTerminalModal work as a pair: the first locks the page
 * and remembers the selection, and the second restores both, while DestroyNativeTerminal tears
 * everything down.
 */
using BepInEx;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using Object = UnityEngine.Object;
namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Closes any earlier modal so only one exists, then covers the 1180x650 terminal panel
        /// with a dark input shield. The card is placed at x 330 and centered vertically: with the
        /// default height of 240, y = (650 - 240) * 0.5 = 205. The page group is disabled so only
        /// the modal takes input. Returns the card so callers can add content below its title
        /// divider.
        /// </summary>
        private RectTransform OpenTerminalModal(string title, float height = 240f)
        {
            CloseTerminalModal();
            // CloseTerminalModal has already run at this point, so a refusal leaves no earlier
            // modal open.
            if (!terminalFlow.OpenModal()) throw new InvalidOperationException("A terminal modal requires an open page.");
            // Resetting this flag lets TerminalInput give focus to the first input field created
            // inside this modal.
            terminalPreviousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null; terminalModalFocused = false;
            if (terminalPageGroup != null) { terminalPageGroup.interactable = false; terminalPageGroup.blocksRaycasts = false; }
            // Clearing the selection keeps keyboard and gamepad navigation off page controls
            // hidden behind the shield.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            var shield = TerminalRect("Modal input shield", terminalPanel, 0f, 0f, 1180f, 650f); shield.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.82f); terminalModal = shield.gameObject;
            var panel = TerminalCard(shield, title, 330f, (650f - height) * 0.5f, 520f, height);
            // Starts empty and red, near the card's bottom edge at y = height - 28, so callers can
            // show validation messages.
            terminalModalError = TerminalLabel(panel, "", 24f, height - 28f, 472f, 24f, 14f); terminalModalError.color = new Color(1f, 0.45f, 0.45f);
            return panel;
        }

        /// <summary>
        /// Also runs when no modal is open, because OpenTerminalModal calls it first. Each modal
        /// object is checked for null before it is used.
        /// </summary>
        private void CloseTerminalModal()
        {
            CancelAppearancePalette();
            // The object is deactivated before Destroy because Destroy only takes effect at the
            // end of the frame, and the shield would otherwise stay visible and block input until
            // then.
            if (terminalModal != null) { terminalModal.SetActive(false); Object.Destroy(terminalModal); terminalModal = null; }
            terminalModalError = null; terminalFlow.CloseModal();
            if (terminalPageGroup != null) { terminalPageGroup.interactable = true; terminalPageGroup.blocksRaycasts = true; }
            // The old selection is restored only if it is still active in the hierarchy, because
            // the page may have changed while the modal was open.
            if (terminalPreviousSelection != null && terminalPreviousSelection.activeInHierarchy && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(terminalPreviousSelection);
            terminalPreviousSelection = null;
        }

        /// <summary>
        /// Anchor and pivot are both at the top-left, so x and y are offsets from the parent's
        /// top-left corner. y is negated because UI space grows upward; for example, y = 64 becomes
        /// anchoredPosition.y = -64.
        /// </summary>
        private static RectTransform TerminalRect(string name, Transform parent, float x, float y, float width, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); return rect;
        }

        /// <summary>
        /// Adds a translucent black background, the native sliced border, a title label at (16, 12)
        /// and a divider at y 46 spanning width - 32. The title is also used as the GameObject
        /// name.
        /// </summary>
        private RectTransform TerminalCard(Transform parent, string title, float x, float y, float width, float height)
        {
            var rect = TerminalRect(title, parent, x, y, width, height);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.45f);
            TerminalBorder(rect);
            TerminalLabel(rect, title, 16f, 12f, width - 32f, 32f, 20f);
            TerminalLine(rect, 16f, 46f, width - 32f, new Color(1f, 1f, 1f, 0.70f), 1f);
            return rect;
        }

        /// <summary>
        /// Same card, with its position and size taken from a TerminalBounds value.
        /// </summary>
        private RectTransform TerminalCard(Transform parent, string title, TerminalBounds bounds) =>
            TerminalCard(parent, title, bounds.X, bounds.Y, bounds.Width, bounds.Height);

        /// <summary>
        /// Anchors from 0 to 1 with zero offsets make the border follow the card's size.
        /// terminalTemplate must carry an Image whose sprite is reused here.
        /// </summary>
        private void TerminalBorder(RectTransform parent)
        {
            var border = TerminalRect("Native sliced border", parent, 0f, 0f, 0f, 0f);
            border.anchorMin = Vector2.zero; border.anchorMax = Vector2.one;
            border.offsetMin = Vector2.zero; border.offsetMax = Vector2.zero;
            var image = border.gameObject.AddComponent<Image>();
            var sourceImage = terminalTemplate.GetComponent<Image>();
            // This image is stretched over the whole card; sliced drawing
            // keeps the native menu border's corners intact.
            image.sprite = sourceImage.sprite;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
            // Only the edges are drawn, so the card's translucent background stays visible.
            image.fillCenter = false;
            image.color = Color.white;
            // The border does not take raycasts, so clicks reach the buttons inside the card.
            image.raycastTarget = false;
        }

        /// <summary>
        /// A divider is a filled rectangle, with a default height of 1 unit, that ignores raycasts.
        /// </summary>
        private static void TerminalLine(Transform parent, float x, float y, float width, Color color, float height = 1f)
        {
            var image = TerminalRect("Divider", parent, x, y, width, height).gameObject.AddComponent<Image>();
            image.color = color; image.raycastTarget = false;
        }

        /// <summary>
        /// The font size is scaled by the config value clamped to 0.85..1.25; for example, size 20
        /// with a config of 2.0 gives 25. Rich text is off, so tags in the text are shown
        /// literally. Long text wraps and ends with an ellipsis. When translate is true, a
        /// BloodlinkLocalizedLabel tag is added.
        /// </summary>
        private TMP_Text TerminalLabel(Transform parent, string value, float x, float y, float width, float height, float size, bool translate = true)
        {
            var rect = TerminalRect("Label", parent, x, y, width, height);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = terminalFont; text.fontSize = size * Mathf.Clamp(terminalFontScaleConfig.Value, 0.85f, 1.25f);
            text.text = value; text.color = Color.white; text.richText = false;
            text.raycastTarget = false; text.alignment = TextAlignmentOptions.TopLeft;
            text.enableWordWrapping = true; text.overflowMode = TextOverflowModes.Ellipsis;
            if (translate) rect.gameObject.AddComponent<BloodlinkLocalizedLabel>();
            return text;
        }

        /// <summary>
        /// Clones the native menu button into terminalBank, then moves it under parent and applies
        /// the same top-left layout as TerminalRect. Scale is reset to one.
        /// </summary>
        private Button TerminalButton(Transform parent, string label, float x, float y, float width, float height, UnityEngine.Events.UnityAction clicked)
        {
            var clone = NativeMenuButtonFactory.Clone(terminalTemplate, terminalBank.transform, label, label, clicked);
            var rect = clone.transform as RectTransform; rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); rect.localScale = Vector3.one;
            foreach (var text in clone.GetComponentsInChildren<TMP_Text>(true))
            {
                // Every button label is translated; add the tag where the
                // cloned template lacks it.
                if (text.GetComponent<BloodlinkLocalizedLabel>() == null) text.gameObject.AddComponent<BloodlinkLocalizedLabel>();
                text.text = label;
                // Labels auto-size between 14 and 26 times the clamped font scale; at a scale of
                // 1.25 the maximum is 32.5.
                text.enableAutoSizing = true;
                text.fontSizeMin = 14f;
                text.fontSizeMax = 26f * Mathf.Clamp(terminalFontScaleConfig.Value, 0.85f, 1.25f);
                text.enableWordWrapping = false;
                text.margin = new Vector4(10f, 0f, 10f, 0f);
                text.overflowMode = TextOverflowModes.Ellipsis;
            }
            var effect = clone.GetComponent<HudOpenEffect>();
            if (effect != null)
            {
                // Reset the cloned open animation to full size and a fixed speed.
                effect.targetDimensions = effect.originalDimensions = Vector2.one;
                effect.gotValues = true; effect.skip = false; effect.reverse = false;
                effect.dontUseScale = false; effect.originalSpeed = effect.speed = 30f;
                effect.enabled = true;
            }
            // The clone is activated only after its labels and open animation are configured.
            clone.SetActive(true);
            var cloneButton = clone.GetComponent<Button>();
            var cloneImage = clone.GetComponent<Image>();
            // With a white normal, selected and highlighted color, only the pressed and disabled
            // states tint the image. NativeButtonOpacity is given the image, the button and the
            // template's original colors.
            if (cloneImage != null)
            {
                cloneImage.color = Color.white;
                cloneButton.targetGraphic = cloneImage;
                cloneButton.transition = Selectable.Transition.ColorTint;
                var terminalColors = cloneButton.colors;
                terminalColors.normalColor = terminalColors.selectedColor = Color.white;
                terminalColors.highlightedColor = Color.white;
                terminalColors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                terminalColors.disabledColor = new Color(0.7f, 0.7f, 0.7f, 0.35f);
                terminalColors.colorMultiplier = 1f;
                terminalColors.fadeDuration = 0.12f;
                cloneButton.colors = terminalColors;
                clone.AddComponent<NativeButtonOpacity>().Initialize(
                    cloneImage, cloneButton, terminalTemplate.colors);
            }
            return cloneButton;
        }

        /// <summary>
        /// Changes only the first TMP_Text found, including inactive ones, and only when the text
        /// differs, so repeated refreshes with the same value cause no text update.
        /// </summary>
        private static void SetTerminalButtonText(Button button, string text)
        {
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null && label.text != text) label.text = text;
        }

        /// <summary>
        /// Lays out one row: a name label at x 0 (width 175), a value button at x 184 (width 290)
        /// and a divider at y + 49. The button shows value() when it is created and again on each
        /// binding run, and clicking it calls change. The binding also sets interactable by row
        /// name: the push-to-talk key is locked while the open microphone is on; connection,
        /// players and visibility are locked while a Steam start or search is pending, or while the
        /// network is running but not discovering; the host settings are editable when the network
        /// is stopped, when it is discovering, or on the host.
        /// </summary>
        private void TerminalSetting(Transform parent, string name, float y, Func<string> value, Action change)
        {
            TerminalLabel(parent, name, 0f, y + 8f, 175f, 34f, 17f);
            var button = TerminalButton(parent, value(), 184f, y, 290f, 42f, () => change());
            // Room codes are shown verbatim and never translated.
            if (name == "CÓDIGO RELAY" || name == "ROOM CODE")
                foreach (var label in button.GetComponentsInChildren<BloodlinkLocalizedLabel>(true))
                    DestroyImmediate(label);
            // Registered through BindTerminal, so it runs immediately and is kept in
            // terminalBindings.
            BindTerminal(() => {
                SetTerminalButtonText(button, value());
                if (name == "PUSH TO TALK KEY") button.interactable = !voiceOpenMicrophone.Value;
                else if (name == "CONEXÃO" || name == "PLAYERS" || name == "VISIBILIDADE") button.interactable = !steamStartPending && !steamSearchPending && (!network.IsRunning || network.IsDiscovering);
                else if (name == "FOGO AMIGO" || name == "DIFICULDADE" || name == "PERFIL CO-OP" || name == "VELOCIDADE" || name == "GAME MODE") button.interactable = !network.IsRunning || network.IsDiscovering || network.IsHost;
            });
            TerminalLine(parent, 0f, y + 49f, 474f, new Color(1f, 1f, 1f, 0.30f), 1f);
        }

        /// <summary>
        /// Shows the current value with a "  v" marker. Clicking opens a modal of height 128 +
        /// n*48. With 3 choices the height is 272, the options sit at y 64, 112 and 160, and Cancel
        /// sits at 76 + 144 = 220.
        /// </summary>
        private void TerminalChoice(Transform parent, string name, float y, Func<string> value, string[] choices, Action<int> selected)
        {
            TerminalSetting(parent, name, y, () => value() + "  v", () => {
                var panel = OpenTerminalModal(name, 128 + choices.Length * 48);
                // Copying i into choice gives each lambda its own index. The modal closes before
                // selected runs, so the callback can open another modal.
                for (int i = 0; i < choices.Length; i++) { int choice = i; var option = TerminalButton(panel, choices[i], 24f, 64 + i * 48, 472f, 40f, () => { CloseTerminalModal(); selected(choice); }); if (i == 0 && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(option.gameObject); }
                TerminalButton(panel, "CANCELAR", 24f, 76 + choices.Length * 48, 472f, 40f, CloseTerminalModal);
            });
        }

        /// <summary>
        /// Runs the refresh once right away, so the widget's first state matches the current
        /// values.
        /// </summary>
        private void BindTerminal(Action refresh) { terminalBindings.Add(refresh); refresh(); }

        /// <summary>
        /// Builds a label and input row. On screen 2, the three color rows check their text when
        /// editing ends and replace any value that is not #RRGGBB with the stored config color. On
        /// screen 0, a binding locks the fields while a Steam start is pending or the network is
        /// running but not discovering, and also locks secret fields while terminalRelay is set.
        /// </summary>
        private void TerminalFieldRow(Transform parent, string name, float y, string value, int limit, Action<string> changed, bool secret = false)
        {
            TerminalLabel(parent, name, 0f, y + 8f, 175f, 34f, 17f);
            var field = TerminalInput(parent, name, value, 184f, y, 290f, 42f, limit, changed, secret);
            if (terminalScreen == 2 && (name == "ARMADURA" || name == "DETALHES" || name == "LUZES"))
                field.onEndEdit.AddListener(edited => {
                    if (TerminalInputRules.IsRgb(edited)) return;
                    string accepted = name == "ARMADURA" ? primaryColorConfig.Value : name == "DETALHES" ? secondaryColorConfig.Value : lightColorConfig.Value;
                    // SetTextWithoutNotify does not fire onValueChanged, so changed is called
                    // explicitly once with the restored value.
                    field.SetTextWithoutNotify(accepted); changed(accepted);
                    status = "Cor inválida. Use #RRGGBB; a última cor válida foi restaurada.";
                });
            if (terminalScreen == 0)
                BindTerminal(() => { field.interactable = !steamStartPending && (!network.IsRunning || network.IsDiscovering) && (!secret || !terminalRelay); if (name == "NOME DA SALA" && network.IsConnected && !network.IsHost && !field.isFocused) field.SetTextWithoutNotify(lobbyName); });
            TerminalLine(parent, 0f, y + 49f, 474f, new Color(1f, 1f, 1f, 0.30f), 1f);
        }

        /// <summary>
        /// The object stays inactive while its components are added, so the input field is enabled
        /// only after the viewport, text, placeholder and limit are assigned (it is activated near
        /// the end). Text is inset 12 units horizontally and 4 units vertically and clipped by
        /// RectMask2D.
        /// </summary>
        private TMP_InputField TerminalInput(Transform parent, string hint, string value, float x, float y, float width, float height, int limit, Action<string> changed, bool secret = false)
        {
            var rect = TerminalRect("Input " + hint, parent, x, y, width, height);
            rect.gameObject.SetActive(false);
            var image = rect.gameObject.AddComponent<Image>();
            var source = terminalTemplate.GetComponent<Image>();
            image.sprite = source.sprite; image.type = source.type; image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier; image.color = Color.white;
            var field = rect.gameObject.AddComponent<TMP_InputField>();
            var viewport = TerminalRect("Text viewport", rect, 12f, 4f, width - 24f, height - 8f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var text = TerminalLabel(viewport, "", 0f, 0f, width - 24f, height - 8f, 20f) as TextMeshProUGUI;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.enableWordWrapping = false;
            var placeholder = TerminalLabel(viewport, hint, 0f, 0f, width - 24f, height - 8f, 18f);
            placeholder.alignment = TextAlignmentOptions.MidlineLeft;
            placeholder.color = new Color(1f, 1f, 1f, 0.45f);
            // The entered text loses its localization tag, so user input is shown as typed. The
            // placeholder keeps its tag, so the hint is still translated.
            var tag = text.GetComponent<BloodlinkLocalizedLabel>(); if (tag != null) DestroyImmediate(tag);
            field.textViewport = viewport;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.targetGraphic = image;
            field.characterLimit = limit;
            // Secret fields use password masking.
            field.contentType = secret ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
            // A null value shows as an empty field.
            field.text = value ?? "";
            field.onValueChanged.AddListener(textValue => changed(textValue));
            rect.gameObject.SetActive(true);
            if (terminalModal != null && rect.IsChildOf(terminalModal.transform) && !terminalModalFocused)
            {
                // Focus the first input of a modal once so keystrokes reach it.
                terminalModalFocused = true;
                field.Select();
                field.ActivateInputField();
            }
            return field;
        }

        /// <summary>
        /// Returns the content rect, which callers fill with children. Scrolling is vertical only
        /// and clamped to the content, and contentHeight sets how far the content can move. The
        /// content is anchored top-left through TerminalRect, so it starts aligned with the top of
        /// the viewport.
        /// </summary>
        private RectTransform TerminalScroll(Transform parent, float x, float y, float width, float height, float contentHeight)
        {
            var viewport = TerminalRect("Scroll viewport", parent, x, y, width, height);
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.15f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            var content = TerminalRect("Content", viewport, 0f, 0f, width, contentHeight);
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;
            return content;
        }

        /// <summary>
        /// Restores terminal input, increments terminalProfileGeneration, disposes the appearance
        /// preview and releases the preview asset handle if it is valid. It then destroys avatars
        /// and clears bindings, so no refresh callbacks are kept for destroyed widgets, before
        /// destroying the canvas and the button bank.
        /// </summary>
        private void DestroyNativeTerminal()
        {
            RestoreTerminalInput();
            terminalProfileGeneration++;
            if (appearancePreview != null) { appearancePreview.Dispose(); appearancePreview = null; }
            if (terminalPreviewAsset.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(terminalPreviewAsset);
            foreach (var avatar in terminalAvatars.Values) if (avatar != null) Object.Destroy(avatar);
            terminalBindings.Clear();
            if (terminalCanvas != null) Object.Destroy(terminalCanvas);
            if (terminalBank != null) Object.Destroy(terminalBank);
        }
        /// <summary>
        /// Spectator HUD strings are chosen here by language, because IMGUI labels do not use the
        /// localization tag.
        /// </summary>
        private static string SpectatorText(string english, string portuguese) =>
            BloodlinkLocalization.Portuguese ? portuguese : english;

        /// <summary>
        /// Draws nothing unless the spectator HUD is enabled, the client is connected, and the
        /// local player exists and is dead, with no panel, loading overlay or readiness UI showing.
        /// Scale follows screen height within 0.7..1.5: 1440 px gives about 1.33, and 720 px gives
        /// 0.667, which is clamped to 0.7. Styles are rebuilt only when the font or scale changes.
        /// </summary>
        private void DrawCoopSpectatorHud()
        {
            if (!spectator.ShowHud || !network.IsConnected || localPlayer == null ||
                !localPlayer.dead || showPanel || loadingOverlayInputActive || SceneLoadPatch.ShowReadinessUi) return;

            // In normal mode a teammate's checkpoint revives the player and no respawn button is
            // shown; otherwise the player can respawn freely.
            bool normalMode = SelectedGameMode == CoopDeathPolicy.Normal;
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.5f);
            // Use the terminal's game font when it is loaded.
            Font bloodlinkFont = terminalFont != null ? terminalFont.sourceFontFile : GUI.skin.font;
            if (spectatorTitleStyle == null || spectatorStyleFont != bloodlinkFont || !Mathf.Approximately(spectatorStyleScale, scale))
            {
                spectatorStyleFont = bloodlinkFont;
                spectatorStyleScale = scale;
                spectatorTitleStyle = new GUIStyle(GUI.skin.label) {
                    font = bloodlinkFont, fontSize = Mathf.RoundToInt(15f * scale), richText = false,
                    clipping = TextClipping.Clip, normal = { textColor = new Color(0.65f, 0.85f, 0.9f) }
                };
                spectatorNameStyle = new GUIStyle(spectatorTitleStyle) {
                    fontSize = Mathf.RoundToInt(23f * scale),
                    normal = { textColor = Color.white }
                };
                spectatorHintStyle = new GUIStyle(spectatorTitleStyle) {
                    fontSize = Mathf.RoundToInt(13f * scale), wordWrap = true,
                    normal = { textColor = new Color(0.85f, 0.85f, 0.85f) }
                };
                spectatorButtonStyle = new GUIStyle(GUI.skin.button) {
                    font = bloodlinkFont,
                    fontSize = Mathf.RoundToInt(14f * scale), richText = false
                };
            }

            // Keep the panel inside the safe area. Screen.safeArea is
            // bottom-up, unlike GUI coordinates.
            Rect safe = Screen.safeArea;
            float margin = 16f * scale;
            float width = Mathf.Min(680f * scale, safe.width - margin * 2f);
            // The free-respawn panel is taller (160 vs 134 before scaling).
            float height = (normalMode ? 134f : 160f) * scale;
            // The panel is centered horizontally and sits at the bottom of the safe area unless
            // that would push it above the top. With a full 1080 px safe area and a scale of 1, y
            // = max(16, 1080 - 134 - 16) = 930.
            Rect panel = new Rect(
                safe.x + (safe.width - width) * 0.5f,
                Mathf.Max(Screen.height - safe.yMax + margin, Screen.height - safe.yMin - height - margin),
                width, height);

            // GUI.color is global, so it is saved and restored around the dark background and the
            // top accent line, which is one scale unit thick.
            Color oldColor = GUI.color;
            GUI.color = new Color(0.025f, 0.025f, 0.03f, 0.86f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = new Color(0.8f, 0.9f, 0.95f, 0.75f);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, scale), Texture2D.whiteTexture);
            GUI.color = oldColor;

            float inset = 14f * scale, textX = panel.x + inset, textWidth = panel.width - inset * 2f;
            GUI.Label(new Rect(textX, panel.y + 8f * scale, textWidth, 24f * scale),
                normalMode ? SpectatorText("NORMAL // SPECTATOR", "NORMAL // ESPECTADOR") : SpectatorText("SPECTATOR // FREE RESPAWN", "ESPECTADOR // RESPAWN LIVRE"), spectatorTitleStyle);

            string name = spectator.IsActive ? spectator.FollowedPlayerName : SpectatorText("WAITING FOR THE PARTY", "AGUARDANDO O GRUPO");
            // The name's width is reduced by 96 * scale to leave room for the HP label on the
            // right.
            GUI.Label(new Rect(textX, panel.y + 34f * scale, textWidth - 96f * scale, 30f * scale), name, spectatorNameStyle);
            if (spectator.IsActive)
                GUI.Label(new Rect(panel.xMax - 104f * scale, panel.y + 36f * scale, 90f * scale, 28f * scale),
                    spectator.FollowedPlayerHealth + " HP", spectatorTitleStyle);

            GUI.Label(new Rect(textX, panel.y + 68f * scale, textWidth, 42f * scale),
                normalMode ? SpectatorText("A teammate's next checkpoint revives you. A party wipe restarts the checkpoint.", "O proximo checkpoint de um amigo revive voce. Se todos morrerem, o checkpoint reinicia.") : SpectatorText("Keep spectating, or press R to respawn at any time.", "Continue assistindo ou aperte R para reviver quando quiser."), spectatorHintStyle);

            // Disable the buttons while another UI holds the input.
            float buttonY = panel.yMax - 34f * scale, buttonWidth = 136f * scale;
            bool oldGuiEnabled = GUI.enabled;
            GUI.enabled = oldGuiEnabled && !IsUiInputLocked && spectator.ControlsEnabled;
            // The previous and next buttons appear only when more than one living teammate exists.
            // Otherwise a hint is shown, narrowed by 180 * scale in free-respawn mode so it does
            // not run under the respawn button.
            if (spectator.LivingTeammates > 1)
            {
                if (GUI.Button(new Rect(textX, buttonY, buttonWidth, 26f * scale),
                    SpectatorText("[ PREVIOUS", "[ ANTERIOR"), spectatorButtonStyle)) spectator.SwitchTarget(-1);
                if (GUI.Button(new Rect(textX + buttonWidth + 8f * scale, buttonY, buttonWidth, 26f * scale),
                    SpectatorText("NEXT ]", "PROXIMO ]"), spectatorButtonStyle)) spectator.SwitchTarget(1);
            }
            else GUI.Label(new Rect(textX, buttonY, textWidth - (normalMode ? 0f : 180f * scale), 26f * scale),
                spectator.IsActive ? SpectatorText("[ / ] SWITCH TEAMMATE", "[ / ] TROCAR COMPANHEIRO") : SpectatorText("WAITING FOR A LIVING TEAMMATE", "AGUARDANDO UM COMPANHEIRO VIVO"), spectatorHintStyle);

            // The click event is consumed so no other GUI code acts on it in the same frame.
            if (!normalMode && GUI.Button(new Rect(panel.xMax - 178f * scale, buttonY, 164f * scale, 26f * scale),
                SpectatorText("RESPAWN [R]", "REVIVER [R]"), spectatorButtonStyle)) { RequestSpectatorRespawn(); if (Event.current != null) Event.current.Use(); }
            // GUI.enabled is global, so its earlier value is restored for later GUI code.
            GUI.enabled = oldGuiEnabled;
        }

        /// <summary>
        /// Resets both the received and the published destination. Because nextDestinationPublished
        /// becomes null, the host's next publish of any scene counts as a change and is sent at
        /// once.
        /// </summary>
        private void ClearNextDestination()
        {
            networkNextDestination = null;
            networkNextDestinationAt = 0f;
            nextDestinationPublished = null;
            nextDestinationLastPublishAt = 0f;
        }

        /// <summary>
        /// Decoding runs before any field is assigned, so a payload that fails to decode is logged
        /// and discarded while the earlier destination stays. The current scene and unscaled time
        /// are stored for freshness checks.
        /// </summary>
        private void ReceiveNextDestination(byte[] payload)
        {
            try
            {
                string scene = NextDestinationCodec.Decode(payload);
                networkNextDestination = scene;
                networkNextDestinationScene = SceneHelper.CurrentScene;
                networkNextDestinationAt = Time.unscaledTime;
            }
            catch (Exception ex) { Logger.LogDebug("Discarded invalid next destination: " + ex.Message); }
        }

        /// <summary>
        /// Only a connected host sends, and only when the scene changed or at least 2 seconds have
        /// passed. After a publish at t = 9.0, the same scene is skipped at 10.0 and sent again at
        /// 11.0. State is updated only after a successful broadcast, so a failed send is retried on
        /// the next call.
        /// </summary>
        internal void PublishNextDestination(string scene)
        {
            if (!network.IsConnected || !network.IsHost || string.IsNullOrWhiteSpace(scene)) return;
            bool changed = scene != nextDestinationPublished;
            bool refresh = Time.unscaledTime - nextDestinationLastPublishAt >= 2f;
            if (!changed && !refresh) return;
            try
            {
                network.BroadcastReliable(MessageType.NextDestination, NextDestinationCodec.Encode(scene));
                nextDestinationPublished = scene;
                nextDestinationLastPublishAt = Time.unscaledTime;
            }
            catch (Exception ex) { Logger.LogWarning("Next destination broadcast failed: " + ex.Message); }
        }

        /// <summary>
        /// A destination counts as fresh when its age is at most NextDestinationFreshness seconds,
        /// measured in unscaled time so a time scale of zero does not stop the clock.
        /// </summary>
        private static bool DestinationFresh(float receivedAt) =>
            Time.unscaledTime - receivedAt <= NextDestinationFreshness;
    }
}
