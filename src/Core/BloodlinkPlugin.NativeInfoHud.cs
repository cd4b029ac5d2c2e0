/*
 * Builds and drives a world-space information HUD that floats in front of the game's HUD camera,
 * plus the level-sync and checkpoint-restart overlays on the terminal canvas. EnsureNativeInfoHud
 * copies the font, layer and a panel sprite from the game's own health bar and weapon frame, then
 * creates the canvas, status panel and next-level card. FitNativePanels sizes the canvas to the
 * camera frustum whenever field of view, aspect or camera scale change. UpdateNativeInfoHud runs
 * every frame: it toggles visibility, applies a walking bob, and at 10 Hz refreshes status text,
 * the next-level card and one health card per other player from network or replay snapshots.
 * UpdateNativeReadiness decides which terminal overlay is visible and who owns input, and
 * RestoreNativeRenderTargets rebinds the post-process cameras' render buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using UIImage = UnityEngine.UI.Image;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    #region Native information HUD
    /// <summary>
    /// Rebuilds only when the canvas is gone or the active scene handle differs from the one it was
    /// built for. Attempts are limited to one per second, and any previous HUD is cleared before a
    /// new build.
    /// </summary>
    private void EnsureNativeInfoHud()
    {
        int sceneHandle = SceneManager.GetActiveScene().handle;
        if (nativeInfoCanvas && nativeInfoScene == sceneHandle) return;
        if (Time.unscaledTime < nativeInfoRetry) return;
        // The retry time is set before any check can fail, so a missing HUD controller or camera
        // costs one attempt per second rather than one per frame.
        nativeInfoRetry = Time.unscaledTime + 1f;
        ClearNativeInfoHud();

        HudController controller = HudController.Instance;
        if (!controller || !controller.gunCanvas || !MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out PostProcessV2_Handler post) || !post || !post.hudCam)
            return;
        Camera hudCamera = post.hudCam;
        Canvas hudCanvas = controller.gunCanvas.GetComponent<Canvas>();
        if (!hudCanvas) return;

        // The template health bar must be active, not the anti-HP variant, have at least one live
        // slider, and sit under the gun canvas itself rather than a nested canvas.
        nativeHealthTemplate = controller.gunCanvas.GetComponentsInChildren<HealthBar>(true)
            .FirstOrDefault(h => h.gameObject.activeInHierarchy && !h.antiHpText && h.hpSliders?.Any(slider => slider) == true
                && h.GetComponentInParent<Canvas>(true) == hudCanvas);
        if (!nativeHealthTemplate) return;

        // The scene handle is recorded only after a template is found, so a failed build leaves
        // the next call free to try again.
        nativeInfoScene = sceneHandle;
        nativeHudCamera = hudCamera;
        // Distance is the gun canvas's depth in camera space. A depth of 0.3 uses the fallback
        // constant, and a depth of 200 with a far clip of 100 is clamped to 90, keeping the canvas
        // inside the frustum.
        float distance = hudCamera.transform.InverseTransformPoint(controller.gunCanvas.transform.position).z;
        float farClip = hudCamera.farClipPlane;
        if (float.IsNaN(farClip) || farClip < 1f) farClip = 100f;
        nativeCanvasDistance = float.IsNaN(distance) || distance < 0.5f ? NativeCanvasFallbackDistance : Mathf.Clamp(distance, 0.5f, Mathf.Max(0.5f, farClip * 0.9f));
        nativeHudLayer = nativeHealthTemplate.gameObject.layer;
        nativeInfoFont = nativeHealthTemplate.hpText ? nativeHealthTemplate.hpText.font : terminalFont;

        WeaponHUD weapon = controller.gunCanvas.GetComponentsInChildren<WeaponHUD>(true).FirstOrDefault(w => w.gameObject.activeInHierarchy);
        if (weapon && weapon.transform.parent)
        {
            // Takes the first sprite image beside the weapon HUD whose name contains "background",
            // "frame" or "back", ignoring case. Failing that, it uses the nearest image on the
            // weapon's ancestors.
            UIImage[] parentImages = weapon.transform.parent.GetComponentsInChildren<UIImage>(true);
            nativePanelTemplate = parentImages.FirstOrDefault(i => i.gameObject != weapon.gameObject && i.sprite
                && (i.name.ToLowerInvariant().Contains("background") || i.name.ToLowerInvariant().Contains("frame") || i.name.ToLowerInvariant().Contains("back")));
            if (!nativePanelTemplate)
                nativePanelTemplate = weapon.GetComponentsInParent<UIImage>(true).FirstOrDefault(i => i.gameObject != weapon.gameObject);
        }

        // Parenting without keeping world position makes the root's local transform
        // camera-relative, so the canvas follows the HUD camera.
        GameObject root = new("Bloodlink 3D information HUD", typeof(RectTransform), typeof(Canvas));
        root.transform.SetParent(hudCamera.transform, false);
        root.layer = nativeHudLayer;
        SetLayerRecursive(root.transform, nativeHudLayer);
        nativeInfoCanvas = root.GetComponent<Canvas>();
        nativeInfoCanvas.renderMode = RenderMode.WorldSpace;
        nativeInfoCanvas.worldCamera = hudCamera;
        // Drawn ten sorting steps above the game's gun canvas.
        nativeInfoCanvas.sortingOrder = hudCanvas.sortingOrder + 10;
        nativeCanvasRect = root.transform as RectTransform;
        nativeCanvasRect.localRotation = Quaternion.identity;
        nativeCanvasRect.localScale = Vector3.one;
        FitNativePanels();

        // Anchors are fractions of the canvas, so this panel spans about 0.6% to 29.6% of the
        // width along the top edge.
        nativeStatusPanel = NativeWorldPanel(root.transform, "Bloodlink status / native weapon HUD frame",
            new Vector2(0.006f, 0.958f), new Vector2(0.296f, 0.996f));
        nativeStatusTitle = NativeWorldLabel(nativeStatusPanel.transform, "BLOODLINK", new Vector2(0.030f, 0.080f),
            new Vector2(0.990f, 0.560f), 20, nativeInfoFont, TextAlignmentOptions.MidlineLeft);
        nativeStatusDetail = NativeWorldLabel(nativeStatusPanel.transform, "", new Vector2(0.030f, 0.020f),
            new Vector2(0.990f, 0.460f), 13, nativeInfoFont, TextAlignmentOptions.MidlineLeft);
        CreateNativeNextCard(controller);
        // Zero forces the throttled text refresh to run on the next update.
        nativeInfoNext = 0f;
    }

    /// <summary>
    /// Resizes the canvas only when field of view moves by at least 0.01 or aspect or camera scale
    /// by at least 0.0001. Label fonts and friend cards are rescaled to match.
    /// </summary>
    private void FitNativePanels()
    {
        if (!nativeCanvasRect || !nativeHudCamera) return;
        float nativeFov = nativeHudCamera.fieldOfView;
        float aspect = nativeHudCamera.aspect;
        float cameraScale = nativeHudCamera.transform.lossyScale.x;
        if (Mathf.Abs(nativeFov - nativeFitFov) < 0.01f && Mathf.Abs(aspect - nativeFitAspect) < 0.0001f
            && Mathf.Abs(cameraScale - nativeFitScale) < 0.0001f) return;
        nativeFitFov = nativeFov;
        nativeFitAspect = aspect;
        nativeFitScale = cameraScale;

        NativeHudGeometry.WorldSize(nativeFov, aspect, cameraScale, nativeCanvasDistance, out float width, out float height);
        nativeCanvasRect.sizeDelta = new Vector2(width, height);
        nativeCanvasRect.localPosition = new Vector3(0f, 0f, nativeCanvasDistance);
        // Font sizes are kept in 1080-line reference units. A world height of 2 gives a scale of
        // about 0.00185, so a size-20 label becomes about 0.037.
        nativeUnitScale = height / 1080f;
        foreach (KeyValuePair<TMP_Text, float> label in nativeLabelSizes)
            if (label.Key) label.Key.fontSize = label.Value * nativeUnitScale;
        foreach (NativeFriendView friend in nativeFriends) LayoutNativeFriendCard(friend);
    }

    /// <summary>
    /// Health at or below 30 turns red when colour change is on or the normal colour is white. With
    /// change on, health at or below 50 turns yellow if enabled. For example, hp 40 with change and
    /// yellow on gives yellow, while hp 40 with change off and white normal uses the colour-blind
    /// setting.
    /// </summary>
    private static Color NativeHealthTextColor(float hp, bool change, bool yellow, Color normal)
    {
        if (hp <= 30 && (change || normal == Color.white)) return Color.red;
        if (change) return hp <= 50 && yellow ? Color.yellow : normal;

        // Use the game's configured health text colour when there is no danger state.
        if (normal == Color.white && MonoSingleton<ColorBlindSettings>.TryGetInstance(out ColorBlindSettings colorBlind))
            return colorBlind.GetHudColor(HudColorType.healthText);
        return normal;
    }

    private void UpdateNativeInfoHud()
    {
        Scene scene = SceneManager.GetActiveScene();
        // The menu hides both the canvas and the separately parented next-level panel without
        // building anything.
        if (scene.name == "Main Menu")
        {
            if (nativeInfoCanvas) nativeInfoCanvas.gameObject.SetActive(false);
            if (nativeNextPanel) nativeNextPanel.gameObject.SetActive(false);
            return;
        }
        EnsureNativeInfoHud();
        if (!nativeInfoCanvas) return;
        FitNativePanels();

        // The HUD shows only with a local player and no menu panel, loading overlay, cinema
        // camera, replay loading, hidden replay controls or hidden-UI cheat.
        bool hudActive = localPlayer && !showPanel && !loadingOverlayInputActive
            && !cinemaCamera && !replayLoading && (!replayActive || !replayHideControls)
            && !ULTRAKILL.Cheats.HideUI.Active;
        nativeInfoCanvas.gameObject.SetActive(hudActive);
        if (nativeNextPanel) nativeNextPanel.gameObject.SetActive(hudActive);
        if (hudActive) LayoutNativeNextCard();
        // The status panel is hidden on every pass, whatever hudActive is.
        if (nativeStatusPanel) nativeStatusPanel.gameObject.SetActive(false);
        if (!hudActive) return;
        foreach (NativeFriendView friend in nativeFriends)
            if (friend.Card && nativeFriendSource)
                friend.Card.localRotation = Quaternion.Inverse(nativeCanvasRect.rotation) * nativeFriendSource.rotation;

        // Motion comes from config, defaults to 1 without one, and a value of about 0 disables the
        // bob.
        float motion = hudMotionConfig?.Value ?? 1f;
        Vector3 desiredBob = new(0f, 0f, nativeCanvasDistance);
        // Bob applies only while grounded, alive and with a rigidbody. Otherwise the target offset
        // is zero and the canvas eases back to rest.
        if (motion > 0.001f && localPlayer.gc && localPlayer.gc.onGround && !localPlayer.dead && localPlayer.rb)
        {
            Vector3 horizontal = new(localPlayer.rb.velocity.x, 0f, localPlayer.rb.velocity.z);
            float speed = horizontal.magnitude;
            if (speed > 0.4f)
            {
                // Horizontal speed 8 gives one bob cycle per second. Speed 2 clamps to 0.4 and
                // speed 20 to 1.4.
                float strideScale = Mathf.Clamp(speed / 8f, 0.4f, 1.4f);
                nativeBobPhase += Time.unscaledDeltaTime * strideScale * Mathf.PI * 2f;
                // Amplitude scales with canvas distance relative to 6. Sideways motion runs at
                // half frequency and 0.55 amplitude, so the canvas traces a figure-eight.
                float travel = 0.022f * (nativeCanvasDistance / 6f) * motion;
                desiredBob += new Vector3(Mathf.Cos(nativeBobPhase * 0.5f) * travel * 0.55f,
                    Mathf.Sin(nativeBobPhase) * travel, 0f);
            }
        }
        // The factor 1 - e^(-8·dt) makes smoothing independent of frame rate. At 60 fps it moves
        // about 12.5% of the way per frame.
        nativeBobOffset = Vector3.Lerp(nativeBobOffset, desiredBob - new Vector3(0f, 0f, nativeCanvasDistance),
            1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
        nativeCanvasRect.localPosition = new Vector3(0f, 0f, nativeCanvasDistance) + nativeBobOffset;

        // Everything below runs at most every 0.1 seconds.
        if (Time.unscaledTime < nativeInfoNext) return;
        nativeInfoNext = Time.unscaledTime + 0.1f;
        foreach (NativeFriendView friend in nativeFriends) LayoutNativeFriendCard(friend);

        string leading = replayActive ? "BLOODLINK // REPLAY"
            : network.IsConnected ? network.IsHost ? "BLOODLINK // HOST" : "BLOODLINK // CLIENT"
            : network.IsRunning ? "BLOODLINK // CONNECTING" : "BLOODLINK // OFFLINE";
        if (nativeStatusTitle && nativeStatusTitle.text != leading) nativeStatusTitle.text = leading;
        string detail = replayActive ? (replayPaused ? "PAUSED // " : "PLAYBACK // ") + FormatReplayTime()
            : network.IsConnected ? $"{network.Players.Count} PLAYERS // {network.PingMilliseconds} MS"
            : "F8 RECORD // " + menuKeyConfig.Value + " MENU";
        if (nativeStatusDetail && nativeStatusDetail.text != detail) nativeStatusDetail.text = detail;
        // Next-level data refreshes every 0.5 seconds. Missing values fall back to "?", "UNKNOWN
        // DESTINATION" or empty, and the preview image hides when there is no sprite.
        if (Time.unscaledTime >= nextLevelRefreshAt)
        {
            nextLevelRefreshAt = Time.unscaledTime + 0.5f;
            RefreshNextLevelInfo(replayActive);
            if (nativeNextTitle) nativeNextTitle.text = "NEXT // " + (nextLevelNumber ?? "?");
            if (nativeNextName) nativeNextName.text = nextLevelName ?? "UNKNOWN DESTINATION";
            if (nativeNextState) nativeNextState.text = nextLevelState ?? "";
            if (nativeNextImage)
            {
                nativeNextImage.sprite = nextLevelPreview;
                nativeNextImage.enabled = nextLevelPreview != null;
            }
        }

        // During replay the local id is the viewed player, with negative values treated as 0.
        // Otherwise it is the network's local id.
        uint localId = (uint)(replayActive ? (replayPov >= 0 ? replayPov : 0) : (int)network.LocalPlayerId);
        nativeFriendScratch.Clear();
        // Collects every other player from the current replay frame or the connected session. The
        // list is sorted so card positions stay stable across updates.
        if (replayActive) { if (replayA?.players != null) foreach (var snap in replayA.players) if (snap != null && snap.PlayerId != localId) nativeFriendScratch.Add(snap); }
        else if (network.IsConnected) foreach (PlayerSnapshot snap in network.Players.Values) if (snap != null && snap.PlayerId != localId) nativeFriendScratch.Add(snap);
        nativeFriendScratch.Sort(FriendIdComparison);
        bool shapeChanged = nativeFriends.Count != nativeFriendScratch.Count;
        // Cards are rebuilt only when the count or the id at any position changes. Name or health
        // changes reuse existing cards.
        if (!shapeChanged) for (int i = 0; i < nativeFriendScratch.Count; i++) if (nativeFriends[i].Id != nativeFriendScratch[i].PlayerId) { shapeChanged = true; break; }
        if (shapeChanged)
        {
            // Old name labels are removed from the size table so later fitting does not touch
            // destroyed labels.
            foreach (NativeFriendView old in nativeFriends) { if (old.Name) nativeLabelSizes.Remove(old.Name); if (old.Card) Destroy(old.Card.gameObject); }
            nativeFriends.Clear();
            for (int i = 0; i < nativeFriendScratch.Count; i++)
            {
                NativeFriendView row = new() { Id = nativeFriendScratch[i].PlayerId };
                CreateNativeFriendCard(row, i);
                // If any card fails to build, it destroys the partial card, waits one second and
                // stops. Rows added so far remain, so the count mismatch triggers a full rebuild
                // next time.
                if (!row.Card || !row.Name || row.Binding == null) { if (row.Card) Destroy(row.Card.gameObject); nativeInfoNext = Time.unscaledTime + 1f; return; }
                nativeFriends.Add(row);
                LayoutNativeFriendCard(row);
            }
        }

        for (int i = 0; i < nativeFriends.Count && i < nativeFriendScratch.Count; i++)
        {
            NativeFriendView row = nativeFriends[i];
            PlayerSnapshot snap = nativeFriendScratch[i];
            bool dead = (snap.MovementFlags & PlayerMovementFlags.Dead) != 0;
            // Name text is rewritten only when the name or dead state changes, appending a
            // localized "DEAD" tag.
            if (row.LastPlayerName != snap.PlayerName || row.LastDead != dead)
            {
                row.LastPlayerName = snap.PlayerName;
                row.LastDead = dead;
                row.Name.text = ShortName(snap.PlayerName);
                if (dead) row.Name.text += " // " + Localize("DEAD");
            }
            RefreshNativeFriendFrame(row);

            if (row.Binding == null) continue;
            // Health is truncated and clamped to 0–200, so 150.7 becomes 150 and -5 becomes 0.
            // Sliders and text update only when this integer changes.
            int hp = Mathf.Clamp((int)snap.Health, 0, 200);
            if (row.LastHealth != hp)
            {
                row.LastHealth = hp;
                foreach (Slider slider in row.Binding.hpSliders ?? Array.Empty<Slider>())
                    if (slider) slider.SetValueWithoutNotify(hp);
                foreach (Slider slider in row.Binding.afterImageSliders ?? Array.Empty<Slider>())
                    if (slider) slider.SetValueWithoutNotify(hp);
                if (row.Binding.hpText)
                {
                    row.Binding.hpText.text = hp.ToString();
                    row.Binding.hpText.color = NativeHealthTextColor(hp, row.Binding.changeTextColor, row.Binding.yellowColor, row.Binding.normalTextColor);
                }
            }
            // The anti-HP fill is disabled on every pass for each card.
            if (row.Binding.antiHpSliderFill) row.Binding.antiHpSliderFill.enabled = false;
        }
    }
    #endregion


    /// <summary>
    /// Builds the centered level-sync panel once. The ready button acts only while manual readiness
    /// is allowed, and cancel acts only while a host transition can be cancelled; both then refresh
    /// the panel.
    /// </summary>
    private void BuildNativeReadiness()
    {
        TerminalBounds region = TerminalLayout.Readiness;
        RectTransform root = TerminalRect("Bloodlink level synchronization", terminalCanvas.transform, 0f, 0f, region.Width, region.Height);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
        root.anchoredPosition = Vector2.zero;
        terminalReadinessRoot = root.gameObject;
        root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, terminalOpacity);
        TerminalBorder(root);
        TerminalLabel(root, "BLOODLINK  //  LEVEL SYNC", 24f, 20f, region.Width - 48f, 36f, 24f, true);
        TerminalLine(root, 24f, 66f, region.Width - 48f, new Color(1f, 1f, 1f, 0.65f));
        terminalReadinessStatus = TerminalLabel(root, "", 24f, 82f, region.Width - 48f, 210f, 18f, true);
        TerminalBounds ready = TerminalLayout.ReadyButton;
        terminalReadyButton = TerminalButton(root, "READY", ready.X, ready.Y, ready.Width, ready.Height, () =>
        {
            if (!SceneLoadPatch.CanManuallyReady) return;
            SceneLoadPatch.MarkLocalReady();
            RefreshNativeReadiness();
        });
        TerminalBounds menu = TerminalLayout.ReadyMenuButton;
        TerminalButton(root, "MENU", menu.X, menu.Y, menu.Width, menu.Height, () => SetPanelVisible(true));
        terminalCancelLoadButton = TerminalButton(root, "CANCELAR SINCRONIZAÇÃO", 24f, 372f, 336f, 32f, () =>
        {
            if (SceneLoadPatch.CanCancelHostTransition) SceneLoadPatch.CancelHostTransitionByUser();
            RefreshNativeReadiness();
        });
        TerminalButton(root, "SAIR DA SESSÃO", 380f, 372f, 336f, 32f, ExitReadinessScreen);
    }

    /// <summary>
    /// Updates the loading-overlay input state before redrawing, so input capture matches the
    /// current readiness state.
    /// </summary>
    private void RefreshNativeReadiness()
    {
        SetLoadingOverlayInputState(SceneLoadPatch.ShowReadinessUi);
        UpdateNativeReadiness();
    }

    private void UpdateNativeReadiness()
    {
        if (!NativeTerminalReady) return;
        // While the game is loading, an open menu panel is closed and this pass ends. The next
        // call recomputes visibility.
        if (SceneLoadPatch.IsGameLoading && showPanel)
        {
            SetPanelVisible(false);
            return;
        }
        // Priority is menu panel, then readiness, then checkpoint restart. The restart overlay
        // shows only when neither other overlay does and nothing is loading.
        bool readinessVisible = SceneLoadPatch.ShowReadinessUi && !showPanel;
        bool restartVisible = partyRestartInProgress && !showPanel && !readinessVisible && !SceneLoadPatch.IsGameLoading;
        bool overlayVisible = showPanel || readinessVisible || restartVisible;
        // The restart overlay is built lazily on first need and does not take raycasts, so it
        // never blocks clicks.
        if (restartVisible && !terminalRestartRoot)
        {
            RectTransform root = TerminalRect("Bloodlink checkpoint restoration", terminalCanvas.transform, 0f, 0f, 640f, 150f);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, terminalOpacity);
            root.GetComponent<Image>().raycastTarget = false;
            TerminalBorder(root);
            TerminalLabel(root, "BLOODLINK  //  SMILEOS 2.0", 24f, 16f, 592f, 32f, 24f, true);
            TerminalLine(root, 24f, 55f, 592f, new Color(1f, 1f, 1f, 0.65f));
            terminalRestartStatus = TerminalLabel(root, "", 24f, 72f, 592f, 60f, 20f, true);
            terminalRestartRoot = root.gameObject;
        }
        // Input is captured for the menu panel or readiness screen but not for the restart
        // overlay. It is restored only if it was captured.
        if (showPanel || readinessVisible) CaptureTerminalInput();
        else if (terminalInputCaptured) RestoreTerminalInput();

        if (terminalRestartRoot)
        {
            terminalRestartRoot.SetActive(restartVisible);
            if (restartVisible && Time.unscaledTime >= nextRestartLabel)
            {
                nextRestartLabel = Time.unscaledTime + 0.1f;
                // Refreshed at 10 Hz. The host sees ready counts such as "2/3", and clients see
                // whether they are waiting for the host or restoring the world.
                terminalRestartStatus.text = Localize("RESTARTING CHECKPOINT")
                    + (network.IsHost
                        ? " // " + partyRestartBarrier.ReadyCount + "/" + partyRestartBarrier.Count
                        : partyResetPrepared ? " // WAITING FOR HOST" : " // RESTORING WORLD");
            }
        }

        if (overlayVisible && !terminalCanvas.activeSelf) terminalCanvas.SetActive(true);
        terminalPanel.gameObject.SetActive(showPanel);
        if (readinessVisible)
        {
            // The readiness panel is created on first display, and its status, button state and
            // cancel visibility are refreshed on every call.
            if (!terminalReadinessRoot) BuildNativeReadiness();
            terminalReadinessRoot.SetActive(true);
            terminalReadinessStatus.text = SceneLoadPatch.LoadingStatus;
            terminalReadyButton.interactable = SceneLoadPatch.CanManuallyReady;
            SetTerminalButtonText(terminalReadyButton, SceneLoadPatch.IsLocallyReady ? "READY [OK]" : "READY");
            terminalCancelLoadButton.gameObject.SetActive(SceneLoadPatch.CanCancelHostTransition);
        }
        else if (terminalReadinessRoot) terminalReadinessRoot.SetActive(false);

        // Terminal input is ensured for the panel or readiness screens only. The canvas is
        // deactivated once no overlay is visible.
        if (overlayVisible && !restartVisible) EnsureTerminalInput();
        else if (!overlayVisible && terminalCanvas.activeSelf) terminalCanvas.SetActive(false);
    }

    /// <summary>
    /// Returns false without changing anything unless both cameras, created color and depth
    /// textures, and exactly three buffers exist. Otherwise the main camera renders into the three
    /// buffers and the HUD camera into the main color texture, both sharing one depth buffer.
    /// </summary>
    private static bool RestoreNativeRenderTargets()
    {
        if (!MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out var post)
            || !post || !post.mainCam || !post.hudCam || !post.mainTex || !post.depthBuffer
            || !post.mainTex.IsCreated() || !post.depthBuffer.IsCreated()
            || post.buffers == null || post.buffers.Length != 3)
            return false;
        post.mainCam.SetTargetBuffers(post.buffers, post.depthBuffer.depthBuffer);
        post.hudCam.SetTargetBuffers(post.mainTex.colorBuffer, post.depthBuffer.depthBuffer);
        return true;
    }
}
