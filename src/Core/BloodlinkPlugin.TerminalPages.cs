/*
 * Builds the three pages of the in-game terminal: hosting a co-op session with its settings and
 * roster, browsing and joining Steam rooms, and player options such as the V1 appearance preview,
 * voice and chess. Each control is made through the Terminal* layout helpers at fixed pixel
 * offsets. Labels and interactable states that depend on live data are registered as delegates
 * with BindTerminal, and each delegate reads the current network flags and config values.
 * Session-wide settings can only be changed when no session is running or when this player is the
 * host, and each change is then sent out through PublishTerminalSessionRules. The room list is
 * rebuilt only when a signature built from its inputs changes, and password entry and error
 * messages go through a terminal modal.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Threading;using System.Net.Sockets;using System.Collections.Concurrent;using BepInEx;using HarmonyLib;using TMPro;using Newtonsoft.Json;using UnityEngine;using UnityEngine.UI;using UnityEngine.SceneManagement;using Steamworks;using ULTRAKILL.Bloodlink.UI;using ULTRAKILL.Bloodlink.Levels;using ULTRAKILL.Bloodlink.Networking;
namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Lays out the map card, the settings card and the players card on terminalPage. The local
        /// function updateMission keeps the mission label and preview in step with
        /// startMissionNumber and the game mode, and it is both bound and called directly after
        /// every change to the map or mode.
        /// </summary>
        private void BuildTerminalHost()
        {
            RectTransform left = TerminalCard(terminalPage.transform, "M A P A", TerminalLayout.Map);
            TerminalBounds mapImage = TerminalLayout.MapImage;
            terminalMapImage = TerminalRect("Native level preview", left, mapImage.X, mapImage.Y, mapImage.Width, mapImage.Height).gameObject.AddComponent<Image>();
            terminalMapImage.preserveAspect = true;
            terminalMapImage.raycastTarget = false;
            TerminalBounds mapName = TerminalLayout.MapName;
            terminalMission = TerminalLabel(left, "", mapName.X, mapName.Y, mapName.Width, mapName.Height, 21f, true);
            // Chess mode shows a fixed label and no image. Otherwise the number, name and sprite
            // are looked up by startMissionNumber, and a missing entry falls back to "?" or the
            // unavailable text. A null sprite gets Color.clear because Unity draws an Image with
            // no sprite as a solid rectangle.
            void updateMission() {
                if (SelectedGameMode == CoopDeathPolicy.Chess) { terminalMission.text = "MUSEUM / CHESS"; terminalMapImage.sprite = null; terminalMapImage.color = Color.clear; return; }
                terminalMissionNumbers.TryGetValue(startMissionNumber, out string n);
                terminalMissionNames.TryGetValue(startMissionNumber, out string nm);
                terminalMission.text = (n ?? "?") + ": " + (nm ?? "MAPA INDISPONÍVEL NESTA INSTALAÇÃO");
                terminalMapSprites.TryGetValue(startMissionNumber, out Sprite preview);
                terminalMapImage.sprite = preview;
                terminalMapImage.color = preview != null ? Color.white : Color.clear;
            }
            BindTerminal(updateMission);
            // Both arrows step the mission and refresh at once, so the label doesn't lag behind
            // the click.
            var previous = TerminalButton(left, "<", 18f, TerminalLayout.MapArrows.Y, 116f, 40f, delegate { StepTerminalMission(-1); updateMission(); });
            var next = TerminalButton(left, ">", 146f, TerminalLayout.MapArrows.Y, 116f, 40f, delegate { StepTerminalMission(1); updateMission(); });
            // Clients in a session can't change the map. The arrows stay enabled only with no
            // session, while only discovering, or as host.
            BindTerminal(delegate { previous.interactable = next.interactable = !network.IsRunning || network.IsDiscovering || network.IsHost; });
            // A discovery session is dropped first. With no session running this starts a Steam
            // host, and a connected host hides the panel and loads the chosen level. A client's
            // click falls through every branch and does nothing.
            var launch = TerminalButton(left, "HOST", 18f, 334f, 244f, 46f, delegate { if (network.IsDiscovering) DisconnectSession(); if (!network.IsRunning) StartSteamHost(); else if (network.IsHost && network.IsConnected) { SetPanelVisible(false); LoadSelectedStartLevel(); } });
            // While a Steam start or lobby search is pending, the button shows a wait label and
            // stays disabled to block double starts.
            BindTerminal(delegate { SetTerminalButtonText(launch, network.IsHost ? "START" : (steamStartPending || steamSearchPending ? "AGUARDE..." : "HOST")); launch.interactable = !steamStartPending && !steamSearchPending && (!network.IsRunning || network.IsDiscovering || network.IsHost); });
            // The click checks CanManuallyReady again because the bound interactable state may be
            // stale between updates.
            var ready = TerminalButton(left, "PRONTO", 18f, 390f, 244f, 32f, delegate { if (!SceneLoadPatch.CanManuallyReady) return; SceneLoadPatch.MarkLocalReady(); SetPanelVisible(false); });
            BindTerminal(delegate { ready.interactable = SceneLoadPatch.CanManuallyReady; SetTerminalButtonText(ready, SceneLoadPatch.IsLocallyReady ? "VOCÊ ESTÁ PRONTO" : "PRONTO"); });
            var leave = TerminalButton(left, "FECHAR SALA", 18f, 430f, 244f, 32f, DisconnectSession);
            BindTerminal(delegate { SetTerminalButtonText(leave, network.IsHost ? "FECHAR SALA" : "SAIR DA SALA"); });
            RectTransform card = TerminalCard(terminalPage.transform, "C O N F I G U R A Ç Õ E S", TerminalLayout.Settings);
            RectTransform content = TerminalScroll(card, 12f, 52f, 496f, 404f, 752f);
            // The label prefers chess, then an activity's own label, then CAMPAIGN. Choice 1 or 2
            // picks Sandbox or Cyber Grind. Choice 0 keeps the current campaign mission, but an
            // activity resets it to mission 1. Picking any destination also leaves chess mode.
            TerminalChoice(content, "DESTINATION", 0f, () => SelectedGameMode == CoopDeathPolicy.Chess ? "MUSEUM / CHESS" : SecretMissionCatalog.IsActivity(startMissionNumber) ? SecretMissionCatalog.NumberLabel(startMissionNumber) : "CAMPAIGN", new[] { "CAMPAIGN", "SANDBOX", "CYBER GRIND" }, delegate (int choice)
            {
                // Clients in a session ignore the click, so only the host or an offline player
                // changes the destination.
                if (network.IsRunning && !network.IsHost) return;
                if (SelectedGameMode == CoopDeathPolicy.Chess) gameModeConfig.Value = CoopDeathPolicy.Normal;
                if (choice == 1) startMissionNumber = SecretMissionCatalog.Sandbox; else if (choice == 2) startMissionNumber = SecretMissionCatalog.CyberGrind; else if (SecretMissionCatalog.IsActivity(startMissionNumber)) startMissionNumber = 1;
                PublishTerminalSessionRules();
                updateMission();
            });
            TerminalFieldRow(content, "SEU NOME", 52f, playerName, 24, value => playerName = value);
            TerminalFieldRow(content, "NOME DA SALA", 104f, lobbyName, 40, value => lobbyName = value);
            TerminalSetting(content, "VISIBILIDADE", 156f, () => isPublic ? "PÚBLICA" : "PRIVADA", () => isPublic = !isPublic);
            TerminalFieldRow(content, "PASSWORD", 208f, password, 32, value => password = value, true);
            // The option index is stored directly as the mode value, so the order of this array
            // has to match how that value is read back as NORMAL, CHESS or CHAOS.
            TerminalChoice(content, "GAME MODE", 260f, () => SelectedGameMode == CoopDeathPolicy.Chess ? "CHESS" : SelectedGameMode == CoopDeathPolicy.Chaos ? "CHAOS" : "NORMAL", new[] { "NORMAL", "CHESS", "CHAOS" }, delegate (int choice)
            {
                if (network.IsRunning && !network.IsHost) return;
                gameModeConfig.Value = choice;
                PublishTerminalSessionRules();
                updateMission();
            });
            // Index 0 to 2 maps to 2 to 4 players. Unlike the rules above, this is not limited to
            // the host and is not published.
            TerminalChoice(content, "PLAYERS", 312f, () => maxPlayers + " / 4", new[] { "2 PLAYERS", "3 PLAYERS", "4 PLAYERS" }, delegate (int choice) { maxPlayers = choice + 2; });
            // When connected, the label shows the session's friendly-fire value rather than the
            // local config. The toggle still edits only the local config, and only for a host or
            // offline player.
            TerminalSetting(content, "FOGO AMIGO", 364f, () => (network.IsConnected ? FriendlyFireEnabled : friendlyFireConfig.Value) ? "ATIVADO" : "DESATIVADO", delegate
            {
                if (network.IsRunning && !network.IsHost) return;
                friendlyFireConfig.Value = !friendlyFireConfig.Value;
                PublishTerminalSessionRules();
            });
            // A client sees the host's SessionDifficulty, and everyone else sees their local
            // config. Clamping to 0..4 keeps the cast inside the five named difficulties, so a
            // stored 7 displays as difficulty 4.
            TerminalChoice(content, "DIFICULDADE", 416f,
                () => GameDifficultyExtensions.GetDifficultyName((GameDifficulty)Mathf.Clamp(network.IsConnected && !network.IsHost ? SessionDifficulty : sessionDifficultyConfig.Value, 0, 4)),
                Enumerable.Range(0, 5).Select(level => GameDifficultyExtensions.GetDifficultyName((GameDifficulty)level)).ToArray(),
                delegate (int choice) { sessionDifficultyConfig.Value = choice; });
            // Follows the difficulty pattern. The clamp to 0..2 also guards the array index, so a
            // bad stored value can't throw.
            TerminalChoice(content, "PERFIL CO-OP", 468f, () => new[] { "CLASSIC", "BALANCED", "CHAOS" }[Mathf.Clamp(network.IsConnected && !network.IsHost ? CooperativeMode : cooperativeModeConfig.Value, 0, 2)], new[] { "CLASSIC", "BALANCED", "CHAOS" }, delegate (int choice) { cooperativeModeConfig.Value = choice; });
            TerminalSetting(content, "ROOM CODE", 520f, () => string.IsNullOrEmpty(CurrentOnlineRoomId) ? BloodlinkLocalization.Text("NO CODE") : CurrentOnlineRoomId, () => GUIUtility.systemCopyBuffer = CurrentOnlineRoomId);
            // Index i becomes a speed of 0.5 + 0.25i. For example, choice 3 gives 1.25, which is
            // shown as 125%.
            TerminalChoice(content, "VELOCIDADE", 578f, () => Mathf.RoundToInt(TerminalPlayerSpeed * 100f) + "%", new[] { "50%", "75%", "100%", "125%", "150%" }, delegate (int choice) { SetTerminalPlayerSpeed(.5f + choice * .25f); });
            TerminalButton(content, "RESSINCRONIZAR MUNDO", 0f, 642f, 474f, 42f, RequestWorldResync);
            RectTransform playerPanel = TerminalCard(terminalPage.transform, "P L A Y E R S", TerminalLayout.Players);
            // terminalRosterContent is kept in a field so that the roster can be refilled later.
            // This call fills it for the first time.
            terminalRosterContent = TerminalScroll(playerPanel, 12f, 58f, 284f, 340f, 650f);
            RefreshTerminalPlayerCards();
            TerminalButton(playerPanel, "COPIAR CÓDIGO", 16f, 406f, 276f, 42f, delegate { GUIUtility.systemCopyBuffer = CurrentOnlineRoomId; });
        }

        /// <summary>
        /// Builds the Steam room browser. The rows themselves are made later by
        /// RefreshTerminalRooms inside terminalRoomList.
        /// </summary>
        private void BuildTerminalJoin()
        {
            RectTransform card = TerminalCard(terminalPage.transform, "STEAM ROOMS", 20f, 58f, 1140f, 470f);
            card.GetComponent<Image>().color = new Color(.1f, .1f, .1f, .75f);
            // Clearing terminalRoomSignature makes the next RefreshTerminalRooms rebuild with the
            // new filter.
            TerminalInput(card, "Pesquisar...", terminalSearch, 18f, 58f, 520f, 42f, 40, value => { terminalSearch = value; terminalRoomSignature = ""; });
            // A new search runs only with no session or during discovery. The signature is cleared
            // either way, so the list redraws.
            TerminalButton(card, "ATUALIZAR", 554f, 58f, 210f, 42f, delegate { if (!network.IsRunning || network.IsDiscovering) RefreshRoomBrowser(); terminalRoomSignature = ""; });
            TerminalButton(card, "JOIN VIA CODE", 780f, 58f, 340f, 42f, ShowRoomCodeJoinModal);
            TerminalLabel(card, "SALA / MAPA                              PLAYERS               PING", 18f, 120f, 1100f, 28f, 16f, true);
            terminalRoomList = TerminalScroll(card, 18f, 158f, 1100f, 294f, 294f);
        }

        /// <summary>
        /// Filters steamRooms, builds a signature and returns early when nothing shown has changed.
        /// This makes repeated calls cheap; otherwise it destroys every old row and makes new ones.
        /// </summary>
        private void RefreshTerminalRooms()
        {
            if (terminalRoomList == null) return;
            // A null room name counts as empty. An empty search keeps every room, and any other
            // search is a case-insensitive substring match.
            DiscoveredLobby[] rooms = steamRooms.Where(l => string.IsNullOrEmpty(terminalSearch) || ((l.Name ?? "").IndexOf(terminalSearch, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
            // The signature covers the pending flags, the network state, the search text and every
            // field a row displays. A change to any of these, such as a ping update, forces a
            // rebuild.
            string signature = 0 + ":" + steamSearchPending + ":" + steamStartPending + ":" + network.IsRunning + ":" + network.IsDiscovering + ":" + terminalSearch + string.Join("|", rooms.Select(l => l.SteamLobbyId + l.Name + l.Address + l.Port + l.PlayerCount + l.RequiresPassword + l.MapName + l.PingMilliseconds));
            if (signature == terminalRoomSignature) return; terminalRoomSignature = signature;
            // Rows are deactivated before Destroy because Destroy only takes effect at the end of
            // the frame, and the old rows would otherwise show beside the new ones.
            foreach (GameObject row in terminalRooms) if (row != null) { row.SetActive(false); Destroy(row); }
            terminalRooms.Clear();
            // Each row takes 62 pixels, with the 294-pixel viewport as the minimum. For example, 6
            // rooms give a height of 372.
            terminalRoomList.sizeDelta = new Vector2(terminalRoomList.sizeDelta.x, Mathf.Max(294, rooms.Length * 62));
            // The placeholder goes into terminalRooms too, so the next rebuild removes it.
            if (rooms.Length == 0) terminalRooms.Add(TerminalLabel(terminalRoomList, steamSearchPending ? "Searching Steam rooms..." : "NENHUMA SALA ENCONTRADA", 0f, 12f, 1048f, 42f, 20f, true).gameObject);
            for (int i = 0; i < rooms.Length; i++)
            {
                // room is declared inside the loop body, so each button's delegate captures its
                // own lobby rather than a shared loop variable.
                DiscoveredLobby room = rooms[i];
                // Clicks are ignored while in a real session. Rooms with a password open the
                // modal, and open rooms clear any stored password before joining.
                var button = TerminalButton(terminalRoomList, "", 0f, i * 62, 1068f, 52f, delegate { if (network.IsRunning && !network.IsDiscovering) return; if (room.RequiresPassword) ShowPasswordModal(room); else { password = ""; JoinLobby(room); } });
                button.interactable = !steamSearchPending && !steamStartPending && (!network.IsRunning || network.IsDiscovering);
                TerminalLabel(button.transform, room.Name + (room.RequiresPassword ? BloodlinkLocalization.Text(" [PASSWORD]") : ""), 18f, 3f, 710f, 27f, 21f);
                TerminalLabel(button.transform, room.MapName + "  /  " + room.HostName, 18f, 29f, 710f, 20f, 15f);
                TerminalLabel(button.transform, room.PlayerCount + "/" + room.MaxPlayers, 760f, 12f, 100f, 30f, 22f, true);
                // Steam lobbies show P2P because they have no measured ping, and other rooms show
                // their milliseconds.
                TMP_Text ping = TerminalLabel(button.transform, room.SteamLobbyId != null ? "P2P" : room.PingMilliseconds + " MS", 900f, 12f, 146f, 30f, 22f, true); ping.alignment = TextAlignmentOptions.MidlineRight;
                terminalRooms.Add(button.gameObject);
            }
        }

        /// <summary>
        /// Builds the V1 preview card with its drag, zoom and rotate controls, and a long scrolling
        /// options list. Many actions use appearancePreview?. so they do nothing until the preview
        /// exists.
        /// </summary>
        private void BuildTerminalOptions()
        {
            RectTransform preview = TerminalCard(terminalPage.transform, "V 1   /   P R E V I E W", 20f, 58f, 570f, 470f);
            terminalPreview = TerminalRect("V1 render", preview, 115f, 56f, 340f, 340f).gameObject.AddComponent<RawImage>();
            terminalPreview.raycastTarget = true;
            // The drag component only forwards amounts. The lambdas resolve appearancePreview at
            // call time, so a preview made later still receives them.
            TerminalPreviewDrag drag = terminalPreview.gameObject.AddComponent<TerminalPreviewDrag>();
            drag.Rotate = amount => appearancePreview?.Rotate(amount);
            drag.Zoom = amount => appearancePreview?.Zoom(amount);
            terminalPreviewStatus = TerminalLabel(preview, "CARREGANDO MODELO V1...", 20f, 398f, 530f, 26f, 16f, true);
            // The retry button is shown only if a preview error already existed when the page was
            // built.
            terminalPreviewRetry = TerminalButton(preview, "CARREGAR NOVAMENTE", 155f, 190f, 260f, 46f, RetryTerminalPreview); terminalPreviewRetry.gameObject.SetActive(terminalPreviewError != null);
            // The minus button passes +0.3 and the plus button passes -0.3. The Zoom sign is the
            // reverse of the labels.
            TerminalButton(preview, "-", 20f, 430f, 74f, 30f, () => appearancePreview?.Zoom(.3f)); TerminalButton(preview, "+", 102f, 430f, 74f, 30f, () => appearancePreview?.Zoom(-.3f));
            TerminalButton(preview, "RESTAURAR", 184f, 430f, 174f, 30f, () => appearancePreview?.ResetView());
            var rotate = TerminalButton(preview, "GIRO ON", 366f, 430f, 184f, 30f, () => { if (appearancePreview != null) appearancePreview.AutoRotate = !appearancePreview.AutoRotate; });
            BindTerminal(() => SetTerminalButtonText(rotate, appearancePreview != null && appearancePreview.AutoRotate ? "GIRO ON" : "GIRO OFF"));

            RectTransform card = TerminalCard(terminalPage.transform, "O P T I O N S", 606f, 58f, 554f, 470f);
            RectTransform content = TerminalScroll(card, 12f, 54f, 530f, 402f, 950f);
            TerminalFieldRow(content, "ARMADURA", 0f, primaryColorText, 7, value => primaryColorText = value);
            TerminalFieldRow(content, "DETALHES", 52f, secondaryColorText, 7, value => secondaryColorText = value);
            TerminalFieldRow(content, "LUZES", 104f, lightColorText, 7, value => lightColorText = value);
            // Brightness steps by 32 and wraps modulo 256: 224 becomes 256, which wraps to 0. A
            // value like 250 becomes 26.
            TerminalSetting(content, "BRILHO", 156f, () => glowIntensityConfig.Value.ToString(), () => glowIntensityConfig.Value = (glowIntensityConfig.Value + 32) % 256);
            // Opacity goes up by 0.1, capped at 1, and any value of 0.95 or more wraps to 0.5. For
            // example, 0.9 becomes 1.0 and 1.0 becomes 0.5. It is saved and applied to the panel
            // at once.
            TerminalSetting(content, "OPACIDADE", 208f, () => Mathf.RoundToInt(terminalOpacity * 100f) + "%", () => { terminalOpacity = terminalOpacity >= .95f ? .5f : Mathf.Min(1f, terminalOpacity + .1f); terminalOpacityConfig.Value = terminalOpacity; terminalPanelImage.color = new Color(0f, 0f, 0f, terminalOpacity); });
            // slot % 5 + 1 cycles 1 to 5, and 5 goes back to 1. Index 0 is an empty label, so a
            // slot of 0 shows blank until the first click.
            TerminalSetting(content, "ARMA", 260f, () => new[] { "", "REVOLVER", "SHOTGUN", "NAILGUN", "RAILCANNON", "ROCKET" }[previewWeaponSlot], () => previewWeaponSlot = (byte)(previewWeaponSlot % 5 + 1));
            // Variation cycles 0 to 2 and is shown 1-based.
            TerminalSetting(content, "VARIANTE", 312f, () => (previewWeaponVariation + 1).ToString(), () => previewWeaponVariation = (byte)((previewWeaponVariation + 1) % 3));
            // The colour fields were given their text when built, so the page is rebuilt with
            // ShowTerminalScreen(2) to show the preset's values.
            TerminalButton(content, "BLOOD", 0f, 370f, 150f, 42f, () => { ApplyAppearancePreset("#CC2F3D", "#30343B", "#75D9FF", 96); ShowTerminalScreen(2); });
            TerminalButton(content, "CERULEAN", 164f, 370f, 150f, 42f, () => { ApplyAppearancePreset("#236B9B", "#152D43", "#54D9FF", 180); ShowTerminalScreen(2); });
            TerminalButton(content, "GOLD", 328f, 370f, 150f, 42f, () => { ApplyAppearancePreset("#C99A32", "#46351E", "#FFF0A6", 150); ShowTerminalScreen(2); });
            TerminalButton(content, "RESTAURAR VISTA", 0f, 428f, 478f, 42f, () => appearancePreview?.ResetView());
            TerminalButton(content, "SOCO", 0f, 484f, 230f, 42f, () => appearancePreview?.PlayAction(PlayerAnimationAction.Punch));
            TerminalButton(content, "MOEDA", 246f, 484f, 232f, 42f, () => appearancePreview?.PlayAction(PlayerAnimationAction.CoinToss));
            TerminalButton(content, "RESSINCRONIZAR MUNDO", 0f, 540f, 478f, 42f, RequestWorldResync);
            TerminalButton(content, "RESPAWN / CHECKPOINT", 0f, 596f, 478f, 42f, () => RequestSpectatorRespawn());
            // Both chess buttons do nothing when MuseumChessSession is not available.
            TerminalButton(content, "XADREZ: VS PLAYER", 0f, 652f, 478f, 42f, () => { if (MuseumChessSession.Available) MuseumChessSession.RequestStart(); });
            TerminalButton(content, "XADREZ: VS BOT", 0f, 708f, 478f, 42f, () => { if (MuseumChessSession.Available) MuseumChessSession.StartBotGame(); });
            // Promotion cycles 1 to 4. Index 0 in the label array is blank.
            TerminalSetting(content, "PROMOÇÃO", 764f, () => new[] { "", "ROOK", "KNIGHT", "BISHOP", "QUEEN" }[MuseumChessSession.Promotion], () => MuseumChessSession.Promotion = (byte)(MuseumChessSession.Promotion % 4 + 1));
            TMP_Text info = TerminalLabel(content, "", 0f, 822f, 478f, 110f, 16f, true);
            BindTerminal(() => info.text = "REDE: " + network.PingMilliseconds + " ms\n" + network.Players.Count + " JOGADORES\n" + status);
            // A later assignment sets this height again, and that last value is the one that
            // stays.
            content.sizeDelta = new Vector2(content.sizeDelta.x, 1010f);
            // The scale steps by 0.1 from 0.85 through 1.25. Reaching 1.24 or more wraps back to
            // 0.85, and the page is rebuilt so the new size applies.
            TerminalSetting(content, "TAMANHO TEXTO", 950f, () => Mathf.RoundToInt(terminalFontScaleConfig.Value * 100f) + "%", () => { terminalFontScaleConfig.Value = terminalFontScaleConfig.Value >= 1.24f ? .85f : terminalFontScaleConfig.Value + .1f; ShowTerminalScreen(2); });
            // Runs before the chat key row reads chatKeyConfig.
            EnsureChatConfig();
            // A click only sets chatRebinding, and the row shows the prompt while it is set.
            TerminalSetting(content, "CHAT KEY / TECLA DO CHAT", 1130f, () => chatRebinding ? "PRESS A KEY..." : chatKeyConfig.Value.ToString(), () => chatRebinding = true);
            TerminalSetting(content, "VOICE CHAT", 1182f, () => voiceEnabled.Value ? "ON" : "OFF", () => voiceEnabled.Value = !voiceEnabled.Value);
            TerminalSetting(content, "OPEN MICROPHONE", 1238f, () => voiceOpenMicrophone.Value ? "ON" : "OFF", () => voiceOpenMicrophone.Value = !voiceOpenMicrophone.Value);
            TerminalSetting(content, "PUSH TO TALK KEY", 1294f, () => voiceRebinding ? "PRESS A KEY..." : voiceKey.Value.ToString(), () => voiceRebinding = true);
            // Volume steps by 0.25 up to 2.0. From 1.99 or more it wraps to 0.25, so mute is never
            // reached here.
            TerminalSetting(content, "VOICE VOLUME", 1350f, () => Mathf.RoundToInt(voiceVolume.Value * 100f) + "%", () => voiceVolume.Value = voiceVolume.Value >= 1.99f ? .25f : voiceVolume.Value + .25f);
            TerminalSetting(content, "PROXIMITY VOICE", 1406f, () => voiceProximity.Value ? "ON" : "OFF", () => voiceProximity.Value = !voiceProximity.Value);
            TerminalSetting(content, "MICROPHONE", 1462f, () => VoiceMicrophoneLabel, () => ShowVoiceMicrophones(0));
            TerminalSetting(content, "VOICE OUTPUT", 1518f, () => VoiceOutputLabel, () => ShowVoiceOutputDevices(0));
            TMP_Text micStatus = TerminalLabel(content, "", 0f, 1574f, 478f, 64f, 16f, true);
            // Priority order: input fault, then monitor error, then voice off, then no session,
            // then speaking, then idle. Only the last two show the input level. The idle text
            // names the push-to-talk key, or the paused open mic.
            BindTerminal(() => micStatus.text = voiceFault ? "VOICE INPUT ERROR: " + voiceFaultMessage : !string.IsNullOrEmpty(voiceMonitorError) ? "MICROPHONE TEST ERROR: " + voiceMonitorError : !voiceEnabled.Value ? "VOICE CHAT OFF // ENABLE IT ABOVE" : !network.IsConnected ? "VOICE STANDBY // START OR JOIN A CO-OP SESSION" : voiceSpeaking ? (voiceOpenMicrophone.Value ? BloodlinkLocalization.Text("OPEN MICROPHONE ACTIVE") : "PTT ACTIVE") + " // INPUT " + Mathf.RoundToInt(VoiceInputLevel * 100f) + "%" : (voiceOpenMicrophone.Value ? BloodlinkLocalization.Text("OPEN MICROPHONE PAUSED") : "HOLD " + voiceKey.Value + " TO SPEAK") + " // INPUT " + Mathf.RoundToInt(VoiceInputLevel * 100f) + "%" + (voiceMonitorActive ? " // TESTING" : ""));
            // The final content height of 1666 covers the lowest element, the mic status label,
            // which ends at 1638.
            content.sizeDelta = new Vector2(content.sizeDelta.x, 1666f);
            // Index 1 selects pt-BR and any other index selects en. The label tests for the exact
            // string pt-BR.
            TerminalChoice(content, "LANGUAGE", 1074f, () => languageConfig.Value == "pt-BR" ? "PORTUGUÊS" : "ENGLISH", new[] { "ENGLISH", "PORTUGUÊS" }, choice => SetModLanguage(choice == 1 ? "pt-BR" : "en"));
            TerminalButton(content, "PALETA DE CORES", 0f, 1016f, 478f, 42f, ShowTerminalPalette);
        }
        private void ShowTerminalPalette() { BuildInteractiveAppearancePalette(); }

        /// <summary>
        /// entered is local to this modal, and the input and confirm delegates share it through
        /// capture. The room password is written only when the join goes ahead.
        /// </summary>
        private void ShowPasswordModal(DiscoveredLobby room)
        {
            RectTransform modal = OpenTerminalModal("INSIRA A SENHA", 240f);
            string entered = "";
            TerminalInput(modal, "SENHA", "", 24f, 82f, 472f, 46f, 32, value => entered = value, true);
            // An empty password is rejected with a modal error before CanJoinTerminal runs. The
            // password is stored before JoinLobby so the join can use it.
            TerminalButton(modal, "CONFIRMAR", 24f, 154f, 228f, 46f, delegate { if (string.IsNullOrEmpty(entered)) { TerminalModalError("Informe a senha da sala."); return; } if (!CanJoinTerminal()) return; password = entered; CloseTerminalModal(); JoinLobby(room); });
            TerminalButton(modal, "SAIR", 268f, 154f, 228f, 46f, CloseTerminalModal);
        }

        /// <summary>
        /// Joining is allowed only when no Steam start is pending and there is no session or just a
        /// discovery session. If not, it reports the reason and returns false.
        /// </summary>
        private bool CanJoinTerminal()
        {
            bool available = !steamStartPending && (!network.IsRunning || network.IsDiscovering);
            if (!available) TerminalModalError("Saia da sessão atual antes de entrar em outra sala.");
            return available;
        }

        /// <summary>
        /// status is always set. The modal label is also set when a modal error label exists.
        /// </summary>
        private void TerminalModalError(string message) { status = message; if (terminalModalError != null) terminalModalError.text = message; }
    }
}
