/*
 * Drives the lobby terminal's session screen. It chooses which missions the terminal can start and
 * collects their preview sprites from the game's level-select panels. It also exchanges each
 * player's Steam id between host and clients, and rebuilds the roster cards with avatars, names,
 * health, voice indicators, volume sliders and host-only kick and profile buttons.
 * UpdateTerminalProfiles runs on a half-second throttle and fills terminalSteamIds, which
 * RefreshTerminalPlayerCards reads when it rebuilds the cards only after a text signature of the
 * roster changes. The remaining methods open paged modals for choosing the voice output and the
 * microphone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using ULTRAKILL.Bloodlink.Voice;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using InputField = UnityEngine.UI.InputField;
using Steamworks;
using TMPro;
namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Fills the mission list on first use, then records one sprite per mission number from
        /// every loaded LevelSelectPanel and SecretMissionPanel into terminalMapSprites, and
        /// finally pins them under terminalBank. Passing false for updateSelection leaves
        /// startMissionNumber as it is, even if that mission is not offered.
        /// </summary>
        private void CaptureTerminalMapSprites(bool updateSelection = true)
        {
            // The mission list is built only once; later calls just refresh the sprites.
            if (terminalMissions.Length == 0)
            {
                // A mission is kept when the catalog marks it secret or when any Addressables
                // locator resolves its scene name to at least one location.
                int[] candidates = availableMissions
                    .Where(mission => SecretMissionCatalog.IsSecretMission(mission)
                        || Addressables.ResourceLocators.Any(locator =>
                            locator.Locate(SecretMissionCatalog.SceneName(mission),
                                null, out var locations) && locations.Count > 0))
                    .ToArray();
                // If the filter removes every mission, all available missions are offered instead.
                terminalMissions = candidates.Length > 0 ? candidates : availableMissions;
                foreach (int mission in terminalMissions)
                {
                    terminalMissionNames[mission] = SecretMissionCatalog.NameLabel(mission);
                    terminalMissionNumbers[mission] = SecretMissionCatalog.NumberLabel(mission);
                }
                // The selection moves to the first mission only when the current one is not in the
                // list; a valid choice is kept.
                if (updateSelection && !terminalMissions.Contains(startMissionNumber)) startMissionNumber = terminalMissions[0];
            }

            // Main story/prime selector: the same images shown in the vanilla screen.
            LevelSelectPanel[] levelPanels = Resources.FindObjectsOfTypeAll<LevelSelectPanel>();
            for (int i = 0; i < levelPanels.Length; i++)
            {
                LevelSelectPanel panel = levelPanels[i];
                // FindObjectsOfTypeAll also returns prefabs and other objects outside a loaded
                // scene; the scene check skips those.
                if (panel == null || !panel.gameObject.scene.IsValid()) continue;
                Transform imageTransform = panel.transform.Find("Image");
                if (imageTransform == null) continue;
                Image image = imageTransform.GetComponent<Image>();
                // Prefers the panel's origSprite and falls back to whatever the child Image
                // currently shows.
                Sprite sprite = panel.origSprite != null ? panel.origSprite : image != null ? image.sprite : null;
                int number = panel.levelNumber;
                // For levelNumber 100 or 666 the position within the layer is added, so 666 with
                // levelNumberInLayer 3 becomes 668 and each entry in those layers gets its own
                // key.
                if (number == 100 || number == 666) number += panel.levelNumberInLayer - 1;
                // Sprites equal to the panel's locked or unlocked sprite are not stored, so only a
                // level's own picture enters the map.
                if (sprite != null && sprite != panel.lockedSprite && sprite != panel.unlockedSprite)
                    terminalMapSprites[number] = sprite;
            }

            SecretMissionPanel[] secretPanels = Resources.FindObjectsOfTypeAll<SecretMissionPanel>();
            for (int i = 0; i < secretPanels.Length; i++)
            {
                SecretMissionPanel panel = secretPanels[i];
                if (panel == null) continue;
                // A negative result means the panel's number has no catalog mission, and the panel
                // is skipped.
                int mission = SecretMissionCatalog.MissionForLayer(panel.missionNumber);
                if (mission < 0) continue;
                Image image = panel.img != null ? panel.img : panel.GetComponent<Image>();
                Sprite sprite = panel.origSprite != null ? panel.origSprite : image != null ? image.sprite : null;
                if (sprite != null) terminalMapSprites[mission] = sprite;
            }
            PreserveTerminalMapSprites();
        }

        /// <summary>
        /// Gives each captured sprite an Image child of terminalBank named "Map asset " plus the
        /// mission number. An existing child with that name is reused, so repeated captures
        /// overwrite rather than duplicate. Nothing happens until terminalBank exists.
        /// </summary>
        private void PreserveTerminalMapSprites()
        {
            if (terminalBank == null) return;

            foreach (var pair in terminalMapSprites)
            {
                if (pair.Value == null) continue;
                Transform existing = terminalBank.transform.Find("Map asset " + pair.Key);
                Image image = existing != null ? existing.GetComponent<Image>()
                    : TerminalRect("Map asset " + pair.Key, terminalBank.transform,
                        0f, 0f, 1f, 1f).gameObject.AddComponent<Image>();
                image.sprite = pair.Value;
            }
        }

        /// <summary>
        /// Moves the selection by direction steps with wrap-around. With five missions, the current
        /// one at index 0 and direction -1, the new index is (0 - 1 + 5) % 5 = 4, the last entry.
        /// An unknown current mission counts as index 0.
        /// </summary>
        private void StepTerminalMission(int direction)
        {
            if (terminalMissions.Length == 0) return;
            int index = Array.IndexOf(terminalMissions, startMissionNumber);
            if (index < 0) index = 0;
            startMissionNumber = terminalMissions[(index + direction + terminalMissions.Length)
                % terminalMissions.Length];
        }

        /// <summary>
        /// Runs at most every 0.5 seconds of unscaled time. While disconnected it clears all
        /// profile state once. While connected it publishes the lobby map name and sends Steam id
        /// profiles only when the local id, the local Steam id or the set of player ids changes.
        /// </summary>
        private void UpdateTerminalProfiles()
        {
            if (Time.unscaledTime < terminalNextProfiles) return;
            terminalNextProfiles = Time.unscaledTime + 0.5f;
            if (!network.IsConnected)
            {
                // Clearing the signature makes the first update after reconnecting send profiles
                // again.
                terminalProfileSignature = "";
                if (terminalSteamIds.Count > 0)
                {
                    terminalProfileLimiter.Clear();
                    terminalSteamIds.Clear();
                    // Bumping the generation makes avatar downloads still in flight discard their
                    // result.
                    terminalProfileGeneration++;
                    foreach (Texture2D avatar in terminalAvatars.Values)
                        if (avatar != null) Destroy(avatar);
                    terminalAvatars.Clear();
                    terminalAvatarRequests.Clear();
                }
                return;
            }
            // Before the local player exists, the lobby shows the selected mission's number label;
            // afterwards it shows the current scene.
            network.LobbyMapName = localPlayer == null
                ? SecretMissionCatalog.NumberLabel(startMissionNumber) : SceneHelper.CurrentScene;
            // Zero stands for no Steam id when the Steam client is not running.
            ulong localSteamId = SteamClient.IsValid ? SteamClient.SteamId.Value : 0;
            terminalSteamIds[network.LocalPlayerId] = localSteamId;
            // With local id 2, no Steam and players 1 and 2, the text is "2:0:1,2". Ids are
            // sorted, so dictionary order cannot change the text.
            string ids = network.LocalPlayerId + ":" + localSteamId + ":"
                + string.Join(",", network.Players.Keys.OrderBy(value => value));
            if (ids == terminalProfileSignature) return;
            terminalProfileSignature = ids;
            byte[] profile = PlayerProfileCodec.Encode(network.LocalPlayerId, localSteamId);
            // The host relays every stored id whose player is still present, its own included, so
            // newcomers learn all of them. A client sends only its own profile to the host.
            if (network.IsHost)
            {
                foreach (var entry in terminalSteamIds)
                    if (network.Players.ContainsKey(entry.Key))
                        network.BroadcastReliable(MessageType.PlayerProfile,
                            PlayerProfileCodec.Encode(entry.Key, entry.Value));
            }
            else network.SendToHost(MessageType.PlayerProfile, profile);
        }
        /// <summary>
        /// On the host, a profile is accepted only when it describes the sender itself, the sender
        /// is a known player, the Steam id equals the one the network layer reports for that
        /// sender, and the rate limiter admits it. The host then stores the id and rebroadcasts the
        /// same payload. Clients store ids only from player 1 and only while fewer than eight are
        /// held.
        /// </summary>
        private void ReceiveTerminalProfile(uint senderId, byte[] payload)
        {
            PlayerProfileCodec.Decode(payload, out uint playerId, out ulong steamId);
            if (network.IsHost)
            {
                if (playerId != senderId || !network.Players.ContainsKey(senderId)
                    || steamId != network.SteamUserId(senderId)) return;
                if (!terminalProfileLimiter.TryAccept(senderId, Time.unscaledTime)) return;
                terminalSteamIds[playerId] = steamId;
                network.BroadcastReliable(MessageType.PlayerProfile, payload);
            }
            else if (senderId == 1u
                && terminalSteamIds.Count < 8) terminalSteamIds[playerId] = steamId;
            // Requesting the user's information lets the friend name, which is part of the roster
            // signature, fill in later.
            if (steamId != 0 && SteamClient.IsValid) SteamFriends.RequestUserInformation(steamId, false);
        }
        /// <summary>
        /// Packs friendly fire, difficulty, cooperative mode, player limit, visibility, selected
        /// mission, lobby name and game mode (as a byte) into one SessionRules payload.
        /// </summary>
        private byte[] CurrentTerminalSessionRules() => SessionRulesCodec.Encode(FriendlyFireEnabled,
            SessionDifficulty, CooperativeMode, network.PlayerLimit, network.IsPublic, startMissionNumber,
            network.LobbyName, (byte)SelectedGameMode);

        private void PublishTerminalSessionRules()
        {
            // Only the host sends rules; on a client this does nothing.
            if (network.IsHost) network.BroadcastReliable(MessageType.SessionRules, CurrentTerminalSessionRules());
        }

        /// <summary>
        /// Each call updates health text and voice indicators in place. The full card set is torn
        /// down and rebuilt only when the roster signature changes.
        /// </summary>
        private void RefreshTerminalPlayerCards()
        {
            if (terminalRosterContent == null) return;
            PlayerSnapshot[] snapshots = network.Players.Values.OrderBy(player => player.PlayerId).ToArray();
            foreach (PlayerSnapshot player in snapshots)
                if (terminalLifeLabels.TryGetValue(player.PlayerId, out TMP_Text label))
                    label.text = player.Health + " HP / " + (player.PlayerId == network.LocalPlayerId
                        ? "VOCÊ" : "PLAYER " + player.PlayerId);
            foreach (var indicator in terminalVoiceIndicators)
            {
                bool local = indicator.Key == network.LocalPlayerId;
                // The local card shows the local speaking state, plus the muted slash when local
                // voice is off; remote cards are never shown as muted here.
                indicator.Value.Apply(local ? IsLocalVoiceSpeaking : IsVoicePlayerSpeaking(indicator.Key),
                    local && !IsLocalVoiceEnabled);
            }
            // The signature includes the Steam friend name, so a name that arrives later triggers
            // a rebuild. It also includes the host flag, because host cards are taller and carry
            // extra buttons.
            string signature = string.Join("|", snapshots.Select(player => player.PlayerId
                + ":" + player.PlayerName + ":" + (terminalSteamIds.TryGetValue(player.PlayerId, out ulong steamId)
                    ? steamId : 0) + ":" + (steamId != 0 && SteamClient.IsValid ? new Friend(steamId).Name : "")))
                + ":" + network.IsHost;
            if (signature == terminalRosterSignature) return;
            terminalRosterSignature = signature;
            foreach (GameObject card in terminalPlayerCards)
                if (card != null) { card.SetActive(false); Destroy(card); }
            terminalPlayerCards.Clear(); terminalLifeLabels.Clear(); terminalVolumeLabels.Clear();
            terminalVoiceIndicators.Clear();
            // Host cards are 242 tall to fit the kick button at y 134 and the profile button at y
            // 178; other cards are 140. Content height is at least 340, so three host cards give 3
            // × 242 = 726.
            int cardHeight = network.IsHost ? 242 : 140;
            terminalRosterContent.sizeDelta = new Vector2(terminalRosterContent.sizeDelta.x,
                Mathf.Max(340, snapshots.Length * cardHeight));
            if (snapshots.Length == 0)
            {
                // The placeholder label is tracked in terminalPlayerCards so the next rebuild
                // removes it.
                terminalPlayerCards.Add(TerminalLabel(terminalRosterContent, "AGUARDANDO JOGADORES",
                    0f, 0f, 258f, 80f, 18f, true).gameObject);
                return;
            }
            for (int i = 0; i < snapshots.Length; i++)
            {
                PlayerSnapshot player = snapshots[i];
                RectTransform card = TerminalRect("Player " + player.PlayerId, terminalRosterContent,
                    0f, i * cardHeight, 258f, cardHeight - 8);
                terminalPlayerCards.Add(card.gameObject);
                // A missing entry leaves steamId at 0, which takes the grey "V1" placeholder path
                // below.
                terminalSteamIds.TryGetValue(player.PlayerId, out ulong steamId);
                RawImage avatar = TerminalRect("Steam avatar", card, 0f, 0f, 48f, 48f)
                    .gameObject.AddComponent<RawImage>();
                // A negative UV height flips the image vertically, so avatar pixels loaded in
                // Steam's top-down row order show upright.
                avatar.uvRect = new Rect(0f, 1f, 1f, -1f);
                avatar.color = Color.white;
                avatar.raycastTarget = false;
                // A cached texture is applied at once; otherwise the avatar arrives later from an
                // asynchronous download.
                if (steamId != 0) LoadTerminalAvatar(steamId, avatar);
                else
                {
                    avatar.color = new Color(0.25f, 0.25f, 0.25f);
                    TerminalLabel(card, "V1", 8f, 10f, 40f, 26f, 20f, true);
                }
                string steamName = steamId != 0 && SteamClient.IsValid ? new Friend(steamId).Name : null;
                TerminalLabel(card, string.IsNullOrEmpty(steamName) ? player.PlayerName : steamName,
                    60f, 0f, 170f, 46f, 18f, false);
                terminalVoiceIndicators[player.PlayerId] = TerminalMicIndicator(card, 226f, 8f);
                terminalLifeLabels[player.PlayerId] = TerminalLabel(card, player.Health + " HP / "
                    + (player.PlayerId == network.LocalPlayerId ? "VOCÊ" : "PLAYER " + player.PlayerId),
                    0f, 56f, 258f, 26f, 16f, true);
                // Only remote players get a volume label and slider.
                if (player.PlayerId != network.LocalPlayerId)
                {
                    float volume = GetVoicePlayerVolume(player.PlayerId);
                    TMP_Text volumeLabel = TerminalLabel(card, BloodlinkLocalization.Text("VOICE") + " "
                        + Mathf.RoundToInt(volume * 100f) + "%", 0f, 82f, 258f, 22f, 15f, true);
                    terminalVolumeLabels[player.PlayerId] = volumeLabel;
                    // The callback stores the player's volume and rewrites the label, so a value
                    // of 1.5 shows 150%.
                    TerminalVolumeSlider(card, 0f, 104f, 258f, 18f, volume, value =>
                    {
                        SetVoicePlayerVolume(player.PlayerId, value);
                        volumeLabel.text = BloodlinkLocalization.Text("VOICE") + " "
                            + Mathf.RoundToInt(value * 100f) + "%";
                    }).value = volume;
                }
                if (network.IsHost)
                {
                    // On the host's own card the kick button is disabled.
                    TerminalButton(card, "EXPULSAR", 0f, 134f, 258f, 36f,
                        () => ShowTerminalKickConfirmation(player.PlayerId, player.PlayerName))
                        .interactable = player.PlayerId != network.LocalPlayerId;
                    // steamId is declared inside the loop, so each card's button opens the overlay
                    // for its own player. The button is disabled when no id is known or Steam is
                    // not running.
                    TerminalButton(card, "VER PERFIL STEAM", 0f, 178f, 258f, 36f, () =>
                    {
                        if (SteamClient.IsValid && steamId != 0)
                            SteamFriends.OpenUserOverlay(steamId, "steamid");
                    }).interactable = steamId != 0 && SteamClient.IsValid;
                }
                TerminalLine(card, 0f, cardHeight - 10, 258f, new Color(1f, 1f, 1f, 0.35f), 1f);
            }
        }

        /// <summary>
        /// Draws a microphone icon from plain Image rectangles inside a 24 by 24 box at x, y: a
        /// capsule with a dark inset, a three-piece cradle, a stem, a stand and a red slash rotated
        /// -45 degrees. No part catches raycasts, so clicks pass through. The parts are returned
        /// together for the roster to update through VoiceMicIndicator.
        /// </summary>
        private VoiceMicIndicator TerminalMicIndicator(Transform parent, float x, float y)
        {
            RectTransform root = TerminalRect("Voice status", parent, x, y, 24f, 24f);
            Color iconColor = Color.white;
            Image body = TerminalRect("Microphone capsule", root, 7f, 1f, 10f, 13f).gameObject.AddComponent<Image>();
            body.color = iconColor;
            body.raycastTarget = false;
            Graphic bodyInset = TerminalRect("Capsule inset", body.transform, 2f, 2f, 6f, 9f)
                .gameObject.AddComponent<Image>();
            bodyInset.color = new Color(0.08f, 0.08f, 0.08f, 1f);
            bodyInset.raycastTarget = false;

            Image leftCradle = TerminalRect("Cradle left", root, 3f, 9f, 2f, 6f)
                .gameObject.AddComponent<Image>();
            Image rightCradle = TerminalRect("Cradle right", root, 19f, 9f, 2f, 6f)
                .gameObject.AddComponent<Image>();
            Image bottomCradle = TerminalRect("Cradle bottom", root, 5f, 15f, 14f, 2f)
                .gameObject.AddComponent<Image>();
            leftCradle.raycastTarget = rightCradle.raycastTarget = bottomCradle.raycastTarget = false;

            Image stem = TerminalRect("Microphone stem", root, 11f, 14f, 2f, 5f)
                .gameObject.AddComponent<Image>();
            stem.color = iconColor;
            stem.raycastTarget = false;
            Image stand = TerminalRect("Microphone stand", root, 6f, 19f, 12f, 2f)
                .gameObject.AddComponent<Image>();
            stand.color = iconColor;
            stand.raycastTarget = false;

            Image slash = TerminalRect("Microphone muted", root, 2f, 11f, 20f, 2f)
                .gameObject.AddComponent<Image>();
            slash.color = new Color(0.9f, 0.3f, 0.3f, 1f);
            slash.raycastTarget = false;
            slash.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -45f);
            return new VoiceMicIndicator
            {
                Body = body,
                Stem = stem,
                Stand = stand,
                Slash = slash,
                Cradle = new[] { leftCradle, rightCradle, bottomCradle }
            };
        }

        /// <summary>
        /// Builds a Unity Slider from scratch. It has a translucent background that takes clicks, a
        /// green fill bar over the middle 30 percent of the height (anchors 0.35 to 0.65), and a
        /// 12-wide white handle. The fill and handle areas are inset 7 on each side. The range is 0
        /// to 2 with continuous values, and the start value is clamped into it.
        /// </summary>
        private Slider TerminalVolumeSlider(Transform parent, float x, float y,
            float width, float height, float value, UnityAction<float> changed)
        {
            RectTransform area = TerminalRect("Voice volume", parent, x, y, width, height);
            Graphic background = TerminalRect("Background", area, 0f, 0f, width, height)
                .gameObject.AddComponent<Image>();
            background.color = new Color(1f, 1f, 1f, 0.18f);
            background.raycastTarget = true;

            RectTransform fillArea = TerminalRect("Fill Area", area, 0f, 0f, width, height);
            fillArea.anchorMin = new Vector2(0f, 0.35f);
            fillArea.anchorMax = new Vector2(1f, 0.65f);
            fillArea.offsetMin = new Vector2(7f, 0f);
            fillArea.offsetMax = new Vector2(-7f, 0f);
            RectTransform fillRect = TerminalRect("Fill", fillArea, 0f, 0f, 0f, 0f);
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            Image fill = fillRect.gameObject.AddComponent<Image>();
            fill.color = new Color(0.35f, 0.9f, 0.55f, 1f);
            fill.raycastTarget = false;

            RectTransform handleArea = TerminalRect("Handle Slide Area", area, 0f, 0f, width, height);
            handleArea.anchorMin = Vector2.zero;
            handleArea.anchorMax = Vector2.one;
            handleArea.offsetMin = new Vector2(7f, 0f);
            handleArea.offsetMax = new Vector2(-7f, 0f);
            Image handle = TerminalRect("Handle", handleArea, 0f, 0f, 12f, height)
                .gameObject.AddComponent<Image>();
            handle.color = Color.white;

            Slider slider = area.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0f;
            slider.maxValue = 2f;
            slider.wholeNumbers = false;
            slider.value = Mathf.Clamp(value, 0f, 2f);
            // With navigation off, keyboard and gamepad focus moves do not land on the slider.
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            // The listener is attached after the initial value is set, so building the slider does
            // not invoke changed.
            slider.onValueChanged.AddListener(changed);
            return slider;
        }

        /// <summary>
        /// Only the EXPULSAR button kicks the player and then closes the modal; CANCELAR just
        /// closes it.
        /// </summary>
        private void ShowTerminalKickConfirmation(uint playerId, string name)
        {
            RectTransform panel = OpenTerminalModal("EXPULSAR JOGADOR?", 240f);
            TerminalLabel(panel, name, 24f, 76f, 472f, 50f, 22f, false);
            TerminalButton(panel, "EXPULSAR", 24f, 154f, 228f, 46f,
                () => { network.KickPlayer(playerId); CloseTerminalModal(); });
            TerminalButton(panel, "CANCELAR", 268f, 154f, 228f, 46f, CloseTerminalModal);
        }

        /// <summary>
        /// Applies a cached texture right away. Otherwise it starts at most one Steam download per
        /// id, and when that finishes it builds an RGBA32 texture, caches it and clears the roster
        /// signature. Exceptions are caught and logged at debug level because an async void method
        /// has no caller to receive them.
        /// </summary>
        private async void LoadTerminalAvatar(ulong steamId, RawImage target)
        {
            if (!SteamClient.IsValid || target == null) return;
            if (terminalAvatars.TryGetValue(steamId, out Texture2D cached))
            {
                target.texture = cached;
                return;
            }
            // HashSet.Add returns false while a download for this id is already running, so
            // duplicates are dropped; the finally block frees the id whether or not the download
            // succeeded.
            if (!terminalAvatarRequests.Add(steamId)) return;

            int generation = terminalProfileGeneration;
            try
            {
                Steamworks.Data.Image? avatar = await SteamFriends.GetMediumAvatarAsync(steamId);
                // A changed generation means profiles were reset during the await, and a null
                // canvas means the terminal is gone; the image is dropped in both cases.
                if (!avatar.HasValue || generation != terminalProfileGeneration
                    || terminalCanvas == null) return;
                Texture2D texture = new Texture2D((int)avatar.Value.Width,
                    (int)avatar.Value.Height, TextureFormat.RGBA32, false);
                texture.LoadRawTextureData(avatar.Value.Data);
                texture.Apply();
                terminalAvatars[steamId] = texture;
                if (target != null) target.texture = texture;
                // Forces the next RefreshTerminalPlayerCards to rebuild, so other cards showing
                // the same id also pick up the cached texture.
                terminalRosterSignature = "";
            }
            catch (Exception error)
            {
                Logger.LogDebug("Steam avatar unavailable: " + error.Message);
            }
            finally
            {
                terminalAvatarRequests.Remove(steamId);
            }
        }

        /// <summary>
        /// Maps the two pseudo device ids to display names; any other value is shown as stored.
        /// </summary>
        private string VoiceMicrophoneLabel =>
            voiceMicrophone.Value == "@default" ? "WINDOWS DEFAULT"
            : voiceMicrophone.Value == "@steam" ? "STEAM DEFAULT"
            : voiceMicrophone.Value;

        private string VoiceOutputLabel => voiceOutputDevice != null
            && voiceOutputDevice.Value != "@default"
            ? (voiceOutputName != null && !string.IsNullOrEmpty(voiceOutputName.Value)
                ? voiceOutputName.Value : voiceOutputDevice.Value)
            : "WINDOWS DEFAULT";

        /// <summary>
        /// Lists output devices six per page, with pages = max(1, (count + 5) / 6): 13 devices give
        /// 3 pages, and none gives 1. The page is clamped, so an out-of-range request opens the
        /// nearest valid page, and the arrow buttons reopen the modal for the adjacent page.
        /// </summary>
        private void ShowVoiceOutputDevices(int page)
        {
            List<VoiceOutputOption> devices = VoiceOutputDevice.Enumerate(out string error);
            int pages = Math.Max(1, (devices.Count + 5) / 6);
            page = Mathf.Clamp(page, 0, pages - 1);
            RectTransform panel = OpenTerminalModal("VOICE OUTPUT", 470f);
            TerminalLabel(panel, "LISTENING DEVICE // CHANGES WINDOWS OUTPUT",
                24f, 58f, 472f, 28f, 15f, true);
            if (!string.IsNullOrEmpty(error))
                TerminalLabel(panel, "DEVICE ERROR: " + error, 24f, 82f, 472f, 42f, 14f, true);

            int start = page * 6;
            int slot = 0;
            for (int index = start; index < Math.Min(devices.Count, start + 6); index++)
            {
                VoiceOutputOption device = devices[index];
                bool selected = device.Id == voiceOutputDevice.Value;
                TerminalButton(panel, (selected ? "> " : "") + device.Name,
                    24f, 98 + slot * 44, 472f, 38f, () =>
                    {
                        // Capture and monitoring are stopped before the system default output
                        // changes. On failure the modal stays open with the error, and the saved
                        // settings are left untouched.
                        StopVoiceCapture();
                        StopVoiceMonitor();
                        if (!VoiceOutputDevice.TrySetDefault(device.Id, out string setError))
                        { TerminalModalError("OUTPUT ERROR: " + setError); return; }
                        // voiceOutputChanged is set here and cleared by the WINDOWS DEFAULT button
                        // after a successful restore.
                        voiceOutputChanged = true;
                        voiceOutputDevice.Value = device.Id;
                        voiceOutputName.Value = device.Name;
                        // A non-empty message returned on success is still shown, just before the
                        // modal closes.
                        if (!string.IsNullOrEmpty(setError)) TerminalModalError(setError);
                        CloseTerminalModal();
                    });
                slot++;
            }
            if (devices.Count == 0 && string.IsNullOrEmpty(error))
                TerminalLabel(panel, "NO ACTIVE WINDOWS OUTPUT DEVICES FOUND",
                    24f, 104f, 472f, 40f, 16f, true);
            if (page > 0)
                TerminalButton(panel, "<", 24f, 376f, 100f, 36f, () => ShowVoiceOutputDevices(page - 1));
            if (page + 1 < pages)
                TerminalButton(panel, ">", 396f, 376f, 100f, 36f, () => ShowVoiceOutputDevices(page + 1));
            TerminalButton(panel, "WINDOWS DEFAULT", 150f, 420f, 220f, 34f, () =>
            {
                StopVoiceCapture();
                StopVoiceMonitor();
                // The saved id and name return to @default only if the restore succeeds; otherwise
                // the error is shown and the modal stays open.
                if (!VoiceOutputDevice.TryRestoreOriginalDefault(out string restoreError))
                { TerminalModalError("OUTPUT ERROR: " + restoreError); return; }
                voiceOutputChanged = false;
                voiceOutputDevice.Value = "@default";
                voiceOutputName.Value = "WINDOWS DEFAULT";
                CloseTerminalModal();
            });
        }

        private void ShowVoiceMicrophones(int page)
        {
            // Keep the input monitor running while the device picker is open.
            StartVoiceMonitor();
            List<string> devices = new List<string>
            {
                "@default",
                "@steam"
            };
            try { devices.AddRange(Microphone.devices); }
            catch (Exception error) { Logger.LogWarning("Microphone enumeration: " + error.Message); }
            int pages = Math.Max(1, (devices.Count + 5) / 6);
            page = Mathf.Clamp(page, 0, pages - 1);
            RectTransform panel = OpenTerminalModal("MICROPHONE", 470f);
            TerminalLabel(panel, "SELECT INPUT // " + (page + 1) + "/" + pages,
                24f, 58f, 472f, 28f, 16f, true);
            int start = page * 6;
            for (int offset = 0; offset < 6 && start + offset < devices.Count; offset++)
            {
                string device = devices[start + offset];
                string label = device == "@default"
                    ? "WINDOWS DEFAULT" : device == "@steam" ? "STEAM DEFAULT" : device;
                // The device that is currently saved gets a "> " prefix.
                if (device == voiceMicrophone.Value) label = "> " + label;
                TerminalButton(panel, label, 24f, 98 + offset * 44, 472f, 38f, () =>
                {
                    StopVoiceCapture();
                    StopVoiceMonitor();
                    // Choosing a device clears the stored fault state and retry time, so the new
                    // device is tried without waiting on the previous failure.
                    voiceFault = false;
                    voiceFaultMessage = "";
                    voiceFaultLogged = "";
                    voiceFaultRetryAt = 0;
                    voiceMicrophone.Value = device;
                    CloseTerminalModal();
                    // Monitoring restarts only while the panel is shown.
                    if (showPanel) StartVoiceMonitor();
                });
            }
            if (page > 0) TerminalButton(panel, "<", 24f, 376f, 100f, 36f, () => ShowVoiceMicrophones(page - 1));
            if (page + 1 < pages) TerminalButton(panel, ">", 396f, 376f, 100f, 36f, () => ShowVoiceMicrophones(page + 1));
            TerminalButton(panel, "CANCEL", 150f, 420f, 220f, 34f, CloseTerminalModal);
        }
    }
}
