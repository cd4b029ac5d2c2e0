/*
 * Checks features used inside a level. Most tests host a room alone through HostInLevel, which
 * closes the panel with Escape and loads Level 0-1. They end with LeaveLevel, which closes the
 * room and returns to Main Menu so the next test in the shared fixture starts from the menu. Tests
 * press keys and advance frames through the fixture, then read the on-screen texts or engine
 * objects such as the main camera and the player's NewMovement.
 */
using System;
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
    /// The jobs a player reaches inside a level: the co-op HUD, the team marker, the free
    /// camera, the world resync, death and the party restart, and replays.
    /// </summary>
    [Collection("Plugin")]
    public class LevelJobTests
    {
        private readonly PluginFixture fixture;

        public LevelJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheHudShowsATeammatesCardWithNameAndHealth()
        {
            var output = new StringBuilder();
            using Process host = fixture.JoinOtherUsersLevel("Hana", output);
            // Screen texts come as a list in which the health value sits just before the name, so
            // the entry before the host's name must be "100"; the check name > 0 keeps name - 1
            // inside the list.
            Assert.True(fixture.Until(() => { var screen = fixture.Screen(); int name = screen.IndexOf("Hana"); return name > 0 && screen[name - 1] == "100"; }, 10));
            fixture.LeaveOtherUsersLevel(host);
        }

        [Fact]
        public void GPlacesATeamMarkerOnScreen()
        {
            HostInLevel();
            Assert.DoesNotContain(fixture.Screen(), text => text.Contains("LOCATION"));
            fixture.Press(KeyCode.G);
            fixture.Frames(2);
            Assert.Contains(fixture.Screen(), text => text.Contains(PlayerName + "  LOCATION  60 m"));
            LeaveLevel();
        }

        [Fact]
        public void F6DetachesTheFreeCameraAndEscapeGivesItBack()
        {
            HostInLevel();
            Camera view = Camera.main;
            // The camera's parent is kept so the test can show that Escape reattaches the camera
            // to that same transform at zero local offset.
            Transform player = view.transform.parent;
            fixture.Press(KeyCode.F6);
            Assert.Null(view.transform.parent);
            fixture.Press(KeyCode.W);
            fixture.Frames(30);
            // After W and 30 frames, the detached camera must have moved past z 0.05; the position
            // is given as the failure message.
            Assert.True(view.transform.position.z > 0.05f, view.transform.position.ToString());
            fixture.Press(KeyCode.Escape);
            Assert.Same(player, view.transform.parent);
            Assert.Equal(Vector3.zero, view.transform.localPosition);
            LeaveLevel();
        }

        [Fact]
        public void ResyncWorldIsAskedOnlyInARoom()
        {
            // Logged returns the log written during the action. RESYNC WORLD is clicked once
            // before the second HOST click and once after it and 200 frames, and exactly one
            // resync request may be logged.
            string log = PluginFixture.Logged(() =>
            {
                fixture.Press(KeyCode.F7);
                Assert.True(fixture.Click("HOST"));
                Assert.True(fixture.Click("RESYNC WORLD"));
                Assert.True(fixture.Click("HOST"));
                fixture.Frames(200);
                Assert.True(fixture.Click("RESYNC WORLD"));
                Assert.True(fixture.Click("CLOSE ROOM"));
                fixture.Press(KeyCode.Escape);
            });
            Assert.Single(log.Split('\n'), line => line.Contains("Manual world resynchronization requested."));
        }

        [Fact]
        public void TheHostsHealRestoresItsOwnPlayer()
        {
            HostInLevel();
            fixture.Frames(30);
            // The damage lowers hp first so that the chat command /heal has something to restore.
            GameActions.Run("hurt 40");
            fixture.Press(KeyCode.T);
            EngineLoop.TypeText("/heal");
            fixture.Frames(2);
            fixture.Press(KeyCode.Return);
            fixture.Frames(10);
            Assert.Equal(100, UnityEngine.Object.FindObjectOfType<NewMovement>().hp);
            LeaveLevel();
        }

        [Fact]
        public void ALoneHostsDeathWipesThePartyAndRestartsTheLevel()
        {
            HostInLevel();
            NewMovement dying = UnityEngine.Object.FindObjectOfType<NewMovement>();
            // Setting hp and dead directly kills the only party member; within 90 frames the wipe
            // must destroy that player and reload Level 0-1 with a living one.
            dying.hp = 0;
            dying.dead = true;
            fixture.Frames(90);
            Assert.Contains(fixture.Screen(), text => text.Contains("Party wiped. Restarting the checkpoint and encounter."));
            Assert.True(dying == null);
            Assert.False(UnityEngine.Object.FindObjectOfType<NewMovement>().dead);
            Assert.Equal("Level 0-1", SceneManager.GetActiveScene().name);
            LeaveLevel();
        }

        [Fact]
        public void F8RecordsAReplayThatTheReplaysPagePlays()
        {
            string folder = Path.Combine(BepInEx.Paths.ConfigPath, "BloodlinkReplays");
            // Folders already present are remembered so that only the folder this recording makes
            // is found and later deleted.
            string[] before = Directory.Exists(folder) ? Directory.GetDirectories(folder) : Array.Empty<string>();
            HostInLevel();
            string name = PlayerName;
            fixture.Press(KeyCode.F8);
            fixture.Frames(120);
            Assert.Contains("BLOODLINK // RECORDING REPLAY // F8: STOP", fixture.Screen());
            fixture.Press(KeyCode.F8);
            string[] made = Directory.GetDirectories(folder).Except(before).ToArray();
            string damaged = Path.Combine(folder, "damaged");
            try
            {
                // The .ready file marks a finished recording; Single also asserts that exactly one
                // new folder was made.
                Assert.True(fixture.Until(() => File.Exists(Path.Combine(made.Single(), "frames.blr.ready")), 10));
                // A recording whose info.json is cut in half is skipped; the good one is still listed.
                string json = File.ReadAllText(Path.Combine(made.Single(), "info.json"));
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(damaged).FullName, "info.json"), json.Substring(0, json.Length / 2));
                LeaveLevel();
                fixture.Press(KeyCode.F7);
                Assert.True(fixture.Click("REPLAYS"));
                // The replay list entry starts with the level name and then the recorder's name,
                // each on its own line.
                Assert.True(fixture.Click(fixture.Screen().Single(text => text.StartsWith("Level 0-1\n" + name + "\n"))));
                Assert.True(fixture.Until(() => fixture.Screen().Contains("POV: " + name + " [ACTIVE]"), 10));
                Assert.Equal("Level 0-1", SceneManager.GetActiveScene().name);
                string log = PluginFixture.Logged(() =>
                {
                    Assert.True(fixture.Click("EXIT"));
                    Assert.True(fixture.Until(() => SceneManager.GetActiveScene().name == "Main Menu", 10));
                });
                Assert.DoesNotContain("Exception", log);
            }
            finally
            {
                // The recording and the damaged copy are deleted even when an assertion fails.
                fixture.Frames(10);
                foreach (string replay in made) Directory.Delete(replay, true);
                if (Directory.Exists(damaged)) Directory.Delete(damaged, true);
            }
        }

        /// <summary>
        /// The local player's name, looked up by its id in the network's player table.
        /// </summary>
        private string PlayerName => fixture.Plugin.Network.Players[fixture.Plugin.Network.LocalPlayerId].PlayerName;

        private void HostInLevel()
        {
            fixture.HostRoom();
            fixture.Press(KeyCode.Escape);
            SceneManager.LoadScene("Level 0-1");
            fixture.Frames(30);
        }

        private void LeaveLevel()
        {
            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Click("HOST"));
            Assert.True(fixture.Click("CLOSE ROOM"));
            fixture.Press(KeyCode.Escape);
            SceneManager.LoadScene("Main Menu");
            fixture.Frames(10);
        }
    }
}
