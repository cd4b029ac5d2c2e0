/*
 * Draws Bloodlink's IMGUI fallback HUD, which is a connection/replay status panel and a next-level
 * card, but only while no native info canvas exists. It works out the next destination from
 * recorded replay segments, a fresh host broadcast, an active FinalRank, the stock map info or a
 * FinalPit prediction, and publishes it when hosting. It also sizes native teammate cards to the
 * camera's safe viewport and drives the V1 appearance preview with throttled, retryable loading.
 * Terminal input is taken by pausing foreign EventSystems and making the plugin's own current, and
 * it is handed back later. Finally, it applies and broadcasts a walk-speed multiplier to the local
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds two lines of text from mutually exclusive states and paints them over a dark box
        /// with a red left accent. It uses GUI.Label, so it has to run inside an OnGUI pass.
        /// </summary>
        private void DrawBloodlinkStatusPanel()
        {
            // When the native canvas is present it presents this information, so drawing here too
            // would duplicate the panel.
            if (nativeInfoCanvas != null) return;
            // Both style sets are created lazily and must exist before the labels below read
            // replayStatusTitle and replayStatusLine.
            EnsureMenuStyles();
            EnsureReplayStatusStyles();
            bool replay = replayActive || replayLoading;
            bool connected = network.IsConnected, searching = network.IsRunning;
            // State priority is replay, then connected (split into host or client), then a running
            // network that is still searching, then offline. A loading replay therefore reads
            // REPLAY even while a connection attempt runs.
            string state = replay ? "BLOODLINK // REPLAY" :
                connected ? network.IsHost ? "BLOODLINK // HOST" : "BLOODLINK // CLIENT" :
                searching ? "BLOODLINK // CONNECTING" : "BLOODLINK // OFFLINE";
            // When connected, the lobby name is preferred over the room id. For example, with no
            // lobby name and no room id the line reads "ROOM ---  //  3 PLAYERS  //  45 MS", and
            // while searching it shows the raw status text.
            string detail = replay
                ? (replayLoading ? "LOADING RECORDING" : (replayPaused ? "PAUSED" : "PLAYBACK") + "  //  " + FormatReplayTime())
                : connected
                    ? (string.IsNullOrEmpty(network.LobbyName) ? "ROOM " + (CurrentOnlineRoomId ?? "---") : network.LobbyName) +
                      "  //  " + network.Players.Count + " PLAYERS  //  " + network.PingMilliseconds + " MS"
                    : searching
                        ? status
                        : "F8 REPLAY  //  " + menuKeyConfig.Value + " MENU";
            // Width is 28% of the screen, kept between 280 and 430 pixels. At 1920 px, 537.6
            // becomes 430; at 800 px, 224 becomes 280.
            float width = Mathf.Clamp(Screen.width * 0.28f, 280f, 430f);
            Rect panel = new Rect(12f, 12f, width, 52f);
            DrawHudRect(panel, new Color(0.18f, 0.18f, 0.19f, 0.76f));
            DrawHudRect(new Rect(panel.x, panel.y, 3f, panel.height), new Color(0.9f, 0.12f, 0.16f, 0.92f));
            // Both lines go through Localize even though the detail may contain numbers and lobby
            // names.
            GUI.Label(new Rect(panel.x + 13f, panel.y + 5f, panel.width - 20f, 22f), Localize(state), replayStatusTitle);
            GUI.Label(new Rect(panel.x + 13f, panel.y + 27f, panel.width - 20f, 19f), Localize(detail), replayStatusLine);
        }

        /// <summary>
        /// Creates all three styles together, so checking the title style alone is enough to know
        /// they exist. GUI.skin is only valid during OnGUI, which is why this is not done at
        /// startup.
        /// </summary>
        private void EnsureReplayStatusStyles()
        {
            if (replayStatusTitle != null) return;
            // The terminal TMP font's source font file is reused so the IMGUI text matches the
            // terminal. With no terminal font, the style keeps the skin's default font.
            Font font = terminalFont != null ? terminalFont.sourceFontFile : null;
            replayStatusTitle = new GUIStyle(GUI.skin.label)
            { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip,
              font = font, normal = { textColor = Color.white } };
            replayStatusLine = new GUIStyle(GUI.skin.label)
            { fontSize = 11, wordWrap = false, clipping = TextClipping.Clip,
              font = font, normal = { textColor = new Color(0.82f, 0.84f, 0.86f, 1f) } };
            // Derived from the line style, so it inherits its font, clipping and no-wrap settings
            // and only changes size and colour.
            replayStatusSmall = new GUIStyle(replayStatusLine)
            { fontSize = 10, normal = { textColor = new Color(0.72f, 0.74f, 0.76f) } };
        }

        /// <summary>
        /// Clamps the clock into [0, total] so that overshoot or negative time never shows. For
        /// example, total 125.4 s with clock 130 gives "02:05 / 02:05". The "mm" format is the
        /// minutes component, so 3700 s prints "01:40".
        /// </summary>
        private string FormatReplayTime()
        {
            float total = Mathf.Max(0f, ReplayTotalSeconds);
            return TimeSpan.FromSeconds(Mathf.Clamp(ReplayGlobalClock, 0f, total)).ToString(@"mm\:ss") +
                   " / " + TimeSpan.FromSeconds(total).ToString(@"mm\:ss");
        }

        /// <summary>
        /// Sits at y = 72, just below the status panel, which ends at y = 64. It is hidden while
        /// the menu panel is shown, while the loading overlay owns input, or when replay controls
        /// are hidden.
        /// </summary>
        private void DrawNextLevelHud(bool replay)
        {
            if (nativeInfoCanvas != null) return;
            if (showPanel || loadingOverlayInputActive || (replay && replayHideControls)) return;
            // The destination is recomputed at most every 0.5 s of unscaled time, so it keeps
            // refreshing while the game is paused, and the scene queries behind it do not run
            // every GUI event.
            if (Time.unscaledTime >= nextLevelRefreshAt)
            {
                nextLevelRefreshAt = Time.unscaledTime + 0.5f;
                RefreshNextLevelInfo(replay);
            }
            const float x = 12f, y = 72f;
            DrawHudRect(new Rect(x, y, 304f, 82f), new Color(0.18f, 0.18f, 0.19f, 0.76f));
            DrawHudRect(new Rect(x, y, 304f, 1f), new Color(0.9f, 0.12f, 0.16f, 0.9f));
            // A sprite can be a sub-rectangle of an atlas, so its pixel rect is turned into
            // normalized UVs. For example, rect (256, 0, 256, 128) on a 1024×512 texture gives
            // (0.25, 0, 0.25, 0.25).
            if (nextLevelPreview != null)
            {
                Texture2D texture = nextLevelPreview.texture;
                Rect source = nextLevelPreview.textureRect;
                if (texture != null)
                    GUI.DrawTextureWithTexCoords(new Rect(x + 8f, y + 9f, 92f, 62f), texture,
                        new Rect(source.x / texture.width, source.y / texture.height,
                                 source.width / texture.width, source.height / texture.height));
            }
            else
            {
                // When there is no preview sprite, a dark placeholder with a centred "?" fills the
                // same 92×62 slot.
                DrawHudRect(new Rect(x + 8f, y + 9f, 92f, 62f), new Color(0.08f, 0.08f, 0.09f, 0.95f));
                GUI.Label(new Rect(x + 8f, y + 34f, 92f, 20f), "?", replayStatusTitle);
            }
            GUI.Label(new Rect(x + 108f, y + 5f, 188f, 19f), Localize("NEXT LEVEL"), replayStatusSmall);
            // Null or empty number and name fall back to localized placeholders. A replay with no
            // later segment leaves the number null and shows UNKNOWN DESTINATION.
            GUI.Label(new Rect(x + 108f, y + 21f, 188f, 24f), string.IsNullOrEmpty(nextLevelNumber)
                ? Localize("UNKNOWN DESTINATION") : nextLevelNumber, replayStatusTitle);
            GUI.Label(new Rect(x + 108f, y + 42f, 188f, 18f), string.IsNullOrEmpty(nextLevelName)
                ? Localize("NO CONFIRMED DESTINATION") : nextLevelName, replayStatusLine);
            GUI.Label(new Rect(x + 108f, y + 59f, 188f, 16f), Localize(nextLevelState), replayStatusSmall);
        }

        /// <summary>
        /// Resolves the next scene through an ordered chain where each source is tried only if the
        /// earlier ones left the scene empty. Any path that sets a scene also works out its number,
        /// name and, when possible, its preview sprite.
        /// </summary>
        private void RefreshNextLevelInfo(bool replay)
        {
            // The destination panel must be replaceable before any early return.
            nextLevelPreview = null;
            nextLevelScene = null;
            nextLevelNumber = null;
            nextLevelName = null;
            // This is the default provenance text, and the sources below overwrite it when they
            // supply the scene.
            nextLevelState = replay ? "FROM RECORDED SEGMENTS" : "FROM CURRENT PROGRESSION";
            if (replay)
            {
                // A later segment exists only when index + 1 is inside the list. For example, with
                // 3 segments and index 1, segment 2's scene is used; at index 2 the early return
                // below is taken.
                if (replaySegments.Count > replaySegmentIndex + 1)
                {
                    nextLevelScene = replaySegments[replaySegmentIndex + 1].Info.scene;
                    nextLevelState = "NEXT RECORDED SEGMENT";
                }
                else
                {
                    nextLevelName = "NO LATER SEGMENT SAVED";
                    nextLevelState = "END OF RECORDING";
                    // Returns before any fallback, so a replay never borrows the live level's exit
                    // or prediction past its last recorded segment.
                    return;
                }
            }
            else if (network.IsConnected && !network.IsHost && networkNextDestination != null &&
                     networkNextDestinationScene == SceneHelper.CurrentScene &&
                     DestinationFresh(networkNextDestinationAt))
            {
                // Host destination wins over level defaults.
                nextLevelScene = networkNextDestination;
                nextLevelState = "HOST DESTINATION";
            }
            // This is the fallback when neither replay nor host supplied a scene. An active
            // FinalRank target is used unless it is blank or "Main Menu", and after that the stock
            // map's nextSceneName.
            if (string.IsNullOrEmpty(nextLevelScene))
            {
                var rank = NextDestinationFinalRank();
                if (rank != null && !string.IsNullOrWhiteSpace(rank.targetLevelName) &&
                    rank.targetLevelName != "Main Menu")
                    nextLevelScene = rank.targetLevelName;
            }
            if (string.IsNullOrEmpty(nextLevelScene) && StockMapInfo.Instance != null)
            {
                nextLevelScene = StockMapInfo.Instance.nextSceneName;
                nextLevelState = "LEVEL DEFAULT / UNCONFIRMED";
            }
            // Prediction from level exits is live-only. A replay whose segment scene is empty
            // stops at the map default.
            if (!replay && string.IsNullOrWhiteSpace(nextLevelScene))
            {
                nextLevelScene = PredictNextLevel();
                nextLevelState = "PREDICTED / LEVEL EXIT";
            }
            // A host publishes whatever it resolved on each refresh that produced a scene. Clients
            // then take it through the HOST DESTINATION branch while it stays fresh for their
            // current scene.
            if (!replay && network.IsConnected && network.IsHost &&
                !string.IsNullOrEmpty(nextLevelScene))
                PublishNextDestination(nextLevelScene);
            // These two scenes end the run, so they show END with a fixed name instead of a
            // mission label.
            if (nextLevelScene == "Main Menu" || nextLevelScene == "EarlyAccessEnd")
            {
                nextLevelName = Localize(nextLevelScene == "EarlyAccessEnd" ?
                    "END OF AVAILABLE CONTENT" : "RETURN TO MENU");
                nextLevelNumber = "END";
                nextLevelState = "NO NEXT LEVEL";
                return;
            }
            if (string.IsNullOrEmpty(nextLevelScene))
            {
                nextLevelName = Localize("DESTINATION NOT PROVIDED BY THIS LEVEL");
                nextLevelState = replay ? "NO LATER SEGMENT SAVED" : "WAITING FOR HOST/LEVEL EXIT";
                return;
            }
            // A positive value means the scene maps to a catalog mission, which gets a catalog
            // number, name and preview. Otherwise the raw scene name fills both the number and
            // name lines.
            int mission = MissionForScene(nextLevelScene);
            if (mission > 0)
            {
                nextLevelNumber = SecretMissionCatalog.NumberLabel(mission);
                nextLevelName = SecretMissionCatalog.NameLabel(mission);
                // Fetch only the requested missing entries.
                if (!terminalMapSprites.ContainsKey(mission) && Time.unscaledTime >= nextLevelPreviewRetry)
                {
                    // Limits map-sprite capture attempts to one every 10 s per missing mission,
                    // even though refreshes run every 0.5 s.
                    nextLevelPreviewRetry = Time.unscaledTime + 10f;
                    CaptureTerminalMapSprites(false);
                }
                // This lookup comes after the capture call, so an entry added by that call is
                // picked up in the same refresh.
                if (terminalMapSprites.TryGetValue(mission, out Sprite preview))
                    nextLevelPreview = preview;
            }
            else
            {
                nextLevelNumber = nextLevelScene;
                nextLevelName = nextLevelScene;
            }
        }

        /// <summary>
        /// The FinalRank list is cached per scene handle and rescanned on a scene change or every 5
        /// s. It returns the first cached rank that is non-null and active in the hierarchy, or
        /// null if there is none.
        /// </summary>
        private FinalRank NextDestinationFinalRank()
        {
            int sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (destinationRankScene != sceneHandle || Time.unscaledTime >= destinationRankSearch)
            {
                destinationRankScene = sceneHandle;
                destinationRankSearch = Time.unscaledTime + 5f;
                destinationRankBindings = SceneQuery.FindInActiveScene<FinalRank>(true);
            }
            foreach (var rank in destinationRankBindings)
                if (rank != null && rank.gameObject.activeInHierarchy)
                    return rank;
            return null;
        }

        /// <summary>
        /// Live-only next-scene guess. It rescans FinalPits on a scene change or every 2 s. It
        /// keeps pits in the active scene that are not fake ends and not checkpoint backups, and
        /// maps blank targets to null and others to sanitized paths.
        /// </summary>
        private string PredictNextLevel()
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (predictionSceneHandle != scene.handle || Time.unscaledTime >= predictionScanAt)
            {
                predictionSceneHandle = scene.handle;
                predictionScanAt = Time.unscaledTime + 2f;
                predictionPits = SceneQuery.Find<FinalPit>(true);
            }
            IEnumerable<string> targets = predictionPits
                .Where(pit => pit != null && pit.gameObject.scene == scene && !pit.fakeEnd &&
                              !SceneObjectIdentity.IsCheckpointBackup(pit.transform))
                .Select(pit => string.IsNullOrWhiteSpace(pit.targetLevelName)
                    ? null
                    : SceneHelper.SanitizeLevelPath(pit.targetLevelName));
            // The runtime pit targets are tried first. If the selector returns null, it falls back
            // to the authored target list for the current scene.
            string runtime = UI.NextLevelPrediction.Select(
                SceneHelper.CurrentScene, targets);
            return runtime ?? UI.NextLevelPrediction.Select(
                SceneHelper.CurrentScene,
                UI.NextLevelPrediction.AuthoredTargets(SceneHelper.CurrentScene));
        }

        /// <summary>
        /// Compares the sanitized path with each available mission's catalog scene name. The first
        /// match in availableMissions order wins, and -1 is returned for empty input or no match.
        /// </summary>
        private static int MissionForScene(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return -1;
            scene = SceneHelper.SanitizeLevelPath(scene);
            foreach (int candidate in availableMissions)
                if (SecretMissionCatalog.SceneName(candidate) == scene) return candidate;
            return -1;
        }

        /// <summary>
        /// Accepts a scene name for use as a destination. Blank names, names over 128 characters
        /// after sanitizing, and "DontDestroyOnLoad" are rejected. Known missions and special
        /// scenes pass, and otherwise any Addressables locator must resolve at least one location.
        /// </summary>
        internal bool AuthorizesSceneDestination(string scene)
        {
            if (string.IsNullOrWhiteSpace(scene)) return false;
            scene = SceneHelper.SanitizeLevelPath(scene);
            if (scene.Length > 128 || scene == "DontDestroyOnLoad") return false;
            // The catalog check runs before the singleton and Addressables lookups, so mission
            // scenes never depend on them.
            if (MissionForScene(scene) > 0) return true;
            try
            {
                SceneHelper helper = MonoSingleton<SceneHelper>.Instance;
                if (helper != null && helper.IsSceneSpecial(scene)) return true;
                return UnityEngine.AddressableAssets.Addressables.ResourceLocators.Any(locator =>
                    locator.Locate(scene, null, out var locations) && locations.Count > 0);
            }
            catch (Exception error)
            {
                // Any exception from the lookups counts as "not authorized" and is only logged at
                // debug level.
                Logger.LogDebug("Scene destination check failed: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Places one teammate card inside its slot box within the usable area, which is the camera
        /// pixel rect intersected with the safe area. For example, pixel (0, 0, 1920, 1080) with
        /// safe area (0, 0, 1800, 1080) gives a usable width of 1800.
        /// </summary>
        private void FitNativeFriendToScreen(NativeFriendView view)
        {
            if (nativeHudCamera == null || view.Graphics == null || nativeCanvasRect == null) return;
            Rect pixel = nativeHudCamera.pixelRect;
            if (pixel.width <= 0f || pixel.height <= 0f) return;
            Rect safe = Screen.safeArea;
            Rect usable = Rect.MinMaxRect(
                Mathf.Max(pixel.xMin, safe.xMin), Mathf.Max(pixel.yMin, safe.yMin),
                Mathf.Min(pixel.xMax, safe.xMax), Mathf.Min(pixel.yMax, safe.yMax));
            // If the intersection is empty, for example when the safe area lies outside the camera
            // rect, the whole camera rect is used.
            if (usable.width <= 0f || usable.height <= 0f) usable = pixel;

            // The slot count is at least Slot + 1, so the geometry always has room for this view's
            // slot even if the friends list is shorter.
            UI.NativeHudGeometry.TeammateBox(
                usable.width, usable.height, view.Slot,
                Mathf.Max(nativeFriends.Count, view.Slot + 1),
                out float relativeX, out float relativeY, out float width, out float height);
            // Converts the box to viewport fractions of the camera rect. For example, usable.x 0
            // plus relativeX 960 over width 1920 gives 0.5.
            Rect target = new Rect(
                (usable.x + relativeX - pixel.x) / pixel.width,
                (usable.y + relativeY - pixel.y) / pixel.height,
                width / pixel.width, height / pixel.height);

            // Keeps the projection depth between the near clip plane + 0.1 and 90% of the far
            // plane, so the unprojected points stay inside the frustum.
            float distance = Mathf.Clamp(nativeCanvasDistance,
                nativeHudCamera.nearClipPlane + 0.1f, nativeHudCamera.farClipPlane * 0.9f);
            Vector3 localMin = nativeCanvasRect.InverseTransformPoint(
                nativeHudCamera.ViewportToWorldPoint(new Vector3(target.xMin, target.yMin, distance)));
            Vector3 localMax = nativeCanvasRect.InverseTransformPoint(
                nativeHudCamera.ViewportToWorldPoint(new Vector3(target.xMax, target.yMax, distance)));
            // Pivot (0, 1) is the top-left corner, and the card is placed at the target's xMin and
            // yMax, because viewport y grows upward.
            view.Card.anchorMin = view.Card.anchorMax = new Vector2(0.5f, 0.5f);
            view.Card.pivot = new Vector2(0f, 1f);
            view.Card.sizeDelta = new Vector2(Mathf.Abs(localMax.x - localMin.x), Mathf.Abs(localMax.y - localMin.y));
            view.Card.localScale = Vector3.one;
            view.Card.position = nativeHudCamera.ViewportToWorldPoint(
                new Vector3(target.xMin, target.yMax, distance));

            // The health panel is scaled to fit the card width and 68% of its height, then
            // anchored 32% of the height down. Its z is set to 0 so it stays on the card's plane.
            float healthScale = UI.NativeHudGeometry.FitPanel(
                view.SourceWidth, view.SourceHeight,
                view.SourceScale.x, view.SourceScale.y,
                view.Card.rect.width, view.Card.rect.height * 0.68f);
            view.HealthRect.localScale = view.SourceScale * healthScale;
            view.HealthRect.anchoredPosition = new Vector2(0f, -view.Card.rect.height * 0.32f);
            Vector3 healthLocal = view.HealthRect.localPosition;
            healthLocal.z = 0f;
            view.HealthRect.localPosition = healthLocal;
            // Forces a rect update so the world corners read by ProjectedFriendBounds reflect the
            // new size and children.
            view.Card.ForceUpdateRectTransforms();

            // Scale the movable card and run a bounded number of projected convergence passes.
            for (int pass = 0; pass < 5; pass++)
            {
                // A failed projection, such as a corner behind the near plane or a non-finite
                // value, quarters the scale and moves on to the next pass.
                if (!ProjectedFriendBounds(view, out Rect bounds))
                {
                    view.Card.localScale *= 0.25f;
                    continue;
                }
                // Only ever shrinks the card, leaving a 2% margin. For example, with target width
                // 0.2 and bounds 0.25, the factor is 0.8 × 0.98 = 0.784, and factors of 0.999 or
                // more are ignored.
                float factor = Mathf.Min(1f, Mathf.Min(
                    target.width / Mathf.Max(bounds.width, 1e-6f),
                    target.height / Mathf.Max(bounds.height, 1e-6f)) * 0.98f);
                if (factor < 0.999f) view.Card.localScale *= factor;
                if (!ProjectedFriendBounds(view, out bounds))
                {
                    view.Card.localScale *= 0.25f;
                    continue;
                }
                // Moves the card so the projected bounds' top-left lands on the target's top-left.
                Vector3 screen = nativeHudCamera.WorldToViewportPoint(view.Card.position);
                screen.x += target.xMin - bounds.xMin;
                screen.y += target.yMax - bounds.yMax;
                view.Card.position = nativeHudCamera.ViewportToWorldPoint(screen);
                // Stops as soon as the bounds sit inside the target within 0.0001. Otherwise the
                // fifth pass's result stands.
                if (ProjectedFriendBounds(view, out bounds) &&
                    bounds.xMin >= target.xMin - 0.0001f && bounds.yMin >= target.yMin - 0.0001f &&
                    bounds.xMax <= target.xMax + 0.0001f && bounds.yMax <= target.yMax + 0.0001f)
                    break;
            }
        }

        /// <summary>
        /// Returns the union of the viewport-space corners of every active graphic. It returns
        /// false if any corner is behind the near plane or non-finite, or if no graphic was active,
        /// which leaves xMin infinite.
        /// </summary>
        private bool ProjectedFriendBounds(NativeFriendView view, out Rect bounds)
        {
            bounds = default;
            float xMin = float.PositiveInfinity, yMin = float.PositiveInfinity;
            float xMax = float.NegativeInfinity, yMax = float.NegativeInfinity;
            foreach (Graphic graphic in view.Graphics)
            {
                if (graphic == null || !graphic.isActiveAndEnabled) continue;
                // GetWorldCorners fills the shared four-element buffer, which is reused for each
                // graphic.
                graphic.rectTransform.GetWorldCorners(nativeFriendCorners);
                foreach (Vector3 corner in nativeFriendCorners)
                {
                    Vector3 screen = nativeHudCamera.WorldToViewportPoint(corner);
                    if (screen.z <= nativeHudCamera.nearClipPlane || float.IsNaN(screen.x) ||
                        float.IsInfinity(screen.x) || float.IsNaN(screen.y) || float.IsInfinity(screen.y))
                        return false;
                    xMin = Mathf.Min(xMin, screen.x); yMin = Mathf.Min(yMin, screen.y);
                    xMax = Mathf.Max(xMax, screen.x); yMax = Mathf.Max(yMax, screen.y);
                }
            }
            if (float.IsInfinity(xMin)) return false;
            bounds = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            return true;
        }

        /// <summary>
        /// Runs at most every 0.05 s of unscaled time. It tries to build a preview at most once per
        /// second, and stops trying once an error is stored until RetryTerminalPreview clears it.
        /// </summary>
        private void UpdateTerminalPreview()
        {
            if (Time.unscaledTime < terminalNextRender || terminalPreview == null) return;
            terminalNextRender = Time.unscaledTime + 0.05f;
            if (!appearancePaletteEditing) UpdateAppearanceConfig();
            // A preview whose rig is no longer available is released before a new one is built.
            if (appearancePreview != null && !appearancePreview.IsAvailable)
            {
                appearancePreview.Dispose();
                appearancePreview = null;
            }
            if (appearancePreview == null && Time.unscaledTime >= terminalNextPreviewAttempt &&
                terminalPreviewError == null)
            {
                terminalNextPreviewAttempt = Time.unscaledTime + 1f;
                try
                {
                    // The rig search order is an active PlayerAnimations, then any loaded one that
                    // has an Animator, and then the game's Player prefab through Addressables.
                    PlayerAnimations rig = UnityEngine.Object.FindObjectOfType<PlayerAnimations>();
                    if (rig == null)
                    {
                        rig = Resources.FindObjectsOfTypeAll<PlayerAnimations>()
                            .FirstOrDefault(candidate => candidate != null && candidate.GetComponent<Animator>() != null);
                    }
                    if (rig == null)
                    {
                        // The async load is started once per retry cycle. The flag stops later
                        // attempts from issuing new loads while the handle is pending.
                        if (!terminalPreviewLoadStarted)
                        {
                            terminalPreviewLoadStarted = true;
                            terminalPreviewAsset = UnityEngine.AddressableAssets.Addressables
                                .LoadAssetAsync<GameObject>("Assets/Prefabs/Player/Player.prefab");
                        }
                        // While the load is still pending the rig stays null, no preview is
                        // created, and the status keeps the loading text until a later attempt.
                        if (terminalPreviewAsset.IsValid() && terminalPreviewAsset.IsDone)
                        {
                            if (terminalPreviewAsset.Status !=
                                UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                                throw new InvalidOperationException(
                                    "The game's V1 prefab could not be loaded.",
                                    terminalPreviewAsset.OperationException);
                            rig = terminalPreviewAsset.Result.GetComponentInChildren<PlayerAnimations>(true);
                            if (rig == null)
                                throw new InvalidOperationException(
                                    "The game's V1 prefab has no PlayerAnimations rig.");
                        }
                    }
                    if (rig != null)
                    {
                        appearancePreview = ULTRAKILL.Bloodlink.Players.V1AppearancePreview.Create(rig);
                        if (appearancePreview == null)
                            throw new InvalidOperationException("The V1 preview rig could not be created.");
                    }
                }
                catch (Exception error)
                {
                    // Any failure, including a failed prefab load or a missing rig, is stored as
                    // the status text, which blocks further automatic attempts.
                    terminalPreviewError = "MODELO INDISPONÍVEL. TENTE CARREGAR NOVAMENTE.";
                    Logger.LogWarning("Native terminal preview: " + error);
                }
            }
            // While palette editing is active, the draft text fields are parsed, with the matching
            // local colour passed alongside. Glow, weapon slot and variation always come from the
            // live values.
            if (appearancePreview != null)
            {
                // Draft changes render through an isolated copy; the live appearance is untouched.
                appearancePreview.Render(
                    appearancePaletteEditing ? ParseAppearanceColor(primaryColorText, localPrimaryColor) : localPrimaryColor,
                    appearancePaletteEditing ? ParseAppearanceColor(secondaryColorText, localSecondaryColor) : localSecondaryColor,
                    appearancePaletteEditing ? ParseAppearanceColor(lightColorText, localLightColor) : localLightColor,
                    localGlowIntensity, previewWeaponSlot, previewWeaponVariation);
                terminalPreview.texture = appearancePreview.Texture;
                terminalPreviewStatus.text = "ARRASTE PARA GIRAR / RODA PARA ZOOM";
            }
            else terminalPreviewStatus.text = terminalPreviewError ?? "CARREGANDO MODELO V1...";
            // The retry control is visible only while an error is stored.
            if (terminalPreviewRetry != null)
                terminalPreviewRetry.gameObject.SetActive(terminalPreviewError != null);
        }

        /// <summary>
        /// Resets every piece of preview state so the next UpdateTerminalPreview starts the rig
        /// search again. It releases the Addressables handle so a new load can be issued, and
        /// setting the attempt time to 0 allows an immediate attempt.
        /// </summary>
        private void RetryTerminalPreview()
        {
            if (appearancePreview != null) { appearancePreview.Dispose(); appearancePreview = null; }
            if (terminalPreviewAsset.IsValid())
                UnityEngine.AddressableAssets.Addressables.Release(terminalPreviewAsset);
            terminalPreviewAsset = default;
            terminalPreviewLoadStarted = false;
            terminalPreviewError = null;
            terminalNextPreviewAttempt = 0f;
        }

        /// <summary>
        /// Builds the object inactive so the EventSystem and pointer module are configured before
        /// they are enabled. Parenting it to the terminal canvas ties its lifetime to that canvas.
        /// </summary>
        private void BuildTerminalInput()
        {
            GameObject input = new GameObject("Bloodlink UI EventSystem");
            input.SetActive(false);
            input.transform.SetParent(terminalCanvas.transform, false);
            terminalEventSystem = input.AddComponent<UnityEngine.EventSystems.EventSystem>();
            terminalEventSystem.sendNavigationEvents = true;
            terminalInputModule = input.AddComponent<UI.NativeTerminalPointerModule>();
            input.SetActive(true);
        }

        /// <summary>
        /// Idempotent through the captured flag. It remembers the current EventSystem for restore,
        /// resets the one-time log, and pauses every other enabled EventSystem in the scene.
        /// </summary>
        private void CaptureTerminalInput()
        {
            if (terminalInputCaptured) return;
            terminalInputCaptured = true;
            terminalPreviousEventSystem = UnityEngine.EventSystems.EventSystem.current;
            terminalInputLogged = false;
            foreach (UnityEngine.EventSystems.EventSystem system in UnityEngine.Object.FindObjectsOfType<UnityEngine.EventSystems.EventSystem>())
                PauseTerminalForeignInput(system);
        }

        /// <summary>
        /// Skips null, the plugin's own and already disabled systems, so restore only re-enables
        /// what this code turned off. The first recorded selection for a system is kept if it is
        /// paused twice.
        /// </summary>
        private void PauseTerminalForeignInput(UnityEngine.EventSystems.EventSystem system)
        {
            if (system == null || system == terminalEventSystem || !system.enabled) return;
            if (!terminalPausedEventSystems.ContainsKey(system))
                terminalPausedEventSystems.Add(system, system.currentSelectedGameObject);
            system.enabled = false;
        }

        /// <summary>
        /// Does nothing while the game is loading or before BuildTerminalInput has run. If some
        /// other system has become current since capture, it is paused too and the terminal system
        /// takes over.
        /// </summary>
        private void EnsureTerminalInput()
        {
            if (SceneLoadPatch.IsGameLoading || terminalEventSystem == null || terminalInputModule == null) return;
            CaptureTerminalInput();
            if (UnityEngine.EventSystems.EventSystem.current != terminalEventSystem)
            {
                PauseTerminalForeignInput(UnityEngine.EventSystems.EventSystem.current);
                UnityEngine.EventSystems.EventSystem.current = terminalEventSystem;
            }
            terminalEventSystem.enabled = true;
            terminalInputModule.enabled = true;
            // The pointer module is pumped explicitly here rather than left only to the
            // EventSystem's own update.
            terminalInputModule.Pump();
            if (!terminalInputLogged)
            {
                terminalInputLogged = true;
                Logger.LogInfo("Native terminal input active: direct Unity pointer event delivery.");
            }
        }

        /// <summary>
        /// Re-enables each paused system and restores its selection only if that object is still
        /// active. Destroyed systems are skipped. The previous current system is preferred, and
        /// otherwise the first other active system found becomes current.
        /// </summary>
        private void RestoreTerminalInput()
        {
            terminalInputCaptured = false;
            if (terminalEventSystem != null)
            {
                terminalEventSystem.SetSelectedGameObject(null);
                terminalEventSystem.enabled = false;
            }
            if (terminalInputModule != null) terminalInputModule.enabled = false;
            foreach (KeyValuePair<UnityEngine.EventSystems.EventSystem, GameObject> paused in terminalPausedEventSystems)
            {
                if (paused.Key == null) continue;
                paused.Key.enabled = true;
                if (paused.Value != null && paused.Value.activeInHierarchy)
                    paused.Key.SetSelectedGameObject(paused.Value);
            }
            terminalPausedEventSystems.Clear();
            if (terminalPreviousEventSystem != null && terminalPreviousEventSystem.isActiveAndEnabled)
                UnityEngine.EventSystems.EventSystem.current = terminalPreviousEventSystem;
            else
                foreach (UnityEngine.EventSystems.EventSystem system in UnityEngine.Object.FindObjectsOfType<UnityEngine.EventSystems.EventSystem>())
                    if (system != terminalEventSystem && system.isActiveAndEnabled) { UnityEngine.EventSystems.EventSystem.current = system; break; }
            terminalPreviousEventSystem = null;
        }

        /// <summary>
        /// Clients use the speed received from the host. A host or an offline player uses the
        /// configured value when the codec accepts it, and otherwise 1.
        /// </summary>
        private float TerminalPlayerSpeed => network.IsConnected && !network.IsHost
            ? terminalRemoteSpeed
            : PlayerMovementRuleCodec.IsValid(terminalMovementSpeedConfig.Value)
                ? terminalMovementSpeedConfig.Value : 1f;

        /// <summary>
        /// Applies only while connected and with a local player, and otherwise restores the
        /// original speed. The base walk speed is recorded when the target changes, so the
        /// multiplier never compounds. For example, base 10 × 1.5 stays 15 on every call.
        /// </summary>
        private void UpdateTerminalMovementRule()
        {
            if (!network.IsConnected || localPlayer == null)
            {
                RestoreTerminalMovementRule();
                return;
            }
            if (terminalMovementTarget != localPlayer)
            {
                RestoreTerminalMovementRule();
                terminalMovementTarget = localPlayer;
                terminalBaseWalkSpeed = localPlayer.walkSpeed;
            }
            terminalMovementTarget.walkSpeed = terminalBaseWalkSpeed * TerminalPlayerSpeed;
        }

        /// <summary>
        /// Puts back the walk speed recorded for the current target and forgets that target.
        /// </summary>
        private void RestoreTerminalMovementRule()
        {
            if (terminalMovementTarget != null) terminalMovementTarget.walkSpeed = terminalBaseWalkSpeed;
            terminalMovementTarget = null;
        }

        /// <summary>
        /// Invalid multipliers and calls from a connected client are ignored, because clients
        /// follow the host. The value is saved to config, a host broadcasts it reliably, and then
        /// the rule is reapplied locally.
        /// </summary>
        private void SetTerminalPlayerSpeed(float multiplier)
        {
            if (!PlayerMovementRuleCodec.IsValid(multiplier) ||
                (network.IsConnected && !network.IsHost)) return;
            terminalMovementSpeedConfig.Value = multiplier;
            if (network.IsHost) network.BroadcastReliable(
                MessageType.PlayerMovementRule,
                PlayerMovementRuleCodec.Encode(multiplier));
            UpdateTerminalMovementRule();
        }
    }
}
