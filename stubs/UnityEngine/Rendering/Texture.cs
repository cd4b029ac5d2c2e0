// Stand-in for the game engine (UnityEngine): textures holding their size and pixels, render textures, sprites, meshes; the PNG encoder returns a blank image.
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1
    }

    public struct RenderBuffer
    {
    }

    public struct BoneWeight
    {
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    for (int i = 0; i < white.pixels.Length; i++)
                    {
                        white.pixels[i] = Color.white;
                    }
                }
                return white;
            }
        }

        public TextureFormat format { get; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public void Apply() { }
        /// <summary>
        /// LoadRawTextureData and ReadPixels leave the pixels untouched in this stub, unlike Unity,
        /// which fills them from the data or from the active render target.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderBuffer colorBuffer => default;
        public RenderBuffer depthBuffer => default;

        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies nothing in this stub, unlike Unity, which draws the source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] blankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        /// <summary>
        /// Ignores the texture's pixels and size in this stub, unlike Unity, which encodes the
        /// texture's contents; each call returns a new copy of the same bytes.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => (byte[])blankPng.Clone();
        /// <summary>
        /// Always fails and leaves the texture as it is in this stub, unlike Unity, which decodes
        /// the data and resizes the texture to fit.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => false;
    }

    public class Mesh : Object
    {
        private int[][] triangles = { Array.Empty<int>() };

        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => triangles.Length;
            set
            {
                Array.Resize(ref triangles, Math.Max(1, value));
                for (int i = 0; i < triangles.Length; i++)
                {
                    triangles[i] ??= Array.Empty<int>();
                }
            }
        }

        public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();
        public void SetTriangles(int[] indices, int submesh) => triangles[submesh] = (int[])indices.Clone();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds result = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices)
            {
                result.Encapsulate(new Bounds(vertex, Vector3.zero));
            }
            bounds = result;
        }
    }
}
