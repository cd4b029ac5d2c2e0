/*
 * Drives the replay viewer: per-player HUD cards, an IMGUI control panel whose buttons and
 * timeline read raw Input System mouse state, keyboard shortcuts for camera, pause and cursor, and
 * a staged scene load that must finish before playback begins. CaptureReplayPointerInput records
 * the pointer position and the frame numbers of presses and releases, and ReplayControlButton and
 * ReplayTimeline read them during Repaint. Those two controls share replayPointerHotControl, so
 * only one control claims a press. The timeline never moves the clock itself; it only writes
 * replayRequestedSeek. Loading runs PrepareReplaySceneRequest once, then TickReplaySceneRequest
 * every frame, moving replayLoadStage through PreparingData, WaitingForPreviousLoad, LoadingScene,
 * WaitingForCamera, LoadingResources and Playing, and throwing on timeout or when another scene
 * takes over.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Steamworks;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using System.IO;
using System.IO.Compression;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Destroys every existing card, then creates one card per snapshot, stacked downward from the
    /// canvas top-left every 62 units (52 tall plus a 10-unit gap), so index 2 sits at y = -124. It
    /// parents to replayFriendHudCanvas without a null check, so the canvas must exist before this
    /// is called.
    /// </summary>
    private void RebuildReplayFriendCards(PlayerSnapshot[] players)
    {
        foreach (var old in replayFriendCards) if (old.Root != null) UnityEngine.Object.Destroy(old.Root);
        replayFriendCards.Clear();

        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            var go = new GameObject("Friend " + player.PlayerId, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(replayFriendHudCanvas.transform, false);
            var rect = (RectTransform)go.transform;
            // A top-left anchor and pivot make anchoredPosition measure from the canvas top-left
            // corner, which makes the negative y offsets stack the cards downward.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -(i * 62f));
            rect.sizeDelta = new Vector2(300f, 52f);
            var background = (Graphic)go.GetComponent<Image>();
            background.color = new Color(0.18f, 0.18f, 0.19f, 0.74f);
            background.raycastTarget = false;

            var frameObject = new GameObject("Native health frame", typeof(RectTransform), typeof(Image));
            frameObject.transform.SetParent(go.transform, false);
            var frameRect = (RectTransform)frameObject.transform;
            frameRect.anchorMin = new Vector2(0f, 0f);
            frameRect.anchorMax = new Vector2(1f, 1f);
            // Stretch anchors with 2-unit offsets keep the frame inset 2 units from every card
            // edge at any card size.
            frameRect.offsetMin = new Vector2(2f, 2f);
            frameRect.offsetMax = new Vector2(-2f, -2f);
            var frame = (Graphic)frameObject.GetComponent<Image>();
            frame.color = new Color(1f, 1f, 1f, 0.16f);
            frame.raycastTarget = false;

            var avatarObject = new GameObject("Steam avatar", typeof(RectTransform), typeof(RawImage));
            avatarObject.transform.SetParent(go.transform, false);
            var avatarRect = (RectTransform)avatarObject.transform;
            avatarRect.anchorMin = avatarRect.anchorMax = new Vector2(0f, 1f);
            avatarRect.pivot = new Vector2(0f, 1f);
            avatarRect.anchoredPosition = new Vector2(6f, -4f);
            avatarRect.sizeDelta = new Vector2(42f, 42f);
            var avatar = avatarObject.GetComponent<RawImage>();
            // A y origin of 1 with height -1 draws the texture flipped vertically; the grey tint
            // stays until an avatar texture is applied.
            avatar.uvRect = new Rect(0f, 1f, 1f, -1f);
            avatar.color = new Color(0.3f, 0.3f, 0.3f);
            avatar.raycastTarget = false;
            // Text starts at x 56, just right of the avatar, which spans x 6 to 48.
            var name = CreateReplayLabel(go.transform, ShortName(player.PlayerName), 56f, -3f, 184f, 20f, 15f, replayFriendFont);
            name.enableWordWrapping = false;
            var health = CreateReplayLabel(go.transform, player.Health + " HP", 56f, -22f, 110f, 18f, 13f, replayFriendFont);
            // The weapon label starts empty and is right-aligned, so its text ends near the card's
            // right edge (164 + 130 = 294 of 300).
            var weapon = CreateReplayLabel(go.transform, "", 164f, -22f, 130f, 18f, 11f, replayFriendFont);
            weapon.alignment = TextAlignmentOptions.MidlineRight;
            // Bar is null when there is no template or no usable slider. The card is still stored
            // with Bar null, so any code that reads cards must check it.
            var bar = CloneReplayHealthBar(go.transform);
            if (bar != null)
            {
                var barRect = (RectTransform)bar.transform;
                barRect.anchorMin = barRect.anchorMax = new Vector2(0f, 1f);
                barRect.pivot = new Vector2(0f, 1f);
                barRect.anchoredPosition = new Vector2(56f, -42f);
                barRect.sizeDelta = new Vector2(238f, 8f);
                bar.interactable = false;
                bar.minValue = 0f;
                bar.maxValue = 200f;
            }
            replayFriendCards.Add(new ReplayFriendCard { PlayerId = player.PlayerId, Root = go, Health = health, Weapon = weapon, Bar = bar, Name = name, Avatar = avatar });
        }
    }
    /// <summary>
    /// Copies the first non-null slider from the template's hpSliders and returns null at each
    /// missing step. On the copy it disables every behaviour except the Slider, graphics, canvas
    /// scalers, layout groups and content fitters. The copy therefore still draws and lays out, but
    /// the scripts copied with it do not run.
    /// </summary>
    private Slider CloneReplayHealthBar(Transform parent)
    {
        if (replayFriendHealthTemplate == null) return null;
        var source = replayFriendHealthTemplate.hpSliders != null ? replayFriendHealthTemplate.hpSliders.FirstOrDefault(s => s != null) : null;
        if (source == null) return null;
        var clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
        clone.name = "Native health slider";
        clone.SetActive(true);
        var slider = clone.GetComponent<Slider>();
        // If that object has no Slider component, the clone is destroyed at once so no orphan
        // object stays on the card.
        if (slider == null) { UnityEngine.Object.Destroy(clone); return null; }
        foreach (var graphic in clone.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        foreach (var behaviour in clone.GetComponentsInChildren<Behaviour>(true))
            if (behaviour != slider && !(behaviour is Graphic) && !(behaviour is CanvasScaler) && !(behaviour is LayoutGroup) && !(behaviour is ContentSizeFitter)) behaviour.enabled = false;
        return slider;
    }
    private static string ShortName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "PLAYER";
        // Names over 20 characters become their first 19 plus "...", which gives 22 characters; a
        // 25-character name becomes 22, and a 20-character name is unchanged.
        return name.Length > 20 ? name.Substring(0, 19) + "..." : name;
    }
    /// <summary>
    /// Tears down all cards and the canvas, then drops the template and font references and resets
    /// the signature and the next-update time. RebuildReplayFriendCards cannot run again until a
    /// new canvas is assigned.
    /// </summary>
    private void ClearReplayFriendHud()
    {
        foreach (var card in replayFriendCards) if (card.Root != null) UnityEngine.Object.Destroy(card.Root);
        replayFriendCards.Clear();
        if (replayFriendHudCanvas != null) UnityEngine.Object.Destroy(replayFriendHudCanvas.gameObject);
        replayFriendHudCanvas = null;
        replayFriendHealthTemplate = null;
        replayFriendFont = null;
        replayFriendHudSignature = int.MinValue;
        replayNextFriendHud = 0f;
    }
    /// <summary>
    /// Uses the Input System keyboard when one exists and the legacy Input API only when it does
    /// not. Pressed is true only in the press frame; Held is true for as long as the key is down.
    /// </summary>
    private static bool ReplayPressed(Key key, KeyCode fallback)
        => Keyboard.current == null ? Input.GetKeyDown(fallback) : Keyboard.current[key].wasPressedThisFrame;
    private static bool ReplayHeld(Key key, KeyCode fallback)
        => Keyboard.current == null ? Input.GetKey(fallback) : Keyboard.current[key].isPressed;
    private void CaptureReplayPointerInput()
    {
        var mouse = Mouse.current;
        if (mouse == null) return;
        var position = mouse.position.ReadValue();
        // Input System positions have a bottom-left origin and GUI rects a top-left one, so y is
        // flipped with Screen.height, then made relative to the panel: with height 1080, mouse y
        // 1000 and area y 20, the result is 60.
        replayPointerInPanel = new Vector2(position.x - replayControlsArea.x, Screen.height - position.y - replayControlsArea.y);
        // Frame numbers are stored instead of flags, so any control drawn later in the same frame
        // can compare them with Time.frameCount; values from earlier frames never match.
        if (mouse.leftButton.wasPressedThisFrame) replayPointerDownFrame = Time.frameCount;
        if (mouse.leftButton.wasReleasedThisFrame) replayPointerUpFrame = Time.frameCount;
    }
    /// <summary>
    /// With a mouse present, handles the click itself. On Repaint in the press frame, the first
    /// unclaimed control under the pointer becomes hot. In the release frame, the hot control
    /// reports a click only if the pointer is still inside, and it marks the frame consumed, which
    /// allows one click per frame. Without a mouse it falls back to GUI.Button.
    /// </summary>
    private bool ReplayControlButton(string label)
    {
        var content = new GUIContent(label);
        var style = GUI.skin.button;
        var rect = GUILayoutUtility.GetRect(content, style, GUILayout.ExpandWidth(true), GUILayout.Height(30f));
        // Hot-control matching depends on IMGUI handing out the same ID on each pass, which needs
        // the controls to be laid out in a stable order.
        var controlId = GUIUtility.GetControlID(FocusType.Passive, rect);
        var inside = rect.Contains(replayPointerInPanel);
        var clicked = false;
        var useRawPointer = Mouse.current != null;
        if (!useRawPointer) return GUI.Button(rect, content, style);
        bool repaint = Event.current != null && Event.current.type == EventType.Repaint;
        // Acting only on Repaint keeps the Layout and other passes of the same frame from claiming
        // or clicking a second time.
        if (repaint && replayPointerDownFrame == Time.frameCount && replayPointerHotControl == 0 && inside) replayPointerHotControl = controlId;
        if (repaint && replayPointerUpFrame == Time.frameCount && replayPointerHotControl == controlId && replayPointerClickConsumedFrame != Time.frameCount)
        {
            clicked = inside;
            replayPointerHotControl = 0;
            replayPointerClickConsumedFrame = Time.frameCount;
        }
        // The button is drawn pressed only while it is the hot control and the left button is
        // still held.
        bool pressed = replayPointerHotControl == controlId && useRawPointer && Mouse.current.leftButton.isPressed;
        style.Draw(rect, content, pressed, false, inside, false);
        return clicked;
    }
    /// <summary>
    /// Maps ReplayGlobalClock within [min, max] onto a slider and reports changes only through
    /// replayRequestedSeek. Without a mouse device, the built-in slider is used, and a seek is
    /// requested only when its value differs from the clock.
    /// </summary>
    private void ReplayTimeline(float min, float max)
    {
        var rect = GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.horizontalSlider, GUILayout.ExpandWidth(true), GUILayout.Height(20f));
        var controlId = GUIUtility.GetControlID(FocusType.Passive, rect);
        var inside = rect.Contains(replayPointerInPanel);
        if (Mouse.current == null)
        {
            float value = GUI.HorizontalSlider(rect, ReplayGlobalClock, min, max);
            if (!Mathf.Approximately(value, ReplayGlobalClock)) replayRequestedSeek = value;
            return;
        }
        bool repaint = Event.current != null && Event.current.type == EventType.Repaint;
        // A press inside claims both the drag and the shared hot control, so no button drawn later
        // reacts to the same press.
        if (repaint && replayPointerDownFrame == Time.frameCount && replayPointerHotControl == 0 && inside)
        {
            replayTimelineDragging = true;
            replayTimelineControl = controlId;
            replayPointerHotControl = controlId;
        }
        // While the button is held, the seek follows the pointer x on every repaint, even outside
        // the rect; SetReplayTimelineFromPointer clamps the result to the ends.
        if (repaint && replayTimelineDragging && replayTimelineControl == controlId && Mouse.current != null && Mouse.current.leftButton.isPressed)
            SetReplayTimelineFromPointer(rect, min, max, replayPointerInPanel.x);
        // On release, the final position is applied and the frame is marked consumed, so a button
        // under the pointer cannot also report a click in this frame.
        if (repaint && replayTimelineDragging && replayTimelineControl == controlId && replayPointerUpFrame == Time.frameCount)
        {
            SetReplayTimelineFromPointer(rect, min, max, replayPointerInPanel.x);
            replayTimelineDragging = false;
            replayTimelineControl = 0;
            replayPointerHotControl = 0;
            replayPointerClickConsumedFrame = Time.frameCount;
        }

        // Example: min 0, max 120 and clock 30 give t = 0.25; with a rect 414 wide at x 0 and a
        // 14-wide thumb, thumbX = 0.25 * 400 = 100. An empty range pins the thumb at the left.
        float t = max > min ? Mathf.Clamp01((ReplayGlobalClock - min) / (max - min)) : 0f;
        GUI.skin.horizontalSlider.Draw(rect, GUIContent.none, controlId, false);
        float thumbWidth = Mathf.Max(14f, GUI.skin.horizontalSliderThumb.fixedWidth);
        float thumbX = rect.x + t * Mathf.Max(0f, rect.width - thumbWidth);
        Rect thumb = new Rect(thumbX, rect.y, thumbWidth, rect.height);
        GUI.skin.horizontalSliderThumb.Draw(thumb, GUIContent.none, replayTimelineDragging && replayTimelineControl == controlId, false, inside, false);
    }
    /// <summary>
    /// The inverse of the thumb placement in ReplayTimeline, centring the thumb on the pointer.
    /// With rect x 10, width 414 and thumb 14, usable is 400, and pointer x 217 gives (217 - 10 -
    /// 7) / 400 = 0.5, the midpoint of the range. An empty range or zero width leaves the seek
    /// unchanged.
    /// </summary>
    private void SetReplayTimelineFromPointer(Rect rect, float min, float max, float pointerX)
    {
        if (max <= min || rect.width <= 0f) return;
        float thumbWidth = Mathf.Max(14f, GUI.skin.horizontalSliderThumb.fixedWidth);
        float usable = Mathf.Max(1f, rect.width - thumbWidth);
        float t = Mathf.Clamp01((pointerX - rect.x - thumbWidth * 0.5f) / usable);
        replayRequestedSeek = Mathf.Lerp(min, max, t);
    }
    /// <summary>
    /// A non-negative id selects that player's POV and frees the cursor; -1 selects the free
    /// camera, locks the cursor and hides the HUD roots and identity canvas. The free-look angles
    /// are seeded from the current camera rotation and velocity is zeroed, so free look continues
    /// from the current view at rest.
    /// </summary>
    private void SetReplayCameraMode(int player)
    {
        replayPov = player;
        replayMouse = player >= 0;
        replayCameraVelocity = Vector3.zero;
        if (replayCamera != null) replayFreeAngles = replayCamera.transform.eulerAngles;
        replayIgnoreMouseUntil = Time.frameCount + 1;
        ResetReplayPovViewmodelPose();
        if (replayPovViewmodel != null) replayPovViewmodel.SetActive(false);
        if (player < 0)
        {
            foreach (var root in replayHudRoots) if (root != null) root.SetActive(false);
            if (replayPovIdentityCanvas != null) replayPovIdentityCanvas.gameObject.SetActive(false);
        }
        Cursor.lockState = replayMouse ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = replayMouse;
        Logger.LogInfo(player < 0 ? "Replay camera: free camera selected." : "Replay camera: POV player " + player + " selected.");
    }

    /// <summary>
    /// A POV that matches no player, such as -1 for the free camera, makes FindIndex return -1, so
    /// (-1 + 1) % n selects the first player. With 3 players, the last one wraps to index 0.
    /// </summary>
    private void CycleReplayPov()
    {
        var players = replayA?.players;
        if (players == null || players.Length == 0) return;
        int index = Array.FindIndex(players, player => (int)player.PlayerId == replayPov);
        SetReplayCameraMode((int)players[(index + 1) % players.Length].PlayerId);
    }

    /// <summary>
    /// Leaving mouse mode also drops any drag or hot control, so a press begun in the panel cannot
    /// complete while the cursor is locked. The handled frame is written to
    /// bloodlinkEscapeConsumedFrame.
    /// </summary>
    private void ReadReplayControls()
    {
        if (ReplayPressed(Key.F10, KeyCode.F10))
            replayHideControls = !replayHideControls;
        if (ReplayPressed(Key.Escape, KeyCode.Escape) ||
            ReplayPressed(Key.Enter, KeyCode.Return) ||
            ReplayPressed(Key.NumpadEnter, KeyCode.KeypadEnter))
        {
            replayMouse = !replayMouse;
            if (!replayMouse)
            {
                replayTimelineDragging = false;
                replayTimelineControl = 0;
                replayPointerHotControl = 0;
            }
            bloodlinkEscapeConsumedFrame = Time.frameCount;
            replayIgnoreMouseUntil = Time.frameCount + 1;
        }
        if (ReplayPressed(Key.Tab, KeyCode.Tab)) CycleReplayPov();
        if (ReplayPressed(Key.F, KeyCode.F)) SetReplayCameraMode(-1);
        // Space toggles pause only while the cursor is locked, not in mouse mode.
        if (!replayMouse && ReplayPressed(Key.Space, KeyCode.Space))
            replayPaused = !replayPaused;
        // The cursor state is reapplied on every call, not only on a toggle, so it always matches
        // replayMouse after this runs.
        Cursor.lockState = replayMouse ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = replayMouse;
    }
    /// <summary>
    /// Cancelling first removes any earlier ObserveReplayScene subscription, so the handler is
    /// attached only once. A scene that fails the campaign check throws before any state or
    /// subscription changes.
    /// </summary>
    private void PrepareReplaySceneRequest()
    {
        CancelReplaySceneRequest();
        replayLoadScene = SceneHelper.SanitizeLevelPath((replayInfo.scene ?? "").Trim());
        if (!IsReplayCampaignScene(replayLoadScene))
            throw new InvalidDataException("The recording does not contain a supported campaign scene address.");
        replayLoadStage = ReplayLoadStage.PreparingData;
        replayLoadStarted = Time.unscaledTime;
        replayLoading = true;
        SceneManager.sceneLoaded += ObserveReplayScene;
    }

    private void ObserveReplayScene(Scene scene, LoadSceneMode mode)
    {
        // Binds only during LoadingScene and only for a Single-mode load of a new, valid, loaded
        // scene whose sanitized path matches the requested one.
        if (!replayLoading || replayLoadStage != ReplayLoadStage.LoadingScene || mode != LoadSceneMode.Single) return;
        if (scene.handle == replaySceneBeforeLoad || !scene.IsValid() || !scene.isLoaded) return;
        if (!string.Equals(SceneHelper.SanitizeLevelPath(SceneHelper.CurrentScene ?? ""), replayLoadScene, StringComparison.Ordinal)) return;
        replayObservedScene = scene.handle;
        replayObservedFrame = Time.frameCount;
        replayLoadStage = ReplayLoadStage.WaitingForCamera;
        Logger.LogInfo("Replay: scene bound to '" + replayLoadScene + "', Unity name='" + scene.name + "', handle=" + scene.handle + ".");
    }

    /// <summary>
    /// Runs every frame as a state machine, and a stage that completes falls through to the next
    /// check in the same call. The timeout is 300 seconds while data is prepared and 90 seconds for
    /// every later stage, measured from replayLoadStarted.
    /// </summary>
    private void TickReplaySceneRequest()
    {
        if (network.IsRunning || network.IsConnected)
            throw new InvalidOperationException("Leave the online room before watching a replay.");
        float timeout = replayLoadStage == ReplayLoadStage.PreparingData ? 300f : 90f;
        if (Time.unscaledTime - replayLoadStarted > timeout)
            throw new TimeoutException("Replay timed out at " + replayLoadStage + ". No recording was applied to an unrelated scene.");

        if (replayLoadStage == ReplayLoadStage.PreparingData)
        {
            // Waits until the frames are prepared and the first frame pair can be read.
            if (!replayFrames.IsPrepared || !replayFrames.TryGetPair(0, out var firstA, out _)) return;
            // Restart the timeout so data preparation time does not count against scene loading.
            replayLoadStarted = Time.unscaledTime;
            if (firstA.players.Length == 0)
                throw new InvalidDataException("Replay has no recorded players.");
            // From format 9 onward, the first frame must also carry a world-object baseline.
            if (replayInfo.format >= 9 && (firstA.objects == null || firstA.objects.Length == 0))
                throw new InvalidDataException("Replay has no world-state baseline.");
            replayLoadStage = ReplayLoadStage.WaitingForPreviousLoad;
        }

        if (replayLoadStage == ReplayLoadStage.WaitingForPreviousLoad)
        {
            // Waits for any pending load to clear, so exactly one load is issued. The old scene's
            // handle is kept so ObserveReplayScene can ignore it.
            if (SceneHelper.PendingScene != null) return;
            replaySceneBeforeLoad = SceneManager.GetActiveScene().handle;
            replayLoadStage = ReplayLoadStage.LoadingScene;
            Logger.LogInfo("Replay: issuing one native scene load for '" + replayLoadScene + "'.");
            SceneHelper.LoadSceneAsync(replayLoadScene, false);
            return;
        }

        if (replayLoadStage == ReplayLoadStage.LoadingResources)
        {
            // Keep reasserting the frozen state while native asset jobs finish.
            Time.timeScale = 0f;
            if (SceneManager.GetActiveScene().handle != replayObservedScene)
                throw new InvalidOperationException("The replay scene changed while loading its resources.");
            // The scene-load subscription is removed only once resources and start frames are
            // ready, immediately before the world is started.
            if (!ReplayResourcesAreReady() || !ReplayStartFramesReady()) return;
            SceneManager.sceneLoaded -= ObserveReplayScene;
            BeginReplayWorld();
            replayLoadStage = ReplayLoadStage.Playing;
            return;
        }
        // Waits at least two frames after the scene was bound (bound at frame 500, the earliest
        // check is 502) and until no other load is pending.
        if (replayLoadStage != ReplayLoadStage.WaitingForCamera || SceneHelper.PendingScene != null || Time.frameCount < replayObservedFrame + 2) return;
        var active = SceneManager.GetActiveScene();
        if (!active.IsValid() || !active.isLoaded || active.handle != replayObservedScene)
            throw new InvalidOperationException("Another scene replaced the replay load before playback could start.");
        if (!string.Equals(SceneHelper.SanitizeLevelPath(SceneHelper.CurrentScene ?? ""), replayLoadScene, StringComparison.Ordinal))
            throw new InvalidOperationException("Another level request replaced the replay scene.");
        // An unready camera just retries next tick, while the 90-second timeout keeps running.
        if (!ReplayCameraIsReady()) return;
        BeginReplayResourceLoads();
        replayLoadStage = ReplayLoadStage.LoadingResources;
    }

    private void DrawReplayLoading()
    {
        // Width is the screen width minus 40, kept between 250 and 820: 1920 gives 820, 600 gives
        // 560, and 200 gives 250.
        float panelW = Mathf.Max(250f, Mathf.Min(820f, Screen.width - 40f));
        string level = replaySegments.Count > 0 ? "LEVEL " + (replaySegmentIndex + 1) + "/" + replaySegments.Count + " // " : "";
        GUI.Box(new Rect(20f, 20f, panelW, 96f), "BLOODLINK // " + level + (replayLoadScene ?? "?"));
        GUI.Label(new Rect(32f, 48f, panelW - 24f, 22f),
            replayLoadStage == ReplayLoadStage.PreparingData && replayFrames != null
                ? replayFrames.PreparationStatus
                : "Loading the recorded scene and camera.");
        // Cancelling releases playback and returns to the main panel on terminal screen 3.
        if (GUI.Button(new Rect(32f, 78f, 190f, 28f), "CANCEL REPLAY"))
        {
            ReleaseReplayPlayback();
            SetPanelVisible(true);
            ShowTerminalScreen(3);
        }
    }

    private void CancelReplaySceneRequest()
    {
        // Removing a handler that is not subscribed has no effect, so this also works when no
        // request is active.
        SceneManager.sceneLoaded -= ObserveReplayScene;
        replayLoadStage = ReplayLoadStage.None;
        replayObservedScene = -1;
    }
    /// <summary>
    /// Stores the gun canvas pose relative to the native HUD camera, both as a position in the
    /// camera's local space and as a rotation relative to it. If any part is missing, it returns
    /// and the previously stored pose stays.
    /// </summary>
    private void CaptureNativeReplayHudRestPose()
    {
        var hud = HudController.Instance;
        PostProcessV2_Handler handler;
        if (hud == null || hud.gunCanvas == null || !MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out handler) || handler.hudCam == null)
            return;
        replayNativeHudRestPosition = handler.hudCam.transform.InverseTransformPoint(hud.gunCanvas.transform.position);
        replayNativeHudRestRotation = Quaternion.Inverse(handler.hudCam.transform.rotation) * hud.gunCanvas.transform.rotation;
    }
    private void CreateNativeReplayHudCamera()
    {
        PostProcessV2_Handler handler;
        if (!MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out handler) || handler == null || handler.hudCam == null)
            throw new InvalidOperationException("The native HUD camera is unavailable.");
        // Requires replayCamera to be set, since its depth is read below; the new camera draws one
        // depth step after it and clears only depth, so the HUD lands on top of the replay image.
        replayHudCamera = new GameObject("Replay native HUD output").AddComponent<Camera>();
        // Copy the native HUD camera's settings, but do not render
        // into the game camera's RenderTexture.
        replayHudCamera.CopyFrom(handler.hudCam);
        replayHudCamera.targetTexture = null;
        replayHudCamera.forceIntoRenderTexture = false;
        replayHudCamera.clearFlags = CameraClearFlags.Depth;
        replayHudCamera.depth = replayCamera.depth + 1f;
        replayHudCamera.useOcclusionCulling = false;
        // The camera starts disabled until UpdateNativeReplayHudCamera(true) is called.
        UpdateNativeReplayHudCamera(false);
    }
    private void UpdateNativeReplayHudCamera(bool visible)
    {
        if (replayHudCamera == null) return;
        // The enabled flag is always applied, but the pose and field of view are copied only when
        // visible.
        replayHudCamera.enabled = visible;
        PostProcessV2_Handler handler;
        if (!visible || !MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out handler) || handler.hudCam == null) return;
        replayHudCamera.transform.SetPositionAndRotation(handler.hudCam.transform.position, handler.hudCam.transform.rotation);
        // The new camera has no parent, so its local scale equals the native camera's world scale.
        replayHudCamera.transform.localScale = handler.hudCam.transform.lossyScale;
        replayHudCamera.fieldOfView = handler.hudCam.fieldOfView;
        // Makes the view matrix follow the camera transform again after the pose is set.
        replayHudCamera.ResetWorldToCameraMatrix();
    }
}
