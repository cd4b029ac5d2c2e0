/*
 * Unit tests for the networking codecs that run without the game or the shared fixture. Each test
 * round-trips one message through its Encode and Decode methods and compares every field in one
 * tuple. It then feeds malformed frames or out-of-range fields and expects an exception:
 * InvalidDataException for bad data, and ArgumentException or ArgumentOutOfRangeException where an
 * encoder checks its arguments.
 */
using System;
using System.IO;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using Xunit;

namespace Bloodlink.Tests
{
    public class NetworkingCodecTests
    {
        [Fact]
        public void HookRequestRoundTripsAndRejectsBadFrames()
        {
            var request = new HookEventRequest { Scene = "Level 1-1", Path = "0:Hook/1:Point", Index = 2, Action = 3, Sequence = 7 };
            byte[] frame = HookEventCodec.Encode(request);
            HookEventRequest back = HookEventCodec.Decode(frame);
            Assert.Equal(("Level 1-1", "0:Hook/1:Point", (byte)2, (byte)3, 7u), (back.Scene, back.Path, back.Index, back.Action, back.Sequence));

            // A valid frame followed by one extra zero byte is refused, so decoding must consume
            // the buffer exactly.
            byte[] trailing = new byte[frame.Length + 1];
            Buffer.BlockCopy(frame, 0, trailing, 0, frame.Length);
            Assert.Throws<InvalidDataException>(() => HookEventCodec.Decode(trailing));
            // A zero-filled 9-byte buffer and a 4097-byte one are both refused.
            Assert.Throws<InvalidDataException>(() => HookEventCodec.Decode(new byte[9]));
            Assert.Throws<InvalidDataException>(() => HookEventCodec.Decode(new byte[4097]));
            // Action 3 encodes but 5 does not, so the encoder checks the action before writing.
            request.Action = 5;
            Assert.Throws<InvalidDataException>(() => HookEventCodec.Encode(request));
        }

        [Fact]
        public void JoinStateKeepsSceneAndDifficultyAndRefusesTrailingBytes()
        {
            byte[] frame = JoinSessionStateCodec.Encode("Level 4-2", 3);
            JoinSessionState state = JoinSessionStateCodec.DecodeState(frame);
            Assert.Equal("Level 4-2", state.SceneName);
            Assert.Equal(3, state.Difficulty);

            byte[] trailing = new byte[frame.Length + 1];
            Buffer.BlockCopy(frame, 0, trailing, 0, frame.Length);
            Assert.Throws<InvalidDataException>(() => JoinSessionStateCodec.DecodeState(trailing));
            // The last byte is set to 5, the same value Encode refuses as a difficulty, and
            // decoding must then fail too.
            frame[frame.Length - 1] = 5;
            Assert.Throws<InvalidDataException>(() => JoinSessionStateCodec.DecodeState(frame));
            Assert.Throws<ArgumentOutOfRangeException>(() => JoinSessionStateCodec.Encode("Level 4-2", 5));
        }

        [Fact]
        public void PlayerProfileRefusesOwnerZeroAndNonIndividualSteamIds()
        {
            PlayerProfileCodec.Decode(PlayerProfileCodec.Encode(4, 76561198000000001UL), out uint player, out ulong steam);
            Assert.Equal((4u, 76561198000000001UL), (player, steam));
            // A Steam id of 0 is accepted and comes back as 0, while owner 0, the non-individual
            // id 12345 and an 11-byte buffer are refused.
            PlayerProfileCodec.Decode(PlayerProfileCodec.Encode(4, 0), out _, out steam);
            Assert.Equal(0UL, steam);
            Assert.Throws<InvalidDataException>(() => PlayerProfileCodec.Decode(PlayerProfileCodec.Encode(0, 76561198000000001UL), out _, out _));
            Assert.Throws<InvalidDataException>(() => PlayerProfileCodec.Decode(PlayerProfileCodec.Encode(4, 12345UL), out _, out _));
            Assert.Throws<InvalidDataException>(() => PlayerProfileCodec.Decode(new byte[11], out _, out _));
        }

