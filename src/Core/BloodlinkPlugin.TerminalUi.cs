/*
 * Builds the terminal panel's host, room-browser and options pages from the TerminalCard,
 * TerminalButton, TerminalLabel and related helpers, wiring each control to plugin fields, config
 * entries and the network object. Controls whose text or enabled state depends on session state
 * register a lambda with BindTerminal instead of reading that state once at build time.
 * RefreshTerminalRooms rebuilds the room list only when a signature string of the filtered lobbies
 * and connection flags changes. The modal methods collect name, address and password input and
 * send joins through CanJoinTerminal, which reports refusals via TerminalModalError into status
 * and the modal's error label.
 */
using System;
using System.Linq;
using TMPro;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin
{
    /// <summary>
    /// Lays out three cards on terminalPage: map selection with host, ready and leave buttons, a
    /// scrolling settings list, and the player roster. terminalPage must already exist when this
    /// runs, and later cards reuse it without the null-forgiving check.
    /// </summary>
    private void BuildTerminalHost()
    {
        var host = TerminalCard(
            terminalPage!.transform, "M A P A", TerminalLayout.Map);
        var mapFrame = TerminalLayout.MapImage;
        terminalMapImage = TerminalRect(
                "Native level preview", host,
                mapFrame.X, mapFrame.Y, mapFrame.Width, mapFrame.Height
            ).gameObject.AddComponent<Image>();
        terminalMapImage.preserveAspect = true;
        terminalMapImage.raycastTarget = false;
        var mapText = TerminalLayout.MapName;
        terminalMission = TerminalLabel(
            host, "", mapText.X, mapText.Y, mapText.Width, mapText.Height, 21
        );
        // Refreshes the map card from startMissionNumber. Chess mode (SelectedGameMode 1) shows
        // fixed text and a transparent image. Otherwise three dictionary lookups run
        // independently, so a number found in none of them shows "?" with the unavailable-map text
        // and a transparent image, while missing art alone hides only the picture.
        void updateMission()
        {
            int number = startMissionNumber;
            if (SelectedGameMode == 1)
            {
                terminalMission.text = "MUSEUM / CHESS";
                terminalMapImage.sprite = null;
                terminalMapImage.color = Color.clear;
                return;
            }
            terminalMissionNumbers.TryGetValue(number, out string? id);
            terminalMissionNames.TryGetValue(number, out string? name);
            terminalMission.text = $"{id ?? "?"}: {name ?? "MAPA INDISPONÍVEL NESTA INSTALAÇÃO"}";
            terminalMapSprites.TryGetValue(number, out var art);
            terminalMapImage.sprite = art;
            terminalMapImage.color = art == null ? Color.clear : Color.white;
        }
        // Registered with BindTerminal so the card follows changes made elsewhere; the arrows and
        // the game-mode choice also call updateMission directly right after changing state.
        BindTerminal(updateMission);

        var previous = TerminalButton(host, "<", 18, TerminalLayout.MapArrows.Y, 116, 40,
            () => { StepTerminalMission(-1); updateMission(); });
        var next = TerminalButton(host, ">", 146, TerminalLayout.MapArrows.Y, 116, 40,
            () => { StepTerminalMission(1); updateMission(); });
        // The arrows are enabled offline, while only discovering, or as host, so a client in a
        // running session cannot change the map.
        BindTerminal(() =>
            next.interactable = previous.interactable = !network.IsRunning || network.IsDiscovering || network.IsHost
        );
        // While not running, the first press starts hosting by terminalConnection: 0 uses EOS,
        // other values use the relay when terminalRelay is set, else a direct host. An active
        // discovery session is disconnected before the IsRunning check. A later press by a
        // connected host hides the panel and loads the selected level.
        var launch = TerminalButton(host, "HOST", 18, 334, 244, 46, () =>
        {
            if (network.IsDiscovering) DisconnectSession();
            if (!network.IsRunning)
            {
                if (terminalConnection == 0) StartEosHost();
                else if (terminalRelay) StartRelayHost();
                else StartHost();
                return;
            }
            if (network.IsHost && network.IsConnected)
            {
                SetPanelVisible(false);
                LoadSelectedStartLevel();
            }
        });
        // The host sees START; while a relay start or EOS search is pending the wait text replaces
        // HOST and the button is disabled, as it also is for a client in a running session.
        BindTerminal(() =>
        {
            SetTerminalButtonText(launch, network.IsHost ? "START" :
                relayStartPending || eosSearchPending ? "AGUARDE..." : "HOST");
            launch.interactable = !relayStartPending && !eosSearchPending &&
                (!network.IsRunning || network.IsDiscovering || network.IsHost);
        });
        var ready = TerminalButton(host, "PRONTO", 18, 390, 244, 32, () =>
        {
            // The same condition also drives the interactable binding below; it is checked again
            // here at click time.
            if (!SceneLoadPatch.CanManuallyReady) return;
            SceneLoadPatch.MarkLocalReady();
            SetPanelVisible(false);
        });
        BindTerminal(() =>
        {
            ready.interactable = SceneLoadPatch.CanManuallyReady;
            SetTerminalButtonText(ready, SceneLoadPatch.IsLocallyReady ? "VOCÊ ESTÁ PRONTO" : "PRONTO");
        });
        // One DisconnectSession handler serves host and client; only the label changes with the
        // role.
        var leave = TerminalButton(host, "FECHAR SALA", 18, 430, 244, 32, DisconnectSession);
        BindTerminal(() => SetTerminalButtonText(
            leave, network.IsHost ? "FECHAR SALA" : "SAIR DA SALA"));

        var config = TerminalCard(
            terminalPage.transform, "C O N F I G U R A Ç Õ E S", TerminalLayout.Settings
        );
        // Settings rows sit at fixed y offsets in steps of 52 inside this scroll content, down to
        // the resync button at 642.
        var configContent = TerminalScroll(config, 12, 52, 496, 404, 700);
        // The display lambda indexes the array by terminalConnection, so that field must stay
        // within 0..2; the chosen index is stored as is, and ShowDirectJoinModal sets it to 1.
        TerminalChoice(configContent, "CONEXÃO", 0,
            () => new[] { "P2P", "LOCAL NETWORK", "CODE CONNECTION" }[terminalConnection],
            new[] { "P2P", "LOCAL NETWORK", "CODE CONNECTION" },
            choice => terminalConnection = choice);
        TerminalFieldRow(configContent, "SEU NOME", 52, playerName, 24,
            value => playerName = value);
        TerminalFieldRow(configContent, "NOME DA SALA", 104, lobbyName, 40,
            value => lobbyName = value);
        TerminalSetting(configContent, "VISIBILIDADE", 156,
            () => isPublic ? "PÚBLICA" : "PRIVADA", () => isPublic = !isPublic);
        TerminalFieldRow(configContent, "PASSWORD", 208, password, 32,
            value => password = value, true);
        // A client in a running session cannot change the mode; otherwise the config is written,
        // the rules are published, and the map card is refreshed because chess mode replaces the
        // map preview.
        TerminalChoice(configContent, "GAME MODE", 260,
            () => SelectedGameMode == 1 ? "CHESS" : "NORMAL",
            new[] { "NORMAL", "CHESS" }, choice =>
            {
                if (network.IsRunning && !network.IsHost) return;
                gameModeConfig.Value = choice;
                PublishTerminalSessionRules();
                updateMission();
            });
        // Choice index 0..2 maps to 2..4 players, e.g. "3 PLAYERS" is index 1 and sets maxPlayers
        // to 3.
        TerminalChoice(configContent, "PLAYERS", 312,
            () => $"{maxPlayers} / 4",
            new[] { "2 PLAYERS", "3 PLAYERS", "4 PLAYERS" },
            choice => maxPlayers = choice + 2);
        // While connected the label shows the session's FriendlyFireEnabled, otherwise the local
        // config; the toggle edits only the config and is ignored for a running non-host.
        TerminalSetting(configContent, "FOGO AMIGO", 364,
            () => !(network.IsConnected ? FriendlyFireEnabled : friendlyFireConfig.Value) ?
                "DESATIVADO" : "ATIVADO",
            () =>
            {
                if (network.IsRunning && !network.IsHost) return;
                friendlyFireConfig.Value = !friendlyFireConfig.Value;
                PublishTerminalSessionRules();
            });
        // A connected client sees the host's SessionDifficulty instead of its own config; the
        // value is clamped to 0..4 so any integer still maps to one of the five GameDifficulty
        // names.
        TerminalChoice(configContent, "DIFICULDADE", 416,
            () => ((GameDifficulty)Mathf.Clamp(
                network.IsConnected && !network.IsHost ?
                    SessionDifficulty : sessionDifficultyConfig.Value,
                0, 4)).GetDifficultyName(),
            Enumerable.Range(0, 5)
                .Select(level => ((GameDifficulty)level).GetDifficultyName()).ToArray(),
            choice => sessionDifficultyConfig.Value = choice);
        // Same pattern as difficulty: a connected client displays CooperativeMode, clamped to 0..2
        // to index the three profile names.
        TerminalChoice(configContent, "PERFIL CO-OP", 468, () =>
                new[] { "CLASSIC", "BALANCED", "CHAOS" }[Mathf.Clamp(
                    network.IsConnected && !network.IsHost ?
                        CooperativeMode : cooperativeModeConfig.Value, 0, 2)],
            new[] { "CLASSIC", "BALANCED", "CHAOS" },
            choice => cooperativeModeConfig.Value = choice);
        // The label falls back to the localized "NO CODE" text, but a click always copies
        // CurrentOnlineRoomId itself.
        TerminalSetting(configContent, "ROOM CODE", 520, () =>
                string.IsNullOrEmpty(CurrentOnlineRoomId) ?
                    BloodlinkLocalization.Text("NO CODE") : CurrentOnlineRoomId,
            () => GUIUtility.systemCopyBuffer = CurrentOnlineRoomId);
        // Choice index i sets speed 0.5 + 0.25·i, e.g. index 3 gives 1.25, shown back as 125%.
        TerminalChoice(configContent, "VELOCIDADE", 578,
            () => Mathf.RoundToInt(TerminalPlayerSpeed * 100) + "%",
            new[] { "50%", "75%", "100%", "125%", "150%" },
            choice => SetTerminalPlayerSpeed(0.5f + choice * 0.25f));
        TerminalButton(configContent, "RESSINCRONIZAR MUNDO", 0, 642, 474, 42,
            RequestWorldResync);

        var players = TerminalCard(
            terminalPage.transform, "P L A Y E R S", TerminalLayout.Players
        );
        // Kept in a field so RefreshTerminalPlayerCards can fill the roster; it is called once
        // here to populate it immediately.
        terminalRosterContent = TerminalScroll(
            players, 12, 58, 284, 340, 650
        );
        RefreshTerminalPlayerCards();
        TerminalButton(players, "COPIAR CÓDIGO", 16, 406, 276, 42,
            () => GUIUtility.systemCopyBuffer = CurrentOnlineRoomId);
    }
    private void BuildTerminalJoin()
    {
        // The title depends on RoomBrowserConnection: 1 is the local list, any other value the P2P
        // list.
        var browserCard = TerminalCard(
            terminalPage!.transform,
            RoomBrowserConnection == 1 ? "LOCAL ROOMS" : "P2P ROOMS",
            20, 58, 1140, 470
        );
        browserCard.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.75f);
        // Typing a search clears terminalRoomSignature so the next RefreshTerminalRooms rebuilds
        // even if no room changed.
        TerminalInput(browserCard, "Pesquisar...", terminalSearch, 18, 58, 520, 42, 40,
            value => { terminalSearch = value; terminalRoomSignature = ""; });
        TerminalButton(browserCard, "ATUALIZAR", 554, 58, 210, 42, () =>
        {
            // A rescan is requested only when idle or discovering, but the signature is always
            // cleared so the list redraws either way.
            if (!network.IsRunning || network.IsDiscovering)
                RefreshRoomBrowser();
            terminalRoomSignature = "";
        });
        TerminalButton(browserCard, "JOIN VIA CODE", 780, 58, 340, 42,
            ShowRoomCodeJoinModal);
        TerminalLabel(browserCard, "SALA / MAPA                              PLAYERS               PING",
            18, 120, 1100, 28, 16);
        // RefreshTerminalRooms resizes this scroll content's height and places entries in it.
        terminalRoomList = TerminalScroll(browserCard, 18, 158, 1100, 294, 294);
    }
    /// <summary>
    /// Reads eosRooms when RoomBrowserConnection is 0, else network.DiscoveredLobbies, keeping
    /// rooms whose Name contains terminalSearch case-insensitively; a null name counts as empty and
    /// an empty search keeps every room.
    /// </summary>
    private void RefreshTerminalRooms()
    {
        if (terminalRoomList == null) return;
        var discovered = (RoomBrowserConnection == 0 ?
            eosRooms : network.DiscoveredLobbies)
            .Where(l => string.IsNullOrEmpty(terminalSearch) ||
                (l.Name ?? "").IndexOf(terminalSearch,
                    StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        // The signature joins connection flags, the search text and per-room fields; when it
        // matches the last one nothing is rebuilt, so this can be called repeatedly. Fields left
        // out of it, such as HostName or MaxPlayers, do not trigger a redraw on their own.
        string signature = terminalConnection + ":" + eosSearchPending +
            ":" + relayStartPending + ":" + network.IsRunning + ":" +
            network.IsDiscovering + ":" + terminalSearch + string.Join("|",
                discovered.Select(l => l.Name + l.Address + l.Port + l.PlayerCount +
                    l.RequiresPassword + l.MapName + l.PingMilliseconds));
        if (signature == terminalRoomSignature) return;
        terminalRoomSignature = signature;
        foreach (var item in terminalRooms)
            if (item != null)
            {
                // Unity's Destroy takes effect later in the frame, so deactivating first hides the
                // old entry at once.
                item.SetActive(false);
                UnityEngine.Object.Destroy(item);
            }
        terminalRooms.Clear();
        // Each row takes 62 units with a floor of 294, e.g. 6 rooms give a height of 372 while 3
        // rooms keep 294.
        terminalRoomList.sizeDelta = new Vector2(terminalRoomList.sizeDelta.x,
            Mathf.Max(294, discovered.Length * 62));
        // The placeholder label is added to terminalRooms so the next rebuild destroys it like a
        // room entry; its text is chosen by EOS search first, then local discovery, then the empty
        // message.
        if (discovered.Length == 0)
            terminalRooms.Add(TerminalLabel(terminalRoomList, eosSearchPending ?
                    "Searching P2P rooms..." : (RoomBrowserConnection == 1 && network.IsDiscovering) ?
                    "PROCURANDO SALAS NA REDE LOCAL..." : "NENHUMA SALA ENCONTRADA",
                0, 12, 1048, 42, 20).gameObject);
        for (int i = 0; i < discovered.Length; i++)
        {
            // room is declared inside the loop, so each button's closure keeps its own lobby.
            var room = discovered[i];
            var entry = TerminalButton(terminalRoomList, "", 0, i * 62, 1068, 52, () =>
            {
                // Clicks are ignored inside a running non-discovery session; password rooms open
                // the modal, and open rooms clear any stored password before joining.
                if (network.IsRunning && !network.IsDiscovering) return;
                if (room.RequiresPassword) ShowPasswordModal(room);
                else { password = ""; JoinLobby(room); }
            });
            entry.interactable = !eosSearchPending && !relayStartPending &&
                (!network.IsRunning || network.IsDiscovering);
            TerminalLabel(entry.transform, room.Name +
                (room.RequiresPassword ? BloodlinkLocalization.Text(" [PASSWORD]") : ""),
                18, 3, 710, 27, 21, false);
            TerminalLabel(entry.transform, room.MapName + "  /  " + room.HostName,
                18, 29, 710, 20, 15, false);
            TerminalLabel(entry.transform,
                room.PlayerCount + "/" + room.MaxPlayers,
                760, 12, 100, 30, 22);
            // Rooms with an EosLobbyId show "P2P" instead of a measured ping.
            var pingLabel = TerminalLabel(entry.transform, room.EosLobbyId is null ?
                room.PingMilliseconds + " MS" : "P2P", 900, 12, 146, 30, 22);
            pingLabel.alignment = TextAlignmentOptions.MidlineRight;
            terminalRooms.Add(entry.gameObject);
        }
    }

    /// <summary>
    /// The left card shows the V1 preview, whose drag and zoom input is forwarded to
    /// appearancePreview through null-conditional calls, so nothing happens while no preview
    /// exists. The right card is a scrolling options list.
    /// </summary>
    private void BuildTerminalOptions()
    {
        var left = TerminalCard(terminalPage!.transform, "V 1   /   P R E V I E W",
            20, 58, 570, 470);
        terminalPreview = TerminalRect("V1 render", left, 115, 56, 340, 340)
            .gameObject.AddComponent<RawImage>();
        terminalPreview.raycastTarget = true;
        var drag = terminalPreview.gameObject.AddComponent<TerminalPreviewDrag>();
        drag.Rotate = amount => appearancePreview?.Rotate(amount);
        drag.Zoom = amount => appearancePreview?.Zoom(amount);
        terminalPreviewStatus = TerminalLabel(left, "CARREGANDO MODELO V1...",
            20, 398, 530, 26, 16);
        terminalPreviewRetry = TerminalButton(left, "CARREGAR NOVAMENTE",
            155, 190, 260, 46, RetryTerminalPreview);
        // The retry button is visible only if a preview error was already recorded when the page
        // is built.
        terminalPreviewRetry.gameObject.SetActive(terminalPreviewError != null);
        // The zoom sign is inverted: "-" passes +0.3 and "+" passes -0.3.
        TerminalButton(left, "-", 20, 430, 74, 30, () => appearancePreview?.Zoom(0.3f));
        TerminalButton(left, "+", 102, 430, 74, 30, () => appearancePreview?.Zoom(-0.3f));
        TerminalButton(left, "RESTAURAR", 184, 430, 174, 30, () => appearancePreview?.ResetView());
        var rotate = TerminalButton(left, "GIRO ON", 366, 430, 184, 30, () =>
        {
            if (appearancePreview != null) appearancePreview.AutoRotate = !appearancePreview.AutoRotate;
        });
        BindTerminal(() => SetTerminalButtonText(rotate,
            appearancePreview != null && appearancePreview.AutoRotate ? "GIRO ON" : "GIRO OFF"));

        var right = TerminalCard(terminalPage.transform, "O P T I O N S",
            606, 58, 554, 470);
        var optionsContent = TerminalScroll(right, 12, 54, 530, 402, 950);

        TerminalFieldRow(optionsContent, "ARMADURA", 0, primaryColorText, 7,
            value => primaryColorText = value);
        TerminalFieldRow(optionsContent, "DETALHES", 52, secondaryColorText, 7,
            value => secondaryColorText = value);
        TerminalFieldRow(optionsContent, "LUZES", 104, lightColorText, 7,
            value => lightColorText = value);
        // Brightness steps by 32 and wraps modulo 256, e.g. 224 becomes 0.
        TerminalSetting(optionsContent, "BRILHO", 156, () => glowIntensityConfig.Value.ToString(), () =>
            glowIntensityConfig.Value = (glowIntensityConfig.Value + 32) % 256);
        TerminalSetting(optionsContent, "OPACIDADE", 208, () => Mathf.RoundToInt(terminalOpacity * 100) + "%", () =>
        {
            // Opacity climbs by 0.1 capped at 1 and wraps to 0.5 once at or above 0.95, e.g. 0.9
            // becomes 1.0 and the next press 0.5; the panel image alpha is updated immediately and
            // the value is saved.
            terminalOpacity = terminalOpacity >= 0.95f ? 0.5f :
                Mathf.Min(1, terminalOpacity + 0.1f);
            terminalOpacityConfig.Value = terminalOpacity;
            terminalPanelImage!.color = new Color(0, 0, 0, terminalOpacity);
        });
        TerminalSetting(optionsContent, "ARMA", 260,
            () => new[] { "", "REVOLVER", "SHOTGUN", "NAILGUN", "RAILCANNON", "ROCKET" }[previewWeaponSlot],
            () => previewWeaponSlot = (byte)(previewWeaponSlot % 5 + 1));
        TerminalSetting(optionsContent, "VARIANTE", 312, () => (previewWeaponVariation + 1).ToString(),
            () => previewWeaponVariation = (byte)((previewWeaponVariation + 1) % 3));
        // After a preset, screen 2 is shown again; the color field rows receive their starting
        // text only when they are built.
        TerminalButton(optionsContent, "BLOOD", 0, 370, 150, 42, () => { ApplyAppearancePreset("#CC2F3D", "#30343B", "#75D9FF", 96); ShowTerminalScreen(2); });
        TerminalButton(optionsContent, "CERULEAN", 164, 370, 150, 42, () => { ApplyAppearancePreset("#236B9B", "#152D43", "#54D9FF", 180); ShowTerminalScreen(2); });
        TerminalButton(optionsContent, "GOLD", 328, 370, 150, 42, () => { ApplyAppearancePreset("#C99A32", "#46351E", "#FFF0A6", 150); ShowTerminalScreen(2); });
        TerminalButton(optionsContent, "RESTAURAR VISTA", 0, 428, 478, 42, () => appearancePreview?.ResetView());
        TerminalButton(optionsContent, "SOCO", 0, 484, 230, 42, () => appearancePreview?.PlayAction(PlayerAnimationAction.Punch));
        TerminalButton(optionsContent, "MOEDA", 246, 484, 232, 42, () => appearancePreview?.PlayAction(PlayerAnimationAction.CoinToss));
        TerminalButton(optionsContent, "RESSINCRONIZAR MUNDO", 0, 540, 478, 42, RequestWorldResync);
        TerminalButton(optionsContent, "RESPAWN / CHECKPOINT", 0, 596, 478, 42, () => RequestSpectatorRespawn());
        TerminalButton(optionsContent, "XADREZ: VS PLAYER", 0, 652, 478, 42, () =>
        {
            if (MuseumChessSession.Available) MuseumChessSession.RequestStart();
        });
        TerminalButton(optionsContent, "XADREZ: VS BOT", 0, 708, 478, 42, () =>
        {
            if (MuseumChessSession.Available) MuseumChessSession.StartBotGame();
        });
        TerminalSetting(optionsContent, "PROMOÇÃO", 764,
            () => new[] { "", "ROOK", "KNIGHT", "BISHOP", "QUEEN" }[MuseumChessSession.Promotion],
            () => MuseumChessSession.Promotion = (byte)(MuseumChessSession.Promotion % 4 + 1));
        var info = TerminalLabel(optionsContent, "", 0, 822, 478, 110, 16);
        BindTerminal(() => info.text = "REDE: " + network.PingMilliseconds +
            " ms\n" + network.Players.Count + " JOGADORES\n" + status);
        // The content height is raised to 1010 and later to 1150 so the rows added below, at 950,
        // 1016 and 1074, fall inside the scrollable area.
        optionsContent.sizeDelta = new Vector2(
            optionsContent.sizeDelta.x, 1010);
        TerminalSetting(optionsContent, "TAMANHO TEXTO", 950, () =>
            Mathf.RoundToInt(terminalFontScaleConfig.Value * 100) + "%", () =>
        {
            // Font scale steps 0.85, 0.95, 1.05, 1.15, 1.25 and then wraps to 0.85 once at or
            // above 1.24; screen 2 is shown again so the new scale is used.
            terminalFontScaleConfig.Value = terminalFontScaleConfig.Value >= 1.24f ?
                0.85f : terminalFontScaleConfig.Value + 0.1f;
            ShowTerminalScreen(2);
        });
        optionsContent.sizeDelta = new Vector2(optionsContent.sizeDelta.x, 1150);
        TerminalChoice(optionsContent, "LANGUAGE", 1074,
            () => languageConfig.Value == "pt-BR" ? "PORTUGUÊS" : "ENGLISH",
            new[] { "ENGLISH", "PORTUGUÊS" },
            choice => SetModLanguage(choice == 1 ? "pt-BR" : "en"));
        TerminalButton(optionsContent, "PALETA DE CORES", 0, 1016, 478, 42,
            ShowTerminalPalette);
    }

    private void ShowTerminalPalette()
    {
        // Each part button stores its index in appearanceColorPart and reopens this modal, so the
        // EDITANDO label below shows the new target.
        var panel = OpenTerminalModal("PALETA DO V1", 480);
        string[] parts = { "ARMADURA", "DETALHES", "LUZES" };
        for (int index = 0; index < parts.Length; index++)
        {
            // A per-iteration copy, so each closure keeps its own part index instead of sharing
            // the loop variable.
            int part = index;
            TerminalButton(panel, parts[index], 24 + index * 160, 64, 152, 42, () =>
            {
                appearanceColorPart = part;
                ShowTerminalPalette();
            });
        }
        string[] colors =
        {
            "#CC2F3D", "#236B9B", "#C99A32", "#FFFFFF", "#30343B",
            "#101010", "#75D9FF", "#54FF9F", "#FFF0A6", "#FF8A32",
            "#9B54FF", "#FF54A0", "#3A506B", "#00B5AD", "#AAAAAA"
        };
        for (int index = 0; index < colors.Length; index++)
        {
            string hex = colors[index];
            // Swatches form a three-column grid, e.g. index 7 lands at column 1, row 2, giving x
            // 184 and y 234. A click writes the hex to the part picked by appearanceColorPart,
            // with any value other than 0 or 1 going to the lights, then saves and redraws screen
            // 2.
            var swatch = TerminalButton(panel, hex, 24 + index % 3 * 160,
                126 + index / 3 * 54, 152, 42, () =>
                {
                    if (appearanceColorPart == 0) primaryColorText = hex;
                    else if (appearanceColorPart == 1) secondaryColorText = hex;
                    else lightColorText = hex;
                    UpdateAppearanceConfig();
                    ShowTerminalScreen(2);
                });
            var preview = TerminalRect("Color sample",
                swatch.transform, 10, 12, 18, 18).gameObject.AddComponent<Image>();
            // The parse result is ignored; a string that fails to parse leaves the sample at the
            // default color.
            ColorUtility.TryParseHtmlString(hex, out var color);
            preview.color = color;
            preview.raycastTarget = false;
            // The left margin of 34 keeps the hex text clear of the 18-wide sample drawn at x 10.
            foreach (var label in swatch.GetComponentsInChildren<TMPro.TMP_Text>(true))
                label.margin = new Vector4(34, 0, 5, 0);
        }
        // The clamp keeps the label indexing parts even if appearanceColorPart holds an unexpected
        // value.
        TerminalLabel(panel, "EDITANDO: " + parts[Mathf.Clamp(appearanceColorPart, 0, 2)],
            24, 400, 300, 28, 18);
        TerminalButton(panel, "FECHAR", 344, 418, 152, 42, CloseTerminalModal);
    }

    private void ShowDirectJoinModal()
    {
        // Forces terminalConnection to 1, the LOCAL NETWORK entry of the connection choice, before
        // opening the IP form.
        terminalConnection = 1;
        var panel = OpenTerminalModal("ENTRAR POR IP", 334);
        TerminalInput(panel, "SEU NOME", playerName, 24, 72, 472, 42, 24,
            value => playerName = value);
        TerminalInput(panel, "IP DO HOST", address, 24, 128, 472, 42, 48,
            value => address = value);
        TerminalInput(panel, "SENHA", password, 24, 184, 472, 42, 32,
            value => password = value, true);
        TerminalButton(panel, "CONECTAR", 24, 256, 228, 46, () =>
        {
            // The address is validated together with portText; only after this and CanJoinTerminal
            // pass is it trimmed, the modal closed and the client started.
            if (!TerminalInputRules.IsEndpoint(address, portText))
            {
                TerminalModalError("Informe um endereço e uma porta UDP válidos.");
                return;
            }
            if (!CanJoinTerminal()) return;
            address = address.Trim();
            CloseTerminalModal();
            StartClient();
        }).interactable = CanJoinTerminal();
        TerminalButton(panel, "SAIR", 268, 256, 228, 46, CloseTerminalModal);
    }

    private void ShowPasswordModal(DiscoveredLobby room)
    {
        var panel = OpenTerminalModal("INSIRA A SENHA", 240);
        // The typed password is kept in this local and copied to the shared password field only
        // after both checks pass.
        string entered = "";
        TerminalInput(panel, "SENHA", "", 24, 82, 472, 46, 32,
            value => entered = value, true);
        TerminalButton(panel, "CONFIRMAR", 24, 154, 228, 46, () =>
        {
            if (string.IsNullOrEmpty(entered))
            {
                TerminalModalError("Informe a senha da sala.");
                return;
            }
            if (!CanJoinTerminal()) return;
            password = entered;
            CloseTerminalModal();
            JoinLobby(room);
        });
        TerminalButton(panel, "SAIR", 268, 154, 228, 46, CloseTerminalModal);
    }

    private bool CanJoinTerminal()
    {
        // Joining is allowed only with no relay start pending and either no running session or
        // only discovery; a refusal also reports the message.
        bool available = !relayStartPending &&
            (!network.IsRunning || network.IsDiscovering);
        if (!available) TerminalModalError("Saia da sessão atual antes de entrar em outra sala.");
        return available;
    }

    private void TerminalModalError(string message)
    {
        // status is always updated, while the modal label is set only when an error label
        // currently exists.
        status = message;
        if (terminalModalError != null) terminalModalError.text = message;
    }
}
