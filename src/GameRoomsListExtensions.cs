using System.Collections.Generic;
using NetworkClasses;

namespace Server
{
    /// <summary>
    /// Extension class for deriving information from a list of
    /// active game rooms.
    /// </summary>
    static class GameRoomsListExtensions
    {
        /// <summary>
        /// Derives the name and hosting player's username from each game room
        /// and stores it in a new list.
        /// </summary>
        /// <param name="gameRoomList">
        /// List of active game rooms.
        /// </param>
        /// <returns>
        /// A new list storing the name of each game room and
        /// the player hosting it.
        /// </returns>
        public static List<GameRoomInfo> ToInfo(
            this List<GameRoom> gameRoomList)
        {
            // Capacity is preset because exactly one entry is added per room; an empty room list
            // yields an empty list.
            List<GameRoomInfo> gameRoomInfos =
                new List<GameRoomInfo>(gameRoomList.Count);
            // Entries keep the list order, which is the order rooms were registered.
            foreach (GameRoom gameRoom in gameRoomList)
            {
                gameRoomInfos.Add(gameRoom.RoomInfo);
            }
            return gameRoomInfos;
        }
    }
}
