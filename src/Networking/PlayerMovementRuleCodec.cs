using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Validates the party-wide player speed multiplier accepted by the slider settings.</summary>
    internal static class PlayerMovementRuleCodec
    {
        internal static bool IsValid(float multiplier)
        {
            // The range 0.5 to 1.5 is inclusive. NaN and infinities fail.
            return !float.IsNaN(multiplier) && !float.IsInfinity(multiplier) && multiplier >= .5f && multiplier <= 1.5f;
        }

        internal static byte[] Encode(float multiplier)
        {
            if (!IsValid(multiplier)) throw new InvalidDataException("Player speed must be between 50% and 150%.");
            // BitConverter uses the host byte order, so both peers need the same endianness.
            return BitConverter.GetBytes(multiplier);
        }

        internal static float Decode(byte[] payload)
        {
            if (payload == null || payload.Length != sizeof(float))
                throw new InvalidDataException("Invalid movement rule length.");
            float value = BitConverter.ToSingle(payload, 0);
            if (!IsValid(value)) throw new InvalidDataException("Invalid player speed.");
            return value;
        }
    }

    /// <summary>Centralizes bounded correction reconciliation without ever settling away observed distance.</summary>
    public static class PlayerPositionCorrectionPolicy
    {
        public static bool ShouldCorrect(float squaredDistance)
        {
            // Corrects only errors above 0.075 m and up to 8 m (squared 0.005625 and 64). Anything
            // outside that range returns false.
            return !float.IsNaN(squaredDistance) && !float.IsInfinity(squaredDistance) &&
                   squaredDistance > 0.005625f && squaredDistance <= 64f;
        }

        /// <summary>A monotonic 12 m/s contribution independent of rendered sample distance.</summary>
        public static float MaximumStep(float deltaTime)
        {
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f) return 0f;
            // deltaTime is capped at 0.05 s, so one step is at most 0.6 m. At 0.016 s it is 0.192
            // m.
            return 12f * Math.Min(deltaTime, .05f);
        }

        /// <summary>Frame-stable blending applied only after real rendered samples span the correction.</summary>
        public static float RemoteBlend(float deltaTime)
        {
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f) return 0f;
            // Exponential smoothing at rate 35 per second. At 0.016 s the blend is about 0.43, and
            // two 0.008 s frames leave the same remainder.
            return (float)(1d - Math.Exp(-35d * deltaTime));
        }
    }
}
