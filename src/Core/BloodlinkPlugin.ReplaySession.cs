/*
 * Records online sessions into replay folders, and opens, releases and draws controls for replay
 * playback. UpdateReplay runs each tick and hands off to playback while a replay is loading or
 * active; otherwise it opens a ReplayFrameWriter in a new timestamped folder once capture
 * conditions have held for two seconds. It then samples a frame every 0.1 s, delta-encoded against
 * the last accepted frame, with a full keyframe every tenth queued frame. A non-null replayWriter
 * marks an active recording, and StopReplayRecording is the only place it is cleared. Playback
 * runs OpenReplay then LoadReplaySegment, and ReleaseReplayPlayback undoes that state.
 */
using BepInEx;
namespace ULTRAKILL.Bloodlink.Core;

using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Replays;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin {
/// <summary>
/// Hands the writer a new ReplayInfo object built from replayInfo's fields, serialized as indented
/// JSON; array fields still reference the same arrays, which the other methods replace rather than
/// modify in place. Does nothing when no recording or info exists.
/// </summary>
private void QueueReplayMetadata() {
        if (replayWriter == null || replayInfo == null) return;
        var metadata = new ReplayInfo {
            format = replayInfo.format, droppedFrames = replayInfo.droppedFrames, protocol = replayInfo.protocol, build = replayInfo.build, scene = replayInfo.scene, level = replayInfo.level, date = replayInfo.date, session = replayInfo.session, unityScene = replayInfo.unityScene, recordedBy = replayInfo.recordedBy, players = replayInfo.players, assets = replayInfo.assets, identities = replayInfo.identities, duration = replayInfo.duration
        };
        replayWriter.SetMetadata(metadata, value => ReplayJson.ToJson(value, true));
    }

    private void StopReplayRecording() {
        if (replayWriter == null) return;
        var closing = replayWriter;
        try {
            // Duration is the time of the last frame the writer accepted, so dropped trailing
            // samples do not lengthen it; Max keeps it at zero or above.
            replayInfo.duration = Mathf.Max(0f, replayLastAcceptedTime);
            replayInfo.players = replayParticipants.ToArray();
            replayInfo.assets = CaptureReplayAssetManifest();
            QueueReplayMetadata();
        }
        finally {
        // The writer is detached before Dispose, so a throwing Dispose still leaves no active
        // recording for UpdateReplay to write into.
        replayWriter = null;
        closing.Dispose();
            finishingReplayWrites.Add(closing);
        ClearReplayObjectCapture();
        replayTracks = Array.Empty<Transform>(); replayPaths.Clear(); replayKnownPoses.Clear(); replayLastQueuedPoses.Clear(); replayLastQueuedVisuals.Clear(); replayRenderers = Array.Empty<Renderer>(); replayVisualDefinitions.Clear(); replaySavedMeshes.Clear();
        }
    }

    private void UpdateReplay() {
        try { EnsureReplayConfiguration();
        // Loading and playback take the whole tick, so recording never runs while a replay is
        // being watched.
        if (replayLoading) { TickReplaySceneRequest(); return; }
        if (replayActive) { TickReplay(); return; }
        // Once offline and idle, the session id and fault flag reset, so the next connection
        // starts a fresh session that is allowed to record. While connected, the id survives scene
        // changes and successive level recordings share it.
        if (!network.IsConnected && replayWriter == null) {
            replaySessionId = null; replayRecordingFault = false;
        }
        string replayCurrentScene = SceneHelper.CurrentScene;
        // View broadcasts are throttled to about 10 per second and happen only when another player
        // is in the room.
        if (network.IsConnected && network.Players.Count > 1 && network.SceneSnapshotSyncReady && localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null && Time.unscaledTime >= replayNextCameraPublish) {
            replayNextCameraPublish = Time.unscaledTime + .1f;
            PublishReplayView(localPlayer.cc.cam);
        }
        bool replayStable = ReplayCapturePolicy.CanCapture(true,
            network.IsConnected,
            network.SceneSnapshotSyncReady,
            localPlayer != null && !localPlayer.levelOver,
            SceneLoadPatch.IsTransitionInProgress || SceneLoadPatch.ShowReadinessUi,
            !string.IsNullOrEmpty(SceneHelper.PendingScene),
            replayCurrentScene);
        // -1 means unstable; the first stable tick records its time, which starts the two-second
        // wait below.
        if (!replayStable) replayStableSince = -1f;
        else if (replayStableSince < 0f) replayStableSince = Time.unscaledTime;
        // A fault blocks recording only in the scene where it happened. For example, after a fault
        // in scene A, entering scene B allows recording again.
        bool shouldRecord = replayRecordingEnabled.Value && (!replayRecordingFault || replayFaultScene != replayCurrentScene) && replayStable && Time.unscaledTime-replayStableSince>=2f;
        // Stopping on a scene change leaves replayWriter null, so the block below can open a
        // recording for the new scene in this same call.
        if (replayWriter != null && (!shouldRecord || replayCurrentScene != replayScene)) StopReplayRecording();
        if (!shouldRecord) return;
        if (replayWriter == null) {
            if (string.IsNullOrEmpty(replaySessionId)) replaySessionId = Guid.NewGuid().ToString("N");
            replayRequiredAssets.Clear();
            ClearReplayObjectCapture();
            replayIdentityParticipants.Clear();
            replayScene = replayCurrentScene;
            replayQueuedFrames = 0;
            replayLastAcceptedTime = 0f;
            replayLastQueuedPoses.Clear();
            replayLastQueuedVisuals.Clear();
            replayParticipants.Clear();
            replayKnownPoses.Clear();
            replayStarted = Time.unscaledTime; replayNextSample = replayNextScan = replayLastMetadata = 0f;
            replayPendingEvents.Clear();
            // The folder name is the UTC time down to milliseconds.
            replayDirectory = Path.Combine(ReplayFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(replayDirectory);
            replayInfo = new ReplayInfo {
                protocol = 99, session = replaySessionId, build = PluginVersion, scene = replayCurrentScene,
                level = replayCurrentScene, unityScene = SceneManager.GetActiveScene().name,
                recordedBy = network.LocalPlayerId, date = DateTime.UtcNow.ToString("O"),
                players = network.Players.Values.Select(player => player.PlayerName).ToArray(),
                identities = CaptureReplayIdentities()
        };
            replayWriter = new ReplayFrameWriter(Path.Combine(replayDirectory, "frames.blr"), true);
            // Metadata is queued right away, so the file has info before any frame is written.
            QueueReplayMetadata();
            ResetReplayVisualRecording();
            CaptureReplayCover();
        }
        // No sample is taken on ticks where discovery reports false.
        if (!TickReplayDiscovery()) return;
        // Fast motion is captured every tick. Full frames are built at most every 0.1 s and carry
        // the motion that has piled up since.
        CaptureReplayFastMotion();
        if (Time.unscaledTime < replayNextSample) return;
        replayNextSample = Time.unscaledTime + .1f;
        MergeReplaySpawnTracks();
        var players = CaptureReplayPlayers();
        foreach (var replayPlayer in players) replayParticipants.Add(replayPlayer.PlayerName ?? "PLAYER");
        float replayTimescale = Time.timeScale;
        // NaN, infinite or negative time scales are stored as 1.
        if (float.IsNaN(replayTimescale) || float.IsInfinity(replayTimescale) || replayTimescale < 0f) replayTimescale = 1f;
        // t uses unscaled time from the recording start, so slow motion does not stretch the
        // timeline.
        var frame = new ReplayFrame { t=Time.unscaledTime-replayStarted, timescale=replayTimescale, players=players, poses=CaptureReplayPoses(),
          enemies=replayEnemies.Where(e=>e!=null).Select(e=>new ReplayEnemy{path=ReplayPath(e.transform),name=e.name,type=(int)e.enemyType,p=e.transform.position,r=e.transform.rotation}).ToArray() };
        CaptureReplayVisuals(frame);
        CaptureReplayAmbient(frame);
        RegisterPendingReplayObjects();
        frame.objects = CaptureReplayObjectStates();
        frame.events = replayPendingEvents.ToArray();
        frame.motion = replayPendingMotion.ToArray();
        var cam = localPlayer != null && localPlayer.cc != null ? localPlayer.cc.cam : null;
        // The local view goes into the same table as views received from other players.
        if (cam != null) replaySharedViews[network.LocalPlayerId] = new ReplayView { player=network.LocalPlayerId, position=cam.transform.position, rotation=cam.transform.rotation, fov=cam.fieldOfView, received=Time.unscaledTime, hud=CaptureReplayHudStats() };
        if (replaySharedViews.TryGetValue(network.LocalPlayerId, out ReplayView capturedLocalView)) CaptureReplayNativeHudPose(capturedLocalView);
        // Only views from players still in the room, and received within the last second, are
        // stored.
        frame.views = replaySharedViews.Values.Where(v=>network.Players.ContainsKey(v.player) && Time.unscaledTime-v.received<1f).ToArray();

        // Do not store every unchanged object proxy in every replay frame. The
        // keyframe period still writes a complete object/visual snapshot.
        replayPresentPosePaths.Clear();
        // Any path that was active before but is missing from this sample is rewritten as inactive
        // and invisible, so playback hides objects that vanished. For example, a path seen active
        // in frame 1 and absent in frame 2 is stored as inactive, and later frames skip it because
        // it is no longer active. Known paths are never removed while recording, so frame.poses
        // lists every path seen so far.
        replayMissingPosePaths.Clear();
        foreach (var pose in frame.poses) { replayPresentPosePaths.Add(pose.path); replayKnownPoses[pose.path] = pose; }
        foreach (var known in replayKnownPoses) if (!replayPresentPosePaths.Contains(known.Key) && known.Value.active) replayMissingPosePaths.Add(known.Key);
        foreach (var missingPosePath in replayMissingPosePaths) { var missing = replayKnownPoses[missingPosePath]; replayKnownPoses[missingPosePath] = new ReplayPose { path=missing.path,name=missing.name,p=missing.p,r=missing.r,s=missing.s,active=false,visible=false }; }
        frame.poses = replayKnownPoses.Values.ToArray();

        // The unfiltered sets are kept because they become the baseline for the next delta once
        // this write is accepted.
        var fullPoses = frame.poses; var fullVisuals = frame.visuals; var fullObjects = frame.objects;
        // The counter rises only on accepted writes, so a rejected keyframe is tried again on the
        // next sample. Counts 0, 10, 20 and so on are keyframes, about once a second at this rate.
        bool replayKeyFrame = replayQueuedFrames % 10 == 0;
        // Rotations are compared by the absolute dot product, so q and -q count as unchanged.
        if (!replayKeyFrame) frame.poses = fullPoses.Where(p => !replayLastQueuedPoses.TryGetValue(p.path, out var last) || p.active!=last.active || p.visible!=last.visible || p.p!=last.p || p.s!=last.s || Mathf.Abs(Quaternion.Dot(p.r,last.r))<.999999f).ToArray();
        if (!replayKeyFrame) frame.objects = fullObjects.Where(v => !replayLastQueuedObjects.TryGetValue(v.path, out var last) || v!=last).ToArray();
        if (!replayKeyFrame) frame.visuals = fullVisuals.Where(v => !replayLastQueuedVisuals.TryGetValue(v.path, out var last) || v!=last).ToArray();
        // The baselines move only when a write is accepted, so every delta is measured against
        // frames actually written. A rejected frame leaves its events and motion pending for the
        // next sample.
        if (replayWriter.TryWrite(frame.t, frame, v => ReplayJson.ToJson(v, false), replayKeyFrame)) {
            replayLastAcceptedTime = frame.t;
            replayPendingEvents.Clear();
            replayPendingMotion.Clear();
            replayQueuedFrames++;
            replayLastQueuedObjects.Clear();
            foreach (var item in fullObjects) replayLastQueuedObjects[item.path]=item;
            replayLastQueuedPoses.Clear(); foreach (var pose in fullPoses) replayLastQueuedPoses[pose.path]=pose;
            replayLastQueuedVisuals.Clear(); foreach (var visual in fullVisuals) replayLastQueuedVisuals[visual.path]=visual;
        }
        else { replayInfo.droppedFrames++; AddSystemChat("replay-overload","Replay recorder is skipping samples to preserve gameplay performance.","O replay esta pulando amostras para preservar o desempenho do jogo.",30f); }
        // Metadata is refreshed every two seconds of recording time, so an interrupted recording
        // still has recent info.
        if (frame.t-replayLastMetadata>=2f) { replayLastMetadata=frame.t; replayInfo.duration=replayLastAcceptedTime; replayInfo.players=replayParticipants.ToArray(); replayInfo.identities=CaptureReplayIdentities(); replayInfo.assets=CaptureReplayAssetManifest(); QueueReplayMetadata(); }
        }
        catch (Exception ex) {
            replayError=ex.Message;
        Logger.LogError("Replay: "+ex);
            if (replayWriter!=null) {
                // A fault is recorded only if a writer was open, and it is tied to the scene where
                // it happened.
                replayRecordingFault = true;
                replayFaultScene = SceneHelper.CurrentScene;
                AddSystemChat("replay-error","Replay recording stopped: "+ex.Message,"A gravacao do replay parou: "+ex.Message,30f);
            }
        // The close runs in its own try, so a failure while closing cannot escape the handler.
        try { StopReplayRecording(); } catch (Exception failure) { Logger.LogError("Replay close: "+failure.Message); }
            bool wasLoading=replayLoading;
            // A failed load returns to the terminal panel, while a failure during playback leaves
            // the replay.
            if (wasLoading) { ReleaseReplayPlayback(); replayLoading=false; SetPanelVisible(true); ShowTerminalScreen(3); }
            else if (replayActive) ExitReplay();
            if (wasLoading) AddSystemChat("replay-load-error","Replay could not load: "+ex.Message,"Nao foi possivel carregar o replay: "+ex.Message,30f);
        }
    }

    private void CaptureReplayCover() {
        // Skipped when the post-process handler or its render texture is not available.
        if (!MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out var post) || post==null || post.mainTex==null || !post.mainTex.IsCreated()) return;
        // The frame is scaled down to a 480x270 PNG. The finally block restores the active render
        // target and frees the temporary texture and the image.
        RenderTexture temp=RenderTexture.GetTemporary(480,270,0,RenderTextureFormat.ARGB32);
        RenderTexture previous=RenderTexture.active;
        var image=new Texture2D(480,270,TextureFormat.RGB24,false);
        try {
            Graphics.Blit(post.mainTex,temp);
            RenderTexture.active=temp;
            image.ReadPixels(new Rect(0,0,480,270),0,0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(replayDirectory,"cover.png"),image.EncodeToPNG());
        }
        finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(temp); Destroy(image); }
    }

    /// <summary>
    /// Refused while online. Segments are collected, and the chosen folder is matched by
    /// case-insensitive full path; if no match is found, FindIndex returns -1 and Max picks the
    /// first segment.
    /// </summary>
    private void OpenReplay(string directory) { if (network.IsRunning||network.IsConnected){replayError="Leave the online room before watching a replay.";return;} try {
            replaySpeed=1f;
            replaySegments.Clear(); replaySegments.AddRange(FindReplaySegments(directory));
            if (replaySegments.Count==0) throw new InvalidDataException("This recording has no saved gameplay states. The old timestamps-only recording cannot be replayed; enable AUTO REPLAY and record a new match.");
            replaySegmentIndex=Math.Max(0,replaySegments.FindIndex(segment=>string.Equals(Path.GetFullPath(segment.Directory),Path.GetFullPath(directory),StringComparison.OrdinalIgnoreCase)));
            replayPendingStart=0f; replayResumePaused=false; replayRequestedSeek=-1f;
            LoadReplaySegment(replaySegments[replaySegmentIndex].Directory);
        } catch (Exception ex){ replayError=ex.Message; }}
    private void LoadReplaySegment(string directory) { if (network.IsRunning||network.IsConnected){replayError="Leave the online room before watching a replay.";return;} try {
            replayPlaybackDirectory=directory;
        replayInfo = ReplayJson.FromJson<ReplayInfo>(File.ReadAllText(Path.Combine(directory,"info.json")));
        ReplayFormat.Validate(replayInfo.format, replayInfo.protocol);
        // From format 9 a scene is required, and from format 8 the frames file must have its
        // ".ready" marker.
        if (replayInfo.format >= 9 && replayInfo.scene == null) throw new InvalidDataException("Recording has no scene address.");
        if (replayInfo.format >= 8 && !File.Exists(Path.Combine(directory,"frames.blr.ready"))) throw new InvalidDataException("This recording has not finished saving. Wait for completion and press REFRESH.");
            replayReader=new ReplayFileReader(Path.Combine(directory,"frames.blr"),replayInfo.format);
        replayTimes.Clear();replayTimes.AddRange(replayReader.Times);replayFrames=new ReplayPlaybackFrames(replayReader,replayInfo.format);
        // Duration is taken from the last frame time; a file with no frames makes this index
        // throw, and the catch reports it.
        replayInfo.duration=replayTimes[replayTimes.Count-1];
        if (replaySegments.Count>replaySegmentIndex) {
            replaySegments[replaySegmentIndex].Info.duration=replayInfo.duration;
            // Segment starts are running sums. For example, durations 30, 45 and 20 give starts 0,
            // 30 and 75.
            float cursor=0f; foreach(var segment in replaySegments){segment.Start=cursor;cursor+=segment.Info.duration;}
        }
        EndCinemaCamera();
        SetPanelVisible(false);replayPreviousScale=Time.timeScale;
            PrepareReplaySceneRequest();
        } catch (Exception ex){ if (replayLoading||replayActive) ReleaseReplayPlayback(); else DisposeReplayData(); replayError=ex.Message;SetPanelVisible(true);ShowTerminalScreen(3);Logger.LogWarning("Replay could not open: "+ex.Message); }}

    private void ReleaseReplayPlayback() {
        replayExitRequested=false;
        // Captured before the flags are cleared below, because it decides whether time scale and
        // cursor are restored.
        bool shouldRestoreMouse=replayActive||replayLoading;
        RestoreReplayWorld();
        ClearReplayPovHud();
        ClearReplayLoops(); ClearReplayVisualResources(); ClearReplayEffects();
        ReleaseReplayResourceLoads();
        if (replayTraceMaterial!=null){Destroy(replayTraceMaterial);replayTraceMaterial=null;}
        DetachReplayRenderProbe();
        DisposeReplayData(); replayLoading=false; replayActive=false;
        replayLoadScene = null;
        CancelReplaySceneRequest();
        ClearReplayObjectPlayback();
        // A saved scale of zero or less falls back to 1.
        if (shouldRestoreMouse) { Time.timeScale=replayPreviousScale>0f?replayPreviousScale:1f; Cursor.lockState=CursorLockMode.None; Cursor.visible=true; RequestGameplayInputRestore(); }
        foreach(var actor in replayActors.Values) if (actor!=null) Destroy(actor.gameObject);
        replayActors.Clear();replayActorRenderers.Clear();replayFollowingPlayers.Clear();replayFollowingViews.Clear();replayPlayerTemplate=null;
        // The camera is read into a local before its fields are cleared, so it can still be
        // destroyed.
        var camera=replayCamera;replayCamera=null;replayNativeCamera=null;if (camera!=null) Destroy(camera.gameObject);replayTargets.Clear();replayWorldSceneHandle=-1;
    }

    /// <summary>
    /// Releases playback first, then loads the main menu.
    /// </summary>
    private void ExitReplay() { ReleaseReplayPlayback(); SceneHelper.LoadSceneAsync("Main Menu", false); }

    private void DrawReplayControls() {
        if (replayLoading){DrawReplayLoading();return;}
        // Nothing is drawn while controls are hidden, unless mouse mode is on.
        if (!replayActive||(replayHideControls&&!replayMouse)) return;
        GUI.skin.font=terminalFont!=null?terminalFont.sourceFontFile:GUI.skin.font;
        DrawBloodlinkStatusPanel();
        DrawNextLevelHud(true);
        // The text POV label is a fallback for when no identity canvas exists.
        if (replayPovIdentityCanvas==null && replayPov >= 0) {
            var player = replayA.players.FirstOrDefault(p => (int)p.PlayerId == replayPov);
            if (player != null) GUI.Label(new Rect(24,20,600,30), "POV // " + player.PlayerName);
        }
        // Mouse mode gets the taller 260-pixel panel with the timeline and buttons.
        float h=replayMouse?260:92;
        replayControlsArea=new Rect(20,Screen.height-h-16,Screen.width-40,h);
        CaptureReplayPointerInput();
        GUILayout.BeginArea(replayControlsArea,GUI.skin.box);
        string povLabel = replayPov < 0 ? "FREE CAMERA ACTIVE" : "POV // " + (replayA.players.FirstOrDefault(p => (int)p.PlayerId == replayPov)?.PlayerName ?? replayPov.ToString());
        GUILayout.Label("BLOODLINK // REPLAY // " + povLabel + " // " + replaySpeed + "x // ENTER/ESC: CONTROLS // TAB: NEXT POV");
        // Shows the segment position and the next level name, or SESSION END on the last segment.
        GUILayout.Label("LEVEL " + (replaySegmentIndex + 1) + " / " + Mathf.Max(1, replaySegments.Count) + " // " + (replayInfo.level ?? replayInfo.scene) + (replaySegmentIndex + 1 < replaySegments.Count ? "  >>  " + replaySegments[replaySegmentIndex + 1].Info.level : "  // SESSION END"));
        if (replayMouse) {
            ReplayTimeline(0, ReplayTotalSeconds);
            if (replayA.players==null || replayA.players.Length <= 1) GUILayout.Label("THIS RECORDING CONTAINS ONLY ONE PLAYER POV.");
        GUILayout.BeginHorizontal();
            if (ReplayControlButton(replayPaused?"PLAY":"PAUSE")) replayPaused=!replayPaused;
        foreach(float s in new float[]{.25f,.5f,1f,2f}) if (ReplayControlButton(s+"x")) replaySpeed=s;
            if (ReplayControlButton(replayPov<0 ? "FREE CAMERA [ACTIVE]" : "FREE CAMERA")) SetReplayCameraMode(-1);
            if (ReplayControlButton("EXIT")) replayExitRequested = true;
        GUILayout.EndHorizontal();
            // Buttons per row are (width-60)/300, clamped to 1..4. For example, a width of 1920
            // gives 6, clamped to 4, and a width of 800 gives 2.
            int columns = Mathf.Clamp((Screen.width-60)/300,1,4);
            int inRow=0;
            GUILayout.BeginHorizontal();
            foreach(var player in replayA.players) {
                // A new row starts once the current one holds a full set of columns.
                if (inRow==columns) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); inRow=0; }
                inRow++;
                string label = "POV: " + ShortName(player.PlayerName ?? ("PLAYER " + player.PlayerId));
            if (replayPov==(int)player.PlayerId) label+=" [ACTIVE]";
                if (ReplayControlButton(label)) SetReplayCameraMode((int)player.PlayerId);
            }
        GUILayout.EndHorizontal();
            if (replaySegments.Count>1) { GUILayout.BeginHorizontal();
                bool oldEnabled=GUI.enabled;
                // Each button is disabled at its end of the list, and the previous GUI.enabled is
                // restored afterwards.
                GUI.enabled=oldEnabled && replaySegmentIndex>0; bool previous=ReplayControlButton("< PREVIOUS LEVEL");
                GUI.enabled=oldEnabled && replaySegmentIndex+1<replaySegments.Count; bool next=ReplayControlButton("NEXT LEVEL >");
                GUI.enabled=oldEnabled; GUILayout.EndHorizontal();
            // Level buttons only request a seek to the segment start and leave the actual jump to
            // later code.
            if (previous) replayRequestedSeek=replaySegments[replaySegmentIndex-1].Start;
                if (next) replayRequestedSeek=replaySegments[replaySegmentIndex+1].Start;
            }
        }
        if (replayPov<0 && replayCamera!=null) GUILayout.Label("FREE CAMERA // WASD: MOVE // Q/E: HEIGHT // Z/X: ROLL // SHIFT: BOOST");
        // Global clock and total length are shown as mm:ss.
        GUILayout.Label(TimeSpan.FromSeconds(ReplayGlobalClock).ToString(@"mm\:ss")+" / "+TimeSpan.FromSeconds(ReplayTotalSeconds).ToString(@"mm\:ss"));
        GUILayout.EndArea();
    }
}
