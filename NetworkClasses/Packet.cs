using System.Text.Json.Serialization;

namespace NetworkClasses
{
    /// <summary>
    /// A packet sent between the server and a game client,
    /// consisting of its kind and an optional message.
    /// </summary>
    public readonly struct Packet
    {
        /// <summary>
        /// Enumeration of all the kinds of packets.
        /// </summary>
        public enum ID
        {
            CommunicationError = 0,
            KeepAlive = 1,
            Identify = 2,
            CurrentRoomList = 3,
            RoomListRequest = 4,
            RoomRegisterRequest = 5,
            RoomRegisterAccepted = 6,
            RoomRegisterReject = 7,
            RoomCloseRequest = 8,
            RoomCloseAccepted = 9,
            RoomCloseReject = 10,
            RoomJoinRequest = 11,
            RoomJoinAccepted = 12,
            RoomJoinReject = 13,
            GameStart = 14,
            Move = 15,
            MoveProhibited = 16,
            PrivateMsgSend = 17,
            PositionUpdate = 18,
            GameOver = 19,
            PlayAgainRequest = 20,
            PlayQuit = 21,
            Quit = 22
        }

        /// <summary>
        /// Returns the kind of the packet.
        /// </summary>
        public ID PacketID { get; }

        /// <summary>
        /// Returns the message carried by the packet, if any.
        /// </summary>
        public string? Message { get; }

        /// <summary>
        /// Initializes a packet without a message.
        /// </summary>
        /// <param name="packetID">The kind of the packet.</param>
        public Packet(ID packetID) : this(packetID, null)
        {
        }

        /// <summary>
        /// Initializes a packet with a message.
        /// </summary>
        /// <param name="packetID">The kind of the packet.</param>
        /// <param name="message">The message carried by the packet.</param>
        [JsonConstructor]
        public Packet(ID packetID, string? message)
        {
            PacketID = packetID;
            Message = message;
        }
    }
}
