/*
 * Draws and drives the plugin's in-game overlays: a chat box revealed through AnimateChat during
 * gameplay, info panels built from copies of the game's own HUD pieces, and a next-level card
 * placed inside the weapon HUD. It also brings back input, cursor, camera and time scale after a
 * menu or native pause closes. DrawChat runs per frame and only re-lays out its text when the
 * rendered string changes. RequestGameplayInputRestore schedules the repair, and
 * RepairGameplayInputAfterMenu acts on a later frame once the pause routing policy allows a
 * resume. ClearNativeInfoHud destroys the HUD objects and resets the cached references, scales and
 * scene markers.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using System;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Audio;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Anchors and pivot sit at the parent's lower-left corner, so position is an offset from
        /// that corner; rich text and raycasts are off, so raw text shows literally and the label
        /// never takes clicks.
        /// </summary>
        TMP_Text MakeChatText(Transform parent, string name, TMP_FontAsset font, Vector2 position, Vector2 size)
        {
            var t = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            t.transform.SetParent(parent, false);
            var r = t.rectTransform;
            r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
            r.anchoredPosition = position; r.sizeDelta = size;
            t.font = font; t.fontSize = 26f; t.color = Color.white; t.richText = false;
            t.raycastTarget = false; t.enableWordWrapping = true;
            return t;
        }
        /// <summary>
        /// Swaps ASCII angle brackets for fullwidth lookalikes, so chat text cannot open or close
        /// TMP rich-text tags once the history label turns rich text on for its colour tags.
        /// </summary>
        static string ChatEscape(string text) => text.Replace("<", "＜").Replace(">", "＞");
        void DrawChat()
        {
            EnsureChatHud();
            if (chatHud == null) return;
            // Chat shows only with a source that has a room, and with no panel or loading overlay
            // taking input; otherwise the reveal resets to zero and the HUD hides, so the next
            // showing starts closed.
            bool gameplay = !(chatSource == null || !chatSource.HasRoom || showPanel || loadingOverlayInputActive);
            if (!gameplay) { chatReveal = 0f; chatHud.gameObject.SetActive(false); return; }
            // Visible while typing or while any line is younger than ChatDisplaySeconds; unscaled
            // time keeps expiry running through pauses and slow motion.
            bool visible = chatTyping || chatLines.Any(l => Time.unscaledTime - l.At <= ChatDisplaySeconds);
            AnimateChat(visible);
            // AnimateChat moves chatReveal toward the visible state; once it is fully closed
            // nothing else needs updating.
            if (chatReveal <= 0f) return;
            // Typing lists every line; otherwise only unexpired lines, coloured red for system,
            // white for local and orange for others. When hidden, the last rendered string is
            // reused so the box keeps its text while it animates shut.
            string textValue = visible
                ? string.Join("\n", chatLines.Where(l => chatTyping || Time.unscaledTime - l.At <= ChatDisplaySeconds).Select(l => "<color=" + (l.System ? "#FF0000" : l.Local ? "#FFFFFF" : "#FF801F") + ">" + ChatEscape(l.Text) + "</color>"))
                : chatRenderedHistory;
            // Text and layout are rebuilt only on a dirty flag or a changed string, not every
            // frame.
            if (chatHistoryDirty || textValue != chatRenderedHistory)
            {
                chatHistoryDirty = false;
                chatRenderedHistory = textValue;
                chatHistory.richText = true;
                chatHistory.text = textValue;
                // Height is never below the viewport, so maxScroll below is zero when the text
                // fits; 4 units pad the measured height.
                float height = Mathf.Max(chatViewport.rect.height, chatHistory.GetPreferredValues(textValue, ChatTextWidth, 0f).y + 4f);
                chatHistory.rectTransform.sizeDelta = new Vector2(ChatTextWidth, height);
            }
            // chatScroll scales the overflow: content 500 tall in a 300 viewport gives maxScroll
            // 200, and chatScroll 0.5 lifts the history by 100.
            float maxScroll = Mathf.Max(0f, chatHistory.rectTransform.sizeDelta.y - chatViewport.rect.height);
            chatHistory.rectTransform.anchoredPosition = new Vector2(0f, maxScroll * chatScroll);
            float trackHeight = chatScrollTrack.rect.height;
            // Handle length follows the visible fraction, clamped to 32 and track minus 8: track
            // 200, viewport 300, content 600 gives 100.
            float handle = Mathf.Clamp(trackHeight * chatViewport.rect.height / chatHistory.rectTransform.sizeDelta.y, 32f, trackHeight - 8f);
            chatScrollHandle.sizeDelta = new Vector2(14f, handle);
            // With those numbers the handle bottom sits at 4 + 92 × (1 − chatScroll): 4 at
            // chatScroll 1, 96 at 0.
            chatScrollHandle.anchoredPosition = new Vector2(4f, 4f + (trackHeight - 8f - handle) * (1f - chatScroll));
            // While typing, the prompt is Portuguese when the language is pt-BR and English
            // otherwise; when idle it shows the chat key.
            chatPlaceholder.text = chatTyping ? (languageConfig != null && languageConfig.Value == "pt-BR" ? "ESCREVA AQUI..." : "WRITE HERE...") : "[" + chatKeyConfig.Value.ToString().ToUpperInvariant() + "]  CHAT";
            chatPlaceholder.gameObject.SetActive(!chatTyping || chatDraft.Length == 0);
            chatDraftLabel.gameObject.SetActive(chatTyping && chatDraft.Length != 0);
            if (chatTyping && chatDraft.Length != 0)
            {
                string draft = chatDraft;
                while (draft.Length > 1 && chatDraftLabel.GetPreferredValues(draft + "_", 10000f, 0f).x > 578f) draft = draft.Substring(1);
                // The cursor blinks by the parity of half-seconds of unscaled time.
                chatDraftLabel.text = draft + (Mathf.FloorToInt(Time.unscaledTime * 2f) % 2 == 0 ? "_" : "");
            }
        }
        /// <summary>
        /// Restore is deferred to the next frame; RepairGameplayInputAfterMenu ignores it until
        /// then.
        /// </summary>
        void RequestGameplayInputRestore() { inputRestoreFrame = Time.frameCount + 1; }
        void RepairGameplayInputAfterMenu()
        {
            // Cinema camera and replays own input, so no restore runs while they are active.
            if (cinemaCamera != null || replayActive || replayLoading) return;
            // A negative frame means nothing is pending.
            if (inputRestoreFrame < 0 || Time.frameCount < inputRestoreFrame) return;
            // Prefers the OptionsManager captured when the native resume was requested and falls
            // back to the live singleton.
            OptionsManager opportunisticSource = nativeResumeSource;
            if (opportunisticSource == null)
                MonoSingleton<OptionsManager>.TryGetInstance(out opportunisticSource);
            // If the policy refuses (overlay or chat open, game paused, frozen, main menu or
            // loading), the request stays pending and is retried on a later call.
            if (!NativePauseRoutingPolicy.CanResume(showPanel || loadingOverlayInputActive || chatTyping,
                opportunisticSource != null && opportunisticSource.paused,
                opportunisticSource != null && opportunisticSource.frozen,
                opportunisticSource != null && opportunisticSource.mainMenu,
                SceneLoadPatch.IsGameLoading || SceneLoadPatch.IsTransitionInProgress)) return;

            // Cleared before acting, so each request restores at most once.
            inputRestoreFrame = -1;
            // Terminal input is handed back only when the terminal canvas is closed.
            if (terminalCanvas == null || !terminalCanvas.activeSelf) RestoreTerminalInput();
            EnforceMultiplayerPanelInputStatePatch.Restore(GameStateManager.Instance, false, false, true);
            // The rest only runs for a native pause resume; the flag and source are cleared first,
            // so it won't repeat even if no state manager exists.
            if (!nativeResumeRequested) return;
            nativeResumeRequested = false;
            nativeResumeSource = null;
            bool renderTargetsRestored = RestoreNativeRenderTargets();
            GameStateManager stateManager = GameStateManager.Instance;
            if (stateManager == null) return;

            // The pause state is popped only when the pause menu is no longer shown, so an open
            // game pause menu keeps its state.
            if (stateManager.IsStateActive("pause"))
            {
                bool sourceStillPaused = opportunisticSource != null && opportunisticSource.pauseMenu != null && opportunisticSource.pauseMenu.activeInHierarchy;
                if (!sourceStillPaused) stateManager.PopState("pause");
            }
            // Locks are cleared and EvaluateState may set them again; the steps below read the
            // evaluated flags.
            stateManager.PlayerInputLocked = false;
            stateManager.CameraLocked = false;
            stateManager.CursorLocked = true;
            stateManager.EvaluateState();

            // A dead, inactive or finished player is not re-enabled.
            if (localPlayer == null || localPlayer.dead || !localPlayer.activated || localPlayer.levelOver) return;
            if (!stateManager.PlayerInputLocked)
            {
                if (MonoSingleton<InputManager>.TryGetInstance(out InputManager inputManager) && inputManager.InputSource != null)
                    inputManager.InputSource.Enable();
                localPlayer.enabled = true;
            }
            if (!stateManager.CameraLocked && localPlayer.cc != null) localPlayer.cc.activated = true;
            // Time scale is rebuilt only when frozen at zero, the time controller owns it, and no
            // stop is running.
            if (Time.timeScale <= 0f && !stateManager.PlayerInputLocked
                && MonoSingleton<TimeController>.TryGetInstance(out TimeController timeController)
                && timeController.controlTimeScale && timeController.currentStop <= 0f)
            {
                float restored = timeController.timeScale * timeController.timeScaleModifier;
                // A non-positive, NaN or infinite product is rejected, leaving time scale at zero
                // instead of invalid.
                if (restored > 0f && !float.IsNaN(restored) && !float.IsInfinity(restored)) Time.timeScale = restored;
            }
            // Cursor lock and visibility follow the final state manager flag.
            Cursor.lockState = stateManager.CursorLocked ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !stateManager.CursorLocked;
            Logger.LogInfo("Native pause resumed: paused=" + (opportunisticSource != null && opportunisticSource.paused) + ", time=" + Time.timeScale + ", playerLock=" + stateManager.PlayerInputLocked + ", cameraLock=" + stateManager.CameraLocked + ", renderTargets=" + renderTargetsRestored + ".");
        }
        /// <summary>
        /// Nulls every HUD reference, so checks such as the one in LayoutNativeNextCard treat the
        /// HUD as absent until it is rebuilt.
        /// </summary>
        void ClearNativeInfoHud()
        {
            // The next card lives under the game's gun canvas rather than the info canvas, so it
            // is destroyed separately.
            if (nativeNextPanel != null) Destroy(nativeNextPanel.gameObject); if (nativeInfoCanvas != null) Destroy(nativeInfoCanvas.gameObject);
            nativeStatusPanel = nativeNextPanel = nativeNextImage = null;
            nativeStatusTitle = nativeStatusDetail = nativeNextTitle = nativeNextName = nativeNextState = null;
            nativeNextCardRect = nativeNextGunRect = nativeNextSpeedRect = nativeNextHealthRect = null;
            nativeInfoCanvas = null; nativeCanvasRect = null; nativeHudCamera = null; nativeHudLayer = -1;
            nativeUnitScale = 1f; nativeFitFov = nativeFitAspect = nativeFitScale = -1f; nativeFriends.Clear(); nativeLabelSizes.Clear(); nativeFriendSource = null;
            nativeHealthTemplate = null; nativePanelTemplate = null; nativeInfoFont = null;
            nativeBobPhase = 0f; nativeBobOffset = Vector3.zero;
            nativeInfoScene = -1; nextLevelPreview = null; nextLevelScene = nextLevelNumber = nextLevelName = null; nextLevelRefreshAt = 0f;
        }
        /// <summary>
        /// Depth-first, covering the root and all descendants.
        /// </summary>
        static void SetLayerRecursive(Transform root, int layer) { root.gameObject.layer=layer; for(int i=0;i<root.childCount;i++) SetLayerRecursive(root.GetChild(i),layer); }
        /// <summary>
        /// Stretches a new rect between the min and max anchor fractions with zero offsets, unit
        /// scale and identity rotation, on the HUD layer when one is known.
        /// </summary>
        RectTransform WorldAnchor(Transform parent, string name, Vector2 min, Vector2 max)
        {
            var anchor = new GameObject(name, typeof(RectTransform)); anchor.transform.SetParent(parent, false);
            if (nativeHudLayer >= 0) anchor.layer = nativeHudLayer;
            var rect = (RectTransform)anchor.transform; rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity; return rect;
        }
        /// <summary>
        /// Copies the panel template under an inactive guard, so the copy's scripts never wake
        /// before they are removed; only Graphic behaviours survive, children are cleared, and the
        /// copy fills the anchor. The guard is destroyed even if copying throws. Without a template
        /// a flat translucent grey image is used.
        /// </summary>
        Image NativeWorldPanel(Transform parent, string title, Vector2 min, Vector2 max)
        {
            var root = WorldAnchor(parent, title, min, max);
            Image image;
            if (nativePanelTemplate != null)
            {
                var guard = new GameObject("Native HUD copy guard"); guard.SetActive(false);
                try
                {
                    var copy = Instantiate(nativePanelTemplate.gameObject, guard.transform, false);
                    foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) if (!(behaviour is Graphic)) DestroyImmediate(behaviour);
                    for (int i = copy.transform.childCount - 1; i >= 0; i--) DestroyImmediate(copy.transform.GetChild(i).gameObject);
                    image = copy.GetComponent<Image>(); if (image == null) image = copy.AddComponent<Image>();
                    copy.transform.SetParent(root, false);
                    if (nativeHudLayer >= 0) SetLayerRecursive(copy.transform, nativeHudLayer);
                    var copyRect = (RectTransform)copy.transform; copyRect.anchorMin = Vector2.zero; copyRect.anchorMax = Vector2.one; copyRect.offsetMin = copyRect.offsetMax = Vector2.zero;
                    copyRect.localScale = Vector3.one; copyRect.localRotation = Quaternion.identity; copy.name = title + " frame";
                }
                finally { Destroy(guard); }
            }
            else { image = root.gameObject.AddComponent<Image>(); image.color = new Color(.24f,.24f,.25f,.78f); }
            image.raycastTarget = false; return image;
        }
        /// <summary>
        /// Font size is px times nativeUnitScale, and the unscaled px is recorded per label in
        /// nativeLabelSizes.
        /// </summary>
        TMP_Text NativeWorldLabel(Transform parent, string value, Vector2 min, Vector2 max, float px, TMP_FontAsset font, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
        {
            var text = WorldAnchor(parent, "Label", min, max).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font; text.text = value; text.fontSize = px * nativeUnitScale; text.color = Color.white;
            text.enableWordWrapping = false; text.overflowMode = TextOverflowModes.Ellipsis; text.alignment = alignment; text.raycastTarget = false; text.margin = Vector4.zero;
            nativeLabelSizes[text] = px; return text;
        }
        /// <summary>
        /// Like NativeWorldLabel, but with a fixed size that isn't recorded, and pushed to z −0.1
        /// to sit in front of the card background.
        /// </summary>
        TMP_Text NativeCardLabel(Transform parent, string value, Vector2 min, Vector2 max, float px, TMP_FontAsset font, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
        {
            var rect = WorldAnchor(parent, "Label", min, max); var p = rect.localPosition; p.z = -0.1f; rect.localPosition = p;
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font; text.text = value; text.fontSize = px; text.color = Color.white;
            text.enableWordWrapping = false; text.overflowMode = TextOverflowModes.Ellipsis; text.alignment = alignment; text.raycastTarget = false; text.margin = Vector4.zero;
            return text;
        }
        /// <summary>
        /// Builds the card inside the game's gun canvas: bottom-centre pivot, the weapon icon's
        /// scale, 48 tall, and at least 120 or the icon's width wide.
        /// </summary>
        void CreateNativeNextCard(HudController hud)
        {
            if (hud == null || hud.gunCanvas == null || hud.weaponIcon == null) return;
            var parent = hud.gunCanvas.transform as RectTransform;
            var guns = hud.weaponIcon.transform as RectTransform;
            if (parent == null || guns == null) return;
            var card = new GameObject("Next level / native weapon HUD copy", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)card.transform; rect.SetParent(parent, false);
            if (nativeHudLayer >= 0) SetLayerRecursive(rect, nativeHudLayer);
            rect.anchorMin = rect.anchorMax = Vector2.zero; rect.pivot = new Vector2(.5f, 0f); rect.localRotation = Quaternion.identity; rect.localScale = guns.localScale;
            rect.sizeDelta = new Vector2(Mathf.Max(120f, guns.rect.width), 48f);
            var background = card.GetComponent<Image>();
            // Background styling is copied from the speedometer image, else the panel template,
            // else translucent black.
            var sharedBackground = hud.speedometer != null ? hud.speedometer.GetComponent<Image>() : null;
            if (sharedBackground == null) sharedBackground = nativePanelTemplate;
            if (sharedBackground != null && sharedBackground.sprite != null)
            {
                background.sprite = sharedBackground.sprite; background.material = sharedBackground.material; background.type = sharedBackground.type;
                background.color = sharedBackground.color; background.preserveAspect = sharedBackground.preserveAspect; background.fillCenter = sharedBackground.fillCenter;
                background.fillMethod = sharedBackground.fillMethod; background.fillOrigin = sharedBackground.fillOrigin; background.fillAmount = sharedBackground.fillAmount;
                background.pixelsPerUnitMultiplier = sharedBackground.pixelsPerUnitMultiplier;
            }
            else background.color = new Color(0f,0f,0f,.49f);
            background.raycastTarget = false;
            // The card is appended to the HUD's own background array alongside the game's
            // backgrounds.
            if (hud.hudBackgrounds != null) hud.hudBackgrounds = hud.hudBackgrounds.Concat(new[] { background }).ToArray();
            nativeNextPanel = background; nativeNextCardRect = rect; nativeNextGunRect = guns;
            nativeNextSpeedRect = hud.speedometer != null ? hud.speedometer.rect : null;
            Transform health = nativeHealthTemplate != null ? nativeHealthTemplate.transform : null;
            while (health != null && health.parent != null && health.parent != parent) health = health.parent;
            nativeNextHealthRect = health != null && health.parent == parent ? health as RectTransform : null;
            // Preview fills the left quarter; title, name and state labels stack to its right at
            // 14, 11 and 9 px.
            var previewRect = WorldAnchor(rect, "Level preview", new Vector2(.028f,.10f), new Vector2(.26f,.90f));
            var pp = previewRect.localPosition; pp.z = -0.1f; previewRect.localPosition = pp;
            nativeNextImage = previewRect.gameObject.AddComponent<Image>(); nativeNextImage.preserveAspect = true; nativeNextImage.raycastTarget = false; nativeNextImage.color = Color.white;
            nativeNextTitle = NativeCardLabel(rect, "", new Vector2(.29f,.52f), new Vector2(.99f,.90f), 14f, nativeInfoFont);
            nativeNextName = NativeCardLabel(rect, "", new Vector2(.29f,.26f), new Vector2(.99f,.55f), 11f, nativeInfoFont);
            nativeNextState = NativeCardLabel(rect, "", new Vector2(.29f,.02f), new Vector2(.99f,.27f), 9f, nativeInfoFont);
            // Labels share the health text's material so they render like it.
            if (nativeHealthTemplate != null && nativeHealthTemplate.hpText != null && nativeHealthTemplate.hpText.fontSharedMaterial != null)
            {
                var sharedMaterial = nativeHealthTemplate.hpText.fontSharedMaterial; nativeNextTitle.fontSharedMaterial = sharedMaterial;
                nativeNextName.fontSharedMaterial = sharedMaterial; nativeNextState.fontSharedMaterial = sharedMaterial;
            }
            LayoutNativeNextCard();
        }
        void LayoutNativeNextCard()
        {
            if (nativeNextCardRect == null || nativeNextGunRect == null) return;
            // Card centre x is the icon's anchored x plus half its scaled width.
            float runX = nativeNextGunRect.anchoredPosition.x + nativeNextGunRect.rect.width * nativeNextGunRect.localScale.x * .5f;
            float bottom = 0f;
            // Card bottom is the highest top edge among the active weapon icon, speedometer and
            // health rects: icon at y 20, height 100, scale 0.5 gives 70; a speedometer top of 90
            // wins.
            if (nativeNextGunRect.gameObject.activeInHierarchy)
                bottom = nativeNextGunRect.anchoredPosition.y + nativeNextGunRect.rect.height * nativeNextGunRect.localScale.y;
            if (nativeNextSpeedRect != null && nativeNextSpeedRect.gameObject.activeInHierarchy)
                bottom = Mathf.Max(bottom, nativeNextSpeedRect.anchoredPosition.y + nativeNextSpeedRect.rect.height * nativeNextSpeedRect.localScale.y);
            if (nativeNextHealthRect != null && nativeNextHealthRect.gameObject.activeInHierarchy)
                bottom = Mathf.Max(bottom, nativeNextHealthRect.anchoredPosition.y + nativeNextHealthRect.rect.height * nativeNextHealthRect.localScale.y);
            // A 12-unit gap separates the card from that edge, so 90 becomes 102.
            nativeNextCardRect.anchoredPosition = new Vector2(runX, bottom + 12f);
            var p = nativeNextCardRect.localPosition;
            // Depth is taken from the speedometer, or 45 without one.
            p.z = nativeNextSpeedRect != null ? nativeNextSpeedRect.localPosition.z : 45f;
            nativeNextCardRect.localPosition = p;
        }
    }
}
