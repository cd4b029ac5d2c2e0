/*
 * Holds the plugin's nested data types and one Harmony patch. Serializable replay records describe
 * visuals, meshes, particle systems and lines. The patch rewrites OptionsManager.Update so that
 * its key reads go through a plugin method. The remaining classes, structs and enums hold per-card
 * UI state, voice reassembly state, chat lines, replay load stages, slash commands and voice
 * backends.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        private sealed partial class ReplayWeaponBinding
        {
        }

        /// <summary>
        /// Links a ReplayInfo to the directory it belongs to and to a start time, as plain fields
        /// with no logic.
        /// </summary>
        private sealed class ReplaySegment
        {
            internal string Directory;
            internal ReplayInfo Info;
            internal float Start;
        }

        /// <summary>
        /// Only public fields are stored, so renaming any of them changes the field names a
        /// field-based serializer reads and writes.
        /// </summary>
        [Serializable]
        private sealed class ReplayVisual
        {
            public string path;
            public string meshName;
            public string meshFile;
            public string root;
            public int kind;
            public int meshVertices;
            public int meshSubmeshes;
            public string[] materials;
            public string[] bones;
        }

        /// <summary>
        /// These parallel arrays map onto the channels of UnityEngine.Mesh. Bone weights and bind
        /// poses carry skinning data, and each submesh keeps its own index list.
        /// </summary>
        [Serializable]
        private sealed class ReplayMesh
        {
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector2[] uv;
            public Vector4[] tangents;
            public Color[] colors;
            public ReplayTriangles[] submeshes;
            public BoneWeight[] weights;
            public Matrix4x4[] bindposes;
        }

        /// <summary>
        /// Holds one submesh's indices, so ReplayMesh.submeshes is an array of objects rather than
        /// a jagged int array.
        /// </summary>
        [Serializable]
        private sealed class ReplayTriangles
        {
            public int[] indices;
        }

        /// <summary>
        /// A snapshot of one particle system: its transform, two integer settings, the names of its
        /// material and mesh, and one ReplayParticle per particle.
        /// </summary>
        [Serializable]
        private sealed class ReplayParticles
        {
            public string path;
            public Vector3 position;
            public Vector3 scale;
            public Quaternion rotation;
            public int space;
            public int mode;
            public string material;
            public string mesh;
            public ReplayParticle[] particles;
        }

        [Serializable]
        private sealed class ReplayLine
        {
            public string path;
            public Vector3[] points;
            public bool world;
            public float start;
            public float end;
            public Color a;
            public Color b;
        }

        [HarmonyPatch(typeof(OptionsManager), "Update")]
        private static class ChatFullscreenShortcutPatch
        {
            /// <summary>
            /// Visits the IL of OptionsManager.Update and retargets every call to
            /// Input.GetKeyDown(KeyCode) to ReadOptionsKeyForChat. The KeyCode argument already on
            /// the stack and the bool result are used unchanged, so the replacement must stay a
            /// static method taking one KeyCode and returning bool. It is looked up by name only.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo original = AccessTools.Method(typeof(Input), "GetKeyDown", new[] { typeof(KeyCode) });
                MethodInfo replacement = AccessTools.Method(typeof(BloodlinkPlugin), "ReadOptionsKeyForChat");
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(original))
                    {
                        // Set explicitly because the replacement is a static method, so a plain
                        // call is the right opcode whatever the original instruction used.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                    }

                    // Every instruction is yielded, changed or not, so the method's order, labels
                    // and branches stay intact.
                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Holds the references and cached values for one friend card built from native UI
        /// elements, kept between updates.
        /// </summary>
        private sealed class NativeFriendView
        {
            internal uint Id;
            internal int Slot;
            internal RectTransform Card;
            internal Image Background;
            internal Graphic[] Graphics;
            internal TMP_Text Name;
            internal HealthBar Binding;
            internal RectTransform HealthRect;
            internal float SourceWidth;
            internal float SourceHeight;
            internal Vector3 SourceScale;
            internal bool LastDead;
            /// <summary>
            /// The Last* fields start at sentinel values, "\0" and int.MinValue, that a real name
            /// or health reading would not normally hold. A first comparison against them therefore
            /// sees a change.
            /// </summary>
            internal string LastPlayerName = "\0";
            internal int LastHealth = int.MinValue;
        }

        private sealed class VoiceAssembly
        {
            internal uint Sequence;
            internal uint LastPlayed;
            internal byte Flags;
            internal byte Parts;
            internal byte[] Data;
            internal uint Seen;
            internal float Started;
        }

        /// <summary>
        /// A value type, so copying a ChatLine copies its text reference, its flags and its time
        /// together.
        /// </summary>
        private struct ChatLine
        {
            public string Text;
            public bool Local;
            public bool System;
            public float At;
        }

        /// <summary>
        /// The values follow the order of a replay load, from None through Playing.
        /// </summary>
        private enum ReplayLoadStage
        {
            None = 0,
            PreparingData = 1,
            WaitingForPreviousLoad = 2,
            LoadingScene = 3,
            WaitingForCamera = 4,
            LoadingResources = 5,
            Playing = 6
        }

        [Serializable]
        private struct ReplayParticle
        {
            public Vector3 p;
            public Vector3 v;
            public Vector3 size;
            public Color color;
            public float rotation;
            public float life;
            public float start;
            public uint seed;
        }

        /// <summary>
        /// The byte values are the wire format. Both receive checks in ReceiveSlash accept only 1
        /// to 6.
        /// There is no member for zero, so default(SlashCheat) names no command.
        /// </summary>
        private enum SlashCheat : byte
        {
            Doors = 1,
            God = 2,
            Noclip = 3,
            Fly = 4,
            Heal = 5,
            Kill = 6
        }

        /// <summary>
        /// None is 0, so an unset VoiceBackend field reads as None.
        /// </summary>
        private enum VoiceBackend
        {
            None = 0,
            Windows = 1,
            Steam = 2
        }
    }
}
