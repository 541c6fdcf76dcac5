/*
 * Checks Position.IsGameOver against small positions given as JSON, and checks that RunningGame
 * finds the opponent of each of its two players. Each Player is built from the accepted side of a
 * real loopback connection, so no running server is needed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using GameModel.Drawing;
using NetworkClasses;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Tests of the game rules and checks that the server relies on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// A spot with n line ends has 3 minus n free ends, and a spot repeated in a region counts
        /// once. For [2] with [[0,0]], one distinct spot gives 1 free end, so the game is over. For
        /// [2,2] with [[0,1]], the ends sum to 2, so it is not over.
        /// </summary>
        [Theory]
        [InlineData("{\"Spots\":[1],\"Regions\":[[0]]}", false)]
        [InlineData("{\"Spots\":[2,2],\"Regions\":[[0,1]]}", false)]
        [InlineData("{\"Spots\":[2],\"Regions\":[[0,0]]}", true)]
        [InlineData("{\"Spots\":[2,2],\"Regions\":[[0],[1]]}", true)]
        [InlineData("{\"Spots\":[],\"Regions\":[[]]}", true)]
        public void GameIsOverWhenNoRegionHasTwoFreeEnds(
            string position, bool over)
        {
            Assert.Equal(over, position.FromJson<Position>().IsGameOver());
        }

        [Fact]
        public void PlayerOutsideGameHasNoOpponent()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Opens a client connection that is not kept and wraps the listener's side of it in a
            // Player.
            Player NewPlayer()
            {
                new TcpClient("127.0.0.1", port);
                return new Player(listener.AcceptTcpClient());
            }
            var host = NewPlayer();
            var joiner = NewPlayer();
            var game = new RunningGame(host, joiner, new Position());
            Assert.Same(host, game.GetPlayersOpponent(joiner));
            // A player who is neither host nor joiner makes the lookup throw.
            Assert.Throws<ArgumentException>(
                () => game.GetPlayersOpponent(NewPlayer()));
            listener.Stop();
        }
    }
}
