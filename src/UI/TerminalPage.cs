/*
 * Names the terminal menu pages, with Home kept apart from the numbered pages.
 */
using Object = UnityEngine.Object;

using System;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.UI
{
    /// <summary>
    /// Home is -1 while the other pages run 0 to 3, so default(TerminalPage) is Host, not Home.
    /// </summary>
    internal enum TerminalPage { Home = -1, Host = 0, Join = 1, Options = 2, Replays = 3 }
}
