using UnityEngine;

namespace ULTRAKILL.Bloodlink.Voice;

/// <summary>
/// Marks the objects that play voice, so world-audio sync and replay capture leave them alone.
/// </summary>
internal sealed class VoiceAudioMarker : MonoBehaviour
{
}
