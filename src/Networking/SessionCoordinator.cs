/*
 * Plain data carriers for chess session messages: a move as three bytes, and a packet with its
 * action, scene, session, participants, ply and moves.
 */
using System;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal struct ChessMoveCommand
    {
        internal byte From;
        internal byte To;
        internal byte Promotion;

        internal ChessMoveCommand(byte from, byte to, byte promotion)
        {
            From = from;
            To = to;
            Promotion = promotion;
        }
    }

    internal sealed class ChessSessionPacket
    {
        internal ChessAction Action;
        internal string Scene;
        internal uint Session;
        internal uint White;
        internal uint Black;
        internal ushort Ply;
        /// <summary>
        /// Starts as an empty array, so readers of Moves need no null check unless something
        /// assigns null.
        /// </summary>
        internal ChessMoveCommand[] Moves = Array.Empty<ChessMoveCommand>();
    }

}
