using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin
    {
        /// <summary>
        /// Pins a rect to its parent's pivot at its current size and place, so it keeps both when
        /// the parent's anchors or size change later (the teammate card re-anchors the copied
        /// health panel). Anything that is not a rect under a rect is left alone.
        /// </summary>
        private static void Anchor(Transform target)
        {
            if (!(target is RectTransform rect) || !(rect.parent is RectTransform parent)) return;
            Vector2 size = rect.rect.size;
            Vector3 local = rect.localPosition;
            rect.anchorMin = rect.anchorMax = parent.pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(local.x, local.y);
        }
    }
}
