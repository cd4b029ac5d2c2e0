using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using TMPro;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bloodlink.Tests
{
    /// <summary>
    /// Starts the plug-in once, as the example host does: loader config folder, a GameObject with the
    /// plug-in, the main menu scene. The stored primary colour is broken on purpose before the start.
    /// </summary>
    public sealed class PluginFixture
    {
        public static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, BloodlinkPlugin.PluginGuid + ".cfg");

        public PluginFixture()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, "[Appearance]\nPrimaryColor = not-a-colour\n");
            StartupLog = Logged(() =>
            {
                StandInGame.Install();
                var manager = new GameObject("BepInEx_Manager");
                Plugin = manager.AddComponent<BloodlinkPlugin>();
                SceneManager.LoadScene("Main Menu");
                Frames(10);
            });
            ConfigAfterStart = File.ReadAllText(ConfigFile);
        }

        public string StartupLog { get; }
        public string ConfigAfterStart { get; }

        public BloodlinkPlugin Plugin { get; private set; }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame();
        }

        public void Press(KeyCode key)
        {
            EngineLoop.PressKey(key);
            Frames(2);
        }

        public bool Click(string text)
        {
            Selectable target = UnityEngine.Object.FindObjectsOfType<Selectable>().LastOrDefault(b => (b is Button || b is TMP_InputField) && b.isActiveAndEnabled && b.interactable && Labels(b.gameObject).Any(l => string.Equals(l?.Trim(), text, StringComparison.OrdinalIgnoreCase)));
            if (target == null)
            {
                // An IMGUI control is clicked with the mouse on its centre; the mouse counts y up from the bottom.
                (string Text, Rect Rect) drawn = EngineLoop.GuiControls.LastOrDefault(c => string.Equals(c.Text.Trim(), text, StringComparison.OrdinalIgnoreCase));
                if (drawn.Text == null) return false;
                EngineLoop.PressMouse(new Vector2(drawn.Rect.center.x, UnityEngine.Screen.height - drawn.Rect.center.y));
            }
            else if (target is Button button) button.onClick.Invoke();
            else target.Select();
            Frames(2);
            return true;
        }

        /// <summary>Hosts a room without a password from the panel; returns its code. The panel stays on the HOST page.</summary>
        public string HostRoom()
        {
            Press(KeyCode.F7);
            Assert.True(Click("HOST"));
            // The password field keeps what an earlier room used; this room has none.
            Assert.True(Click("PASSWORD") || Click(Screen().First(text => text.Length > 0 && text.Trim('*').Length == 0)));
            EngineLoop.TypeText(new string('\b', 32));
            Frames(2);
            Assert.True(Click("HOST"));
            Frames(30);
            Assert.True(Plugin.Network.IsHost);
            var screen = Screen();
            return screen[screen.IndexOf("ROOM CODE") + 1];
        }

        /// <summary>Closes the room from the HOST page and the panel.</summary>
        public void CloseRoom()
        {
            Assert.True(Click("CLOSE ROOM"));
            Assert.False(Plugin.Network.IsRunning);
            Press(KeyCode.Escape);
        }

        /// <summary>Runs frames in real time until the condition holds or the seconds pass.</summary>
        public bool Until(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) return false;
                Frames(1);
                Thread.Sleep(16);
            }
            return true;
        }

        /// <summary>What the plug-in and the engine print while the action runs.</summary>
        public static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>Starts the example host as another Steam user reading the given commands.</summary>
        public static Process StartOtherUser(string name, string commands, StringBuilder output)
        {
            string host = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Bloodlink.Tests"), Path.Combine("stubs", "Host"));
            var start = new ProcessStartInfo("dotnet", Path.Combine(host, "Host.dll"))
            {
                WorkingDirectory = host,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.Environment["BLOODLINK_STEAM_NAME"] = name;
            start.Environment["BLOODLINK_STEAM_ID"] = (76561199100000000UL + (ulong)name.Length).ToString();
            Process process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            Tell(process, commands);
            return process;
        }

        /// <summary>Commands for another user to join the room by its code.</summary>
        public static string JoinCommands(string code)
        {
            return "wait 1\nkey F7\nwait 0.3\nclick JOIN\nwait 0.3\nclick JOIN VIA CODE\nwait 0.3\nclick ROOM CODE\ntype " + code + "\nwait 0.3\nclick JOIN\n";
        }

        /// <summary>Sends the last commands, runs frames until the user quits and returns its lines.</summary>
        public string[] Finish(Process process, StringBuilder output, string commands)
        {
            Tell(process, commands);
            if (!Until(() => process.HasExited, 30)) process.Kill();
            process.WaitForExit();
            Frames(10);
            lock (output) return output.ToString().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        }

        /// <summary>Presses the IMGUI button showing the text, as the example host's click does.</summary>
        public void ClickGui(string text)
        {
            EngineLoop.ClickGui(text);
            Frames(2);
        }

        /// <summary>
        /// Starts another user who hosts a room, joins it by code from the panel, has that user START
        /// the level and confirms READY here; returns the other user, still reading commands.
        /// </summary>
        public Process JoinOtherUsersLevel(string name, StringBuilder output)
        {
            Process host = StartOtherUser(name, "wait 1\nkey F7\nwait 0.3\nclick HOST\nwait 0.3\nclick HOST\nwait 2\nscreen\n", output);
            string code = null;
            Assert.True(Until(() => { lock (output) code = output.ToString().Split('\n').SkipWhile(line => line.Trim() != "[Host] ROOM CODE").Skip(1).FirstOrDefault(); return code != null; }, 30));
            Press(KeyCode.F7);
            Assert.True(Click("JOIN"));
            Assert.True(Click("JOIN VIA CODE"));
            Assert.True(Click("ROOM CODE"));
            EngineLoop.TypeText(code.Replace("[Host] ", "").Trim());
            Frames(2);
            Assert.True(Click("JOIN"));
            Assert.True(Until(() => Plugin.Network.IsConnected, 20));
            Press(KeyCode.Escape);
            Tell(host, "click HOST\nclick START\nwait 3\nclick READY\n");
            Assert.True(Until(() => Click("READY"), 30));
            Assert.True(Until(() => !Screen().Any(text => text.Contains("PLAYERS READY")), 20));
            return host;
        }

        /// <summary>Ends the other user's room and this player's stay in it, back to the main menu.</summary>
        public void LeaveOtherUsersLevel(Process host)
        {
            Tell(host, "quit\n");
            if (!Until(() => host.HasExited, 20)) host.Kill();
            Press(KeyCode.F7);
            Assert.True(Click("HOST"));
            Assert.True(Click("LEAVE ROOM"));
            Press(KeyCode.Escape);
            SceneManager.LoadScene("Main Menu");
            Frames(10);
        }

        /// <summary>Gives another user's example host more commands.</summary>
        public static void Tell(Process user, string commands)
        {
            user.StandardInput.Write(commands);
            user.StandardInput.Flush();
        }

        public List<string> Screen()
        {
            var shown = new List<string>();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && c.transform.parent == null))
                shown.AddRange(Labels(canvas.gameObject));
            shown.AddRange(EngineLoop.GuiText);
            return shown;
        }

        private static IEnumerable<string> Labels(GameObject root)
        {
            foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>()) if (label.enabled) yield return label.text;
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
