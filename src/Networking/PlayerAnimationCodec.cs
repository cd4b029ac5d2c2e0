using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>A validated notification payload representing one V1 player action and its presentation speed.</summary>
    public sealed class PlayerAnimationEvent
    {
        /// <summary>Sender identifier copied from the authenticated relay source.</summary>
        public uint OwnerPlayerId;
        /// <summary>Action whose animator and sibling-owned presentation peer should react.</summary>
        public PlayerAnimationAction Action;
        /// <summary>Local animator speed multiplier in [0.25, 2].</summary>
        public float Speed;
    }

    /// <summary>Exact byte codec for the five-value PlayerAnimation V1 vocabulary.</summary>
    public static class PlayerAnimationCodec
    {
        /// <summary>
        /// Speed travels as a whole percent, so 0.25 to 2 maps to bytes 25 to 200.
        /// </summary>
        private const byte MinimumSpeedPercent = 25;
        private const byte MaximumSpeedPercent = 200;

        /// <summary>Encodes a supported action and speed into a two-byte ReliableServer payload.</summary>
        public static byte[] Encode(PlayerAnimationAction action, float speed = 1f)
        {
            if (!IsSupported(action)) throw new ArgumentOutOfRangeException(nameof(action));
            if (float.IsNaN(speed) || float.IsInfinity(speed) || speed < .25f || speed > 2f)
                throw new ArgumentOutOfRangeException(nameof(speed));
            // Rounds to the nearest percent: 1.234 is sent as 123 and decodes to 1.23.
            return new[] { (byte)action, (byte)Math.Round(speed * 100f) };
        }

        /// <summary>Decodes only exact two-byte events and rejects unknown enum values or speed ranges.</summary>
        public static PlayerAnimationEvent Decode(byte[] payload)
        {
            if (payload == null || payload.Length != 2) throw new InvalidDataException("Invalid player-animation event length.");
            // Any byte casts to the enum. IsSupported filters out values outside the five actions.
            PlayerAnimationAction action = (PlayerAnimationAction)payload[0];
            byte percent = payload[1];
            if (!IsSupported(action) || percent < MinimumSpeedPercent || percent > MaximumSpeedPercent)
                throw new InvalidDataException("Invalid player-animation event values.");
            // OwnerPlayerId is left at 0 here. Only DecodeRelay fills it.
            return new PlayerAnimationEvent { Action = action, Speed = percent / 100f };
        }

        /// <summary>Adds the authenticated sender identifier required by the v2 host relay.</summary>
        public static byte[] EncodeRelay(uint ownerPlayerId, PlayerAnimationEvent animation)
        {
            if (ownerPlayerId == 0) throw new ArgumentOutOfRangeException(nameof(ownerPlayerId));
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            // Re-runs Encode's checks, so an event with an unsupported action or an out-of-range
            // speed throws here.
            byte[] body = Encode(animation.Action, animation.Speed);
            // Relay layout: owner ID (uint32) followed by the 2-byte body, 6 bytes in all.
            using (MemoryStream stream = new MemoryStream(4 + body.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(ownerPlayerId);
                writer.Write(body);
                return stream.ToArray();
            }
        }

        /// <summary>Encodes one relayed action without creating the unused event object on callers.</summary>
        public static byte[] EncodeRelay(uint ownerPlayerId, PlayerAnimationAction action, float speed = 1f)
        {
            return EncodeRelay(ownerPlayerId, new PlayerAnimationEvent { Action = action, Speed = speed });
        }

        /// <summary>Decodes a relayed action and preserves the authenticated owning client.</summary>
        public static PlayerAnimationEvent DecodeRelay(byte[] payload)
        {
            // Exactly 4 owner bytes plus the 2-byte body.
            if (payload == null || payload.Length != 6)
                throw new InvalidDataException("Invalid relayed player-animation event length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                // Owner 0 is rejected, matching EncodeRelay.
                if (owner == 0) throw new InvalidDataException("Invalid relayed player-animation owner.");
                byte[] bodyBytes = reader.ReadBytes(2);
                if (bodyBytes.Length != 2) throw new InvalidDataException("Truncated relayed player-animation event.");
                PlayerAnimationEvent animation = Decode(bodyBytes);
                animation.OwnerPlayerId = owner;
                return animation;
            }
        }

        /// <summary>Parry, Jump, and Land are observable animator triggers; CoinToss and Punch remain redundant hints.</summary>
        public static bool RequiresReliableDelivery(PlayerAnimationAction action)
        {
            // Every other value, unsupported ones included, returns false.
            return action == PlayerAnimationAction.Parry ||
                   action == PlayerAnimationAction.Jump || action == PlayerAnimationAction.Land;
        }

        /// <summary>
        /// An explicit list rather than Enum.IsDefined, so a new enum member is not accepted on the
        /// wire until it is listed here.
        /// </summary>
        private static bool IsSupported(PlayerAnimationAction action)
        {
            return action == PlayerAnimationAction.Punch || action == PlayerAnimationAction.CoinToss ||
                   action == PlayerAnimationAction.Parry || action == PlayerAnimationAction.Jump ||
                   action == PlayerAnimationAction.Land;
        }
    }
}
