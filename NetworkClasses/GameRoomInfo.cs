using GameModel.Drawing;

namespace NetworkClasses
{
    /// <summary>
    /// Information about a game room that clients see in the room list.
    /// </summary>
    public class GameRoomInfo
    {
        /// <summary>
        /// Get or set the name of the game room.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Get or set the user name of the player hosting the game room.
        /// </summary>
        public string? HostUsername { get; set; }

        /// <summary>
        /// Get or set the position the game in the room starts from.
        /// </summary>
        public Position StartingPosition { get; set; } = new Position();
    }
}
