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
    }
}
