/*
 * Pairs an output option's id with its display name.
 */
using BepInEx.Configuration;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Voice
{
    /// <summary>
    /// Both strings are null in a default instance.
    /// </summary>
    internal struct VoiceOutputOption { internal string Id, Name; }
}
