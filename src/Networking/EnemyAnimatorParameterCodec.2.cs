/*
 * Writes and reads a count-prefixed list of at most 32 enemy animator parameters, each a 32-bit
 * hash, a type byte and a float value. Both directions apply the same per-parameter check, so
 * whatever Write emits, Read accepts.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class EnemyAnimatorParameterCodec
    {
        internal const int MaximumParameters = 32;

        internal static void Write(BinaryWriter writer, EnemyAnimatorParameter[] values)
        {
            // A null array is written as an empty list.
            int count = values == null ? 0 : values.Length;
            if (count > MaximumParameters)
                throw new InvalidDataException("Too many enemy animator parameters.");
            writer.Write((byte)count);
            for (int i = 0; i < count; i++)
            {
                Validate(values[i]);
                writer.Write(values[i].Hash);
                writer.Write(values[i].Type);
                writer.Write(values[i].Value);
            }
        }

        internal static EnemyAnimatorParameter[] Read(BinaryReader reader)
        {
            byte count = reader.ReadByte();
            if (count > MaximumParameters)
                throw new InvalidDataException("Too many enemy animator parameters.");
            EnemyAnimatorParameter[] values = new EnemyAnimatorParameter[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = new EnemyAnimatorParameter {
                    Hash = reader.ReadInt32(), Type = reader.ReadByte(), Value = reader.ReadSingle()
                };
                // One invalid entry aborts the whole read with InvalidDataException.
                Validate(values[i]);
            }
            return values;
        }

        /// <summary>
        /// Bools must be exactly 0 or 1. Ints must be whole and within Int32 range, with 2147483648
        /// (2^31) excluded and int.MinValue allowed, so 3.5 or 3e9 fail while -7 passes.
        /// </summary>
        private static void Validate(EnemyAnimatorParameter value)
        {
            // Only float, int and bool parameters are accepted.
            if ((value.Type != 1 && value.Type != 3 && value.Type != 4)
                || float.IsNaN(value.Value) || float.IsInfinity(value.Value)
                || (value.Type == 4 && value.Value != 0f && value.Value != 1f)
                || (value.Type == 3 && (value.Value < int.MinValue || value.Value >= 2147483648f
                    || value.Value != Math.Truncate(value.Value))))
                throw new InvalidDataException("Invalid enemy animator parameter.");
        }
    }
}
