/*
 * Runs a host-authoritative two-player game on the museum chess board over the network, with
 * Harmony patches routing the game's own move, reset and bot calls through the session. The host
 * picks colours, numbers each session, checks every move against the live board and broadcasts the
 * full move history. Clients queue the latest state, rebuild the board when the session or ply no
 * longer matches, and replay moves one ply at a time in Update. A move a client makes is cancelled
 * locally and sent as a request, so it appears only once the host's state comes back. The applying
 * flag marks calls the session makes itself, which the move and reset patches let through.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels;

static class MuseumChessSession
{
    /// <summary>
    /// Board registered by the ChessManager.Start postfix; most operations return early while it is
    /// null.
    /// </summary>
    static ChessManager board;
    /// <summary>
    /// white and black are player ids; session identifies the current game and is 0 when there is
    /// none. nextSession survives Reset so each new game gets a fresh number.
    /// </summary>
    static uint session, white, black, nextSession;
    static string scene;
    /// <summary>
    /// appliedPly counts history entries already played on the local board; history is the
    /// authoritative move list, capped at 1024 by Commit.
    /// </summary>
    static int appliedPly;
    /// <summary>
    /// applying marks moves and resets issued by this class so the patches let them through;
    /// rebuilding holds replay back until the board again has all 32 pieces.
    /// </summary>
    static bool applying, rebuilding;
    static readonly List<ChessMoveCommand> history = new();
    /// <summary>
    /// Last request time per sender, used by the host to drop packets arriving within 0.08 seconds
    /// of the previous accepted one.
    /// </summary>
    static readonly Dictionary<uint, float> lastRequest = new();
    static bool active;
    /// <summary>
    /// Promotion value attached to every move command this side sends.
    /// </summary>
    internal static byte Promotion = 4;
    static float nextSync;
    /// <summary>
    /// Latest State packet from the host, applied in the next Update rather than inside Receive.
    /// </summary>
    static ChessSessionPacket pendingState;
    internal static void Attach(ChessManager manager) => board = manager;
    internal static bool Active => active;
    internal static bool Available => board != null && board.gameObject.scene.isLoaded;
    internal static bool Applying => applying;
    internal static string Status
    {
        get
        {
            var plugin = BloodlinkPlugin.Instance; var manager = board;
            if (!active || plugin == null || manager == null) return "VS PLAYER";
            return (plugin.Network.LocalPlayerId == white ? "WHITE" : plugin.Network.LocalPlayerId == black ? "BLACK" : "SPECTATOR") + " / " + (manager.gameLocked ? "GAME OVER" : manager.isWhiteTurn ? "WHITE TURN" : "BLACK TURN");
        }
    }
    /// <summary>
    /// Clears session data but leaves nextSession and the board untouched; callers that need the
    /// board cleared do it themselves, as the Stop branch of Receive does.
    /// </summary>
    internal static void Reset() { active = rebuilding = false; black = white = session = default; appliedPly = 0; history.Clear(); lastRequest.Clear(); pendingState = null; scene = null; }

    /// <summary>
    /// The host starts a game with itself as requester; a client asks the host, which answers
    /// through Start.
    /// </summary>
    internal static void RequestStart()
    {
        var plugin = BloodlinkPlugin.Instance; var manager = board;
        if (plugin == null || !plugin.IsConnected || manager == null) return;
        ChessSessionPacket request = new() { Action = ChessAction.StartRequest, Scene = manager.gameObject.scene.name };
        if (plugin.IsHost) Start(plugin.Network.LocalPlayerId, plugin);
        else plugin.Network.SendToHost(MessageType.ChessSession, ChessSessionCodec.Encode(request));
    }

    /// <summary>
    /// A client cannot leave an active session this way; the host stops it first, which clears
    /// Active so the bot-toggle patches stop forcing both sides to human.
    /// </summary>
    internal static void StartBotGame()
    {
        var plugin = BloodlinkPlugin.Instance; var manager = board;
        if (manager == null || (active && (plugin == null || !plugin.IsHost))) return;
        if (active) Stop(plugin);
        manager.ToggleWhiteBot(false); manager.ToggleBlackBot(true); manager.SetupNewGame();
    }

    static void Start(uint requester, BloodlinkPlugin plugin)
    {
        var manager = board; if (manager == null) return;
        // While a game is still running, or when the requester is not one of its two players, the
        // request only gets a copy of the current state; a finished game can be restarted by
        // either of its players.
        if (active && (!manager.gameLocked || (requester != white && requester != black))) { SendCurrent(plugin, requester); return; }

        // The partner is the requester when a client asked; when the host asked, it is the lowest
        // other connected player id, so with players 5 and 3 connected it picks 3. With nobody
        // else connected no game starts.
        uint partner = requester != plugin.Network.LocalPlayerId ? requester : 0;
        if (partner == 0) foreach (uint id in plugin.Network.Players.Keys) if (id != plugin.Network.LocalPlayerId && (partner == 0 || id < partner)) partner = id;
        if (partner == 0) return;

        // The host always plays white. nextSession wraps past uint.MaxValue to 0, which is
        // skipped, so session 0 keeps meaning no game.
        white = plugin.Network.LocalPlayerId; black = partner; nextSession = unchecked(nextSession + 1); if (nextSession == 0) nextSession = 1; session = nextSession;
        scene = manager.gameObject.scene.name; history.Clear(); active = true; appliedPly = 0;
        Rebuild(manager); Broadcast(plugin);
    }

    /// <summary>
    /// Full snapshot: Ply is the history length, and every state carries the whole move list so a
    /// joining or out-of-step client can rebuild from scratch.
    /// </summary>
    static ChessSessionPacket Current() => new()
    { Action = ChessAction.State, Scene = scene, Session = session, White = white, Black = black, Ply = (ushort)history.Count, Moves = history.ToArray() };

    static void Broadcast(BloodlinkPlugin plugin) => plugin.Network.BroadcastReliable(MessageType.ChessSession, ChessSessionCodec.Encode(Current()));

    internal static void SendCurrent(BloodlinkPlugin plugin, uint player)
    {
        if (plugin.IsHost && active) plugin.Network.SendToPlayer(player, MessageType.ChessSession, ChessSessionCodec.Encode(Current()));
    }

    /// <summary>
    /// The host accepts packets only from known players and drops any packet within 0.08 seconds of
    /// that sender's last one, whatever its action; a move request also needs a running game with a
    /// matching session. Clients accept packets only from sender 1.
    /// </summary>
    internal static void Receive(uint sender, byte[] bytes, BloodlinkPlugin plugin)
    {
        var packet = ChessSessionCodec.Decode(bytes); var manager = board;
        if (manager == null || packet.Scene != manager.gameObject.scene.name) return;
        if (plugin.IsHost)
        {
            if (!plugin.Network.Players.ContainsKey(sender)) return;
            if (lastRequest.TryGetValue(sender, out float seen) && Time.unscaledTime - seen < 0.08f) return;
            lastRequest[sender] = Time.unscaledTime;
            if (packet.Action == ChessAction.StartRequest) Start(sender, plugin);
            else if (packet.Action == ChessAction.SyncRequest) SendCurrent(plugin, sender);
            else if (packet.Action == ChessAction.MoveRequest && active && packet.Session == session) Commit(sender, packet.Ply, packet.Moves[0], manager, plugin);
            return;
        }

        if (sender != 1u) return;
        // Stop applies only to the current session; the board is locked and reset under applying
        // so the ResetBoard patch passes the call through.
        if (packet.Action == ChessAction.Stop) { if (packet.Session != session) return; Reset(); applying = true; try { manager.gameLocked = true; manager.ResetBoard(); } finally { applying = false; } }
        else if (packet.Action == ChessAction.State && (!active || packet.Session != session || packet.Ply >= history.Count)) pendingState = packet;
    }

    /// <summary>
    /// Per-frame driver: drops the session when disconnected, lets the host end it when either
    /// player leaves, applies a queued state, waits out a rebuild, then replays outstanding plies.
    /// </summary>
    internal static void Update(BloodlinkPlugin plugin)
    {
        if (!plugin.IsConnected) { if (active) Reset(); return; }
        var manager = board; if (manager == null) return;
        if (plugin.IsHost && active && (!plugin.Network.Players.ContainsKey(black) || !plugin.Network.Players.ContainsKey(white))) { Stop(plugin); return; }
        if (pendingState != null)
        {
            // The board is rebuilt only for a new session or when the host's history is shorter
            // than what was already played; otherwise the replay loop continues on the current
            // board. Example: with appliedPly 10, a same-session state with Ply 12 replays moves
            // 10 and 11 only.
            var packet = pendingState; pendingState = null; bool replace = !active || packet.Session != session || packet.Ply < appliedPly;
            active = true; session = packet.Session; white = packet.White; black = packet.Black; scene = packet.Scene; history.Clear(); history.AddRange(packet.Moves);
            if (replace) { appliedPly = 0; Rebuild(manager); }
        }
        if (!active) return;
        // After a rebuild, replay waits until allPieces holds a full set of 32 again.
        if (rebuilding) { if (manager.allPieces.Count != 32) return; rebuilding = false; }
        while (appliedPly < history.Count)
        {
            if (Apply(history[appliedPly], manager)) { appliedPly++; continue; }
            // A move that fails to apply means the local board differs from the host's; a client
            // rebuilds, replays from 0 and asks the host for its state, at most once every 2
            // seconds. The host just stops replaying.
            if (!plugin.IsHost && Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 2; appliedPly = 0; Rebuild(manager); SendSync(plugin); }
            break;
        }
    }

    static void SendSync(BloodlinkPlugin plugin)
    {
        plugin.Network.SendToHost(MessageType.ChessSession, ChessSessionCodec.Encode(new() { Action = ChessAction.SyncRequest, Scene = scene, Session = session }));
    }

    static void Rebuild(ChessManager manager)
    {
        applying = true;
        try { manager.ToggleWhiteBot(false); manager.ToggleBlackBot(false); manager.StopEngine(); manager.SetupNewGame(); }
        finally { applying = false; }
        rebuilding = true;
    }

    internal static bool InterceptMove(ChessManager manager, ChessManager.MoveData move, bool visuals)
    {
        // Only moves with visuals during a session are intercepted; moves this class applies
        // itself and offline play pass straight to the game.
        if (!active || applying || !visuals) return true;
        var plugin = BloodlinkPlugin.Instance; if (plugin == null || !plugin.IsConnected) return true;
        // Squares are packed as x + y * 8, so (4,1) becomes 12; Apply decodes it as 12 % 8 = 4 and
        // 12 / 8 = 1.
        var command = new ChessMoveCommand((byte)(move.StartPosition.x + move.StartPosition.y * 8), (byte)(move.EndPosition.x + move.EndPosition.y * 8), Promotion);
        // The host commits at the current history length; a client sends the ply it has applied,
        // which the host checks through ChessTurnPolicy.
        if (plugin.IsHost) Commit(plugin.Network.LocalPlayerId, (ushort)history.Count, command, manager, plugin);
        else plugin.Network.SendToHost(MessageType.ChessSession, ChessSessionCodec.Encode(new() { Action = ChessAction.MoveRequest, Scene = scene, Session = session, Ply = (ushort)appliedPly, Moves = new[] { command } }));
        // Returning false skips the native move, so the dragged piece is snapped back to where the
        // board still holds it until the authoritative move arrives.
        if (manager.allPieces.TryGetValue(move.PieceToMove, out var piece)) piece.UpdatePosition(manager.GetPiecePos(move.PieceToMove));
        return false;
    }

    /// <summary>
    /// Any rejection, whether a rebuild in progress, a finished game, a full 1024-move history, a
    /// turn ChessTurnPolicy refuses or an illegal move, sends the sender the current state so it
    /// can resynchronise.
    /// </summary>
    static void Commit(uint sender, ushort ply, ChessMoveCommand command, ChessManager manager, BloodlinkPlugin plugin)
    {
        if (rebuilding || manager.gameLocked || history.Count >= 1024 || !ChessTurnPolicy.CanMove(sender, white, black, manager.isWhiteTurn, history.Count, ply)) { SendCurrent(plugin, sender); return; }
        if (!Apply(command, manager)) { SendCurrent(plugin, sender); return; }
        history.Add(command); appliedPly = history.Count; Broadcast(plugin);
    }

    /// <summary>
    /// Plays a command only if a piece of the side to move stands on the start square and
    /// GetLegalMoves offers a move ending on the target square; the first such move gets the
    /// command's promotion type. autoControl is forced on for both the piece data and its
    /// ChessPiece during MakeMove and restored afterwards, and applying keeps InterceptMove from
    /// capturing this call.
    /// </summary>
    static bool Apply(ChessMoveCommand command, ChessManager manager)
    {
        int2 start = new(command.From % 8, command.From / 8), end = new(command.To % 8, command.To / 8);
        var source = manager.GetPieceAt(start);
        if (source == null || source.isWhite != manager.isWhiteTurn) return false;
        manager.GetLegalMoves(start);
        foreach (var move in manager.legalMoves) if (move.EndPosition.Equals(end))
        {
            var selected = move; selected.PromotionType = (ChessPieceData.PieceType)command.Promotion;
            if (!manager.allPieces.TryGetValue(source, out var piece)) return false;
            bool wasAuto = piece.autoControl, sourceAuto = source.autoControl;
            applying = true; piece.autoControl = source.autoControl = true;
            try { manager.MakeMove(selected, true); }
            finally { applying = false; piece.autoControl = wasAuto; source.autoControl = sourceAuto; }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Outside a session, or while the session moves pieces itself, nothing is restricted;
    /// otherwise a piece can be grabbed only by the player holding its colour and not during a
    /// rebuild, so spectators can move nothing.
    /// </summary>
    internal static bool CanManipulate(ChessPiece piece)
    {
        if (!active || applying) return true;
        var plugin = BloodlinkPlugin.Instance; return !rebuilding && plugin != null && plugin.Network.LocalPlayerId == (piece.isWhite ? white : black);
    }

    /// <summary>
    /// Only the host can end a session; it broadcasts Stop before clearing its own state.
    /// </summary>
    internal static void Stop(BloodlinkPlugin plugin) { if (!active) return; if (!plugin.IsHost) return; plugin.Network.BroadcastReliable(MessageType.ChessSession, ChessSessionCodec.Encode(new() { Action = ChessAction.Stop, Scene = scene, Session = session })); Reset(); }
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.MakeMove))]
static class CoopChessMovePatch
{
    /// <summary>
    /// Returning false here cancels the game's own move; InterceptMove decides.
    /// </summary>
    static bool Prefix(ChessManager __instance, ChessManager.MoveData moveData, bool updateVisuals)
        => MuseumChessSession.InterceptMove(__instance, moveData, updateVisuals);
}

[HarmonyPatch(typeof(ChessPiece), nameof(ChessPiece.PieceCanMove))]
static class CoopChessPieceOwnershipPatch
{
    /// <summary>
    /// Session ownership can only take away permission the game grants, never add it.
    /// </summary>
    static void Prefix(ChessPiece __instance, ref bool canMove) => canMove = canMove && MuseumChessSession.CanManipulate(__instance);
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.SetupNewGame))]
static class CoopChessNativeResetPatch
{
    /// <summary>
    /// During a session, a client's new-game call is blocked, while the host's ends the session for
    /// everyone and then runs normally.
    /// </summary>
    static bool Prefix()
    {
        if (!MuseumChessSession.Active || MuseumChessSession.Applying) return true;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost) return false;
        MuseumChessSession.Stop(plugin); return true;
    }
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.ToggleWhiteBot))]
static class CoopChessToggleWhiteBotPatch
{
    /// <summary>
    /// While a session runs, neither side can be handed to a bot; the three patches below do the
    /// same.
    /// </summary>
    static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; }
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.ToggleBlackBot))]
static class CoopChessToggleBlackBotPatch
{
    static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; }
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.WhiteIsBot))]
static class CoopChessWhiteIsBotPatch
{
    static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; }
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.BlackIsBot))]
static class CoopChessBlackIsBotPatch
{
    static void Prefix(ref bool isBot) { if (MuseumChessSession.Active) isBot = false; }
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.BotStartGame))]
static class CoopChessBotStartPatch
{
    /// <summary>
    /// The game's bot start is skipped entirely during a session.
    /// </summary>
    static bool Prefix() => !MuseumChessSession.Active;
}

[HarmonyPatch(typeof(ChessManager), nameof(ChessManager.ResetBoard))]
static class CoopChessResetBoardPatch
{
    static bool Prefix()
    {
        if (!MuseumChessSession.Active || MuseumChessSession.Applying) return true;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost) return false;
        MuseumChessSession.Stop(plugin); return true;
    }
}

[HarmonyPatch(typeof(ChessManager), "Start")]
static class CoopChessPanelPatch
{
    /// <summary>
    /// Registers the board and adds the chess panel once per ChessManager.
    /// </summary>
    static void Postfix(ChessManager __instance)
    {
        MuseumChessSession.Attach(__instance);
        if (__instance.GetComponent<ULTRAKILL.Bloodlink.UI.MuseumChessPanel>() == null) __instance.gameObject.AddComponent<ULTRAKILL.Bloodlink.UI.MuseumChessPanel>();
    }
}
