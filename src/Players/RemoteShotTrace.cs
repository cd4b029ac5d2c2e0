/*
 * Fades a line renderer out over a set lifetime: Initialize records the starting width and
 * lifetime, then each Update shrinks the width linearly and destroys the object once time runs out
 * or no renderer is set.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Players;

internal sealed class RemoteShotTrace : MonoBehaviour
{
    private LineRenderer? line;
    private float width;
    private float remaining;
    private float duration;

    internal void Initialize(LineRenderer renderer, float lifetime)
    {
        line = renderer;
        width = renderer.widthMultiplier;
        remaining = duration = lifetime;
    }

    private void Update()
    {
        if (line == null)
        {
            Destroy(gameObject);
            return;
        }

        remaining -= Time.deltaTime;
        // Example: lifetime 0.4 with 0.1 left gives a quarter of the starting width.
        line.widthMultiplier = width * Mathf.Clamp01(remaining / duration);
        if (remaining <= 0f)
        {
            Destroy(gameObject);
        }
    }
}
