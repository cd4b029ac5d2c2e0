// Stand-in for the Steam SDK (Facepunch.Steamworks): the small value types the plug-in reads.
using System;

namespace Steamworks
{
    /// <summary>
    /// Only a few of the SDK's result codes are named here.
    /// </summary>
    public enum Result
    {
        None = 0,
        OK = 1,
        Fail = 2,
        LimitExceeded = 25
    }
}

namespace Steamworks.Data
{
    [Flags]
    public enum SendType
    {
        Unreliable = 0,
        NoNagle = 1,
        Reliable = 8
    }

    public struct NetIdentity
    {
        public SteamId SteamId;
    }

    public struct ConnectionInfo
    {
        public NetIdentity Identity;
    }

    public struct ConnectionStatus
    {
        public int Ping;
    }

    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }
}
