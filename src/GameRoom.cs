using NetworkClasses;

namespace Server
{
    /// <summary>
    /// A class for storing data relevent to game rooms, such as
    /// game room info and the host player object.
    /// </summary>
    class GameRoom
    {
        /// <summary>
        /// Returns the game room's GameRoomInfo object.
        /// </summary>
        public GameRoomInfo RoomInfo { get; }

        /// <summary>
        /// Returns the Player object of the player hosting the game room.
        /// </summary>
        public Player Host { get; }

        /// <summary>
        /// Initializes the GameRoom instance.
        /// </summary>
        /// <param name="roomInfo">
        /// GameRoomInfo object of the game room.
        /// </param>
        /// <param name="host">
        /// Player object of the host of the game room.
        /// </param>
        public GameRoom(GameRoomInfo roomInfo, Player host)
        {
            // Both values are fixed at construction; the server reads RoomInfo to list the room to
            // clients and Host to start the game when someone joins.
            RoomInfo = roomInfo;
            Host = host;
        }
    }
}
