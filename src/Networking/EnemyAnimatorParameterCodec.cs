/*
 * Serializes a list of enemy animator parameters as a count byte followed by nine bytes per entry:
 * an int hash, a type byte and a float value. Both writing and reading cap the list at 32 entries
 * and validate every entry.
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
            {
                throw new InvalidDataException("Too many enemy animator parameters.");
            }
            writer.Write((byte)count);
            for (int index = 0; index < count; index++)
            {
                // Each entry is checked just before it is written. An invalid entry throws after
                // the count and any earlier entries have already gone to the writer.
                Validate(values[index]);
                writer.Write(values[index].Hash);
                writer.Write(values[index].Type);
                writer.Write(values[index].Value);
            }
        }

        internal static EnemyAnimatorParameter[] Read(BinaryReader reader)
        {
            int count = reader.ReadByte();
            if (count > MaximumParameters)
                throw new InvalidDataException("Too many enemy animator parameters.");
            var values = new EnemyAnimatorParameter[count];
            for (int index = 0; index < count; index++)
            {
                values[index] = new EnemyAnimatorParameter {
                    Hash = reader.ReadInt32(), Type = reader.ReadByte(),
                    Value = reader.ReadSingle()
                };
                Validate(values[index]);
            }
            return values;
        }

        private static void Validate(EnemyAnimatorParameter value)
        {
            // Only types 1, 3 and 4 are accepted. Type 4 values must be exactly 0 or 1. Type 3
            // values must be whole numbers within int range, so 3.5 is rejected.
            bool type = value.Type == 1 || value.Type == 3 || value.Type == 4;
            bool finite = !float.IsNaN(value.Value) &&
                !float.IsInfinity(value.Value);
            bool boolean = value.Type != 4 || value.Value == 0f ||
                value.Value == 1f;
            bool integer = value.Type != 3 || (value.Value >= int.MinValue &&
                value.Value < 2147483648.0f &&
                value.Value == Math.Truncate((double)value.Value));
            if (!type || !finite || !boolean || !integer)
            {
                throw new InvalidDataException("Invalid enemy animator parameter.");
            }
        }
    }
}
