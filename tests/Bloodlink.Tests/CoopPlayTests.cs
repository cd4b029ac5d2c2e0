/*
 * Joins this plug-in to a level hosted by a second process and checks that the host's actions
 * change this side's scene. The host is scripted through Tell, either with chat keystrokes or with
 * game commands, while this side polls its own objects with Until. Each test leaves the level
 * before the using declaration disposes the host process.
 */
using System.Diagnostics;
using System.Text;
using UnityEngine;
using Xunit;

namespace Bloodlink.Tests
{
    /// <summary>
    /// Co-op play in a level: this plug-in joins the level another user hosts in the example host,
    /// and sees what that user does reach it.
    /// </summary>
    [Collection("Plugin")]
    public class CoopPlayTests
    {
        private readonly PluginFixture fixture;

        public CoopPlayTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheHostsKillAllKillsTheEnemyHereAndOpenDoorsOpensTheDoor()
        {
            var output = new StringBuilder();
            using Process host = fixture.JoinOtherUsersLevel("Hana", output);
            EnemyIdentifier enemy = Object.FindObjectOfType<EnemyIdentifier>();
            Door door = Object.FindObjectOfType<Door>();
            Assert.False(enemy.dead);
            Assert.False(door.open);
            PluginFixture.Tell(host, "key T\ntype /killall\nkey Return\nkey T\ntype /open doors\nkey Return\n");
            Assert.True(fixture.Until(() => enemy.dead && door.open, 15));
            fixture.LeaveOtherUsersLevel(host);
        }

        [Fact]
        public void TheHostsDeathReachesThisPlayerAndThisPlayersDeathRestartsTheLevelForBoth()
        {
            var output = new StringBuilder();
            using Process host = fixture.JoinOtherUsersLevel("Hana", output);
            PluginFixture.Tell(host, "game hurt 200\n");
            Assert.True(fixture.Until(() => fixture.Screen().Contains("Hana // DEAD"), 10));
            NewMovement dying = Object.FindObjectOfType<NewMovement>();
            GameActions.Run("hurt 200");
            // The test dying == null relies on Unity's equality for a destroyed object: the dead
            // player must be replaced by a new, living NewMovement while the host's name is still
            // listed.
            Assert.True(fixture.Until(() => dying == null && Object.FindObjectOfType<NewMovement>() is NewMovement player && !player.dead && fixture.Screen().Contains("Hana"), 30));
            PluginFixture.Tell(host, "screen\n");
            // The wipe message is looked for in the host's own output, which is read under the
            // same lock as the other reads of that buffer.
            Assert.True(fixture.Until(() => { lock (output) return output.ToString().Contains("Party wiped. Restarting the checkpoint and encounter."); }, 10));
            fixture.LeaveOtherUsersLevel(host);
        }
    }
}
