/*
 * Each test drives the running plugin through the shared PluginFixture: it presses keys, clicks
 * on-screen labels, types text and advances frames. It also starts other users as separate
 * processes, feeds each one a script of commands (wait, key, click, type, screen, quit) and
 * collects its output into a StringBuilder. All tests share one plugin instance through the
 * "Plugin" collection, so each leaves it as it found it. Tests that host a room close it
 * afterwards, tests that open the panel press Escape, and switched settings are switched back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Bloodlink.Tests
{
    /// <summary>
    /// The panel's session jobs: rules, the room list, room management, language, the performance
    /// trace and the preferences profile of a second instance. Other users run in the example host.
    /// </summary>
    [Collection("Plugin")]
    public class MenuJobTests
    {
        private readonly PluginFixture fixture;

        public MenuJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FriendlyFireSwitchedByTheHostIsStoredAndReachesTheJoinedGuest()
        {
            // HostRoom returns the room code; JoinCommands turns that code into the guest's script
            // for joining the room.
            string code = fixture.HostRoom();
            var output = new StringBuilder();
            using (Process guest = PluginFixture.StartOtherUser("RulesGuest", PluginFixture.JoinCommands(code), output))
            {
                // The switch happens only after the guest counts as the second player, so the rule
                // must reach a guest who is already in the room.
                Assert.True(fixture.Until(() => fixture.Plugin.Network.Players.Count == 2, 40));
                // The button shows the current state, so clicking "DISABLED" turns friendly fire
                // on, and the config file then holds the new value.
                Assert.True(fixture.Click("DISABLED"));
                Assert.Contains("FriendlyFire = True", File.ReadAllText(PluginFixture.ConfigFile));
                // The guest's screen dump lists the "FRIENDLY FIRE" label with its value on the
                // next line, so the line after the last such label must read ENABLED.
                string[] shown = fixture.Finish(guest, output, "wait 1\nscreen\nquit\n");
                Assert.Equal("[Host] ENABLED", shown[Array.LastIndexOf(shown, "[Host] FRIENDLY FIRE") + 1]);
            }
            // Turns friendly fire back off, so later tests on the shared fixture see the setting
            // as it was before this test.
            Assert.True(fixture.Click("ENABLED"));
            fixture.CloseRoom();
        }

        [Fact]
        public void TheRoomListShowsAnotherUsersRoomAndTheSearchFiltersIt()
        {
            // The process id makes the tag unique to this test run, so rooms left by other runs do
            // not match the search.
            string tag = "Zq" + Environment.ProcessId;
            var output = new StringBuilder();
            // The owner opens the panel, types the tag into the room name and hosts. It then waits
            // 60 so its room stays listed while this side searches.
            using (Process owner = PluginFixture.StartOtherUser("RoomOwner", "wait 1\nkey F7\nwait 0.3\nclick HOST\nwait 0.3\nclick Bloodlink Room\ntype " + tag + "\nwait 0.3\nclick HOST\nwait 60\nquit\n", output))
            {
                fixture.Press(KeyCode.F7);
                Assert.True(fixture.Click("JOIN"));
                Assert.True(fixture.Click("Search..."));
                // The search text is typed in lower case, so finding "Bloodlink Room" plus the
                // mixed-case tag shows that the search ignores case.
                EngineLoop.TypeText(tag.ToLowerInvariant());
                fixture.Frames(2);
                // The list changes only on REFRESH, so each try clicks it and gives it 30 frames
                // before checking the screen.
                Assert.True(fixture.Until(() => { fixture.Click("REFRESH"); fixture.Frames(30); return fixture.Screen().Contains("Bloodlink Room" + tag); }, 40));
                // One more letter makes the search match no room at all.
                EngineLoop.TypeText("x");
                fixture.Frames(15);
                Assert.Contains("NO ROOMS FOUND", fixture.Screen());
                // Erases the tag and the extra letter, leaving the search field empty for later
                // tests.
                EngineLoop.TypeText(new string('\b', tag.Length + 1));
                fixture.Frames(2);
                fixture.Press(KeyCode.Escape);
                owner.Kill();
            }
        }

        [Fact]
        public void CopyCodePutsTheRoomCodeOnTheClipboardAndKickRemovesAGuest()
        {
            string code = fixture.HostRoom();
            Assert.True(fixture.Click("COPY CODE"));
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            var output = new StringBuilder();
            using (Process guest = PluginFixture.StartOtherUser("KickedGuest", PluginFixture.JoinCommands(code) + "wait 30\nquit\n", output))
            {
                Assert.True(fixture.Until(() => fixture.Screen().Contains("KickedGuest"), 40));
                Assert.True(fixture.Click("KICK"));
                // The label must still be on screen after the first click, so both clicks are
                // needed before the guest is expected to leave.
                Assert.True(fixture.Click("KICK"));
                Assert.True(fixture.Until(() => !fixture.Screen().Contains("KickedGuest"), 10));
                // Only the host's own player is left.
                Assert.Single(fixture.Plugin.Network.Players);
                guest.Kill();
            }
            fixture.CloseRoom();
        }

        [Fact]
        public void PortugueseRelabelsTheHostPageAndEnglishPutsItBack()
        {
            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Click("OPTIONS"));
            // The language button shows the current language followed by "  v", and clicking it
            // opens the list.
            Assert.True(fixture.Click("ENGLISH  v"));
            Assert.True(fixture.Click("PORTUGUÊS"));
            Assert.Contains("Language = pt-BR", File.ReadAllText(PluginFixture.ConfigFile));
            Assert.True(fixture.Click("HOSPEDAR"));
            Assert.Contains("NOME DA SALA", fixture.Screen());
            Assert.DoesNotContain("ROOM NAME", fixture.Screen());

            Assert.True(fixture.Click("OPÇÕES"));
            // The same button now shows the current language in Portuguese.
            Assert.True(fixture.Click("PORTUGUÊS  v"));
            Assert.True(fixture.Click("INGLÊS"));
            Assert.True(fixture.Click("HOST"));
            Assert.Contains("ROOM NAME", fixture.Screen());
            fixture.Press(KeyCode.Escape);
        }

        [Fact]
        public void AConnectedRoomLogsAPerformanceReportEveryFiveSeconds()
        {
            fixture.HostRoom();
            // Eleven seconds hold a whole five-second window: the first report may come on the schedule of a room before.
            string log = PluginFixture.Logged(() => fixture.Frames(660));
            int[] counted = Regex.Matches(log, @"perf: frames=(\d+), over50ms=").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            // At the 60 frames a second implied by 660 frames for eleven seconds, a whole
            // five-second window counts about 300 frames; 280 to 330 leaves slack.
            Assert.Contains(counted, frames => frames >= 280 && frames <= 330);
            fixture.CloseRoom();
        }

        [Fact]
        public void ASecondInstanceFindingThePreferencesLockedGetsItsOwnProfile()
        {
            var first = new StringBuilder();
            var second = new StringBuilder();
            using (Process running = PluginFixture.StartOtherUser("PrefsFirst", "wait 1\nscreen\nwait 30\nquit\n", first))
            {
                // Locks the builder because the process output is added to it while the process
                // runs. The screen marker shows that the first instance is up and holds the
                // preferences.
                Assert.True(fixture.Until(() => { lock (first) return first.ToString().Contains("--- screen ---"); }, 30));
                using (Process other = PluginFixture.StartOtherUser("PrefsSecond", "wait 1\nquit\n", second))
                    other.WaitForExit();
                running.Kill();
                running.WaitForExit();
            }
            // Only the instance that found the preferences locked reports an isolated profile.
            Assert.DoesNotContain("isolated preferences profile", first.ToString());
            string path = Regex.Match(second.ToString(), "isolated preferences profile at '(.*)'").Groups[1].Value;
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), path);
            // The profile folder ends in Instance-2, 3 or 4, and the dot accepts any separator
            // character.
            Assert.Matches(@"BloodlinkInstances.[0-9A-Fa-f]+.Instance-[234]$", path);
            // The profile folder is removed so that runs do not leave profiles behind.
            Directory.Delete(path, true);
        }
    }
}
