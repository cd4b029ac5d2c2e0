/*
 * Keeps the local player inside the level during co-op and draws the plugin's IMGUI layer. Each
 * fall check compares the player with its last grounded spot. When the player has dropped or
 * jumped far from that spot with no floor below, it is moved onto a floor found by downward
 * raycasts and a capsule overlap test. If no floor is found near the target, an encounter spawn is
 * tried, then a spot next to a live teammate. The same class builds and updates remote player
 * visuals from network snapshots, and schedules a few client resync requests after joining. The
 * safe-position fields (position, rotation, time, scene, fall start time) are shared by the fall
 * check and RecoverLocalPlayer, which resets them after every move.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Enemies;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    private void UpdateFallRecovery()
    {
        // Recovery runs only when connected, alive, not exiting or mid-transition, with snapshot
        // sync ready and no pending scene. Otherwise the fall timer is cleared so a later check
        // starts fresh.
        if (!network.IsConnected || localPlayer == null || !EncounterRecoveryPolicy.CanRecover(
            !localPlayer.dead,localPlayer.levelOver,LevelExitCoordinator.IsExiting,
            SceneLoadPatch.IsTransitionInProgress,network.SceneSnapshotSyncReady)
            || !string.IsNullOrEmpty(SceneHelper.PendingScene))
        {
            fallRecoveryStartedAt=-1f;
            return;
        }

        Scene scene=SceneManager.GetActiveScene();
        // Menu and DontDestroyOnLoad scenes have no room to recover into.
        if (!scene.IsValid()||!scene.isLoaded||scene.name=="Main Menu"||scene.name=="DontDestroyOnLoad") return;
        Vector3 position=localPlayer.transform.position;
        // A NaN or infinite position would corrupt the safe-position record and the distance
        // checks below.
        if (!IsFinite(position)) return;

        // A stored safe position belongs to the old scene's geometry, so a scene change discards
        // it.
        if (!string.Equals(lastSafeSceneName,scene.name,StringComparison.Ordinal))
        {
            hasLastSafePlayerPosition=false;
            lastSafeSceneName=scene.name;
            fallRecoveryStartedAt=-1f;
        }

        // Grounded frames are the only place a safe point is recorded here, so an airborne player
        // is always measured against the last ground contact.
        if (localPlayer.gc!=null && localPlayer.gc.onGround)
        {
            lastSafePlayerPosition=position;
            lastSafePlayerRotation=localPlayer.transform.rotation;
            lastSafePlayerAt=Time.unscaledTime;
            hasLastSafePlayerPosition=true;
            fallRecoveryStartedAt=-1f;
            return;
        }
        if (!hasLastSafePlayerPosition) return;

        // There are two triggers. One is more than 24 units below the safe height; for example,
        // safe y=10 and current y=-15 counts. The other is more than 150 units away in any
        // direction, since 22500 is 150 squared.
        Vector3 displacement=position-lastSafePlayerPosition;
        bool suddenDrop=position.y<lastSafePlayerPosition.y-24f;
        bool suddenJump=displacement.sqrMagnitude>22500f;
        if (!suddenDrop && !suddenJump)
        {
            fallRecoveryStartedAt=-1f;
            return;
        }

        // The ray starts 0.2 above the player and reaches 250 down, and mask ~4 clears bit 2 so
        // layer 2 is skipped. Any recovery floor below means the player can still land, so nothing
        // is done.
        foreach (RaycastHit hit in Physics.RaycastAll(
            position+Vector3.up*0.2f,Vector3.down,250f,
            ~4,QueryTriggerInteraction.Ignore))
        {
            if (IsRecoveryFloor(hit))
            {
                fallRecoveryStartedAt=-1f;
                return;
            }
        }

        // The timer is set on the first floorless frame and kept across frames until something
        // clears it.
        if (fallRecoveryStartedAt<0f) fallRecoveryStartedAt=Time.unscaledTime;
        bool falling=localPlayer.rb==null || localPlayer.rb.velocity.y<-3f;
        // A drop recovers only after at least 0.18 s of falling faster than 3 units/s downward, or
        // at once when there is no rigidbody. A sudden jump recovers immediately.
        if (!suddenJump && (!falling || Time.unscaledTime-fallRecoveryStartedAt<0.18f)) return;

        Vector3 checkpoint=lastSafePlayerPosition;
        Quaternion checkpointRotation=lastSafePlayerRotation;
        // When the last grounded spot is more than 45 s old, the scene's current checkpoint is
        // used instead if one exists, lifted 1.25 units.
        if (Time.unscaledTime-lastSafePlayerAt>45f)
        {
            CheckPoint? sceneCheckpoint=CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
            if (sceneCheckpoint!=null)
            {
                checkpoint=sceneCheckpoint.transform.position+Vector3.up*1.25f;
                checkpointRotation=sceneCheckpoint.transform.rotation;
            }
        }
        RecoverLocalPlayer(checkpoint,checkpointRotation,"fell outside the active room");
    }


    private static bool IsFinite(Vector3 position)
    {
        return !float.IsNaN(position.x)&&!float.IsInfinity(position.x)&&
            !float.IsNaN(position.y)&&!float.IsInfinity(position.y)&&
            !float.IsNaN(position.z)&&!float.IsInfinity(position.z);
    }

    /// <summary>
    /// Candidates are tried in order: a standing spot near the requested position, then an
    /// encounter spawn. After that comes a spot 2 units to the right of a remote player with flag
    /// bit 4 clear and a snapshot under 2 s old. If all fail, the player is not moved.
    /// </summary>
    private void RecoverLocalPlayer(Vector3 position,Quaternion rotation,string reason)
    {
        if (localPlayer==null || !IsFinite(position)) return;
        Vector3 destination;
        if (!TryFindStandingPosition(position,out destination) &&
            !EncounterRecovery.TryGetSpawn(this,out destination))
        {
            bool recovered=false;
            foreach (PlayerSnapshot remote in network.Players.Values)
            {
                if (remote.PlayerId==network.LocalPlayerId ||
                    (remote.MovementFlags&4)!=0 ||
                    !network.HasFreshPlayerSnapshot(remote.PlayerId,2f) ||
                    !TryFindStandingPosition(remote.Position+Vector3.right*2f,out destination)) continue;
                recovered=true;
                break;
            }
            if (!recovered) return;
        }
        position=destination;
        // The host grants repositioning for its own id, and local prediction is reset, before the
        // body is moved.
        if (network.IsHost) network.AllowPlayerReposition(network.LocalPlayerId);
        network.ResetLocalPrediction();
        // Velocities are zeroed and the rigidbody is placed directly so the old fall does not
        // continue from the new spot. The transform is set as well for the case without a
        // rigidbody.
        if (localPlayer.rb!=null)
        {
            localPlayer.rb.velocity=Vector3.zero;
            localPlayer.rb.angularVelocity=Vector3.zero;
            localPlayer.rb.position=position;
            localPlayer.rb.rotation=rotation;
            localPlayer.rb.WakeUp();
        }
        localPlayer.transform.SetPositionAndRotation(position,rotation);
        // Network tracking restarts at the new spot, which also becomes the safe point for the
        // current scene. The next fall check therefore measures from here.
        previousNetworkPlayerPosition=position;
        previousNetworkPlayerPositionAt=Time.unscaledTime;
        hasPreviousNetworkPlayerPosition=true;
        pendingLocalPositionCorrection=Vector3.zero;
        lastSafePlayerPosition=position;
        lastSafePlayerRotation=rotation;
        lastSafePlayerAt=Time.unscaledTime;
        hasLastSafePlayerPosition=true;
        lastSafeSceneName=SceneManager.GetActiveScene().name;
        fallRecoveryStartedAt=-1f;
        TriggerGlitchEffect(0.24f);
        Logger.LogWarning($"Recovered local player to the last safe room position: {reason}.");
    }

    private void TriggerGlitchEffect(float duration)
    {
        // Mathf.Max keeps an already longer effect running; each new duration is clamped to
        // 0.05–0.8 s.
        glitchEffectUntil=Mathf.Max(glitchEffectUntil,Time.unscaledTime+Mathf.Clamp(duration,0.05f,0.8f));
        // Linear congruential step. Unchecked lets the uint wrap modulo 2^32, so each trigger
        // gives a different seed for the band pattern.
        glitchEffectSeed=unchecked(glitchEffectSeed*1664525u+1013904223u);
    }

    private void DrawGlitchEffect()
    {
        if (Time.unscaledTime>=glitchEffectUntil || Screen.width<=0 || Screen.height<=0) return;
        Color old=GUI.color;
        // Strength fades over the last 0.28 s and stays at 1 before that. A 0.24 s effect starts
        // at about 0.86 (0.24/0.28).
        float remaining=Mathf.Clamp01((glitchEffectUntil-Time.unscaledTime)/0.28f);
        GUI.color=new Color(0.02f,0.04f,0.08f,0.16f*remaining);
        GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);
        // Nine bands alternate cyan and red, each with its own speed (31+7i) and offset. The seed
        // shifts every phase by at most 9.96.
        for (int i=0;i<9;i++)
        {
            float phase=Time.unscaledTime*(31f+i*7f)+(glitchEffectSeed%997u)*0.01f+i*43.7f;
            float y=Mathf.Repeat(Mathf.Sin(phase)*0.5f+0.5f+i*0.137f,1f)*Screen.height;
            float height=1f+Mathf.Repeat(phase*3.1f,5f);
            GUI.color=i%2==0
                ?new Color(0.3f,0.92f,1f,0.25f*remaining)
                :new Color(1f,0.18f,0.28f,0.2f*remaining);
            float offset=Mathf.Sin(phase*1.7f)*24f;
            GUI.DrawTexture(new Rect(offset,y,Screen.width*0.42f,height),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(Screen.width*0.56f-offset,y+2f,Screen.width*0.38f,1f),Texture2D.whiteTexture);
        }
        // Restoring GUI.color keeps later IMGUI draws from being tinted.
        GUI.color=old;
    }

    internal void RelocateLocalPlayerIntoArena(ActivateArena arena)
    {
        if (!network.IsConnected || arena==null) return;
        // The arena is captured before the local player is verified against it.
        EncounterRecovery.Capture(arena,this);
        EncounterRecovery.VerifyLocalPlayer(this);
    }

    internal void RecoverToEncounterPosition(Vector3 destination)
    {
        // Uses the same gates as fall recovery except the connection check. Only yaw is kept, so
        // the player ends upright.
        if (localPlayer==null || localPlayer.dead || localPlayer.levelOver ||
            LevelExitCoordinator.IsExiting || !network.SceneSnapshotSyncReady ||
            SceneLoadPatch.IsTransitionInProgress) return;
        Vector3 standing;
        if (!TryFindStandingPosition(destination,out standing)) return;
        RecoverLocalPlayer(standing,Quaternion.Euler(0f,localPlayer.transform.eulerAngles.y,0f),
            "outside a locked encounter");
    }

    internal void PrepareLevelExitPosition()
    {
        // Clears the pending correction, the previous-position record and prediction, so the exit
        // starts without stale network correction.
        pendingLocalPositionCorrection=Vector3.zero;
        hasPreviousNetworkPlayerPosition=false;
        network.ResetLocalPrediction();
    }

    /// <summary>
    /// A floor is a collider whose normal has y ≥ 0.55 (a slope of about 57° or less) and that is
    /// not part of a player, enemy, remote visual or door.
    /// </summary>
    private static bool IsRecoveryFloor(RaycastHit hit)
    {
        return hit.collider!=null && hit.normal.y>=0.55f &&
            hit.collider.GetComponentInParent<NewMovement>()==null &&
            hit.collider.GetComponentInParent<EnemyIdentifier>()==null &&
            hit.collider.GetComponentInParent<RemotePlayerVisual>()==null &&
            hit.collider.GetComponentInParent<Door>()==null;
    }

    internal bool TryFindStandingPosition(Vector3 near,out Vector3 destination)
    {
        destination=near;
        if (localPlayer==null || !IsFinite(near)) return false;
        CapsuleCollider? collider=localPlayer.GetComponent<CapsuleCollider>();
        // Height is the world-scaled capsule height, at least 1, and radius is x-scaled and
        // clamped to 0.15–0.8. Without a collider they default to 2.5 and 0.4, and height is then
        // raised to at least the diameter.
        float height=collider!=null?Mathf.Max(1f,collider.height*Mathf.Abs(collider.transform.lossyScale.y)):2.5f;
        float radius=collider!=null
            ?Mathf.Clamp(collider.radius*Mathf.Abs(collider.transform.lossyScale.x),0.15f,0.8f):0.4f;
        height=Mathf.Max(height,radius*2f);

        // An 8-unit ray starts 0.3 above the target. RaycastAll returns hits in no set order, so
        // they are sorted to try the nearest floor first.
        RaycastHit[] hits=Physics.RaycastAll(
            near+Vector3.up*0.3f,Vector3.down,8f,~4,QueryTriggerInteraction.Ignore);
        Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            // Floors less than a quarter of the height below the target are skipped. With height 2
            // and target y=10, a hit must be at y ≤ 9.5.
            if (!IsRecoveryFloor(hit) || hit.point.y>near.y-height*0.25f) continue;
            // The capsule center sits half the height plus 0.08 above the floor. With height 2 and
            // radius 0.5, the center is 1.08 up and the segment ends lie ±0.5 from it.
            Vector3 centerTarget=hit.point+Vector3.up*(height*0.5f+0.08f);
            float halfSegment=Mathf.Max(0f,height*0.5f-radius);
            bool occupied=false;
            foreach (Collider overlap in Physics.OverlapCapsule(
                centerTarget-Vector3.up*halfSegment,centerTarget+Vector3.up*halfSegment,
                radius*0.9f,~4,QueryTriggerInteraction.Ignore))
            {
                // Overlaps with the local player, enemies or remote visuals are ignored. Any other
                // collider blocks this floor and the next hit is tried.
                if (overlap==null || overlap.GetComponentInParent<NewMovement>()==localPlayer ||
                    overlap.GetComponentInParent<EnemyIdentifier>()!=null ||
                    overlap.GetComponentInParent<RemotePlayerVisual>()!=null) continue;
                occupied=true;
                break;
            }
            if (occupied) continue;
            // The collider's center is converted to a world offset and subtracted, so the
            // transform lands where the capsule center fits.
            Vector3 colliderOffset=collider!=null
                ?collider.transform.TransformVector(collider.center):Vector3.zero;
            destination=centerTarget-colliderOffset;
            return true;
        }
        return false;
    }

    private void SyncRemotePlayers()
    {
        // Views exist only while a local player exists; without one, every view and every queued
        // animation is dropped.
        if (localPlayer == null)
        {
            ClearRemotePlayers();
            return;
        }

        // FindObjectOfType scans the scene, so the search runs at most once every 0.5 s.
        if (playerVisualTemplate == null && Time.unscaledTime>=nextPlayerVisualTemplateSearchAt)
        {
            playerVisualTemplate=FindObjectOfType<PlayerAnimations>();
            nextPlayerVisualTemplateSearchAt=Time.unscaledTime+0.5f;
        }
        PlayerAnimations? template=playerVisualTemplate;
        // An unusable template is dropped. The delay is pushed back only when a template existed,
        // so a missing one keeps searching on the normal schedule.
        if (!IsUsablePlayerVisualTemplate(template))
        {
            playerVisualTemplate=null;
            if (template!=null) nextPlayerVisualTemplateSearchAt=Time.unscaledTime+0.5f;
            template=null;
        }

        // This frame's remote ids are collected for the removal pass at the end.
        presentRemotePlayers.Clear();
        foreach (PlayerSnapshot snapshot in network.Players.Values)
        {
            if (snapshot==null || snapshot.PlayerId==network.LocalPlayerId) continue;
            presentRemotePlayers.Add(snapshot.PlayerId);

            // A destroyed Unity object compares equal to null while still in the dictionary, so
            // its entry is removed and a new view is built.
            if (remoteViews.TryGetValue(snapshot.PlayerId,out RemotePlayerVisual? view) && view==null)
            {
                remoteViews.Remove(snapshot.PlayerId);
                view=null;
            }
            if (view==null)
            {
                if (template==null) continue;
                try
                {
                    view=RemotePlayerVisual.Create(template,localPlayer.transform,snapshot.PlayerId,snapshot.PlayerName);
                    // A view without a renderable model is destroyed, and the template is searched
                    // for again.
                    if (view==null || !view.HasRenderableModel)
                    {
                        if (view!=null) Destroy(view.gameObject);
                        view=null;
                        playerVisualTemplate=null;
                        nextPlayerVisualTemplateSearchAt=Time.unscaledTime+0.5f;
                        continue;
                    }
                    remoteViews.Add(snapshot.PlayerId,view);
                }
                catch (Exception error)
                {
                    // A failed creation may leave an object with the expected name, so it is found
                    // by name and destroyed. Warnings are limited to one every 5 s.
                    GameObject? partial=GameObject.Find($"Bloodlink Remote Player {snapshot.PlayerId}");
                    if (partial!=null) Destroy(partial);
                    playerVisualTemplate=null;
                    nextPlayerVisualTemplateSearchAt=Time.unscaledTime+0.5f;
                    if (Time.unscaledTime>=nextRemoteVisualWarningAt)
                    {
                        nextRemoteVisualWarningAt=Time.unscaledTime+5f;
                        Logger.LogWarning($"Remote V1 visual creation will retry after the model finishes loading: {error}");
                    }
                    continue;
                }
            }

            // A failing Push destroys the view; a later frame rebuilds it.
            try { view.Push(snapshot); }
            catch (Exception error)
            {
                Destroy(view.gameObject);
                remoteViews.Remove(snapshot.PlayerId);
                playerVisualTemplate=null;
                nextPlayerVisualTemplateSearchAt=Time.unscaledTime+0.5f;
                if (Time.unscaledTime>=nextRemoteVisualWarningAt)
                {
                    nextRemoteVisualWarningAt=Time.unscaledTime+5f;
                    Logger.LogWarning($"Remote V1 visual update will retry after the model finishes loading: {error}");
                }
                continue;
            }
            // Animations that arrived before the view existed are replayed in arrival order, then
            // the queue is dropped.
            if (pendingRemoteAnimations.TryGetValue(snapshot.PlayerId,out Queue<PlayerAnimationEvent>? queuedAnimations))
            {
                while (queuedAnimations.Count>0) view.PlayPlayerAnimation(queuedAnimations.Dequeue());
                pendingRemoteAnimations.Remove(snapshot.PlayerId);
            }
            if (network.IsHost)
            {
                // Only the host keeps a target proxy on each view, fed with whether the snapshot
                // is under 0.75 s old.
                RemotePlayerTargetProxy? target=view.GetComponent<RemotePlayerTargetProxy>();
                if (target==null) target=view.gameObject.AddComponent<RemotePlayerTargetProxy>();
                target.SetState(snapshot,network.HasFreshPlayerSnapshot(snapshot.PlayerId,0.75f));
            }
        }

        // Ids are gathered into a separate list because removing entries from a dictionary while
        // enumerating it throws.
        removedRemotePlayerIds.Clear();
        foreach (KeyValuePair<uint,RemotePlayerVisual> pair in remoteViews)
        {
            if (!presentRemotePlayers.Contains(pair.Key)) removedRemotePlayerIds.Add(pair.Key);
        }
        foreach (uint playerId in removedRemotePlayerIds)
        {
            if (remoteViews[playerId]!=null) Destroy(remoteViews[playerId].gameObject);
            remoteViews.Remove(playerId);
        }
    }

    private void ClearRemotePlayers()
    {
        foreach (RemotePlayerVisual view in remoteViews.Values)
        {
            if (view != null) Destroy(view.gameObject);
        }
        remoteViews.Clear();
        pendingRemoteAnimations.Clear();
    }

    private static bool IsUsablePlayerVisualTemplate(PlayerAnimations? template)
    {
        // A template is usable when it is active in the hierarchy, has at least one mesh-bearing
        // renderer (skinned or with a MeshFilter) and has at least one Animator. Inactive children
        // count.
        if (template==null || !template.gameObject.activeInHierarchy) return false;
        Renderer[] renderers=template.GetComponentsInChildren<Renderer>(true);
        bool renderableMesh=false;
        for (int i=0;i<renderers.Length && !renderableMesh;i++)
        {
            if (renderers[i]==null) continue;
            if (renderers[i] is SkinnedMeshRenderer skinnedMesh)
                renderableMesh=skinnedMesh.sharedMesh!=null;
            else
            {
                MeshFilter? filter=renderers[i].GetComponent<MeshFilter>();
                renderableMesh=filter!=null && filter.sharedMesh!=null;
            }
        }
        return renderableMesh && template.GetComponentsInChildren<Animator>(true).Length>0;
    }


    internal void BeginAutomaticWorldResync()
    {
        // Runs only on a connected client and only once. It allows three requests, the first 0.75
        // s later.
        if (network.IsHost || !network.IsConnected || automaticWorldResyncStarted) return;
        automaticWorldResyncStarted=true;
        automaticResyncsRemaining=3;
        nextAutomaticResyncAt=Time.unscaledTime+0.75f;
    }

    private void UpdateAutomaticWorldResync()
    {
        if (automaticResyncsRemaining<=0 || network.IsHost || !network.IsConnected ||
            !network.SceneSnapshotSyncReady || Time.unscaledTime<nextAutomaticResyncAt) return;
        // A sent request uses one of the three and waits 5.25 s; a failed send retries after 1 s
        // without using one. If every send succeeds, requests go out 0.75, 6.0 and 11.25 s after
        // the start.
        if (network.SendToHost(MessageType.ResyncRequest,Array.Empty<byte>()))
        {
            automaticResyncsRemaining--;
            nextAutomaticResyncAt=Time.unscaledTime+5.25f;
            Logger.LogInfo($"Requested an automatic world-state refresh after joining the level ({automaticResyncsRemaining} follow-up requests remain).");
        }
        else nextAutomaticResyncAt=Time.unscaledTime+1f;
    }

    private void OnGUI()
    {
        if(!loggedOnGui){loggedOnGui=true;Logger.LogInfo($"OnGUI active. Scene: '{SceneManager.GetActiveScene().name}'.");}
        // While the panel is open this branch returns early, so the HUD, readiness, spectator and
        // menu drawing are skipped. Escape closes the terminal modal first, then the readiness
        // screen, then the panel.
        if (showPanel)
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
            {
                current.Use();
                if (NativeTerminalReady && terminalModal != null) CloseTerminalModal();
                else if (SceneLoadPatch.ShowReadinessUi) ExitReadinessScreen();
                else
                {
                    SetPanelVisible(false);
                    Logger.LogInfo("Bloodlink panel closed with Escape.");
                }
                return;
            }
            // Until the native terminal is ready, a placeholder label is shown and input events
            // are swallowed.
            if (!NativeTerminalReady)
            {
                GUI.Label(new Rect(Screen.width*0.5f-240f,Screen.height*0.5f-25f,480f,50f),
                    Localize("CARREGANDO CONTROLES NATIVOS DO ULTRAKILL...  [ESC] FECHAR"));
                ConsumePanelInputEvent();
            }
            DrawGlitchEffect();
            return;
        }

        if (network.IsRunning)
        {
            DrawCoopHud();
            DrawTeammateMarkers();
            DrawTeamMarkers();
            // Client-only hit marker: four 3-pixel squares around the screen center while the
            // feedback timer runs.
            if (!network.IsHost && Time.unscaledTime<clientHitFeedbackUntil &&
                !SceneLoadPatch.ShowReadinessUi && localPlayer!=null && !localPlayer.dead)
            {
                Color old=GUI.color;
                GUI.color=new Color(1f,0.25f,0.2f,0.85f);
                float cx=Screen.width*0.5f,cy=Screen.height*0.5f;
                GUI.DrawTexture(new Rect(cx-9f,cy-9f,3f,3f),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx+6f,cy-9f,3f,3f),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx-9f,cy+6f,3f,3f),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx+6f,cy+6f,3f,3f),Texture2D.whiteTexture);
                GUI.color=old;
            }
        }
        if (SceneLoadPatch.ShowReadinessUi)
        {
            Event current=Event.current;
            // Escape on the readiness screen leaves it and stops this GUI pass.
            if (current!=null && current.type==EventType.KeyDown && current.keyCode==KeyCode.Escape)
            {
                current.Use();
                ExitReadinessScreen();
                return;
            }
            if (!NativeTerminalReady)
            {
                DrawLevelLoadingOverlay();
                ConsumePanelInputEvent();
            }
        }
        if (spectator.ShowHud)
        {
            // The status box is capped at 420 wide and sits near the bottom, but never closer than
            // 8 to the top on tiny screens. Pressing the button consumes the event.
            float width=Mathf.Min(420f,Screen.width-32f);
            GUI.Box(new Rect((Screen.width-width)*0.5f,Mathf.Max(8f,Screen.height-78f),
                width,40f),Localize(spectator.Status));
            if (GUI.Button(new Rect((Screen.width-164f)*0.5f,Mathf.Max(8f,Screen.height-36f),164f,30f),
                Localize("RESPAWN  [R]"))) { RequestSpectatorRespawn(); if (Event.current!=null) Event.current.Use(); }
        }
        // The main-menu entry takes priority; the offline HUD shows only in a level with no
        // network session.
        if (mainMenuVisible)
            DrawMainMenuEntry();
        else if (localPlayer!=null && !network.IsRunning)
            DrawOfflineHud();
        DrawGlitchEffect();
    }

    private static void ConsumePanelInputEvent()
    {
        Event? current=Event.current;
        if (current==null) return;
        // Mouse, keyboard and command events are marked used so later IMGUI code does not act on
        // them. Layout and Repaint events pass through.
        switch (current.type)
        {
            case EventType.MouseDown:
            case EventType.MouseUp:
            case EventType.MouseMove:
            case EventType.MouseDrag:
            case EventType.KeyDown:
            case EventType.KeyUp:
            case EventType.ScrollWheel:
            case EventType.ValidateCommand:
            case EventType.ExecuteCommand:
            case EventType.ContextClick:
                current.Use();
                break;
        }
    }

    private void DrawMainMenuEntry()
    {
        EnsureMenuStyles();
        // Width follows the screen minus 24, kept within 180–540.
        float width=Mathf.Max(180f,Mathf.Min(540f,Screen.width-24f));
        GUI.Box(new Rect(12f,12f,width,30f),GUIContent.none,panelStyle);
        GUI.Label(new Rect(22f,17f,width-20f,22f),
            Localize($"BLOODLINK v0.121.2  //  {menuKeyConfig.Value} MENU"),labelStyle!);
    }

    private void DrawOfflineHud()
    {
        EnsureMenuStyles();
        // Same layout as the main-menu entry, capped at 470 wide.
        float width=Mathf.Max(180f,Mathf.Min(470f,Screen.width-24f));
        GUI.Box(new Rect(12f,12f,width,30f),GUIContent.none,panelStyle);
        GUI.Label(new Rect(22f,17f,width-20f,22f),
            Localize($"BLOODLINK v0.121.2  //  OFFLINE  //  {menuKeyConfig.Value} MENU"),labelStyle!);
    }
}
