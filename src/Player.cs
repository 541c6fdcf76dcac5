using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using NetworkClasses;
using static NetworkClasses.Packet;

namespace Server
{
    /// <summary>
    /// Facade class that a for a client connected to the server,
    /// allowing the server to communicate with it.
    /// </summary>
    class Player
    {
        /// <summary>
        /// Returns the time when the last packet was received from the client.
        /// </summary>
        private DateTime lastReceivedPacketTime;

        /// <summary>
        /// Guards lastReceivedPacketTime, which the listening task writes while the server loop
        /// reads it in IsDisconnected.
        /// </summary>
        private readonly object lastReceivedPacketTimeLock = new object();
        private readonly NetworkStream networkStream;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>
        /// Get or set the game room hosted by the player.
        /// </summary>
        public GameRoom HostedGameRoom { get; set; }

        /// <summary>
        /// Get or set the game played by the player.
        /// </summary>
        public RunningGame PlayedGame { get; set; }

        /// <summary>
        /// Returns the client object used to send and receive packets from.
        /// </summary>
        public TcpClient Client { get; }

        /// <summary>
        /// Returns whether the client is disconnecting from the server.
        /// </summary>
        public bool Closed { get; private set; }

        /// <summary>
        /// Initializes the Player instance.
        /// </summary>
        /// <param name="client">
        /// Client object through which the server can
        /// communicate with the player this instance represents.
        /// </param>
        public Player(TcpClient client)
        {
            Client = client;
            Closed = false;
            networkStream = Client.GetStream();
            reader = new StreamReader(networkStream);
            // Each packet ends with a single line feed, whatever the platform's default newline
            // is.
            writer = new StreamWriter(networkStream) { NewLine = "\n"};
            // Starts the timeout clock at connection time, so a new player is not counted as
            // disconnected before sending anything.
            lastReceivedPacketTime = DateTime.Now;
        }

        /// <summary>
        /// Sends the packet over the network to the player.
        /// </summary>
        /// <param name="packet">The packet to send.</param>
        public void SendPacket(Packet packet)
        {
            // Serializes writes from different tasks, so two packets never interleave on the
            // stream.
            lock (Client)
            {
                writer.WriteLine(packet.ToJson());
                writer.Flush();
            }
        }

        /// <summary>
        /// Waits for the player to send a packet and returns it as a result.
        /// </summary>
        /// <returns>Returns the received packet.</returns>
        public async Task<Packet?> ReceivePacketAsync()
        {
            string? json = await reader.ReadLineAsync();
            // A null line means the stream ended; the caller treats that as a disconnect, and the
            // receive time is left unchanged.
            if (json == null)
            {
                return null;
            }
            lock (lastReceivedPacketTimeLock)
            {
                lastReceivedPacketTime = DateTime.Now;
            }
            return json.FromJson<Packet>();
        }

        /// <summary>
        /// Checks whether the player has disconnected from
        /// the server.
        /// </summary>
        /// <returns>
        /// Returns whether the player is disconnected or not.
        /// </returns>
        public bool IsDisconnected()
        {
            double elapsedTimeSinceLastPacket;
            lock (lastReceivedPacketTimeLock)
            {
                elapsedTimeSinceLastPacket =
                    (DateTime.Now - lastReceivedPacketTime).TotalMilliseconds;
            }

            // More than 9000 ms without any packet counts as disconnected; every received packet,
            // including KeepAlive, resets this timer.
            return elapsedTimeSinceLastPacket > 9000;
        }

        /// <summary>
        /// Disconnects the player from the server.
        /// </summary>
        public void Close()
        {
            // Set first, so handlers that check Closed stop acting on this player.
            Closed = true;
            Server.Log(Client, "Disconnected");
            if (Client.Connected)
            {
                Client.GetStream().Close();
            }
            Client.Close();
        }
    }
}
