/*
 * Renders a turntable preview of the V1 model into a 384 by 384 texture. Create builds a remote
 * player visual far from the level at 50000 on each axis, hides its text labels and puts it, a
 * dedicated camera and a directional light on layer 29, which the camera and light are limited to.
 * The camera stays disabled; each Render call pushes a synthetic snapshot with the chosen colors
 * and weapon, turns the model, places the camera and renders one frame on demand. Dispose destroys
 * the camera, light, texture and visual.
 */
using System;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Players
{
    internal sealed class V1AppearancePreview : IDisposable
    {
        /// <summary>
        /// The camera and light culling masks both target only this layer, so other objects are
        /// neither drawn by the preview camera nor lit by its light.
        /// </summary>
        private const int PreviewLayer = 29;
        private readonly RemotePlayerVisual visual;
        private readonly Transform modelRoot;
        private readonly Camera camera;
        private readonly RenderTexture texture;
        private readonly Light keyLight;
        private float yaw;
        private float distance = 4.1f;
        /// <summary>
        /// Incremented on each Render so every pushed snapshot has a newer tick.
        /// </summary>
        private uint tick;
        public bool AutoRotate = true;
        /// <summary>
        /// Manual rotation wraps into 0..360 and stops auto-rotation until ResetView.
        /// </summary>
        public void Rotate(float amount) { yaw = Mathf.Repeat(yaw + amount, 360f); AutoRotate = false; }
        /// <summary>
        /// Distance stays between 2.5 and 6 units.
        /// </summary>
        public void Zoom(float amount) { distance = Mathf.Clamp(distance + amount, 2.5f, 6f); }
        public void ResetView() { yaw = 0f; distance = 4.1f; AutoRotate = true; }
        public void PlayAction(PlayerAnimationAction action)
        {
            visual?.PlayPlayerAnimation(new PlayerAnimationEvent { Action = action, Speed = 1f });
        }
        public Texture Texture { get { return texture; } }
        /// <summary>
        /// Render does nothing unless these three are present.
        /// </summary>
        public bool IsAvailable { get { return visual != null && modelRoot != null && camera != null; } }
        private V1AppearancePreview(RemotePlayerVisual visual, Transform modelRoot, Camera camera,
            RenderTexture texture, Light keyLight)
        {
            this.visual = visual; this.modelRoot = modelRoot; this.camera = camera;
            this.texture = texture; this.keyLight = keyLight;
        }

        public static V1AppearancePreview Create(PlayerAnimations template)
        {
            // Returns null when there is no template or the visual lacks its runtime model child,
            // destroying the half-built visual in the latter case.
            if (template == null) return null;
            // uint.MaxValue is the same id Render puts in its snapshots.
            RemotePlayerVisual visual = RemotePlayerVisual.Create(template, uint.MaxValue, "APPEARANCE PREVIEW");
            visual.name = "Bloodlink V1 Appearance Preview";
            visual.transform.position = new Vector3(50000f, 50000f, 50000f);
            Transform modelRoot = visual.transform.Find("Remote V1 Runtime Model");
            if (modelRoot == null) { UnityEngine.Object.Destroy(visual.gameObject); return null; }
            foreach (TextMesh label in visual.GetComponentsInChildren<TextMesh>(true)) label.gameObject.SetActive(false);
            SetLayerRecursively(visual.transform, PreviewLayer);
            GameObject cameraObject = new GameObject("Bloodlink Appearance Preview Camera");
            // HideAndDontSave keeps the helper objects out of the hierarchy and out of saved
            // scenes.
            cameraObject.hideFlags = HideFlags.HideAndDontSave;
            SetLayerRecursively(cameraObject.transform, PreviewLayer);
            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only when Render calls camera.Render.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.075f, 0.025f, 0.03f, 1f);
            camera.cullingMask = 1 << PreviewLayer;
            camera.fieldOfView = 34f;
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = 40f;
            camera.allowHDR = false;
            camera.allowMSAA = true;
            RenderTexture texture = new RenderTexture(384, 384, 16, RenderTextureFormat.ARGB32);
            texture.name = "Bloodlink V1 Appearance Preview";
            texture.antiAliasing = 2;
            texture.hideFlags = HideFlags.HideAndDontSave;
            // Created now so the texture exists before the first Render.
            texture.Create();
            camera.targetTexture = texture;
            GameObject lightObject = new GameObject("Bloodlink Appearance Preview Light");
            lightObject.hideFlags = HideFlags.HideAndDontSave;
            SetLayerRecursively(lightObject.transform, PreviewLayer);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = new Color(1f, 0.78f, 0.72f);
            light.intensity = 1.15f;
            light.cullingMask = 1 << PreviewLayer;
            lightObject.transform.rotation = Quaternion.Euler(28f, -32f, 0f);
            return new V1AppearancePreview(visual, modelRoot, camera, texture, light);
        }

        public void Render(uint primary, uint secondary, uint lights, byte glow,
            byte weaponSlot, byte weaponVariation)
        {
            if (visual == null || modelRoot == null || camera == null) return;
            // Auto-rotation advances 18 degrees per unscaled second, one turn every 20 seconds.
            if (AutoRotate) yaw = Mathf.Repeat(yaw + Time.unscaledDeltaTime * 18f, 360f);
            modelRoot.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The snapshot uses the visual's own position and rotation and the preview id;
            // WeaponSlot is clamped to 1..5, so 0 gives 1 and 9 gives 5.
            visual.Push(new PlayerSnapshot
            {
                PlayerId = uint.MaxValue,
                PlayerName = string.Empty,
                Tick = ++tick,
                Position = visual.transform.position,
                Rotation = visual.transform.rotation,
                ViewRotation = Quaternion.identity,
                WeaponSlot = (byte)Mathf.Clamp((int)weaponSlot, 1, 5),
                WeaponVariation = weaponVariation,
                PrimaryColor = primary,
                SecondaryColor = secondary,
                LightColor = lights,
                GlowIntensity = glow,
                MovementFlags = 8
            });
            Vector3 pivot = modelRoot.position + Vector3.up;
            // The camera sits distance units along +Z and 0.16 above a pivot 1 unit above the
            // model root, looking back at it; at the default 4.1 it is at pivot + (0, 0.16, 4.1).
            camera.transform.position = pivot + new Vector3(0f, 0.16f, distance);
            camera.transform.rotation = Quaternion.LookRotation(pivot - camera.transform.position, Vector3.up);
            camera.Render();
        }

        public void Dispose()
        {
            if (camera != null) UnityEngine.Object.Destroy(camera.gameObject);
            if (keyLight != null) UnityEngine.Object.Destroy(keyLight.gameObject);
            if (texture != null)
            {
                // Releases the GPU memory before the texture object is destroyed.
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
            if (visual != null) UnityEngine.Object.Destroy(visual.gameObject);
        }

        private static void SetLayerRecursively(Transform root, int layer)
        {
            // Applies the layer to every descendant by recursion.
            root.gameObject.layer = layer;
            for (int index = 0; index < root.childCount; index++)
                SetLayerRecursively(root.GetChild(index), layer);
        }
    }
}
