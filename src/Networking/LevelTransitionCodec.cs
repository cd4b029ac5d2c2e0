/*
 * Converts a level transition to and from a compact little-endian byte layout and refuses any
 * field combination the receiving side must not act on. Encode checks every argument before
 * writing anything. Decode reads the fields in the same order and runs the same validators,
 * turning their argument exceptions into InvalidDataException so network handlers deal with one
 * exception type. The layout is a 4-byte ID, a stage byte, a reload flag, a length-prefixed UTF-8
 * scene name, difficulty, ready count, total count, the ready count again, and then that many
 * 4-byte player IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    public static class LevelTransitionCodec
    {
        /// <summary>
        /// Strict UTF-8 without a byte order mark: unpaired surrogates make GetBytes throw and
        /// malformed bytes make GetString throw, instead of being replaced silently.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private const int MaximumSceneNameBytes = 128;

        /// <summary>
        /// Zero is reserved as an invalid transition ID on both sides. A null readyPlayerIds is
        /// only accepted when readyPlayerCount is zero.
        /// </summary>
        public static byte[] Encode(uint transitionId, LevelTransitionStage stage, string sceneName, bool forceReload = false, byte readyPlayerCount = 0,
            byte totalPlayerCount = 0, uint[] readyPlayerIds = null, byte difficulty = 2)
        {
            if (transitionId == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(transitionId));
            }

            // Rejects numbers cast into the enum that have no named member, so the stage byte
            // written is one Decode will accept.
            if (!Enum.IsDefined(typeof(LevelTransitionStage), stage))
            {
                throw new ArgumentOutOfRangeException(nameof(stage));
            }

            ValidateSceneName(sceneName);
            ValidatePlayerCounts(readyPlayerCount, totalPlayerCount);
            ValidateDifficulty(difficulty);
            // Only the Ready stage may report zero total players; every other stage must count at
            // least one participant.
            if (stage != LevelTransitionStage.Ready && totalPlayerCount == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(totalPlayerCount), "A host transition must include at least the host participant.");
            }
            ValidateReadyPlayerIds(readyPlayerCount, readyPlayerIds);
            // The character limit in ValidateSceneName does not bound the UTF-8 size, since
            // non-ASCII characters take two to four bytes; 100 two-byte characters give 200 bytes
            // and fail here.
            byte[] encodedSceneName = StrictUtf8.GetBytes(sceneName);
            if (encodedSceneName.Length > MaximumSceneNameBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(sceneName));
            }

            // 11 fixed bytes (4 ID, 1 stage, 1 reload, 1 name length, 1 difficulty, 3 count bytes)
            // plus the name and 4 bytes per ID; a 9-byte name with 2 ready players gives 11 + 9 +
            // 8 = 28.
            using (MemoryStream stream = new MemoryStream(11 + encodedSceneName.Length + readyPlayerCount * 4))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(transitionId);
                writer.Write((byte)stage);
                writer.Write(forceReload);
                writer.Write((byte)encodedSceneName.Length);
                writer.Write(encodedSceneName);
                writer.Write(difficulty);
                writer.Write(readyPlayerCount);
                writer.Write(totalPlayerCount);
                // The ready count is repeated as the list length prefix, and Decode requires the
                // two copies to match.
                writer.Write(readyPlayerCount);
                if (readyPlayerIds != null)
                {
                    for (int i = 0; i < readyPlayerIds.Length; i++)
                    {
                        writer.Write(readyPlayerIds[i]);
                    }
                }
                return stream.ToArray();
            }
        }

        public static LevelTransition Decode(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // 11 bytes is the fixed layout with no name, so the header bytes read next cannot
                // run past the end.
                if (stream.Length < 11)
                {
                    throw new InvalidDataException("Level transition payload is too short.");
                }

                uint transitionId = reader.ReadUInt32();
                LevelTransitionStage stage = (LevelTransitionStage)reader.ReadByte();
                bool forceReload = reader.ReadBoolean();
                byte sceneLength = reader.ReadByte();
                // The remaining-length test covers the name plus the four single-byte fields after
                // it, so every read before the ID list is known to fit. A zero name length is
                // refused because a scene name is required.
                if (transitionId == 0 || !Enum.IsDefined(typeof(LevelTransitionStage), stage) ||
                    sceneLength == 0 || sceneLength > MaximumSceneNameBytes ||
                    stream.Length - stream.Position < sceneLength + 4)
                {
                    throw new InvalidDataException("Invalid level transition payload length or ID.");
                }

                string sceneName;
                try
                {
                    sceneName = StrictUtf8.GetString(reader.ReadBytes(sceneLength));
                }
                catch (DecoderFallbackException exception)
                {
                    throw new InvalidDataException("Invalid UTF-8 scene name.", exception);
                }

                try
                {
                    ValidateSceneName(sceneName);
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("Invalid scene name.", exception);
                }

                byte difficulty = reader.ReadByte();
                try
                {
                    ValidateDifficulty(difficulty);
                }
                catch (ArgumentOutOfRangeException exception)
                {
                    throw new InvalidDataException("Invalid session difficulty.", exception);
                }
                byte readyPlayerCount = reader.ReadByte();
                byte totalPlayerCount = reader.ReadByte();
                byte listLength = reader.ReadByte();
                try
                {
                    ValidatePlayerCounts(readyPlayerCount, totalPlayerCount);
                }
                catch (ArgumentOutOfRangeException exception)
                {
                    throw new InvalidDataException("Invalid transition player counts.", exception);
                }
                if (stage != LevelTransitionStage.Ready && totalPlayerCount == 0)
                {
                    throw new InvalidDataException("Host transitions must include at least the host participant.");
                }
                // Both the repeated count and the exact bytes left must agree, so missing or
                // trailing IDs are rejected; two ready players need exactly 8 bytes remaining.
                if (listLength != readyPlayerCount || stream.Length - stream.Position != listLength * 4)
                {
                    throw new InvalidDataException("Transition ready-player list does not match its declared count.");
                }
                uint[] readyPlayerIds = new uint[listLength];
                for (int i = 0; i < readyPlayerIds.Length; i++)
                {
                    readyPlayerIds[i] = reader.ReadUInt32();
                }
                try
                {
                    ValidateReadyPlayerIds(readyPlayerCount, readyPlayerIds);
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("Invalid transition ready-player IDs.", exception);
                }
                return new LevelTransition(transitionId, stage, sceneName, forceReload, readyPlayerCount, totalPlayerCount, readyPlayerIds, difficulty);
            }
        }

        /// <summary>
        /// Both counts are unsigned, so only upper bounds are tested: total at most 4 and ready
        /// never above total, e.g. 3 ready of 2 total fails.
        /// </summary>
        private static void ValidatePlayerCounts(byte readyPlayerCount, byte totalPlayerCount)
        {
            if (readyPlayerCount > totalPlayerCount || totalPlayerCount > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(totalPlayerCount),
                    "Transition player counts must be between zero and four, with ready not exceeding total.");
            }
        }

        /// <summary>
        /// A null list counts as empty. Zero is never a valid player ID, and a repeated ID fails
        /// when HashSet.Add returns false.
        /// </summary>
        private static void ValidateReadyPlayerIds(byte readyPlayerCount, uint[] readyPlayerIds)
        {
            int length = readyPlayerIds == null ? 0 : readyPlayerIds.Length;
            if (length != readyPlayerCount || length > 4)
            {
                throw new ArgumentException("The ready-player ID list must match the declared ready count.", nameof(readyPlayerIds));
            }
            HashSet<uint> unique = new HashSet<uint>();
            for (int i = 0; i < length; i++)
            {
                if (readyPlayerIds[i] == 0 || !unique.Add(readyPlayerIds[i]))
                {
                    throw new ArgumentException("Ready-player IDs must be nonzero and unique.", nameof(readyPlayerIds));
                }
            }
        }

        private static void ValidateDifficulty(byte difficulty)
        {
            if (difficulty > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(difficulty), "Session difficulty must be between 0 and 4.");
            }
        }

        /// <summary>
        /// Whitespace-only names and any control character, including tab and newline, are refused.
        /// </summary>
        private static void ValidateSceneName(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                throw new ArgumentException("Scene name is required.", nameof(sceneName));
            }

            if (sceneName.Length > MaximumSceneNameBytes)
            {
                throw new ArgumentException("Scene name is too long.", nameof(sceneName));
            }

            for (int i = 0; i < sceneName.Length; i++)
            {
                if (char.IsControl(sceneName[i]))
                {
                    throw new ArgumentException("Scene name contains control characters.", nameof(sceneName));
                }
            }
        }
    }
}