        [Fact]
        public void VoiceFragmentsMustMatchTheirChunkLayout()
        {
            // Part counts from zero, so part 2 of 3 is the last and may be short: here it holds 80
            // bytes of a 2000-byte total.
            var last = new VoiceFragment { Player = 1, Sequence = 9, Flags = 2, Part = 2, Parts = 3, Total = 2000, Data = new byte[80] };
            VoiceFragment back = VoiceCodec.Decode(VoiceCodec.Encode(last));
            Assert.Equal((1u, 9u, (byte)2, (byte)2, (byte)3, (ushort)2000, 80), (back.Player, back.Sequence, back.Flags, back.Part, back.Parts, back.Total, back.Data.Length));

            // A middle part with only 80 bytes breaks the chunk layout and is refused at encode
            // time.
            var shortMiddle = new VoiceFragment { Player = 1, Sequence = 9, Flags = 0, Part = 1, Parts = 3, Total = 2000, Data = new byte[80] };
            Assert.Throws<InvalidDataException>(() => VoiceCodec.Encode(shortMiddle));
            Assert.Throws<InvalidDataException>(() => VoiceCodec.Decode(new byte[13]));
            // Flags 2 passes but flags 8 does not.
            last.Flags = 8;
            Assert.Throws<InvalidDataException>(() => VoiceCodec.Encode(last));
        }

        [Fact]
        public void SecretMissionPathNeedsStableSegments()
        {
            var location = new SecretMissionLocation("Level 0-2", "0:Secret/3:Mission", 1, 12, SecretMissionLocation.HalfUnlock);
            SecretMissionRequest request = SecretMissionCodec.DecodeRequest(SecretMissionCodec.EncodeRequest(5, location));
            Assert.Equal((5u, "Level 0-2", "0:Secret/3:Mission", (byte)1, (ushort)12, SecretMissionLocation.HalfUnlock),
                (request.Sequence, request.Location.SceneName, request.Location.ObjectPath, request.Location.ComponentIndex, request.Location.MissionNumber, request.Location.Flags));

            // The path Secret//Mission is refused, and so is the second location, which has a
            // one-segment path and flags 4; request sequence 0 is refused while 5 round-trips.
            Assert.Throws<ArgumentException>(() => SecretMissionCodec.EncodeUnlock(new SecretMissionLocation("Level 0-2", "Secret//Mission", 1, 12, 0)));
            Assert.Throws<ArgumentException>(() => SecretMissionCodec.EncodeUnlock(new SecretMissionLocation("Level 0-2", "0:Secret", 1, 12, 4)));
            Assert.Throws<ArgumentOutOfRangeException>(() => SecretMissionCodec.EncodeRequest(0, location));
        }

        [Fact]
        public void TeamMarkerRelayKeepsOwnerAndRefusesFarOrNonFinitePositions()
        {
            TeamMarker marker = TeamMarkerCodec.DecodeRelay(TeamMarkerCodec.EncodeRelay(3, 8, new Vector3(1f, 2f, 3f), 1));
            Assert.Equal((3u, 8u, new Vector3(1f, 2f, 3f), (byte)1), (marker.OwnerPlayerId, marker.Sequence, marker.Position, marker.Kind));
            // A relay frame does not decode as a request, so the two layouts cannot be confused.
            Assert.Throws<InvalidDataException>(() => TeamMarkerCodec.DecodeRequest(TeamMarkerCodec.EncodeRelay(3, 8, Vector3.zero, 0)));
            // NaN and an x of 200000 are refused as positions and 2 is refused as a kind, while
            // kinds 0 and 1 pass.
            Assert.Throws<InvalidDataException>(() => TeamMarkerCodec.EncodeRequest(1, new Vector3(float.NaN, 0f, 0f), 0));
            Assert.Throws<InvalidDataException>(() => TeamMarkerCodec.EncodeRequest(1, new Vector3(200000f, 0f, 0f), 0));
            Assert.Throws<InvalidDataException>(() => TeamMarkerCodec.EncodeRequest(1, Vector3.zero, 2));
        }
    }
}
