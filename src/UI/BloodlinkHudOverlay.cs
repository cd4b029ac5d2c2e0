/*
 * Supports the terminal overlay with pure logic and one small input component. NextLevelPrediction
 * looks up authored successor scenes and picks one by rank. PointerClickLatch and TerminalFlow
 * track click and page/modal state without touching Unity objects. TerminalBounds and
 * TerminalLayout hold the fixed panel rectangles and their geometry tests, and TerminalInputRules
 * validates typed room codes, colors and endpoints. TerminalPreviewDrag turns drag and scroll
 * events into scaled rotate and zoom callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ULTRAKILL.Bloodlink.Replays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.UI
{
    internal static class NextLevelPrediction
    {
        /// <summary>
        /// Keys ignore case, and each value lists the candidate next scenes for that key.
        /// </summary>
        private static readonly Dictionary<string, string[]> authored = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"Intermission1",new[]{"Level 4-1"}},{"Intermission2",new[]{"Level 7-1"}},{"Level 0-1",new[]{"Level 0-2"}},
            {"Level 0-2",new[]{"Level 0-3","Level 0-S"}},{"Level 0-3",new[]{"Level 0-4"}},{"Level 0-4",new[]{"Level 0-5"}},
            {"Level 0-5",new[]{"Level 1-1"}},{"Level 0-E",new[]{"Level 1-E"}},{"Level 0-S",new[]{"Level 0-3"}},
            {"Level 1-1",new[]{"Level 1-2","Level 1-S"}},{"Level 1-2",new[]{"Level 1-3"}},{"Level 1-3",new[]{"Level 1-4"}},
            {"Level 1-4",new[]{"Level 2-1"}},{"Level 1-E",new[]{"Main Menu"}},{"Level 1-S",new[]{"Level 1-1"}},
            {"Level 2-1",new[]{"Level 2-2"}},{"Level 2-2",new[]{"Level 2-3"}},{"Level 2-3",new[]{"Level 2-4","Level 2-S"}},
            {"Level 2-4",new[]{"Level 3-1"}},{"Level 2-S",new[]{"Level 2-4"}},{"Level 3-1",new[]{"Level 3-2","Level P-1"}},
            {"Level 3-2",new[]{"Intermission1"}},{"Level 4-1",new[]{"Level 4-2"}},{"Level 4-2",new[]{"Level 4-3","Level 4-S"}},
            {"Level 4-3",new[]{"Level 4-4"}},{"Level 4-4",new[]{"Level 5-1"}},{"Level 4-S",new[]{"Level 4-3"}},
            {"Level 5-1",new[]{"Level 5-2","Level 5-S"}},{"Level 5-2",new[]{"Level 5-3"}},{"Level 5-3",new[]{"Level 5-4"}},
            {"Level 5-4",new[]{"Level 6-1"}},{"Level 5-S",new[]{"Level 5-2"}},{"Level 6-1",new[]{"Level 6-2"}},
            {"Level 6-2",new[]{"Intermission2","Level P-2"}},{"Level 7-1",new[]{"Level 7-2"}},{"Level 7-2",new[]{"Level 7-3"}},
            {"Level 7-3",new[]{"Level 7-4","Level 7-S"}},{"Level 7-4",new[]{"Level 8-1"}},{"Level 7-S",new[]{"Level 7-4"}},
            {"Level 8-1",new[]{"Level 8-2"}},{"Level 8-2",new[]{"Level 8-3"}},
            {"Level 8-3",new[]{"Level 1-S","Level 8-4"}},{"Level 8-4",new[]{"EarlyAccessEnd"}},{"Level P-1",new[]{"Level 3-2"}},
            {"Level P-2",new[]{"Level 6-2"}},
        };

        /// <summary>
        /// A null or unknown scene yields an empty sequence.
        /// </summary>
        internal static IEnumerable<string> AuthoredTargets(string current) =>
            current is not null && authored.TryGetValue(current, out var targets) ? targets : Array.Empty<string>();

        /// <summary>
        /// Drops blanks and the current scene, trims each name, rejects names over 128 characters
        /// or containing control characters, then orders by Rank and ordinal text. It returns null
        /// when nothing is left. For "Level 0-2", candidates ranked 0 and 2 give "Level 0-3".
        /// </summary>
        internal static string Select(string current, IEnumerable<string> targets) =>
            (targets ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t) && !string.Equals(t, current, StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Trim()).Where(t => t.Length <= 128 && !t.Any(char.IsControl)).OrderBy(Rank).ThenBy(t => t, StringComparer.Ordinal).FirstOrDefault();

        /// <summary>
        /// Lower is preferred. Plain levels and the three named scenes rank 0, other scenes 1,
        /// levels ending "-S" or starting "P-" 2, and "Main Menu" 3. From "Level 8-3", "Level 8-4"
        /// (0) beats "Level 1-S" (2).
        /// </summary>
        private static int Rank(string scene)
        {
            if (scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the six-character "Level " prefix, so "Level P-1" becomes "P-1".
                var level = scene[6..];
                return level.EndsWith("-S", StringComparison.OrdinalIgnoreCase) || level.StartsWith("P-", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            }
            return scene is "Intermission1" or "Intermission2" or "EarlyAccessEnd" ? 0 : scene == "Main Menu" ? 3 : 1;
        }
    }

    /// <summary>The click latch is armed only after no button is held, closing any
    /// press inherited from the preceding camera action.</summary>
    internal sealed class PointerClickLatch<T> where T : class
    {
        private bool armed;
        private T pressed;

        /// <summary>
        /// Call this each frame with the button state. The latch arms on the first frame with no
        /// button held and stays armed until Reset.
        /// </summary>
        internal bool Observe(bool held)
        {
            if (!armed && !held) armed = true;
            return armed;
        }

        /// <summary>
        /// A press before arming is ignored, so a button already held when the latch resets can
        /// never count as a click.
        /// </summary>
        internal void Press(T target)
        {
            if (armed) pressed = target;
        }

        /// <summary>
        /// Returns target only if armed, eligible, and the same reference was pressed. The pending
        /// press is cleared on every release.
        /// </summary>
        internal T Release(T target, bool eligible)
        {
            var result = armed && eligible && pressed == target ? pressed : null;
            pressed = null;
            return result;
        }

        /// <summary>
        /// Disarms the latch, so a full release is needed again before clicks count.
        /// </summary>
        internal void Reset()
        {
            armed = false;
            pressed = null;
        }
    }

    /// <summary>Pure page/modal state for the otherwise Unity-bound terminal overlay.</summary>
    internal sealed class TerminalFlow
    {
        internal TerminalPage Page { get; private set; } = TerminalPage.Home;
        internal bool IsOpen { get; private set; }
        internal bool HasModal { get; private set; }

        internal void Open()
        {
            IsOpen = true;
            HasModal = false;
            Page = TerminalPage.Home;
        }

        internal void Close()
        {
            IsOpen = false;
            HasModal = false;
            Page = TerminalPage.Home;
        }

        /// <summary>
        /// Accepts only -1 through 3, casting them to TerminalPage, and only while open with no
        /// modal.
        /// </summary>
        internal bool Navigate(int page)
        {
            if (!IsOpen || HasModal || page < -1 || page > 3) return false;
            Page = (TerminalPage)page;
            return true;
        }

        /// <summary>
        /// A modal can open only on a page other than Home.
        /// </summary>
        internal bool OpenModal()
        {
            if (!IsOpen || Page == TerminalPage.Home) return false;
            HasModal = true;
            return true;
        }

        internal void CloseModal() => HasModal = false;
    }

    /// <summary>
    /// X and Y give the origin, and Width and Height extend from it.
    /// </summary>
    internal readonly struct TerminalBounds
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Width;
        internal readonly float Height;

        internal TerminalBounds(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Edges are inclusive. Map (20,58,280,470) inside Full reaches 300 by 528, within 1180 by
        /// 650, so the result is true.
        /// </summary>
        internal bool Contains(TerminalBounds other)
        {
            return other.X >= X && other.Y >= Y && other.X + other.Width <= X + Width
                && other.Y + other.Height <= Y + Height;
        }

        /// <summary>
        /// Map ends at x 300 and Settings starts at 316, so they do not overlap.
        /// </summary>
        internal bool Overlaps(TerminalBounds other)
        {
            // Treat shared edges as adjacency rather than collision.
            return X < other.X + other.Width && X + Width > other.X
                && Y < other.Y + other.Height && Y + Height > other.Y;
        }
    }

    /// <summary>
    /// Map, Settings and Players sit side by side inside Full with 16-unit gaps, ending at x 300,
    /// 836 and 1160. The map image, arrows and name stack without overlapping, and both ready
    /// buttons fit inside Readiness.
    /// </summary>
    internal static class TerminalLayout
    {
        internal static readonly TerminalBounds Home = new TerminalBounds(0, 0, 460, 570);
        internal static readonly TerminalBounds Full = new TerminalBounds(0, 0, 1180, 650);
        internal static readonly TerminalBounds Map = new TerminalBounds(20, 58, 280, 470);
        internal static readonly TerminalBounds Settings = new TerminalBounds(316, 58, 520, 470);
        internal static readonly TerminalBounds Players = new TerminalBounds(852, 58, 308, 470);
        internal static readonly TerminalBounds MapImage = new TerminalBounds(18, 58, 244, 138);
        internal static readonly TerminalBounds MapArrows = new TerminalBounds(18, 210, 244, 40);
        internal static readonly TerminalBounds MapName = new TerminalBounds(18, 260, 244, 70);
        internal static readonly TerminalBounds Readiness = new TerminalBounds(0, 0, 740, 420);
        internal static readonly TerminalBounds ReadyButton = new TerminalBounds(24, 312, 336, 48);
        internal static readonly TerminalBounds ReadyMenuButton = new TerminalBounds(380, 312, 336, 48);
    }

    internal static class TerminalInputRules
    {
        /// <summary>
        /// A host connection of 1 maps to 1, and any other value maps to 0.
        /// </summary>
        internal static int RoomBrowserConnection(int hostConnection) => hostConnection == 1 ? 1 : 0;

        /// <summary>
        /// Input is trimmed, and null becomes "". A relay code is uppercased and accepted, so "
        /// ab12cd " gives "AB12CD". Otherwise the input needs 16 to 128 letters, digits, '-' or
        /// '_', so 13 to 15 characters always fail.
        /// </summary>
        internal static bool TryRoomCode(string value, out bool relay, out string code)
        {
            code = value?.Trim() ?? "";
            relay = IsRelayCode(code);
            if (relay)
            {
                code = code.ToUpperInvariant();
                return true;
            }

            if (code.Length < 16 || code.Length > 128) return false;
            foreach (var ch in code)
                if (!(ch is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-' or '_'))
                    return false;
            return true;
        }
        /// <summary>
        /// Requires '#' plus six hex digits in either case, such as "#A0ff3C".
        /// </summary>
        internal static bool IsRgb(string value)
        {
            if (value == null || value.Length != 7 || value[0] != '#') return false;
            for (var i = 1; i < value.Length; i++)
                if (!((value[i] is >= '0' and <= '9') || (value[i] is >= 'a' and <= 'f') || (value[i] is >= 'A' and <= 'F'))) return false;
            return true;
        }
        /// <summary>
        /// Relay codes are 6 to 12 ASCII letters or digits.
        /// </summary>
        internal static bool IsRelayCode(string value)
        {
            if (value == null || value.Length < 6 || value.Length > 12) return false;
            foreach (var ch in value)
                if (!((ch is >= '0' and <= '9') || (ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z'))) return false;
            return true;
        }
        /// <summary>
        /// The address is trimmed and must be a host form Uri.CheckHostName recognizes. The port is
        /// parsed untrimmed and must be 1 to 65535.
        /// </summary>
        internal static bool IsEndpoint(string address, string port)
        {
            return !string.IsNullOrWhiteSpace(address) && Uri.CheckHostName(address.Trim()) != UriHostNameType.Unknown &&
                int.TryParse(port, out var value) && value is >= 1 and <= 65535;
        }
    }

    /// <summary>
    /// Horizontal drag delta times 0.8 goes to Rotate. Vertical scroll, inverted and times 0.12,
    /// goes to Zoom. Unset callbacks are skipped.
    /// </summary>
    internal sealed class TerminalPreviewDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler,
        UnityEngine.EventSystems.IScrollHandler
    {
        internal Action<float> Rotate;
        internal Action<float> Zoom;

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData) =>
            Rotate?.Invoke(eventData.delta.x * 0.8f);

        public void OnScroll(UnityEngine.EventSystems.PointerEventData eventData) =>
            Zoom?.Invoke(-eventData.scrollDelta.y * 0.12f);
    }
}
