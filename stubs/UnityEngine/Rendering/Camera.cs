// Stand-in for the game engine (UnityEngine): cameras with a simple perspective projection, lights and scene render settings.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private float? fixedAspect;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Rect pixelRect => targetTexture != null ? new Rect(0f, 0f, targetTexture.width, targetTexture.height) : new Rect(0f, 0f, Screen.width, Screen.height);

        public float aspect
        {
            get => fixedAspect ?? (pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f);
            set => fixedAspect = value;
        }

        /// <summary>
        /// Copies only these settings and the pose in this stub; Unity also copies the other camera
        /// settings and the other camera's layer.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            rect = other.rect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>
        /// Render and the buffer setters do nothing in this stub, unlike Unity, which draws the
        /// scene into the target.
        /// </summary>
        public void Render() { }
        public void ResetWorldToCameraMatrix() { }
        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { }
        public void SetTargetBuffers(RenderBuffer[] colorBuffer, RenderBuffer depthBuffer) { }

        /// <summary>
        /// Only a perspective projection from fieldOfView and aspect is modelled in this stub, and
        /// a depth nearer zero than 1e-6 is raised to 1e-6 so the division stays finite.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = 1f / (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            float z = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3((local.x * focal / aspect / z + 1f) * 0.5f, (local.y * focal / z + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height, viewport.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float focal = 1f / (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            Vector3 local = new Vector3((position.x * 2f - 1f) * aspect * position.z / focal, (position.y * 2f - 1f) * position.z / focal, position.z);
            return transform.position + transform.rotation * local;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public int cullingMask { get; set; } = -1;
    }

    public class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
    }
}
