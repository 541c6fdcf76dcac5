using System;
using GameModel.Drawing;
using NetworkClasses;

namespace Server
{
    /// <summary>
    /// A class that provides the functionality of a game
    /// consisting of two players. Makes managing
    /// players between rejoining and disconnecting easier.
    /// </summary>
    class RunningGame
    {
        /// <summary>
        /// Enumeration of the all the posibble game states
        /// a running game can be in.
        /// </summary>
        public enum GameState
        {
            Running = 0,
            GameOver = 1
        }

        /// <summary>
        /// Returns the state the game is currently in.
        /// </summary>
        public GameState State { get; private set; }

        /// <summary>
        /// Returns the player hosting the game.
        /// </summary>
        public Player HostingPlayer { get; }

        /// <summary>
        /// Returns whether the host wants to play again
        /// after game over.
        /// </summary>
        public bool HostingPlayerWantsToPlayAgain { get; private set; }

        /// <summary>
        /// Returns the player that connected to the host's game.
        /// </summary>
        public Player ConnectedPlayer { get; }

        /// <summary>
        /// Returns whether the connected player wants to play again
        /// after game over.
        /// </summary>
        public bool ConnectedPlayerWantsToPlayAgain { get; private set;}

        /// <summary>
        /// Returns whether the game has been canceled.
        /// </summary>
        public bool Canceled { get; private set; }

        /// <summary>
        /// Returns the starting position the game is initialized with.
        /// </summary>
        public Position StartingPosition { get; }

        /// <summary>
        /// Initializes the RunningGame instance.
        /// </summary>
        /// <param name="hostingPlayer">
        /// The player hosting the game.
        /// </param>
        /// <param name="connectedPlayer">
        /// The player that connected to the host's game.
        /// </param>
        /// <param name="startingPosition">
        /// The starting position the game is initialized with.
        /// </param>
        public RunningGame(
            Player hostingPlayer, Player connectedPlayer,
            Position startingPosition)
        {
            StartingPosition = startingPosition;
            // A starting position that is already game over puts the game straight into GameOver,
            // so play-again and quit requests are accepted immediately.
            if (!startingPosition.IsGameOver())
            {
                State = GameState.Running;
            }
            else
            {
                State = GameState.GameOver;
            }

            HostingPlayer = hostingPlayer;
            // Both play-again flags start cleared and are set one at a time by
            // PlayerWantsToPlayAgain.
            HostingPlayerWantsToPlayAgain = false;

            ConnectedPlayer = connectedPlayer;
            ConnectedPlayerWantsToPlayAgain = false;
        }

        /// <summary>
        /// Resets the game so play can continue.
        /// </summary>
        public void PlayAgain()
        {
            // Recomputes the state exactly as the constructor does, so a finished starting
            // position stays in GameOver after a replay.
            if (!StartingPosition.IsGameOver())
            {
                State = GameState.Running;
            }
            else
            {
                State = GameState.GameOver;
            }
            // Cleared so the next game over needs a fresh request from both players.
            HostingPlayerWantsToPlayAgain = false;
            ConnectedPlayerWantsToPlayAgain = false;
        }

        /// <summary>
        /// Marks the game as game over.
        /// </summary>
        public void GameOver()
        {
            State = GameState.GameOver;
        }

        /// <summary>
        /// Cancels the game.
        /// </summary>
        public void Cancel()
        {
            Canceled = true;
        }

        /// <summary>
        /// Marks the given player as wanting to play again after a
        /// game over.
        /// </summary>
        /// <param name="player">The player wanting to play again.</param>
        /// <returns>
        /// Returns whether the other player has already marked had that
        /// they want to play again.
        /// </returns>
        public bool PlayerWantsToPlayAgain(Player player)
        {
            // Any player other than the host is recorded as the connected player; callers pass
            // only one of the two players.
            if (player == HostingPlayer)
            {
                HostingPlayerWantsToPlayAgain = true;
                // Returns true only for the second of the two requests, which tells the caller to
                // restart the game.
                return ConnectedPlayerWantsToPlayAgain;
            }
            else
            {
                ConnectedPlayerWantsToPlayAgain = true;
                return HostingPlayerWantsToPlayAgain;
            }
        }

        /// <summary>
        /// Disconnects a player from the game.
        /// </summary>
        /// <param name="player">The player to be disconnected.</param>
        public void DisconnectPlayer(Player player)
        {
            // Cancel first, so handlers that later take this game's lock see Canceled and relay
            // nothing more.
            Cancel();

            // Both players are detached, so later packets from the opponent find no game.
            player.PlayedGame = null;
            Player otherPlayer = GetPlayersOpponent(player);
            otherPlayer.PlayedGame = null;
            try
            {
                // The opponent is told the game ended; a failed send is ignored because that
                // player may already be gone.
                otherPlayer.SendPacket(new Packet(Packet.ID.Quit));
            }
            catch  // Ignore if disconnected
            {}
        }

        /// <summary>
        /// Get's the given player's opponent in the game.
        /// </summary>
        /// <param name="player">
        /// The player connected to the game to get the opponent of.
        /// </param>
        /// <returns>The player's opponnent.</returns>
        public Player GetPlayersOpponent(Player player)
        {
            if (player == HostingPlayer)
            {
                return ConnectedPlayer;
            }
            else if (player == ConnectedPlayer)
            {
                return HostingPlayer;
            }
            else
            {
                // Thrown for a player in neither seat; callers pass only players whose PlayedGame
                // is this game.
                throw new ArgumentException(
                    "Given player is not inside the game.");
            }
        }
    }
}
