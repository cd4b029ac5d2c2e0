/*
 * xUnit tests that drive the running plug-in through a shared fixture: they press keys, click
 * on-screen labels, advance frames, and then check screen text, the log, the config file or the
 * network state. All tests in the "Plugin" collection share one plug-in instance, so any test that
 * opens a panel or room closes it again before it returns. The join test starts a scripted guest
 * as a separate process and samples the host's player list while that guest runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Bloodlink.Tests
{
    /// <summary>
    /// The jobs run through the started plug-in: its panel, its room, and a second plug-in in the
    /// example host process joining that room by code through the Steam stand-in.
    /// </summary>
    [Collection("Plugin")]
    public class SessionTests
    {
        /// <summary>
        /// Shared across the collection, so state left by one test, such as an open panel, room or
        /// loaded scene, carries into the next.
        /// </summary>
        private readonly PluginFixture fixture;

        public SessionTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartAppliesEveryPatchAndInstallsTheMenuButton()
        {
            Assert.Contains("Bloodlink startup: Harmony patches applied.", fixture.StartupLog);
            Assert.Contains("Native BLOODLINK button installed", fixture.StartupLog);
            // Any exception text in the startup log fails the test, even when both success lines
            // are present.
            Assert.DoesNotContain("Exception", fixture.StartupLog);
        }

        [Fact]
        public void AwakeWritesTheDefaultBackOverABadStoredColour()
        {
            Assert.Contains("PrimaryColor = #CC2F3D", fixture.ConfigAfterStart);
        }

        [Fact]
        public void MenuKeyOpensThePanelAndEscapeClosesIt()
        {
            // F7 opens the panel; Escape below must close it again.
            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Plugin.IsMultiplayerPanelOpen);
            Assert.Contains("REPLAYS", fixture.Screen());
            fixture.Press(KeyCode.Escape);
            Assert.False(fixture.Plugin.IsMultiplayerPanelOpen);
        }

        [Fact]
        public void AGuestJoinsTheRoomByCodeAndAWrongPasswordIsRefused()
        {
            fixture.Press(KeyCode.F7);
            // The first HOST click opens the host view; the second, after the password is typed
            // and two frames let the text arrive, opens the room.
            Assert.True(fixture.Click("HOST"));
            Assert.True(fixture.Click("PASSWORD"));
            EngineLoop.TypeText("secret");
            fixture.Frames(2);
            Assert.True(fixture.Click("HOST"));
            fixture.Frames(30);
            Assert.True(fixture.Plugin.Network.IsHost);
            var screen = fixture.Screen();
            // The code is the screen text straight after the "ROOM CODE" label and must parse as a
            // ulong.
            string code = screen[screen.IndexOf("ROOM CODE") + 1];
            Assert.True(ulong.TryParse(code, out _), code);

            // The room is closed even when a step fails, so the tests after this one start without it.
            try
            {
                // A guest with the wrong password must never show up in the host's player list.
                string intruder = RunGuest("Intruder", code, "wrong", out var refused);
                Assert.DoesNotContain("Intruder", refused);
                string joined = RunGuest("Guest", code, "secret", out var seen);
                Assert.True(seen.Contains("Guest"), "The guest did not join. Intruder:\n" + intruder + "\nGuest:\n" + joined);
                // The guest's own screen must list this host's player, keyed 1 in Players, with
                // the "[Host] " prefix.
                Assert.Contains("[Host] " + fixture.Plugin.Network.Players[1].PlayerName, joined);
            }
            finally
            {
                fixture.CloseRoom();
            }
        }

        [Fact]
        public void StartLoadsTheLevelBehindTheReadinessBarrierAndReadyReleasesIt()
        {
            fixture.HostRoom();
            Assert.True(fixture.Click("START"));
            fixture.Frames(120);
            Assert.Equal("Level 0-S", SceneManager.GetActiveScene().name);
            // Right after the level loads, the barrier shows no one ready out of the single
            // player.
            Assert.Contains(fixture.Screen(), text => text.Contains("PLAYERS READY  0 / 1"));
            Assert.True(fixture.Click("READY"));
            fixture.Frames(60);
            Assert.DoesNotContain(fixture.Screen(), text => text.Contains("PLAYERS READY"));

            // Closing the room and loading "Main Menu" puts later tests back at the starting scene
            // without a room.
            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Click("HOST"));
            Assert.True(fixture.Click("CLOSE ROOM"));
            fixture.Press(KeyCode.Escape);
            SceneManager.LoadScene("Main Menu");
            fixture.Frames(10);
        }

        [Fact]
        public void ChatSendsALineRunsSlashCommandsLocallyAndDropsABlankLine()
        {
            fixture.HostRoom();
            fixture.Press(KeyCode.Escape);
            // A plain line, a local slash command and a blank line, each typed and sent in turn.
            foreach (string line in new[] { "hello room", "/help", "   " })
            {
                fixture.Press(KeyCode.T);
                EngineLoop.TypeText(line);
                fixture.Frames(2);
                fixture.Press(KeyCode.Return);
            }
            // Single fails unless exactly one screen text holds the sent line.
            string chat = fixture.Screen().Single(text => text.Contains("hello room"));
            // A line of an earlier room may still show above this room's lines.
            chat = chat.Substring(chat.IndexOf("hello room"));
            Assert.Contains("/heal | /killall", chat);
            // From "hello room" on there are exactly two lines, so the blank input added none.
            Assert.Equal(2, chat.Split('\n').Length);
            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Click("HOST"));
            Assert.True(fixture.Click("CLOSE ROOM"));
            fixture.Press(KeyCode.Escape);
        }

        [Fact]
        public void PaletteWritesTheColourOnConfirmAndPutsItBackOnCancel()
        {
            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Click("OPTIONS"));
            Assert.True(fixture.Click("COLOR PALETTE"));
            // Swatches are clicked by their hex label.
            Assert.True(fixture.Click("#236B9B"));
            Assert.True(fixture.Click("CONFIRM"));
            Assert.Contains("PrimaryColor = #236B9B", File.ReadAllText(PluginFixture.ConfigFile));

            Assert.True(fixture.Click("COLOR PALETTE"));
            Assert.True(fixture.Click("#C99A32"));
            Assert.True(fixture.Click("CANCEL"));
            // After CANCEL, reopening and confirming with no new pick must write back the last
            // confirmed colour, not the cancelled one.
            Assert.True(fixture.Click("COLOR PALETTE"));
            Assert.True(fixture.Click("CONFIRM"));
            Assert.Contains("PrimaryColor = #236B9B", File.ReadAllText(PluginFixture.ConfigFile));
            fixture.Press(KeyCode.Escape);
        }

        /// <summary>
        /// Runs the example host as another user that joins by code, while this plug-in keeps
        /// running frames; returns what the guest printed and the player names this room listed.
        /// </summary>
        private string RunGuest(string name, string code, string password, out HashSet<string> seen)
        {
            var output = new StringBuilder();
            var names = new HashSet<string>();
            // The guest script opens the panel, goes to join by code, enters the code and
            // password, waits five seconds, prints its screen and quits.
            using (Process guest = PluginFixture.StartOtherUser(name, "wait 1\nkey F7\nwait 0.3\nclick JOIN\nwait 0.3\nclick JOIN VIA CODE\nwait 0.3\nclick ROOM CODE\ntype " + code +
                "\nclick PASSWORD\ntype " + password + "\nwait 0.3\nclick JOIN\nwait 5\nscreen\nquit\n", output))
            {
                // Names are collected on every poll because the guest can join and then leave
                // before it exits; a guest still running when the wait ends is killed.
                if (!fixture.Until(() => { names.UnionWith(fixture.Plugin.Network.Players.Values.Select(p => p.PlayerName)); return guest.HasExited; }, 40)) guest.Kill();
                guest.WaitForExit();
            }
            // Ten more frames let this plug-in handle the guest's departure before the next step.
            fixture.Frames(10);
            seen = names;
            // The read locks output, so a writer that locks the same builder cannot change it
            // mid-read.
            lock (output) return output.ToString();
        }
    }
}
