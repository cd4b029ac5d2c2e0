/*
 * Plays one chess move between two game instances. The fixture hosts a room and a second process
 * joins with the room code. The host switches the room mode to CHESS, starts, readies up with the
 * guest in the museum scene and opens a VS PLAYER game as white. After white's e2 e4, the guest's
 * script tries e7 e5 and then d7 d5 at once, and the board is checked after the guest quits.
 */
using System.Diagnostics;
using System.Text;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Bloodlink.Tests
{
    /// <summary>
    /// Museum chess: the room in CHESS mode, a game VS PLAYER between the host (white) and a joined
    /// user in the example host (black), moves made on the game's board.
    /// </summary>
    [Collection("Plugin")]
    public class ChessTests
    {
        private readonly PluginFixture fixture;

        public ChessTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AMoveReachesTheOtherPlayerAndAMoveOutOfTurnIsRefused()
        {
            string code = fixture.HostRoom();
            var output = new StringBuilder();
            using (Process guest = PluginFixture.StartOtherUser("ChessGuest", PluginFixture.JoinCommands(code), output))
            {
                Assert.True(fixture.Until(() => fixture.Plugin.Network.Players.Count == 2, 40));
                Assert.True(fixture.Click("NORMAL  v"));
                Assert.True(fixture.Click("CHESS"));
                Assert.True(fixture.Click("START"));
                Assert.True(fixture.Until(() => SceneManager.GetActiveScene().name == "CreditsMuseum2", 20));
                PluginFixture.Tell(guest, "wait 3\nclick READY\n");
                Assert.True(fixture.Click("READY"));
                Assert.True(fixture.Until(() => !fixture.Screen().Exists(text => text.Contains("PLAYERS READY")), 20));
                fixture.ClickGui("VS PLAYER");
                Assert.Contains("WHITE / WHITE TURN", fixture.Screen());
                GameActions.Run("chess e2 e4");
                string[] shown = fixture.Finish(guest, output, "wait 4\nscreen\ngame chess e7 e5\nwait 2\ngame chess d7 d5\nwait 2\nquit\n");
                Assert.Contains("[Host] BLACK / BLACK TURN", shown);
            }
            ChessManager board = MonoSingleton<ChessManager>.Instance;
            // Read as (file, rank) from zero, (4, 4) is e5 and holds a black piece, (3, 6) is d7
            // and is still occupied, and (3, 4) is d5 and is still empty, so the guest's second
            // move, made out of turn, changed nothing.
            Assert.False(board.GetPieceAt(new int2(4, 4)).isWhite);
            Assert.NotNull(board.GetPieceAt(new int2(3, 6)));
            Assert.Null(board.GetPieceAt(new int2(3, 4)));

            fixture.Press(KeyCode.F7);
            Assert.True(fixture.Click("HOST"));
            Assert.True(fixture.Click("CHESS  v"));
            Assert.True(fixture.Click("NORMAL"));
            fixture.CloseRoom();
            SceneManager.LoadScene("Main Menu");
            fixture.Frames(10);
        }
    }
}
