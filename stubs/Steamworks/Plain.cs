// Stand-in for the Steam SDK (Facepunch.Steamworks): plain friends, overlays, invites, voice and relay set-up.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamFriends
    {
        private static Action<Lobby, SteamId> joinRequested;
        private static SynchronizationContext callbackContext;
        private static Timer invites;

        // Raised on the caller's main thread for an invite written to invites/<steamid> of the shared temp folder
        // (the lobby's id; the part of Steam's overlay); the file is removed when read.
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested
        {
            add
            {
                joinRequested += value;
                callbackContext = SynchronizationContext.Current ?? callbackContext;
                invites = invites ?? new Timer(_ => CheckInvite(), null, 250, 250);
            }
            remove => joinRequested -= value;
        }

        private static void CheckInvite()
        {
            string path = Shared.PathOf("invites", SteamClient.SteamId.Value.ToString());
            if (!ulong.TryParse(Shared.ReadAll(path)?.Trim(), out ulong id))
            {
                return;
            }
            File.Delete(path);
            SendOrPostCallback raise = _ => joinRequested?.Invoke(new Lobby { Id = id }, new Lobby { Id = id }.Owner.Id);
            if (callbackContext != null) callbackContext.Post(raise, null);
            else raise(null);
        }

        /// <summary>
        /// Always completes with null here; Facepunch.Steamworks loads the user's avatar image.
        /// </summary>
        public static Task<Image?> GetMediumAvatarAsync(SteamId id) => Task.FromResult<Image?>(null);

        /// <summary>
        /// Does nothing here, where Steam would open its overlay on the user's page.
        /// </summary>
        public static void OpenUserOverlay(SteamId id, string type)
        {
        }

        /// <summary>
        /// Always false, which in Steam means the user's details are already held, so no
        /// persona-state callback will follow.
        /// </summary>
        public static bool RequestUserInformation(SteamId id, bool nameOnly) => false;
    }

    // The microphone: the 16-bit mono WAV file BLOODLINK_STEAM_MICROPHONE names (looped; silence where none is set),
    // heard in real time while VoiceRecord is on. Voice data is the recorded rate (4 bytes) and the 16-bit samples.
    public static class SteamUser
    {
        private static readonly Stopwatch recording = new Stopwatch();
        private static byte[] microphone;
        private static int microphoneRate = 24000;
        private static long taken, position;

        public static bool HasVoiceData => Recorded > 0;
        public static uint SampleRate { get; set; } = 24000;

        public static bool VoiceRecord
        {
            get => recording.IsRunning;
            set
            {
                if (value && !recording.IsRunning)
                {
                    LoadMicrophone();
                    taken = 0;
                    recording.Restart();
                }
                else if (!value)
                {
                    recording.Stop();
                }
            }
        }

        private static long Recorded => (long)(recording.Elapsed.TotalSeconds * microphoneRate) - taken;

        public static int ReadVoiceData(Stream stream)
        {
            int count = (int)Math.Min(Recorded, 4096);
            if (count <= 0)
            {
                return 0;
            }
            stream.Write(BitConverter.GetBytes(microphoneRate), 0, 4);
            for (int i = 0; i < count; i++, position++)
            {
                int at = microphone == null ? -1 : (int)(position % (microphone.Length / 2)) * 2;
                stream.WriteByte(at < 0 ? (byte)0 : microphone[at]);
                stream.WriteByte(at < 0 ? (byte)0 : microphone[at + 1]);
            }
            taken += count;
            return 4 + 2 * count;
        }

        // Resamples to SampleRate (nearest sample).
        public static int DecompressVoice(byte[] from, Stream output)
        {
            int rate = from.Length >= 6 ? BitConverter.ToInt32(from, 0) : 0;
            if (rate <= 0 || SampleRate == 0)
            {
                return 0;
            }
            int count = (int)((long)(from.Length - 4) / 2 * SampleRate / rate);
            for (int i = 0; i < count; i++)
            {
                int at = 4 + 2 * (int)((long)i * rate / SampleRate);
                output.WriteByte(from[at]);
                output.WriteByte(from[at + 1]);
            }
            return 2 * count;
        }

        // Reads the WAV's rate ("fmt " chunk) and samples ("data" chunk).
        private static void LoadMicrophone()
        {
            string path = Environment.GetEnvironmentVariable("BLOODLINK_STEAM_MICROPHONE");
            if (string.IsNullOrEmpty(path) || microphone != null)
            {
                return;
            }
            byte[] wav = File.ReadAllBytes(path);
            for (int at = 12; at + 8 <= wav.Length; at += 8 + BitConverter.ToInt32(wav, at + 4))
            {
                string chunk = System.Text.Encoding.ASCII.GetString(wav, at, 4);
                int size = Math.Min(BitConverter.ToInt32(wav, at + 4), wav.Length - at - 8);
                if (chunk == "fmt ")
                {
                    microphoneRate = BitConverter.ToInt32(wav, at + 12);
                }
                else if (chunk == "data" && size >= 2)
                {
                    microphone = new byte[size & ~1];
                    Array.Copy(wav, at + 8, microphone, 0, microphone.Length);
                    return;
                }
            }
        }
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>
        /// Empty here: no relay network is set up, since sockets in this stub run over loopback
        /// TCP.
        /// </summary>
        public static void InitRelayNetworkAccess()
        {
        }
    }
}
