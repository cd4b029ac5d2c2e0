// Stand-in for the Steam SDK (Facepunch.Steamworks): plain friends, overlays, invites, voice and relay set-up.
using System;
using System.IO;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamFriends
    {
        // Never raised: there are no invites here.
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested
        {
            add { }
            remove { }
        }

        public static Task<Image?> GetMediumAvatarAsync(SteamId id) => Task.FromResult<Image?>(null);

        public static void OpenUserOverlay(SteamId id, string type)
        {
        }

        public static bool RequestUserInformation(SteamId id, bool nameOnly) => false;
    }

    public static class SteamUser
    {
        public static bool HasVoiceData => false;
        public static uint SampleRate { get; set; } = 24000;
        public static bool VoiceRecord { get; set; }

        public static int ReadVoiceData(Stream stream) => 0;

        public static int DecompressVoice(byte[] from, Stream output) => 0;
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
        }
    }
}
