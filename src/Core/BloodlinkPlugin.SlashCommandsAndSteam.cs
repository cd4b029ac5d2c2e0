/*
 * Parses chat slash commands and runs them as cheats in a co-op session, drives the Steam lobby
 * flow for hosting, searching and joining rooms, and builds or resolves transform paths for
 * replays. A command parsed by TrySlashCommand runs in ExecuteSlash right away on the host; a
 * client sends it as a CheatRequest, which ReceiveSlash checks on the host first. ExecuteSlash
 * records toggle state in the cheatGod, cheatNoclip and cheatFly sets through GrantSlash and
 * answers through ReplySlash, and a status-1 answer makes the target switch the native cheat in
 * ApplySlashLocal. UpdateSteam drains queued invites and republishes lobby metadata, while the
 * async Steam methods use pending flags and generation counters so that stale completions are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using Newtonsoft.Json.Linq;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns false only when the text does not start with a slash, so the caller can treat it
        /// as chat. Any slash-prefixed text returns true, even when empty or invalid. Example:
        /// "/GodMode  ON" splits into ["godmode","on"] and gives God with mode 1.
        /// </summary>
        bool TrySlashCommand(string text) {
            if(!text.StartsWith("/", StringComparison.Ordinal)) return false;
            string[] parts = text.Substring(1).Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "/" alone, or followed only by spaces, yields no parts and is consumed silently.
            if(parts.Length==0) return true;
            string command=parts[0];
            if(command=="help" || command=="ajuda") { CheatReply("/abrir portas | /godmode [on/off] | /noclip [on/off] | /fly [on/off] | /heal | /killall | /cheats on/off (HOST)"); return true; }
            if(command=="cheats") {
                if(!network.IsHost) { CheatReply("Only the host can change cheat permissions. / Somente o host pode liberar cheats."); return true; }
                if(parts.Length!=2 || (parts[1]!="on" && parts[1]!="off")) { CheatReply("/cheats on | /cheats off"); return true; }
                allowClientCheats = parts[1]=="on";
                // Turning client cheats off takes every non-local player out of all three toggle
                // sets. ToArray snapshots the ids first because GrantSlash removes entries from
                // the very sets being enumerated. The host's own cheats are kept.
                if(!allowClientCheats) foreach(uint id in cheatGod.Concat(cheatNoclip).Concat(cheatFly).Distinct().Where(id => id != network.LocalPlayerId).ToArray())
                    foreach(SlashCheat type in new[] { SlashCheat.God, SlashCheat.Noclip, SlashCheat.Fly }) GrantSlash(id, type, false);
                CheatReply("Client cheats / Cheats dos clientes: " + (allowClientCheats ? "ON" : "OFF")); return true;
            }
            SlashCheat kind;
            // The two-word door aliases need exactly two parts. Since && binds tighter than ||,
            // each alias is tested as its own group.
            if(command=="abrir" && parts.Length==2 && parts[1]=="portas" || command=="open" && parts.Length==2 && parts[1]=="doors" || command=="opendoors") kind=SlashCheat.Doors;
            else if(command=="god" || command=="godmode") kind=SlashCheat.God;
            else if(command=="noclip") kind=SlashCheat.Noclip;
            else if(command=="fly" || command=="voar") kind=SlashCheat.Fly;
            else if(command=="heal" || command=="curar") kind=SlashCheat.Heal;
            else if(command=="killall" || command=="matartodos") kind=SlashCheat.Kill;
            else { CheatReply("Unknown command / Comando desconhecido. /help"); return true; }
            // Mode 0 means off, 1 means on and 2 means toggle. One-shot kinds always carry 2, and
            // any extra arguments to them are ignored.
            byte mode=2;
            if(kind==SlashCheat.God || kind==SlashCheat.Noclip || kind==SlashCheat.Fly) {
                if(parts.Length>2 || (parts.Length==2 && parts[1]!="on" && parts[1]!="off")) { CheatReply("Use on/off, or no argument to toggle. / Use on/off ou sem argumento para alternar."); return true; }
                if(parts.Length==2) mode=(byte)(parts[1]=="on" ? 1 : 0);
            }
            // The host runs the command under its own id. A client sends only kind and mode, and
            // the result arrives later as a CheatReply that ReceiveSlash handles.
            if(network.IsHost) ExecuteSlash(network.LocalPlayerId, kind, mode);
            else if(!network.SendToHost(MessageType.CheatRequest, new[] { (byte)kind, mode })) CheatReply("Command could not be sent. / Falha ao enviar comando.");
            return true;
        }

        /// <summary>
        /// Handles both directions. With reply true it is a client reading a three-byte CheatReply
        /// (kind, enabled, status); with reply false it is the host reading a two-byte CheatRequest
        /// (kind, mode). Malformed packets are dropped without any answer.
        /// </summary>
        void ReceiveSlash(uint sender, byte[] data, bool reply) {
            if(reply) {
                // Replies from any sender id other than 1 are ignored, as are kinds outside 1..6,
                // enabled flags above 1 and statuses above 2.
                if(network.IsHost || sender != 1 || data==null || data.Length!=3 || data[0]<1 || data[0]>6 || data[1]>1 || data[2]>2) return;
                SlashCheat kind=(SlashCheat)data[0];
                // Status 0 means refused or failed, and status 2 means a one-shot command
                // finished. Only status 1 carries a toggle state to apply locally.
                if(data[2]==0) { CheatReply("Cheat denied/unavailable. Host: /cheats on. / Cheat negado/indisponivel. Host: /cheats on."); return; }
                if(data[2]==2) { MarkSlashCheated(); CheatReply("Command completed. / Comando executado."); return; }
                try { ApplySlashLocal(kind, data[1]!=0); }
                catch(Exception ex) { Logger.LogWarning("Cheat application failed: " + ex.Message); CheatReply("Native cheat unavailable. / Cheat nativo indisponivel."); if(data[1]==1) network.SendToHost(MessageType.CheatRequest, new[] { (byte)kind, (byte)0 }); }
                return;
            }
            // Only the host processes requests. A request that fails cheatRate.TryAccept for this
            // sender at the current unscaled time is dropped without a reply.
            if(!network.IsHost || data==null || data.Length!=2 || data[0]<1 || data[0]>6 || data[1]>2 || !cheatRate.TryAccept(sender, Time.unscaledTime)) return;
            ExecuteSlash(sender, (SlashCheat)data[0], data[1]);
        }

        /// <summary>
        /// Host-side handler for every command, whether it comes from the local player or a remote
        /// one.
        /// </summary>
        void ExecuteSlash(uint actor, SlashCheat kind, byte mode) {
            // Disabling is mode 0, or mode 2 while the actor is already in the matching set. It
            // skips all session checks below, so a cheat can still be removed when enabling would
            // be refused.
            if((kind==SlashCheat.God||kind==SlashCheat.Noclip||kind==SlashCheat.Fly) && (mode==0 || (mode==2 && (kind==SlashCheat.God ? cheatGod : kind==SlashCheat.Noclip ? cheatNoclip : cheatFly).Contains(actor)))) {
                // If turning a cheat off throws, the actor receives status 0.
                try { GrantSlash(actor, kind, false); } catch(Exception ex) { Logger.LogWarning("Cheat disable failed: " + ex.Message); ReplySlash(actor, kind, false, (byte)0); }
                return;
            }
            // Enabling a toggle, or running any one-shot command, needs all of the following: a
            // synced scene, no blocked world simulation, no pending scene, and a known actor with
            // nonzero health. A remote actor also needs allowClientCheats and a snapshot fresh
            // within 1.0 second. Failing any check sends status 0.
            if(!network.SceneSnapshotSyncReady || SceneLoadPatch.BlocksSharedWorldSimulation || !string.IsNullOrEmpty(SceneHelper.PendingScene) || !network.Players.TryGetValue(actor, out PlayerSnapshot target) || target.Health==0 || (actor != network.LocalPlayerId && (!allowClientCheats || !network.HasFreshPlayerSnapshot(actor, 1.0f)))) { ReplySlash(actor, kind, false, 0); return; }
            try {
                if(kind==SlashCheat.God||kind==SlashCheat.Noclip||kind==SlashCheat.Fly) {
                    // Because of the early return above, mode 2 only reaches this line when the
                    // actor is not in the set, and mode 0 never does. So enabled comes out true on
                    // every path that gets here.
                    var cheatSet=kind==SlashCheat.God?cheatGod:kind==SlashCheat.Noclip?cheatNoclip:cheatFly; bool enabled=mode==2 ? !cheatSet.Contains(actor) : mode==1;
                    // Noclip and flight exclude each other. Enabling one first revokes the other,
                    // which sends its own off reply.
                    if(enabled && kind==SlashCheat.Noclip && cheatFly.Contains(actor)) GrantSlash(actor, SlashCheat.Fly, false);
                    if(enabled && kind==SlashCheat.Fly && cheatNoclip.Contains(actor)) GrantSlash(actor, SlashCheat.Noclip, false);
                    GrantSlash(actor, kind, enabled); return;
                }
                // One-shot commands mark the game's assist state as cheated before they act.
                MarkSlashCheated();
                // When the host heals itself, local hp is set directly. For any actor, the
                // authoritative vitals are also set to maximum health.
                if(kind==SlashCheat.Heal) { if(actor==network.LocalPlayerId && localPlayer != null) localPlayer.hp = network.MaximumPlayerHealth; network.SetAuthoritativePlayerVitals(actor, network.MaximumPlayerHealth, false); }
                else if(kind==SlashCheat.Doors) OpenSlashDoors(actor, actor==network.LocalPlayerId && localPlayer != null ? localPlayer.transform.position : target.Position);
                else if(kind==SlashCheat.Kill) foreach(EnemyIdentifier enemy in FindObjectsOfType<EnemyIdentifier>()) if(enemy != null && !enemy.dead && !enemy.isBoss && enemy.GetComponentInChildren<BossIdentifier>(true)==null && (enemy.transform.position-target.Position).sqrMagnitude<6400f) enemy.InstaKill();
                ReplySlash(actor, kind, true, (byte)2);
            } catch (Exception ex) { Logger.LogWarning("Slash command failed: " + ex); ReplySlash(actor, kind, false, 0); }
        }

        /// <summary>
        /// For the local actor, status 1 switches the native cheat directly and any other status
        /// only prints a message. A remote actor gets the three-byte reply that ReceiveSlash
        /// parses.
        /// </summary>
        void ReplySlash(uint actor, SlashCheat kind, bool enabled, byte status) {
            if(actor==network.LocalPlayerId) { if(status==1) ApplySlashLocal(kind, enabled); else CheatReply(status==0 ? "Cheat unavailable. / Cheat indisponivel." : "Command completed. / Comando executado."); return; }
            network.SendToPlayer(actor, MessageType.CheatReply, new[] { (byte)kind, (byte)(enabled?1:0), status });
        }
        /// <summary>
        /// Updates the host's set, then notifies the actor with status 1. If that throws, for
        /// example when the host's own ApplySlashLocal fails, the actor is taken back out of the
        /// set and the exception is rethrown so the caller answers with status 0.
        /// </summary>
        void GrantSlash(uint actor, SlashCheat kind, bool enabled) {
            var set=kind==SlashCheat.God?cheatGod:kind==SlashCheat.Noclip?cheatNoclip:cheatFly;
            if(enabled) { set.Add(actor); MarkSlashCheated(); } else set.Remove(actor);
            try { ReplySlash(actor, kind, enabled, 1); } catch { set.Remove(actor); throw; }
        }
        /// <summary>
        /// Does nothing when no AssistController instance exists.
        /// </summary>
        void MarkSlashCheated() { AssistController assist; if(MonoSingleton<AssistController>.TryGetInstance(out assist)) assist.cheatsEnabled=true; }
        /// <summary>
        /// Runs on the machine that owns the player. It throws InvalidOperationException when the
        /// manager or the cheat instance is missing; ReceiveSlash and GrantSlash catch this. Any
        /// kind other than God or Noclip maps to Flight.
        /// </summary>
        void ApplySlashLocal(SlashCheat kind, bool enabled) {
            CheatsManager manager=MonoSingleton<CheatsManager>.Instance;
            if(manager==null) throw new InvalidOperationException("CheatsManager unavailable.");
            ICheat cheat = kind==SlashCheat.God ? manager.GetCheatInstance<ULTRAKILL.Cheats.Invincibility>()
                : kind==SlashCheat.Noclip ? manager.GetCheatInstance<ULTRAKILL.Cheats.Noclip>()
                : (ICheat)manager.GetCheatInstance<ULTRAKILL.Cheats.Flight>();
            if(cheat==null) throw new InvalidOperationException("Native cheat unavailable.");
            manager.SetCheatActive(cheat, enabled, false);
            // The local flags record what ResetSlashCheats must undo later.
            if(kind==SlashCheat.God) localGodCheat=enabled; else if(kind==SlashCheat.Noclip) localNoclipCheat=enabled; else localFlyCheat=enabled;
            var set=kind==SlashCheat.God?cheatGod:kind==SlashCheat.Noclip?cheatNoclip:cheatFly;
            // Mirrors the state into the local player's entry in the set, which keeps toggle
            // decisions consistent on a client too.
            if(enabled) { set.Add(network.LocalPlayerId); MarkSlashCheated(); } else set.Remove(network.LocalPlayerId);
            CheatReply(kind + ": " + (enabled ? "ON" : "OFF"));
        }
        /// <summary>
        /// Finds the actor's room by casting a ray down up to 12 units, with mask ~4 (every layer
        /// except layer 2) and triggers ignored, to reach a GoreZone. The room bounds are then
        /// merged from that zone's solid colliders.
        /// </summary>
        void OpenSlashDoors(uint actor, Vector3 position) {
            GoreZone floor=null; RaycastHit hit;
            if(Physics.Raycast(position, Vector3.down, out hit, 12f, ~4, QueryTriggerInteraction.Ignore)) floor=hit.collider.GetComponentInParent<GoreZone>();
            Bounds rawBounds=new Bounds(); bool hasRawBounds=false;
            // Colliders that belong to a nested GoreZone, an enemy or the player are left out so
            // they do not stretch the room bounds.
            if(floor!=null) foreach(Collider collider in floor.GetComponentsInChildren<Collider>()) if(collider!=null && !collider.isTrigger && collider.GetComponentInParent<GoreZone>()==floor && collider.GetComponentInParent<EnemyIdentifier>()==null && collider.GetComponentInParent<NewMovement>()==null) { if(!hasRawBounds) { rawBounds=collider.bounds; hasRawBounds=true; } else rawBounds.Encapsulate(collider.bounds); }
            // Pads the merged bounds by 6 units on each side so doors on the room edges still
            // count as inside.
            if(hasRawBounds) rawBounds.Expand(6f);
            int count=0;
            foreach(Door door in FindObjectsOfType<Door>()) {
                Vector3 doorPosition = door.transform.position;
                // A door needs to be in the active scene and within 80 units. It must also lie
                // inside the padded bounds, or, when no floor was found, within 12 units
                // vertically and 35 units overall (1225 squared). Example: a door 30 units away
                // and 5 units up passes the fallback; one 40 units away fails it.
                if(door.gameObject.scene != SceneManager.GetActiveScene() || (doorPosition-position).sqrMagnitude > 6400f || !(hasRawBounds ? rawBounds.Contains(doorPosition) : Mathf.Abs(doorPosition.y-position.y) <= 12f && (doorPosition-position).sqrMagnitude <= 1225f)) continue;
                door.Unlock();
                if(door.noPass != null) door.noPass.SetActive(false);
                // Counts every lock as opened and sets at least one open request, so the forced
                // open is not undone by the door's own lock state.
                door.openLocks = door.locks.Count; door.requests=Mathf.Max(1,door.requests); door.ForceStartOpen(true);
                // Also opens room streaming for the actor and broadcasts the mutation, so other
                // players' copies of the door open too.
                RoomStreaming.OpenForPlayer(door, actor, true, true); BroadcastDoorMutation(door, DoorMutation.Open, true, true, false); count++;
            }
            CheatReply("Opened room doors / Portas da sala abertas: " + count);
        }

        /// <summary>
        /// On disconnect, clears all cheat state, but only while some flag or set is still
        /// non-empty, so the cleanup runs once. While hosting, each call lets noclip and fly
        /// players reposition.
        /// </summary>
        void UpdateSlashCheats() {
            if(!network.IsConnected) { if(localGodCheat || localNoclipCheat || localFlyCheat || cheatGod.Count != 0 || cheatNoclip.Count != 0 || cheatFly.Count != 0) ResetSlashCheats(); return; }
            if(network.IsHost) foreach(uint id in cheatNoclip.Concat(cheatFly)) network.AllowPlayerReposition(id);
        }
        /// <summary>
        /// Noclip and Fly are turned off before God. A failure is logged and does not stop the
        /// cleanup, and client cheats are set back to off for the next session.
        /// </summary>
        void ResetSlashCheats() {
            foreach(SlashCheat kind in new[] { SlashCheat.Noclip, SlashCheat.Fly, SlashCheat.God }) if(kind==SlashCheat.Noclip ? localNoclipCheat : kind==SlashCheat.Fly ? localFlyCheat : localGodCheat) {
                try { ApplySlashLocal(kind, false); } catch(Exception ex) { Logger.LogWarning("Cheat cleanup: " + ex.Message); }
            }
            cheatGod.Clear(); cheatNoclip.Clear(); cheatFly.Clear(); cheatRate.Clear(); allowClientCheats=false;
            localGodCheat=localNoclipCheat=localFlyCheat=false;
        }

        bool terminalRelay => false;
        int RoomBrowserConnection => 0;
        /// <summary>
        /// Empty when there is no lobby service or no current lobby.
        /// </summary>
        string CurrentOnlineRoomId => steamLobbies?.CurrentLobbyId ?? "";

        /// <summary>
        /// Steam's join-request callback only queues the lobby; UpdateSteam acts on it.
        /// </summary>
        void InitializeSteamPreferences() { SteamFriends.OnGameLobbyJoinRequested += SteamInviteRequested; }

        void SteamInviteRequested(Lobby lobby, SteamId friend) { steamInvites.Enqueue(lobby); }

        /// <summary>
        /// Creates the runtime and lobby service only once and wires chat to them, but awaits
        /// sign-in on every call.
        /// </summary>
        async System.Threading.Tasks.Task EnsureSteam() {
            if(steamRuntime == null) { steamRuntime = new SteamRuntime(); steamLobbies = new SteamLobbyService(steamRuntime); steamLobbies.ChatReceived += OnChatReceived; chatSource = steamLobbies; }
            await steamRuntime.SignInAsync(playerName);
        }

        void UpdateSteam() {
            // A join that stopped without ever connecting shows the network error, or the current
            // status when there is none.
            if(pendingHostScreenAfterJoin && !steamStartPending && !network.IsRunning && !network.IsConnected) { pendingHostScreenAfterJoin=false; ShowSteamConnectionFailure(string.IsNullOrEmpty(network.LastError) ? status : network.LastError); }
            while(steamInvites.TryDequeue(out Lobby lobby)) {
                // Invites that arrive while another room or operation is active are discarded, and
                // the loop keeps draining the queue.
                if(network.IsRunning || steamStartPending || steamSearchPending) { status="Leave the current room before accepting another invitation."; continue; }
                var invite = new DiscoveredLobby { SteamLobbyId = lobby.Id.ToString(), RequiresPassword = lobby.GetData("password") == "1" };
                SetPanelVisible(true);
                // A password-protected invite opens the password prompt; an open one clears the
                // stored password and joins at once.
                if (invite.RequiresPassword) { ShowTerminalScreen(1); ShowPasswordModal(invite); } else { password = ""; JoinSteamRoom(invite); }
            }
            // A successful client join returns the terminal to screen 0 if the panel is shown.
            if (pendingHostScreenAfterJoin && network.IsConnected && !network.IsHost) { pendingHostScreenAfterJoin=false; if(showPanel) ShowTerminalScreen(0); }
            if(steamRuntime == null) return;
            // The runtime is ticked here only while the Steam transport is not ready or the
            // network is not running.
            if(!network.IsSteamTransportReady || !network.IsRunning) steamRuntime.Tick();
            // The host republishes at most every 3 seconds, and only when the name|map|player
            // signature has changed.
            if(network.IsSteamSession && network.IsHost && network.IsConnected && !steamMetadataPending && Time.unscaledTime >= nextSteamMetadata) {
                nextSteamMetadata = Time.unscaledTime + 3f;
                // Uses the current scene when there is one; otherwise the museum scene in Chess
                // mode or the selected mission's scene.
                string map = SceneHelper.CurrentScene ?? (SelectedGameMode == CoopDeathPolicy.Chess ? "CreditsMuseum2" : SecretMissionCatalog.SceneName(startMissionNumber));
                string signature = lobbyName + "|" + map + "|" + playerName;
                if (steamMetadataSignature != signature) PublishSteamMetadata(signature, map);
            }
        }

        /// <summary>
        /// The signature is stored only after a successful update, so a failed publish is retried
        /// at the next interval. Clearing the pending flag in finally lets UpdateSteam publish
        /// again.
        /// </summary>
        async void PublishSteamMetadata(string signature, string map) {
            steamMetadataPending = true;
            try { await steamLobbies.UpdateMetadataAsync(lobbyName, playerName, map, !string.IsNullOrEmpty(password)); steamMetadataSignature = signature; }
            catch (Exception ex) { status = "P2P room update failed: " + ex.Message; }
            finally { steamMetadataPending = false; }
        }

        void RefreshRoomBrowser() {
            SearchSteamRooms();
            terminalRoomSignature = "";
        }

        /// <summary>
        /// Does nothing while another Steam operation or a non-discovery session is active; a
        /// discovery session is stopped first. The generation lets a newer search, or DisposeSteam,
        /// make this one's results be dropped.
        /// </summary>
        async void SearchSteamRooms() {
            if(steamSearchPending || steamStartPending || (network.IsRunning && !network.IsDiscovering)) return;
            if(network.IsDiscovering) network.Stop();
            steamSearchPending = true; int generation = ++steamSearchGeneration;
            try {
                EnableBackgroundExecution(); status = "Searching P2P rooms..."; await EnsureSteam();
                var found = await steamRuntime.Await(steamLobbies.SearchAsync(), "room search");
                if(generation != steamSearchGeneration) return;
                steamRooms.Clear();
                // Steam rooms carry no ping (-1), use the fixed address "STEAM" and port 0.
                foreach (var room in found) steamRooms.Add(new DiscoveredLobby { SteamLobbyId = room.Id, Name = room.Name, HostName = room.HostName, MapName = room.Map, PlayerCount = room.Players, MaxPlayers = room.Limit, RequiresPassword = room.Password, PingMilliseconds = -1, Address = "STEAM", Port = 0, LastSeenUtc = DateTime.UtcNow });
                status = "P2P rooms found: " + steamRooms.Count;
            } catch (Exception ex) { status = "P2P search failed: " + ex.Message; Logger.LogWarning(status); }
            finally { steamSearchPending = false; terminalRoomSignature=""; }
        }

        /// <summary>
        /// A newer host or join operation bumps steamOperationGeneration, and this one then returns
        /// without touching state.
        /// </summary>
        async void StartSteamHost() {
            if(steamStartPending || steamSearchPending) return;
            steamStartPending = true; int operation = ++steamOperationGeneration;
            try
            {
                EnableBackgroundExecution(); await EnsureSteam();
                if(operation != steamOperationGeneration) return;
                pendingHostScreenAfterJoin=false;
                network.LobbyName=lobbyName; network.LobbyMapName=SelectedGameMode==CoopDeathPolicy.Chess ? "MUSEUM / CHESS" : SecretMissionCatalog.SceneName(startMissionNumber);
                // Config values are clamped, difficulty to 0..4 and cooperative mode to 0..2; for
                // example, 7 becomes 4.
                SessionDifficulty=Mathf.Clamp(sessionDifficultyConfig.Value,0,4); CooperativeMode=Mathf.Clamp(cooperativeModeConfig.Value,0,2);
                // The session is reset before the host starts, and the difficulty override is
                // applied only after the host start succeeds.
                ULTRAKILL.Bloodlink.Levels.SceneLoadPatch.ResetSession();
                await network.StartSteamHostAsync(steamRuntime, steamLobbies, maxPlayers, playerName, password, isPublic);
                ULTRAKILL.Bloodlink.Levels.SessionDifficultyOverride.Apply(SessionDifficulty);
                // A null signature never matches, so the next UpdateSteam check publishes
                // metadata.
                steamMetadataSignature=null;
                status="P2P room ready. Friends can find it in JOIN.";
            }
            catch(Exception exception)
            {
                if(operation != steamOperationGeneration) return;
                status = "P2P host failed: " + exception.Message;
                Logger.LogWarning(status);
                // Background execution is restored only if the failure left the network stopped.
                if(!network.IsRunning) RestoreBackgroundExecution();
            }
            finally { steamStartPending=false; }
        }

        async void JoinSteamRoom(DiscoveredLobby room) {
            // Uses the same busy checks as searching, so a running discovery session does not
            // block a join.
            if(steamStartPending || steamSearchPending || (network.IsRunning && !network.IsDiscovering)) return;
            steamStartPending=true; int operation = ++steamOperationGeneration;
            try
            {
                EnableBackgroundExecution(); await EnsureSteam();
                if(operation != steamOperationGeneration) return;
                ULTRAKILL.Bloodlink.Levels.SceneLoadPatch.ResetSession();
                await network.StartSteamClientAsync(steamRuntime, steamLobbies, room.SteamLobbyId, playerName, password);
                // The connection finishes later; the flag lets UpdateSteam report either success
                // or failure.
                pendingHostScreenAfterJoin=true; status="Connecting through P2P...";
            }
            catch(Exception exception)
            {
                if(operation != steamOperationGeneration) return;
                pendingHostScreenAfterJoin=false; status="P2P join failed: " + exception.Message;
                Logger.LogWarning(status);
                ShowSteamConnectionFailure(status);
                if(!network.IsRunning) RestoreBackgroundExecution();
            }
            finally { steamStartPending=false; }
        }

        void ShowSteamConnectionFailure(string message) {
            SetPanelVisible(true); ShowTerminalScreen(1);
            // Opens the join screen first, then shows the failure message with a BACK button that
            // closes the modal.
            RectTransform panel = OpenTerminalModal("CONNECTION FAILED", 290f);
            TerminalLabel(panel, message ?? "Could not connect to the host.", 24, 78, 472, 112, 18, true);
            TerminalButton(panel, "BACK", 24, 210, 472, 46, CloseTerminalModal);
        }

        void ShowRoomCodeJoinModal() {
            RectTransform panel = OpenTerminalModal("ROOM CODE", 370f);
            // These locals are captured by the input callbacks and read when JOIN is pressed.
            string roomId="", enteredPassword="";
            TerminalInput(panel,"ROOM CODE","",24,76,472,44,128,value=>roomId=value,false);
            TerminalInput(panel,"PASSWORD","",24,140,472,44,32,value=>enteredPassword=value,true);
            TerminalLabel(panel,"STEAM ROOM CODE",24,190,472,24,16,true);
            TerminalButton(panel,"JOIN",24,220,228,46,delegate {
                string code=roomId.Trim(); ulong parsed;
                // The code must parse as a nonzero ulong, so "0" or "abc" is refused, and the
                // trimmed text itself is used as the lobby id.
                if(!ulong.TryParse(code, out parsed) || parsed==0) { TerminalModalError("Enter a numeric Steam room code."); return; }
                if(steamSearchPending) { TerminalModalError("Wait for the room search to finish."); return; }
                if(!CanJoinTerminal()) return;
                // The password goes into the shared field because JoinSteamRoom reads it from
                // there.
                password=enteredPassword; CloseTerminalModal();
                JoinSteamRoom(new DiscoveredLobby { SteamLobbyId=code });
            });
            TerminalButton(panel,"CANCEL",268,220,228,46,CloseTerminalModal);
        }

        void DisposeSteam() {
            SteamFriends.OnGameLobbyJoinRequested -= SteamInviteRequested;
            // Bumping the search generation makes an in-flight search discard its results. The
            // chat handler is removed before the service is disposed.
            steamSearchGeneration++; if(steamLobbies != null) steamLobbies.ChatReceived -= OnChatReceived; chatSource = null; steamLobbies?.Dispose(); steamLobbies=null; steamRuntime?.Dispose(); steamRuntime=null;
        }

        /// <summary>
        /// Replays are stored under the BepInEx config folder.
        /// </summary>
        string ReplayFolder => Path.Combine(Paths.ConfigPath, "BloodlinkReplays");
        /// <summary>
        /// Uses the SceneObjectIdentity path unless a replay older than format 4 is playing, and
        /// falls back to sibling indices when that path cannot be built. Example: root index 3,
        /// child 0, grandchild 2 gives "3/0/2".
        /// </summary>
        static string ReplayPath(Transform t) {
            BloodlinkPlugin plugin = Instance;
            if(plugin == null || !plugin.replayActive || plugin.replayInfo.format >= 4) {
                string objectPath;
                if(SceneObjectIdentity.TryBuildPath(t, out objectPath)) return objectPath;
            }
            List<string> path = new List<string>();
            while(t != null) { path.Add(t.GetSiblingIndex().ToString()); t = t.parent; }
            path.Reverse();
            return string.Join("/", path);
        }

        /// <summary>
        /// Resolves only index paths against the active scene's roots. A non-numeric or
        /// out-of-range segment returns null instead of throwing, and an empty string gives null
        /// because "" fails to parse.
        /// </summary>
        static Transform ResolveReplayPath(string path) {
            string[] parts = path.Split('/');
            int rootIndex;
            if(!int.TryParse(parts[0], out rootIndex)) return null;
            GameObject[] roots = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
            if(rootIndex < 0 || rootIndex >= roots.Length) return null;
            Transform current = roots[rootIndex].transform;
            for(int i = 1; i < parts.Length; i++) {
                int child;
                if(!int.TryParse(parts[i], out child) || child < 0 || child >= current.childCount) return null;
                current = current.GetChild(child);
            }
            return current;
        }

        /// <summary>
        /// Merges the current players into replayIdentityParticipants, so players who have left are
        /// still listed. When the network reports Steam id 0, the id already known for that player
        /// is kept. The result is ordered by player id.
        /// </summary>
        ReplayIdentity[] CaptureReplayIdentities() {
            foreach(PlayerSnapshot player in network.Players.Values) {
                ulong steam=network.SteamUserId(player.PlayerId);
                if(steam==0 && replayIdentityParticipants.TryGetValue(player.PlayerId, out ReplayIdentity known)) steam=known.steamId;
                replayIdentityParticipants[player.PlayerId]=new ReplayIdentity { player=player.PlayerId,name=player.PlayerName,steamId=steam };
            }
            return replayIdentityParticipants.Values.OrderBy(p => p.player).ToArray();
        }

        /// <summary>
        /// Reads the loaded replay's identities, not the live session. The first match with a
        /// nonzero Steam id wins, and zero counts as unknown.
        /// </summary>
        bool TryGetReplaySteamId(uint playerId, out ulong steamId) {
            steamId = 0;
            if(replayInfo?.identities != null) foreach(ReplayIdentity identity in replayInfo.identities) if(identity != null && identity.player == playerId && identity.steamId != 0) { steamId=identity.steamId; return true; }
            return false;
        }
    }
}
