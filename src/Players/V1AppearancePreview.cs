/*
 * Create builds a remote player visual far from the scene, hides its text labels and puts it, a
 * disabled camera and a directional light onto one layer that only that camera and light cull for;
 * the camera draws into a 384x384 render texture. Each Render call turns the model, pushes a
 * made-up snapshot with the chosen colours and weapon into the visual, aims the camera and renders
 * once by hand. Rotate, Zoom and ResetView change the view between renders, and Dispose destroys
 * what Create built.
 */
using System;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Players;

/// <summary>
/// Lightweight, isolated ULTRAKILL V1 model for the party UI. It hides its own
/// labels, lives far outside normal scene gameplay, and renders on demand to its
/// own texture.
/// </summary>
internal sealed class V1AppearancePreview : IDisposable
{
    public Texture? Texture => texture;
    /// <summary>
    /// Destroyed Unity objects compare equal to null, so this turns false once Dispose or a scene
    /// unload has destroyed them.
    /// </summary>
    public bool IsAvailable => visual != null && modelRoot != null && camera != null;

    /// <summary>
    /// One layer for model, camera and light, so the camera's culling mask and the light's mask see
    /// nothing else.
    /// </summary>
    private const int PreviewLayer = 29;
    private readonly RemotePlayerVisual? visual;
    private readonly Transform? modelRoot;
    private readonly Camera? camera;
    private readonly RenderTexture? texture;
    private readonly Light? keyLight;
    private float yaw;
    /// <summary>
    /// Default distance restored by ResetView; Zoom keeps it between 2.5 and 6.
    /// </summary>
    private float distance = 4.1f;
    /// <summary>
    /// Raised on every Render so each pushed snapshot has a newer tick than the last.
    /// </summary>
    private uint tick;
    /// <summary>
    /// -1 means no render yet, so the first Render turns the model by zero.
    /// </summary>
    private float lastRender = -1f;
    /// <summary>
    /// Rotate turns this off and ResetView turns it back on.
    /// </summary>
    public bool AutoRotate = true;

    private V1AppearancePreview(RemotePlayerVisual visual, Transform modelRoot, Camera camera, RenderTexture texture, Light keyLight)
    {
        this.visual = visual;
        this.modelRoot = modelRoot;
        this.camera = camera;
        this.texture = texture;
        this.keyLight = keyLight;
    }

    public static V1AppearancePreview? Create(PlayerAnimations? template)
    {
        if (template == null)
        {
            return null;
        }

        // uint.MaxValue serves as this preview's player id, matching the snapshots Render pushes.
        RemotePlayerVisual visual = RemotePlayerVisual.Create(template, uint.MaxValue, "APPEARANCE PREVIEW");
        visual.name = "Bloodlink V1 Appearance Preview";
        visual.transform.position = new Vector3(50000f, 50000f, 50000f);
        // Without the runtime model child there is nothing to turn, so the visual is destroyed and
        // null is returned.
        Transform? model = visual.transform.Find("Remote V1 Runtime Model");
        if (model == null)
        {
            UnityEngine.Object.Destroy(visual.gameObject);
            return null;
        }

        // Inactive labels are included so none can appear later.
        foreach (TextMesh label in visual.GetComponentsInChildren<TextMesh>(true))
        {
            label.gameObject.SetActive(false);
        }

        SetLayerRecursively(visual.transform, PreviewLayer);
        GameObject cameraObject = new("Bloodlink Appearance Preview Camera")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        SetLayerRecursively(cameraObject.transform, PreviewLayer);
        Camera camera = cameraObject.AddComponent<Camera>();
        // Disabled so it draws only when Render calls it by hand.
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.075f, 0.025f, 0.03f, 1f);
        camera.cullingMask = 1 << PreviewLayer;
        camera.fieldOfView = 34f;
        camera.nearClipPlane = 0.05f;
        camera.farClipPlane = 40f;
        camera.allowHDR = false;
        camera.allowMSAA = true;
        RenderTexture renderTexture = new(384, 384, 16, RenderTextureFormat.ARGB32)
        {
            name = "Bloodlink V1 Appearance Preview",
            antiAliasing = 2,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Create allocates the texture on the GPU before it is given to the camera.
        renderTexture.Create();
        camera.targetTexture = renderTexture;

        // Preview-only layer so changing it cannot cast this hidden model's
        // shadow/light into the campaign scene in the same frame.
        GameObject lightObject = new("Bloodlink Appearance Preview Light")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        SetLayerRecursively(lightObject.transform, PreviewLayer);
        Light keyLight = lightObject.AddComponent<Light>();
        keyLight.type = LightType.Directional;
        keyLight.color = new Color(1f, 0.78f, 0.72f);
        keyLight.intensity = 1.15f;
        keyLight.cullingMask = 1 << PreviewLayer;
        lightObject.transform.rotation = Quaternion.Euler(28f, -32f, 0f);
        return new V1AppearancePreview(visual, model, camera, renderTexture, keyLight);
    }

