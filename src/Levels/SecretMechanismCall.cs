/*
 * A small mutable value struct holding an int and a flag.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// As a struct it is copied on assignment; its default is Before = 0 and Scope = false.
    /// </summary>
    internal struct SecretMechanismCall
    {
        internal int Before;
        internal bool Scope;
    }
}
