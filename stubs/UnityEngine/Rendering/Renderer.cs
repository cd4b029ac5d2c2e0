// Stand-in for the game engine (UnityEngine): renderers holding their materials and settings (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Keeps whatever was last set, starting empty, in this stub; Unity derives it from the
        /// rendered geometry.
        /// </summary>
        public Bounds bounds { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        public void GetSharedMaterials(List<Material> result)
        {
            result.Clear();
            result.AddRange(materials);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        /// <summary>
        /// The material index is ignored in this stub, so per-material and whole-renderer blocks
        /// are one and the same, unlike Unity, which keeps them apart.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => (block ??= new MaterialPropertyBlock()).CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class TrailRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        public LineAlignment alignment { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public float widthMultiplier { get; set; } = 1f;
        public bool generateLightingData { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => positions[index];
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public void SetPositions(Vector3[] source) => Array.Copy(source, positions, Math.Min(source.Length, positions.Length));

        public int GetPositions(Vector3[] result)
        {
            int count = Math.Min(result.Length, positions.Length);
            Array.Copy(positions, result, count);
            return count;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public class Font : Object
    {
    }

    /// <summary>
    /// Holds no keys in this stub, unlike Unity's Gradient, which stores color and alpha keys and
    /// can be evaluated.
    /// </summary>
    [Serializable]
    public class Gradient
    {
    }

    /// <summary>
    /// Holds no keys in this stub, unlike Unity's AnimationCurve, which stores keyframes and can be
    /// evaluated.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}
