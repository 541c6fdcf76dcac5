using System.IO;
using System.Net;
using System.Net.Sockets;
using NetworkClasses;
using Xunit;
using static NetworkClasses.Packet;

namespace Server.Tests
{
    /// <summary>
    /// A game client talking to the server as clients do: one JSON line
    /// per packet.
    /// </summary>
    class GameClient
    {
        /// <summary>
        /// The connection to the server.
        /// </summary>
        public TcpClient Client { get; }

        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>
        /// Connects to the server and reads its greeting.
        /// </summary>
        /// <param name="port">Port the server listens on.</param>
        public GameClient(int port)
        {
            Client = new TcpClient(IPAddress.Loopback.ToString(), port)
            {
                ReceiveTimeout = 15000
            };
            reader = new StreamReader(Client.GetStream());
            writer = new StreamWriter(Client.GetStream()) { NewLine = "\n" };
            Assert.Equal(ID.Identify, Receive().PacketID);
            Assert.Equal(ID.CurrentRoomList, Receive().PacketID);
        }

        /// <summary>
        /// Returns a free local port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sends a packet to the server.
        /// </summary>
        public void Send(ID id, string? message = null)
        {
            writer.WriteLine(new Packet(id, message).ToJson());
            writer.Flush();
        }

        /// <summary>
        /// Reads one line from the server: null once it closed.
        /// </summary>
        public string? ReadLine()
        {
            try
            {
                return reader.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Receives the next packet from the server.
        /// </summary>
        public Packet Receive()
        {
            string? line = ReadLine();
            Assert.NotNull(line);
            return line.FromJson<Packet>();
        }

        /// <summary>
        /// Receives the next packet and checks its kind and message.
        /// </summary>
        public void Expect(ID id, string? message = null)
        {
            Packet packet = Receive();
            Assert.Equal(id, packet.PacketID);
            Assert.Equal(message, packet.Message);
        }

        /// <summary>
        /// Waits until the server has dealt with every packet sent so far,
        /// and checks that it sent nothing else in the meantime.
        /// </summary>
        public void Sync()
        {
            Send(ID.KeepAlive);
            Expect(ID.KeepAlive);
        }
    }
}