    public void Rotate(float amount)
    {
        // Mathf.Repeat wraps the angle: 350 plus 20 gives 10, and -10 gives 350.
        yaw = Mathf.Repeat(yaw + amount, 360f);
        AutoRotate = false;
    }

    public void Zoom(float amount)
    {
        // Example: 5.5 plus 1 is held at 6.
        distance = Mathf.Clamp(distance + amount, 2.5f, 6f);
    }

    public void ResetView()
    {
        yaw = 0f;
        distance = 4.1f;
        AutoRotate = true;
    }

    public void PlayAction(PlayerAnimationAction action)
    {
        visual?.PlayPlayerAnimation(new PlayerAnimationEvent
        {
            Action = action,
            Speed = 1f,
        });
    }

    public void Render(uint primary, uint secondary, uint lights, byte glow, byte weaponSlot, byte weaponVariation)
    {
        if (visual == null || modelRoot == null || camera == null)
        {
            return;
        }

        // The gap between renders is held to 0.15 s, so at 18 degrees a second one call turns at
        // most 2.7 degrees; a full turn takes 20 seconds.
        float deltaTime = lastRender < 0f ? 0f : Mathf.Clamp(Time.unscaledTime - lastRender, 0f, 0.15f);
        lastRender = Time.unscaledTime;
        if (AutoRotate)
        {
            yaw = Mathf.Repeat(yaw + deltaTime * 18f, 360f);
        }
        modelRoot.localRotation = Quaternion.Euler(0f, yaw, 0f);

        // Position and rotation repeat the visual's own, so it stays put; the weapon slot is held
        // to 1..5, turning 0 into 1 and 9 into 5.
        visual.Push(new PlayerSnapshot
        {
            PlayerId = uint.MaxValue,
            PlayerName = string.Empty,
            Health = 100,
            Position = visual.transform.position,
            Rotation = visual.transform.rotation,
            ViewRotation = Quaternion.identity,
            WeaponSlot = (byte)Mathf.Clamp((int)weaponSlot, 1, 5),
            WeaponVariation = weaponVariation,
            PrimaryColor = primary,
            SecondaryColor = secondary,
            LightColor = lights,
            GlowIntensity = glow,
            MovementFlags = PlayerMovementFlags.Grounded,
            Tick = ++tick,
        });

        // The camera sits 1.16 units above the root and distance units along world z, looking at a
        // point 1 unit up; since the model turns and not the camera, the view shows the model
        // spinning.
        Vector3 target = modelRoot.position + Vector3.up * 1f;
        camera.transform.position = target + new Vector3(0f, 0.16f, distance);
        camera.transform.rotation = Quaternion.LookRotation(target - camera.transform.position, Vector3.up);
        // The active render texture is put back even if Render throws.
        RenderTexture? previous = RenderTexture.active;
        try
        {
            camera.Render();
        }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    public void Dispose()
    {
        // Destroy takes effect at the end of the frame.
        if (camera != null)
        {
            UnityEngine.Object.Destroy(camera.gameObject);
        }
        if (keyLight != null)
        {
            UnityEngine.Object.Destroy(keyLight.gameObject);
        }
        if (texture != null)
        {
            // Release frees the texture's GPU memory before the object itself is destroyed.
            texture.Release();
            UnityEngine.Object.Destroy(texture);
        }
        if (visual != null)
        {
            UnityEngine.Object.Destroy(visual.gameObject);
        }
    }

    /// <summary>
    /// Depth-first: sets the layer on the root, then on every descendant.
    /// </summary>
    private static void SetLayerRecursively(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        for (int index = 0; index < root.childCount; index++)
        {
            SetLayerRecursively(root.GetChild(index), layer);
        }
    }
}
