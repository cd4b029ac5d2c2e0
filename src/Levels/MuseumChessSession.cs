/*
 * Runs a host-authoritative two-player chess game on the museum ChessManager. The host keeps the
 * ordered move list and checks each requested move by playing it on its own board. It then
 * broadcasts a full snapshot. Clients hold only the newest snapshot from Receive until Update,
 * which rebuilds the board when the session changed and then replays moves from appliedPly onward.
 * Local moves reach InterceptMove through the MakeMove patch; the host commits them at once, a
 * client sends them as requests, and the native move is suppressed. The applying flag marks calls
 * the session makes itself, so the patches let them through.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using Unity.Mathematics;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class MuseumChessSession
    {
        /// <summary>
        /// Committed moves in order; the host's list is authoritative, and on clients it is
        /// replaced wholesale from each accepted snapshot.
        /// </summary>
        private static readonly List<ChessMoveCommand> history = new List<ChessMoveCommand>();
        /// <summary>
        /// Host-side time of each sender's last accepted packet; any packet arriving within 0.08 s
        /// of the previous one from that sender is dropped.
        /// </summary>
        private static readonly Dictionary<uint, float> lastRequest = new Dictionary<uint, float>();
        private static ChessManager board;
        private static uint session, white, black, nextSession;
        private static string scene;
        /// <summary>
        /// Count of history entries already played on the local board; Update replays from here,
        /// and setting it to 0 together with Rebuild forces a full replay.
        /// </summary>
        private static int appliedPly;
        /// <summary>
        /// applying is true while the session drives ChessManager itself; rebuilding stays true
        /// from Rebuild until the board again holds 32 pieces.
        /// </summary>
        private static bool applying, rebuilding, active;
        /// <summary>
        /// Earliest unscaled time a client may send another resync request, so retries are spaced 2
        /// s apart.
        /// </summary>
        private static float nextSync;
        /// <summary>
        /// Newest accepted State snapshot, held until the next Update applies it.
        /// </summary>
        private static ChessSessionPacket pendingState;
        /// <summary>
        /// Sent in every move command and cast to PieceType in Apply as the promotion choice.
        /// </summary>
        internal static byte Promotion = 4;

        internal static void Attach(ChessManager manager) => board = manager;
        internal static bool Active => active;
        internal static bool Available => board != null && board.gameObject.scene.isLoaded;
        internal static bool Applying => applying;
        internal static string Status
        {
            get
            {
                BloodlinkPlugin plugin = BloodlinkPlugin.Instance; ChessManager manager = board;
                if (!active || plugin == null || manager == null) return "VS PLAYER";
                string side = plugin.Network.LocalPlayerId == white ? "WHITE" : plugin.Network.LocalPlayerId == black ? "BLACK" : "SPECTATOR";
                return side + " / " + (manager.gameLocked ? "GAME OVER" : manager.isWhiteTurn ? "WHITE TURN" : "BLACK TURN");
            }
        }
        internal static void Reset()
        {
            // nextSession is left untouched, so the host's session numbers keep rising, and
            // clients ignore Stop packets that carry an old number.
            active = rebuilding = false; white = black = session = 0; appliedPly = 0;
            history.Clear(); lastRequest.Clear(); pendingState = null; scene = null;
        }
        internal static void RequestStart()
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance; ChessManager manager = board;
            if (plugin == null || !plugin.IsConnected || manager == null) return;
            ChessSessionPacket request = new ChessSessionPacket { Action = ChessAction.StartRequest, Scene = manager.gameObject.scene.name };
            if (plugin.IsHost) Start(plugin.Network.LocalPlayerId, plugin);
            else plugin.Network.SendToHost(MessageType.ChessSession, ChessSessionCodec.Encode(request));
        }
        internal static void StartBotGame()
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance; ChessManager manager = board;
            // While a session runs, only the host may replace it with a bot game; on a client the
            // call does nothing. Stop clears active first, so the bot-toggle patches no longer
            // force the flags to false.
            if (manager == null || active && (plugin == null || !plugin.IsHost)) return;
            if (active) Stop(plugin);
            manager.ToggleWhiteBot(false); manager.ToggleBlackBot(true); manager.SetupNewGame();
        }
        private static void Start(uint requester, BloodlinkPlugin plugin)
        {
            ChessManager manager = board; if (manager == null) return;
            if (active)
            {
                // A running game restarts only once it is over and the request comes from one of
                // its two players; anyone else, including spectators, just receives the current
                // snapshot.
                if (!manager.gameLocked || (requester != white && requester != black)) { SendCurrent(plugin, requester); return; }
            }
            // A remote requester plays black against the host. When the host itself asks, the
            // connected player with the lowest id is chosen, and with nobody else connected no
            // game starts.
            uint other = requester == plugin.Network.LocalPlayerId ? 0u : requester;
            if (other == 0) foreach (uint id in plugin.Network.Players.Keys)
                if (id != plugin.Network.LocalPlayerId && (other == 0 || id < other)) other = id;
            if (other == 0) return;
            white = plugin.Network.LocalPlayerId; black = other;
            // Skips 0 on wraparound: if nextSession is uint.MaxValue, the increment yields 0 and
            // the session becomes 1.
            session = ++nextSession == 0 ? nextSession = 1 : nextSession; scene = manager.gameObject.scene.name;
            history.Clear(); active = true; appliedPly = 0; Rebuild(manager); Broadcast(plugin);
        }
        /// <summary>
        /// Each snapshot carries the whole move list, so a receiver can rebuild the game from
        /// nothing.
        /// </summary>
        private static ChessSessionPacket Current() => new ChessSessionPacket { Action = ChessAction.State, Scene = scene, Session = session, White = white, Black = black, Ply = (ushort)history.Count, Moves = history.ToArray() };
        private static void Broadcast(BloodlinkPlugin plugin) => plugin.Network.BroadcastReliable(MessageType.ChessSession, ChessSessionCodec.Encode(Current()));
        internal static void SendCurrent(BloodlinkPlugin plugin, uint player)
        { if (plugin.IsHost && active) plugin.Network.SendToPlayer(player, MessageType.ChessSession, ChessSessionCodec.Encode(Current())); }
        internal static void Receive(uint sender, byte[] bytes, BloodlinkPlugin plugin)
        {
            ChessSessionPacket packet = ChessSessionCodec.Decode(bytes); ChessManager manager = board;
            if (manager == null || packet.Scene != manager.gameObject.scene.name) return;
            if (plugin.IsHost)
            {
                if (!plugin.Network.Players.ContainsKey(sender)) return;
                // Every host-bound action shares this per-sender throttle, so a move sent within
                // 0.08 s of a sync request is dropped, not queued.
                if (lastRequest.TryGetValue(sender, out float last) && Time.unscaledTime - last < 0.08f) return;
                lastRequest[sender] = Time.unscaledTime;
                if (packet.Action == ChessAction.StartRequest) Start(sender, plugin);
                else if (packet.Action == ChessAction.SyncRequest) SendCurrent(plugin, sender);
                else if (packet.Action == ChessAction.MoveRequest && active && packet.Session == session)
                    Commit(sender, packet.Ply, packet.Moves[0], manager, plugin);
                return;
            }
            if (sender != 1u) return;
            if (packet.Action == ChessAction.Stop)
            {
                if (packet.Session != session) return;
                // ResetBoard runs under applying, so the ResetBoard patch lets it through instead
                // of treating it as a player reset.
                Reset(); applying = true;
                try { manager.gameLocked = true; manager.ResetBoard(); } finally { applying = false; }
                return;
            }
            // State can traverse multiple ordered packets; a stale one must not overwrite an already observed
            // newer snapshot or a newer ply from the same session.
            if (packet.Action != ChessAction.State || (active && packet.Session == session && packet.Ply < history.Count)) return;
            pendingState = packet;
        }
        internal static void Update(BloodlinkPlugin plugin)
        {
            if (!plugin.IsConnected) { if (active) Reset(); return; }
            ChessManager manager = board; if (manager == null) return;
            if (plugin.IsHost && active && (!plugin.Network.Players.ContainsKey(black) || !plugin.Network.Players.ContainsKey(white)))
            { Stop(plugin); return; }
            if (pendingState != null)
            {
                ChessSessionPacket packet = pendingState; pendingState = null;
                // A full rebuild is needed when no session was active, the session changed, or the
                // snapshot is shorter than what was already played. Otherwise the board is kept
                // and only new moves are replayed. Example: appliedPly 5 and a same-session
                // snapshot of 7 moves replays moves 5 and 6.
                bool changed = !active || packet.Session != session || packet.Ply < appliedPly;
                active = true; session = packet.Session; white = packet.White; black = packet.Black; scene = packet.Scene;
                history.Clear(); history.AddRange(packet.Moves);
                if (changed) { appliedPly = 0; Rebuild(manager); }
            }
            if (!active) return;
            if (rebuilding)
            {
                // Replay waits until allPieces again counts 32, the full starting set, before any
                // move is applied.
                if (manager.allPieces.Count != 32) return;
                rebuilding = false;
            }
            while (appliedPly < history.Count)
            {
                // A move that fails to apply means the local board has diverged. A client rebuilds
                // and asks the host for a fresh snapshot at most once every 2 s, while the host
                // just stops replaying.
                if (!Apply(history[appliedPly], manager))
                {
                    if (!plugin.IsHost && Time.unscaledTime >= nextSync)
                    { nextSync = Time.unscaledTime + 2f; appliedPly = 0; Rebuild(manager); SendSync(plugin); }
                    break;
                }
                appliedPly++;
            }
        }
        private static void SendSync(BloodlinkPlugin plugin) => plugin.Network.SendToHost(MessageType.ChessSession, ChessSessionCodec.Encode(new ChessSessionPacket { Action = ChessAction.SyncRequest, Scene = scene, Session = session }));
        private static void Rebuild(ChessManager manager)
        { applying = true; try { manager.ToggleWhiteBot(false); manager.ToggleBlackBot(false); manager.StopEngine(); manager.SetupNewGame(); } finally { applying = false; } rebuilding = true; }
        internal static bool InterceptMove(ChessManager manager, ChessManager.MoveData move, bool visuals)
        {
            // Returning true lets the native MakeMove run, which covers moves outside a session,
            // moves the session plays itself, and moves made without visuals.
            if (!active || applying || !visuals) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance; if (plugin == null || !plugin.IsConnected) return true;
            // Squares are packed as x + y*8, so (4,1) becomes 12.
            ChessMoveCommand command = new ChessMoveCommand((byte)(move.StartPosition.x + move.StartPosition.y * 8), (byte)(move.EndPosition.x + move.EndPosition.y * 8), Promotion);
            // The host checks the ply against its own history count. A client sends how many moves
            // it has played, so the host can reject requests made on a stale board.
            if (plugin.IsHost) Commit(plugin.Network.LocalPlayerId, (ushort)history.Count, command, manager, plugin);
            else plugin.Network.SendToHost(MessageType.ChessSession, ChessSessionCodec.Encode(new ChessSessionPacket { Action = ChessAction.MoveRequest, Scene = scene, Session = session, Ply = (ushort)appliedPly, Moves = new[] { command } }));
            // The native move is skipped, so the dragged piece is snapped back to its data
            // position; it moves only when the committed move is applied.
            if (manager.allPieces.TryGetValue(move.PieceToMove, out ChessPiece piece)) piece.UpdatePosition(manager.GetPiecePos(move.PieceToMove));
            return false;
        }
        private static void Commit(uint sender, ushort ply, ChessMoveCommand command, ChessManager manager, BloodlinkPlugin plugin)
        {
            // Every rejection answers with the current snapshot so the requester can resync;
            // player and ply checks are delegated to ChessTurnPolicy.CanMove.
            if (rebuilding || manager.gameLocked || history.Count >= ChessSessionCodec.MaximumMoves || !ChessTurnPolicy.CanMove(sender, white, black, manager.isWhiteTurn, history.Count, ply))
            { SendCurrent(plugin, sender); return; }
            if (!Apply(command, manager)) { SendCurrent(plugin, sender); return; }
            // Setting appliedPly to the full count stops Update from replaying a move already
            // played here.
            history.Add(command); appliedPly = history.Count; Broadcast(plugin);
        }
        private static bool Apply(ChessMoveCommand command, ChessManager manager)
        {
            // Decodes the packed squares: 12 gives (12 % 8, 12 / 8) = (4, 1).
            int2 from = new int2(command.From % 8, command.From / 8), to = new int2(command.To % 8, command.To / 8);
            // Only a piece of the side to move is accepted. The command must then match, by
            // destination, one of the legal moves generated for that square.
            ChessPieceData piece = manager.GetPieceAt(from); if (piece == null || piece.isWhite != manager.isWhiteTurn) return false;
            manager.GetLegalMoves(from);
            foreach (ChessManager.MoveData candidate in manager.legalMoves)
            {
                if (!candidate.EndPosition.Equals(to)) continue;
                // The first legal move to the target square is used, with the command's promotion
                // choice written over it.
                ChessManager.MoveData move = candidate; move.PromotionType = (ChessPieceData.PieceType)command.Promotion;
                if (!manager.allPieces.TryGetValue(piece, out ChessPiece visual)) return false;
                bool oldVisual = visual.autoControl, oldData = piece.autoControl;
                applying = true; visual.autoControl = piece.autoControl = true;
                // The applying flag and autoControl on both the visual and the data piece are
                // restored in finally, even if MakeMove throws.
                try { manager.MakeMove(move, true); } finally { applying = false; visual.autoControl = oldVisual; piece.autoControl = oldData; }
                return true;
            }
            return false;
        }
        internal static bool CanManipulate(ChessPiece piece)
        { if (!active || applying) return true; BloodlinkPlugin plugin = BloodlinkPlugin.Instance; return !rebuilding && plugin != null && plugin.Network.LocalPlayerId == (piece.isWhite ? white : black); }
        internal static void Stop(BloodlinkPlugin plugin)
        { if (!active || !plugin.IsHost) return; plugin.Network.BroadcastReliable(MessageType.ChessSession, ChessSessionCodec.Encode(new ChessSessionPacket { Action = ChessAction.Stop, Scene = scene, Session = session })); Reset(); }
    }
}
