/*
 * Keeps the game's pause menu and gameplay input out of the way while the multiplayer panel or the
 * loading overlay is up, and holds the session, rate-limit and terminal UI state used by the rest
 * of the plugin. Harmony prefixes skip Pause and UnPause while the panel is open. A postfix on
 * state evaluation reapplies an input lock, and a Restore path puts back the action-map states
 * captured before the first lock. The terminal code builds the mission list and map sprites, swaps
 * Steam ids between host and clients as profile messages, and rebuilds roster cards only when a
 * signature string changes. Avatars load asynchronously, and a generation counter discards loads
 * that finish after a disconnect reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Players;
using Steamworks;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so the game's pause does
    /// nothing while the panel is open; with no plugin instance the original always runs.
    /// </summary>
    [HarmonyPatch(typeof(OptionsManager), "Pause")]
    private static class PauseMenuInputPatch
    {
        private static bool Prefix()
        {
            var plugin = Instance;

            return plugin == null || !plugin.IsMultiplayerPanelOpen;
        }
    }

    /// <summary>
    /// Mirrors the pause patch so the game cannot unpause itself underneath the open panel.
    /// </summary>
    [HarmonyPatch(typeof(OptionsManager), "UnPause")]
    private static class UnpauseMenuInputPatch
    {
        private static bool Prefix()
        {
            var plugin = Instance;

            return plugin == null || !plugin.IsMultiplayerPanelOpen;
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "EvaluateState")]
    private static partial class EnforceMultiplayerPanelInputStatePatch
    {
        /// <summary>
        /// Set on the first Apply and cleared by Restore, so the saved flags hold the states from
        /// before the lock. Without it a second Apply would snapshot maps that the first Apply had
        /// already disabled.
        /// </summary>
        private static bool playerActionsCaptured;

        private static bool savedUi;
        private static bool savedMovement;
        private static bool savedFist;
        private static bool savedWeapon;
        private static bool savedHud;

        /// <summary>
        /// Runs after the game's own evaluation so the lock wins over whatever state it just
        /// computed, but only while the panel or the loading overlay needs input held.
        /// </summary>
        private static void Postfix(GameStateManager __instance)
        {
            var plugin = Instance;
            if (plugin == null || (!plugin.showPanel && !plugin.loadingOverlayInputActive) || __instance == null)
            {
                return;
            }

            Apply(__instance);
        }

        /// <summary>
        /// Locks player input and camera and frees the cursor. When the panel is shown and the
        /// native terminal is ready, only the UI map stays enabled so the terminal can still be
        /// navigated; in other cases, such as the loading overlay alone, the whole input source is
        /// disabled if player actions are still on.
        /// </summary>
        internal static void Apply(GameStateManager manager)
        {
            if (manager != null)
            {
                manager.PlayerInputLocked = true;
                manager.CameraLocked = true;
                manager.CursorLocked = false;
            }

            // Both the snapshot and the map changes are skipped when no InputManager or input
            // source exists, but the manager flags and cursor above and below are still set.
            if (MonoSingleton<InputManager>.TryGetInstance(out var input) &&
                input.InputSource != null)
            {
                if (!playerActionsCaptured)
                {
                    var saved = input.InputSource.Actions;
                    savedUi = saved.UI.enabled;
                    savedMovement = saved.Movement.enabled;
                    savedFist = saved.Fist.enabled;
                    savedWeapon = saved.Weapon.enabled;
                    savedHud = saved.HUD.enabled;
                    playerActionsCaptured = true;
                }

                var actions = input.InputSource.Actions;
                var plugin = Instance;
                if (plugin != null && plugin.showPanel && plugin.NativeTerminalReady)
                {
                    actions.Movement.Disable();
                    actions.Fist.Disable();
                    actions.Weapon.Disable();
                    actions.HUD.Disable();
                    actions.UI.Enable();
                }
                else if (ArePlayerActionsEnabled(actions))
                {
                    input.InputSource.Disable();
                }
            }

            // Set on every call because the game may relock the cursor between evaluations.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// If the panel or the loading overlay is still active, closing one of them reapplies the
        /// lock instead of unlocking. Otherwise it restores the manager flags from the caller's
        /// values and, when a snapshot exists, every action map to its saved state.
        /// </summary>
        internal static void Restore(
            GameStateManager manager,
            bool playerLocked,
            bool cameraLocked,
            bool cursorLocked)
        {
            var plugin = Instance;
            if (plugin != null && (plugin.showPanel || plugin.loadingOverlayInputActive))
            {
                Apply(manager);
                return;
            }

            if (manager != null)
            {
                manager.PlayerInputLocked = playerLocked;
                manager.CameraLocked = cameraLocked;
                manager.CursorLocked = cursorLocked;
            }

            if (playerActionsCaptured &&
                MonoSingleton<InputManager>.TryGetInstance(out var input) &&
                input.InputSource != null)
            {
                var actions = input.InputSource.Actions;
                if (savedUi) actions.UI.Enable(); else actions.UI.Disable();
                if (savedMovement) actions.Movement.Enable(); else actions.Movement.Disable();
                if (savedFist) actions.Fist.Enable(); else actions.Fist.Disable();
                if (savedWeapon) actions.Weapon.Enable(); else actions.Weapon.Disable();
                if (savedHud) actions.HUD.Enable(); else actions.HUD.Disable();
            }

            // Cleared even when no input source was found, so the next Apply takes a fresh
            // snapshot.
            playerActionsCaptured = false;
        }
    }

    public int SessionDifficulty { get; private set; } = 2;

    private readonly Dictionary<uint, float> chessArrivalRequests = new();
    private readonly NetworkService network = new();
    private readonly EnemySyncRegistry enemySync = new();
    private readonly EnemyProjectileSync enemyProjectileSync = new();
    private readonly EnemyExplosionSync enemyExplosionSync = new();
    private readonly DoorStateSync doorStateSync = new();
    internal ItemSync ItemSync { get; } = new();
    private readonly WorldAudioSync worldAudioSync = new();
    private readonly WorldObjectSync worldObjectSync = new();
    private readonly SceneObjectStateSync sceneObjectStateSync = new();
    private readonly WeaponPickupSync weaponPickupSync = new();
    private readonly SpectatorController spectator = new();
    private readonly Queue<byte[]> pendingDamage = new();
    private readonly List<ActiveTeamMarker> activeTeamMarkers = new();
    private readonly ReliableEventSequenceTracker teamMarkerSequences = new();
    private readonly DamageRequestRateLimiter teamMarkerRateLimiter = new(2f, 1f);
    private readonly Dictionary<uint, RemotePlayerVisual> remoteViews = new();
    private readonly Dictionary<MessageType, float> nextRejectedMessageLogAt = new();
    private readonly Dictionary<MessageType, int> suppressedRejectedMessageCounts = new();
    private readonly Dictionary<uint, Queue<PlayerAnimationEvent>> pendingRemoteAnimations = new();
    private readonly HashSet<uint> presentRemotePlayers = new();
    private readonly List<uint> removedRemotePlayerIds = new();
    private readonly WeaponFireRateLimiter fireRateLimiter = new(64f, 128f);
    private readonly WeaponFireRateLimiter animationRateLimiter = new(3f, 10f);
    private readonly WeaponFireRateLimiter coinProjectileRateLimiter = new(4f, 6f);
    private readonly WeaponFireRateLimiter nailProjectileRateLimiter = new(48f, 80f);
    private readonly WeaponFireRateLimiter rocketProjectileRateLimiter =
        new(64f, 80f);
    private readonly WindowedEventSequenceTracker damageRequestSequences = new();
    private readonly ReliableEventSequenceTracker playerVitalsRequestSequences = new();

    private readonly DamageRequestRateLimiter damageRequestRateLimiter = new(512f, 2048f);
    private readonly DamageRequestRateLimiter resyncRequestRateLimiter = new(1f, .2f);
    private readonly DamageRequestRateLimiter playerVitalsRateLimiter = new(12f, 24f);
    private readonly ReliableEventSequenceTracker secretBonusSequences = new();
    private readonly DamageRequestRateLimiter secretBonusRateLimiter = new(4f, 8f);
    private readonly List<SecretBonusLocation> collectedSecretBonuses = new();
    private readonly Dictionary<string, PendingSecretBonus> pendingSecretBonusRelays = new();
    /// <summary>
    /// A secret bonus relay held until ExpiresAt, keyed by string in pendingSecretBonusRelays.
    /// </summary>
    private sealed class PendingSecretBonus
    {
        public SecretBonusLocation Location;
        public float ExpiresAt;
    }

    private string playerName = "Player";
    private string lobbyName = "Bloodlink Room";
    private string password = "";
    private string address = "127.0.0.1";
    private string bindAddress = "0.0.0.0";
    private string portText = "27015";
    private int maxPlayers = 4;
    private int startMissionNumber = 1;
    private bool isPublic = true;
    private string relayJoinCode = string.Empty;

    private string status = "Offline";
    private uint localPrimaryColor = 13381437u;
    private uint localSecondaryColor = 3159099u;
    private uint localLightColor = 7723519u;
    private byte localGlowIntensity = 96;
    private Quaternion lastSafePlayerRotation = Quaternion.identity;
    private float fallRecoveryStartedAt = -1f;
    private byte previewWeaponSlot = 1;
    private readonly List<Action> terminalBindings = new();
    private readonly List<GameObject> terminalRooms = new();
    private readonly UI.TerminalFlow terminalFlow = new();
    private int terminalMenuSceneHandle = -1;
    private string terminalSearch = string.Empty;
    private string terminalRoomSignature = string.Empty;
    private float terminalOpacity = .5f;
    private readonly Dictionary<EventSystem, GameObject> terminalPausedEventSystems = new();
    private float terminalRemoteSpeed = 1f;
    /// <summary>
    /// Player id to Steam id; 0 means the player has no known Steam id and gets the placeholder
    /// avatar.
    /// </summary>
    private readonly Dictionary<uint, ulong> terminalSteamIds = new();
    private readonly Dictionary<ulong, Texture2D> terminalAvatars = new();
    private readonly HashSet<ulong> terminalAvatarRequests = new();
    private readonly DamageRequestRateLimiter terminalProfileLimiter = new(4f, .5f);
    private readonly Dictionary<int, Sprite> terminalMapSprites = new();
    /// <summary>
    /// Built once for the type; CaptureTerminalMapSprites narrows it into terminalMissions on first
    /// use.
    /// </summary>
    private static readonly int[] availableMissions = BuildAvailableMissions();
    private int[] terminalMissions = Array.Empty<int>();
    private readonly Dictionary<int, string> terminalMissionNames = new();
    private readonly Dictionary<int, string> terminalMissionNumbers = new();
    private readonly List<GameObject> terminalPlayerCards = new();
    private readonly Dictionary<uint, TMP_Text> terminalLifeLabels = new();
    /// <summary>
    /// Reset to empty by LoadTerminalAvatar so the next RefreshTerminalPlayerCards rebuilds the
    /// cards even though nothing in the roster changed.
    /// </summary>
    private string terminalRosterSignature = string.Empty;
    /// <summary>
    /// Emptied while disconnected so the first update after connecting always sends profiles.
    /// </summary>
    private string terminalProfileSignature = string.Empty;
    private sealed class ActiveTeamMarker
    {
        public uint OwnerPlayerId;
        public uint Sequence;
        public Vector3 Position;
        public byte Kind;
        public float ExpiresAt;
    }

    /// <summary>
    /// The mission list is built only while terminalMissions is empty. It keeps the missions whose
    /// scene name some Addressables locator can resolve, and it caches their display names and
    /// numbers. Then each level-select panel in a loaded scene contributes its map sprite, keyed by
    /// mission number, and the sprites are copied into the terminal bank.
    /// </summary>
    private void CaptureTerminalMapSprites()
    {
        if (terminalMissions.Length == 0)
        {
            var existing = availableMissions.Where(mission =>
                UnityEngine.AddressableAssets.Addressables.ResourceLocators.Any(locator =>
                    locator.Locate(GetMissionName.GetSceneName(mission), null, out var locations) && locations.Count > 0)).ToArray();
            // If no locator resolves any scene, the full list is used so the terminal never shows
            // an empty mission selector.
            terminalMissions = existing.Length > 0 ? existing : availableMissions;
            foreach (var mission in terminalMissions)
            {
                terminalMissionNames[mission] = GetMissionName.GetMissionNameOnly(mission);
                terminalMissionNumbers[mission] = GetMissionName.GetMissionNumberOnly(mission);
            }
            // Keeps the selected start mission inside the list the terminal can step through.
            if (!terminalMissions.Contains(startMissionNumber))
            {
                startMissionNumber = terminalMissions[0];
            }
        }

        foreach (var panel in Resources.FindObjectsOfTypeAll<LevelSelectPanel>())
        {
            // FindObjectsOfTypeAll also returns assets and prefabs that live in no scene; the
            // scene check skips those.
            if (panel == null || !panel.gameObject.scene.IsValid())
            {
                continue;
            }
            var imageRoot = panel.transform.Find("Image");
            if (imageRoot == null)
            {
                continue;
            }
            var sourceImage = imageRoot.GetComponent<Image>();
            var source = panel.origSprite != null ? panel.origSprite : sourceImage != null ? sourceImage.sprite : null;
            var key = panel.levelNumber;
            // Panels in layers 100 and 666 share one levelNumber, so the position in the layer
            // makes the key unique: levelNumber 666 with levelNumberInLayer 3 gives key 668.
            if (key is 100 or 666)
            {
                key += panel.levelNumberInLayer - 1;
            }
            // The locked and unlocked sprites are generic panel art, not a map preview, so only a
            // distinct sprite is stored.
            if (source != null && source != panel.lockedSprite && source != panel.unlockedSprite)
            {
                terminalMapSprites[key] = source;
            }
        }
        PreserveTerminalMapSprites();
    }

    /// <summary>
    /// For each stored sprite, reuses the terminal bank child named "Map asset " plus the key, or
    /// creates one with an Image, and assigns the sprite. Does nothing until the bank exists.
    /// </summary>
    private void PreserveTerminalMapSprites()
    {
        if (terminalBank == null)
        {
            return;
        }
        foreach (var pair in terminalMapSprites)
        {
            if (pair.Value == null)
            {
                continue;
            }
            var maps = terminalBank.transform.Find("Map asset " + pair.Key);
            var image = maps != null ? maps.GetComponent<Image>() : TerminalRect("Map asset " + pair.Key, terminalBank.transform, 0, 0, 1, 1).gameObject.AddComponent<Image>();
            image.sprite = pair.Value;
        }
    }

    /// <summary>
    /// Moves the start mission by direction with wraparound. With 5 missions, index 0 and direction
    /// -1 give (0 - 1 + 5) % 5 = 4, the last mission. A start mission missing from the list counts
    /// as index 0.
    /// </summary>
    private void StepTerminalMission(int direction)
    {
        if (terminalMissions.Length == 0)
        {
            return;
        }
        var current = Array.IndexOf(terminalMissions, startMissionNumber);
        if (current < 0)
        {
            current = 0;
        }
        startMissionNumber = terminalMissions[(current + direction + terminalMissions.Length) % terminalMissions.Length];
    }

    /// <summary>
    /// Runs at most every 0.5 s of unscaled time, so it keeps working while the game is paused. It
    /// sends profiles only when the local id, the local Steam id or the set of player ids changes.
    /// </summary>
    private void UpdateTerminalProfiles()
    {
        if (Time.unscaledTime < terminalNextProfiles)
        {
            return;
        }
        terminalNextProfiles = Time.unscaledTime + .5f;
        if (!network.IsConnected)
        {
            terminalProfileSignature = "";
            // On disconnect the generation is bumped so any avatar load still in flight discards
            // its result, and the cached textures are destroyed along with the ids.
            if (terminalSteamIds.Count > 0)
            {
                terminalProfileLimiter.Clear();
                terminalSteamIds.Clear();
                terminalProfileGeneration++;
                foreach (var avatar in terminalAvatars.Values)
                {
                    if (avatar != null)
                    {
                        Destroy(avatar);
                    }
                }
                terminalAvatars.Clear();
                terminalAvatarRequests.Clear();
            }
            return;
        }
        // Before the local player exists the lobby shows the chosen start mission's number; after
        // that it shows the current scene.
        network.LobbyMapName = localPlayer == null
            ? GetMissionName.GetMissionNumberOnly(startMissionNumber)
            : SceneHelper.CurrentScene;
        // 0 stands for no Steam id when the Steam client is not running.
        var steamId = Steamworks.SteamClient.IsValid ? (ulong)Steamworks.SteamClient.SteamId : 0UL;
        terminalSteamIds[network.LocalPlayerId] = steamId;
        // Player ids are sorted so the same roster always gives the same signature regardless of
        // dictionary order. Example: local id 2 with ids {3,1,2} gives "2:<steamId>:1,2,3".
        var signature = network.LocalPlayerId + ":" + steamId + ":" + string.Join(",", network.Players.Keys.OrderBy(value => value));
        if (signature == terminalProfileSignature)
        {
            return;
        }
        terminalProfileSignature = signature;
        var localProfile = PlayerProfileCodec.Encode(network.LocalPlayerId, steamId);
        // The host rebroadcasts every stored profile whose player is still present, so a newcomer
        // also learns the earlier ones; a client only reports its own profile to the host.
        if (network.IsHost)
        {
            foreach (var pair in terminalSteamIds)
            {
                if (network.Players.ContainsKey(pair.Key))
                {
                    network.BroadcastReliable(
                        MessageType.PlayerProfile,
                        PlayerProfileCodec.Encode(pair.Key, pair.Value));
                }
            }
        }
        else
        {
            network.SendToHost(MessageType.PlayerProfile, localProfile);
        }
    }

    /// <summary>
    /// On the host a profile is accepted only when it describes its own sender, that sender is a
    /// listed player and the per-sender limiter allows it; then it is stored and relayed to all. A
    /// client accepts profiles only from sender id 1 and only while it holds fewer than 8 entries,
    /// which also blocks updates to existing ids once that count is reached.
    /// </summary>
    private void ReceiveTerminalProfile(uint senderId, byte[] payload)
    {
        PlayerProfileCodec.Decode(payload, out var playerId, out var steamId);
        if (network.IsHost)
        {
            if (playerId != senderId || !network.Players.ContainsKey(senderId))
            {
                return;
            }
            if (!terminalProfileLimiter.TryAccept(senderId, Time.unscaledTime))
            {
                return;
            }
            terminalSteamIds[playerId] = steamId;
            network.BroadcastReliable(MessageType.PlayerProfile, payload);
        }
        else if (senderId == 1U && terminalSteamIds.Count < 8)
        {
            terminalSteamIds[playerId] = steamId;
        }
        // Asks Steam for the user's data so the name and avatar can be read later; false requests
        // the full data, not just the name.
        if (steamId != 0UL && Steamworks.SteamClient.IsValid)
        {
            Steamworks.SteamFriends.RequestUserInformation(steamId, false);
        }
    }

    /// <summary>
    /// Packs the current lobby rules into one payload, with the game mode cast to a byte.
    /// </summary>
    private byte[] CurrentTerminalSessionRules() =>
        SessionRulesCodec.Encode(
            FriendlyFireEnabled,
            SessionDifficulty,
            CooperativeMode,
            network.PlayerLimit,
            network.IsPublic,
            startMissionNumber,
            network.LobbyName,
            (byte)SelectedGameMode);

    /// <summary>
    /// Only the host owns the rules; on a client this is a no-op.
    /// </summary>
    private void PublishTerminalSessionRules()
    {
        if (!network.IsHost)
        {
            return;
        }
        network.BroadcastReliable(
            MessageType.SessionRules,
            CurrentTerminalSessionRules());
    }

    /// <summary>
    /// Health labels are updated in place on every call. The cards themselves are rebuilt only when
    /// the signature of ids, names, Steam ids, Steam names and host flag changes, so health changes
    /// never trigger a rebuild. The Steam name is part of it, so cards rebuild once Steam user data
    /// arrives.
    /// </summary>
    private void RefreshTerminalPlayerCards()
    {
        if (terminalRosterContent == null)
        {
            return;
        }
        var ordered = network.Players.Values.OrderBy(player => player.PlayerId).ToArray();
        foreach (var player in ordered)
        {
            if (terminalLifeLabels.TryGetValue(player.PlayerId, out var label))
            {
                label.text = player.Health + " HP / " + (player.PlayerId == network.LocalPlayerId ? "VOCÊ" : "PLAYER " + player.PlayerId);
            }
        }
        var signature = string.Join("|", ordered.Select(player =>
        {
            terminalSteamIds.TryGetValue(player.PlayerId, out var id);
            return player.PlayerId + ":" + player.PlayerName + ":" + id + ":" +
                (id != 0UL && Steamworks.SteamClient.IsValid ? new Steamworks.Friend(id).Name : "");
        })) + ":" + network.IsHost;
        if (signature == terminalRosterSignature)
        {
            return;
        }
        terminalRosterSignature = signature;
        // Destroy takes effect at the end of the frame, so the card is deactivated first to vanish
        // immediately.
        foreach (var card in terminalPlayerCards)
        {
            if (card != null)
            {
                card.SetActive(false);
                Destroy(card);
            }
        }
        terminalPlayerCards.Clear();
        terminalLifeLabels.Clear();
        // Host cards are taller to fit the kick and profile buttons. Content height is at least
        // 340: three players as host give 3 × 194 = 582.
        var cardHeight = network.IsHost ? 194 : 104;
        terminalRosterContent.sizeDelta = new Vector2(terminalRosterContent.sizeDelta.x, Mathf.Max(340, ordered.Length * cardHeight));
        if (ordered.Length == 0)
        {
            // An empty roster gets a single waiting label, tracked as a card so the next rebuild
            // removes it.
            terminalPlayerCards.Add(TerminalLabel(terminalRosterContent, "AGUARDANDO JOGADORES", 0, 0, 258, 80, 18).gameObject);
            return;
        }
        for (var index = 0; index < ordered.Length; index++)
        {
            var player = ordered[index];
            var card = TerminalRect("Player " + player.PlayerId, terminalRosterContent, 0, index * cardHeight, 258, cardHeight - 8);
            terminalPlayerCards.Add(card.gameObject);
            terminalSteamIds.TryGetValue(player.PlayerId, out var steamId);
            var avatar = TerminalRect("Steam avatar", card, 0, 0, 48, 48).gameObject.AddComponent<RawImage>();
            avatar.color = Color.white; avatar.raycastTarget = false;
            // Without a Steam id the avatar is a grey square with a "V1" label instead.
            if (steamId != 0UL)
            {
                LoadTerminalAvatar(steamId, avatar);
            }
            else
            {
                avatar.color = new Color(.25f, .25f, .25f);
                TerminalLabel(card, "V1", 8, 10, 40, 26, 20);
            }
            var friend = steamId != 0UL && Steamworks.SteamClient.IsValid ? new Steamworks.Friend(steamId).Name : null;
            // The Steam name is shown when available, else the in-game player name.
            TerminalLabel(card, string.IsNullOrEmpty(friend) ? player.PlayerName : friend, 60, 0, 198, 46, 18, false);
            terminalLifeLabels[player.PlayerId] = TerminalLabel(card, player.Health + " HP / " + (player.PlayerId == network.LocalPlayerId ? "VOCÊ" : "PLAYER " + player.PlayerId), 0, 56, 258, 26, 16);
            if (network.IsHost)
            {
                // A host cannot kick itself. The profile button is enabled only with a Steam id
                // and a running client, and the click handler checks both again since that may
                // change later.
                TerminalButton(card, "EXPULSAR", 0, 88, 258, 36, () => ShowTerminalKickConfirmation(player.PlayerId, player.PlayerName)).interactable = player.PlayerId != network.LocalPlayerId;
                TerminalButton(card, "VER PERFIL STEAM", 0, 132, 258, 36, () => { if (Steamworks.SteamClient.IsValid && steamId != 0UL) Steamworks.SteamFriends.OpenUserOverlay(steamId, "steamid"); }).interactable = steamId != 0UL && Steamworks.SteamClient.IsValid;
            }
            TerminalLine(card, 0, cardHeight - 10, 258, new Color(1, 1, 1, .35f));
        }
    }

    /// <summary>
    /// Kicks only after confirmation; both buttons close the modal.
    /// </summary>
    private void ShowTerminalKickConfirmation(uint playerId, string name)
    {
        var modal = OpenTerminalModal("EXPULSAR JOGADOR?", 240);
        TerminalLabel(modal, name, 24, 76, 472, 50, 22, false);
        TerminalButton(modal, "EXPULSAR", 24, 154, 228, 46, () => { network.KickPlayer(playerId); CloseTerminalModal(); });
        TerminalButton(modal, "CANCELAR", 268, 154, 228, 46, CloseTerminalModal);
    }

    /// <summary>
    /// Cached textures are used at once, and a second load of the same id is ignored while one is
    /// in flight. The generation is captured before awaiting, so a load that finishes after a
    /// disconnect reset, or after the canvas is gone, is dropped and not cached.
    /// </summary>
    private async void LoadTerminalAvatar(ulong steamId, RawImage target)
    {
        if (!Steamworks.SteamClient.IsValid || target == null)
        {
            return;
        }
        if (terminalAvatars.TryGetValue(steamId, out var cached))
        {
            target.texture = cached;
            return;
        }
        if (!terminalAvatarRequests.Add(steamId))
        {
            return;
        }
        var generation = terminalProfileGeneration;
        try
        {
            var image = await Steamworks.SteamFriends.GetMediumAvatarAsync(steamId);
            if (!image.HasValue || generation != terminalProfileGeneration || terminalCanvas == null)
            {
                return;
            }
            // Builds an RGBA32 texture without mipmaps from the raw bytes that Steam returns,
            // sized to the image's width and height.
            var texture = new Texture2D((int)image.Value.Width, (int)image.Value.Height, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(image.Value.Data);
            texture.Apply();
            terminalAvatars[steamId] = texture;
            if (target != null)
            {
                target.texture = texture;
            }
            // Forces a roster rebuild on the next refresh so every card showing this Steam id
            // picks up the cached texture.
            terminalRosterSignature = "";
        }
        catch (Exception exception)
        {
            // Exceptions are logged at debug level because async void would otherwise leave them
            // unobserved.
            Logger.LogDebug("Steam avatar unavailable: " + exception.Message);
        }
        finally
        {
            // Clearing the pending entry on every exit lets a later call retry, including after a
            // dropped or failed load.
            terminalAvatarRequests.Remove(steamId);
        }
    }

    private readonly List<DiscoveredLobby> eosRooms = new();
}
