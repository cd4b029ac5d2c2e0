/*
 * Builds a small world-space canvas under this object with a dark translucent backdrop and an
 * avatar image that starts fully transparent. Update then asks the plugin to load the avatar for
 * the parent RemotePlayerVisual's player id, retrying no more than once every 5 seconds of
 * unscaled time until the image has a texture.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Players;

/// <summary>World-space Steam profile plate above RemotePlayerVisual.</summary>
internal sealed class TeammateAvatar : MonoBehaviour
{
    private RawImage? avatar;
    private float retry;

    private void Start()
    {
        GameObject canvasObject = new("Steam teammate badge", typeof(RectTransform), typeof(Canvas));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        // At 0.003 scale the 900 by 170 canvas is 2.7 by 0.51 world units.
        canvasObject.transform.localScale = Vector3.one * 0.003f;
        RectTransform rect = canvasObject.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(900, 170);

        Image background = canvasObject.AddComponent<Image>();
        background.color = new Color(0.02f, 0.12f, 0.16f, 0.65f);
        background.raycastTarget = false;
        canvasObject.transform.localPosition = new Vector3(0, 0, 0.02f);

        GameObject imageObject = new("Avatar", typeof(RectTransform), typeof(RawImage));
        imageObject.transform.SetParent(canvasObject.transform, false);
        RectTransform imageRect = imageObject.GetComponent<RectTransform>();
        imageRect.sizeDelta = new Vector2(140, 140);
        // Centred at -525 and 140 wide, the image spans -595 to -455, just left of the backdrop's
        // -450 edge.
        imageRect.anchoredPosition = new Vector2(-525, 0);

        avatar = imageObject.GetComponent<RawImage>();
        // A height of -1 starting at 1 flips the texture vertically.
        avatar.uvRect = new Rect(0, 1, 1, -1);
        avatar.raycastTarget = false;
        avatar.color = Color.clear;
    }

    private void Update()
    {
        // Polling stops for good once a texture has been set.
        if (avatar == null || avatar.texture != null || Time.unscaledTime < retry)
        {
            return;
        }

        // The retry time is set before the load request, so a failed or slow load is not retried
        // every frame.
        retry = Time.unscaledTime + 5;
        RemotePlayerVisual? visual = GetComponentInParent<RemotePlayerVisual>();
        if (visual != null)
        {
            Core.BloodlinkPlugin.Instance?.LoadWorldAvatar(visual.PlayerId, avatar);
        }
    }
}
