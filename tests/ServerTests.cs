/*
 * Each test starts a real Server on its own free loopback port and talks to it through GameClient
 * connections. The constructor runs Server.Run on a background thread and waits until the port
 * accepts connections, and Dispose shuts the server down. Helpers build room and move JSON,
 * register and join rooms, and use KeepAlive round trips to prove that a packet caused no other
 * packet. The facts cover greeting and logging, keep-alive timeouts, rooms, relaying game packets,
 * play-again and quit rules, and packets of the wrong kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameModel.Drawing;
using NetworkClasses;
using Xunit;
using static NetworkClasses.Packet;

namespace Server.Tests
{
    /// <summary>
    /// Tests of what the server does for its clients, each against a
    /// server of its own on a free local port, run as Program.Main runs it.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// A starting position that allows moves.
        /// </summary>
        private static readonly Position Open = new Position
        {
            Spots = { 0, 0 },
            Regions = { new List<int> { 0, 1 } }
        };

        /// <summary>
        /// A position that allows no move.
        /// </summary>
        private static readonly Position Over = new Position
        {
            Spots = { 3, 3 },
            Regions = { new List<int> { 0, 1 } }
        };

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own port and server.
        /// </summary>
        private readonly int port = GameClient.FreePort();
        private readonly Server server;
        private readonly Thread thread;

        /// <summary>
        /// Starts the server on a background thread.
        /// </summary>
        public ServerTests()
        {
            server = new Server(port);
            // A background thread cannot keep the test process alive if Run never returns.
            thread = new Thread(server.Run) { IsBackground = true };
            thread.Start();
            // Polls by connecting for at most 5000 ms. Each probe closes at once, so the server
            // sees a client that connects and leaves. If the wait times out, the tests go on and
            // fail on their own connections.
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 5000);
        }

        /// <summary>
        /// Shuts the server down.
        /// </summary>
        public void Dispose()
        {
            // In ShutdownClosesEveryConnection, this is the second Shutdown call.
            server.Shutdown();
            // The bounded Join keeps a server that does not stop from hanging the test run.
            thread.Join(5000);
        }

        /// <summary>
        /// Returns the JSON of a game room.
        /// </summary>
        private static string Room(string name, Position? position = null)
        {
            // The host name is always "host", which RoomListRequestGetsRegisteredRooms reads back.
            return new GameRoomInfo
            {
                Name = name,
                HostUsername = "host",
                StartingPosition = position ?? Open
            }.ToJson();
        }

        /// <summary>
        /// Returns the JSON of a move that leaves the given position.
        /// </summary>
        private static string Move(Position position)
        {
            // The nested initializer sets RedrawnPosition on the RedrawingInfo that PlayersMove
            // already creates.
            return new PlayersMove
            {
                RedrawingInfo = { RedrawnPosition = position }
            }.ToJson();
        }

        /// <summary>
        /// Connects a client that registers a room.
        /// </summary>
        private GameClient Host(string name, Position? start = null)
        {
            // The GameClient constructor has already read the Identify and room-list greeting.
            var host = new GameClient(port);
            host.Send(ID.RoomRegisterRequest, Room(name, start));
            host.Expect(ID.RoomRegisterAccepted);
            return host;
        }

        /// <summary>
        /// Registers a room and joins it: returns both players.
        /// </summary>
        private (GameClient, GameClient) StartGame(Position? start = null)
        {
            var host = Host("Room", start);
            var joiner = new GameClient(port);
            // The joiner sends the same starting position. A different one is rejected, as
            // JoinNeedsNameAndStartingPosition shows.
            joiner.Send(ID.RoomJoinRequest, Room("Room", start));
            joiner.Expect(ID.RoomJoinAccepted);
            host.Expect(ID.GameStart);
            return (host, joiner);
        }

        /// <summary>
        /// Checks that neither player got a packet from what they sent.
        /// </summary>
        private static void Quiet(GameClient first, GameClient second)
        {
            // Each Sync fails if another packet arrives before the KeepAlive echo. Syncing the
            // first client again catches packets sent to it while the server handled the second
            // client's packets.
            first.Sync();
            second.Sync();
            first.Sync();
        }

        /// <summary>
        /// Both players ask to play again.
        /// </summary>
        private static void BothAskToPlayAgain(
            GameClient host, GameClient joiner)
        {
            host.Send(ID.PlayAgainRequest);
            joiner.Send(ID.PlayAgainRequest);
        }

        [Fact]
        public void ShutdownClosesEveryConnection()
        {
            // The greeting was already read, so null here means the server closed the connection,
            // and Run must return for Join to succeed.
            var client = new GameClient(port);
            server.Shutdown();
            Assert.Null(client.ReadLine());
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void GreetsNewClientAndLogsItsPackets()
        {
            // Captures the console, where the server writes its log, and restores it in finally.
            var log = new StringWriter();
            string source;
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                var client = new TcpClient("127.0.0.1", port);
                var local = (IPEndPoint)client.Client.LocalEndPoint!;
                // Log entries carry the client's local port, so this prefix picks out this
                // connection's lines from those of other clients, such as the constructor's probe.
                source = $":{local.Port}> ";
                var reader = new StreamReader(client.GetStream());
                // The raw greeting is Identify (2) with a null message, then CurrentRoomList (3)
                // with an empty array.
                Assert.Equal(
                    "{\"PacketID\":2,\"Message\":null}", reader.ReadLine());
                Assert.Equal(
                    "{\"PacketID\":3,\"Message\":\"[]\"}", reader.ReadLine());
                var writer = new StreamWriter(client.GetStream());
                // Sends KeepAlive (1) and RoomListRequest (4) in one write as two lines, with no
                // Message property.
                writer.Write("{\"PacketID\":1}\n{\"PacketID\":4}\n");
                writer.Flush();
                // Reading both replies proves both packets were handled before the close.
                reader.ReadLine();
                reader.ReadLine();
                client.Close();
                // Waits for the disconnect entry, since the server logs on its own thread.
                SpinWait.SpinUntil(
                    () => log.ToString().Contains(source + "Disconnected"),
                    5000);
            }
            finally
            {
                Console.SetOut(console);
            }
            string text = log.ToString();
            Assert.Matches(
                @"\(\d.+\) \S*127\.0\.0\.1\S*" + source + @"Connected\.",
                text);
            Assert.Contains(source + "RoomListRequest.", text);
            Assert.Contains(source + "Disconnected.", text);
            // KeepAlive is expected to be left out of the log, while RoomListRequest is logged.
            Assert.DoesNotContain("KeepAlive", text);
        }

        [Fact]
        public void KeepAliveIsAnsweredAndSilentPlayerIsDropped()
        {
            var (host, joiner) = StartGame();
            host.Sync();
            // Only the joiner sends KeepAlive, six times over 12 seconds. The silent host is
            // expected to be dropped within that time.
            for (int second = 0; second < 12; second += 2)
            {
                Thread.Sleep(2000);
                joiner.Send(ID.KeepAlive);
            }
            Assert.Null(host.ReadLine());
            var received = new List<ID>();
            // The joiner expects six KeepAlive echoes and one Quit. They are not checked in order,
            // because the host can be dropped between any two echoes.
            for (int packet = 0; packet < 7; packet++)
            {
                received.Add(joiner.Receive().PacketID);
            }
            Assert.Equal(6, received.FindAll(id => id == ID.KeepAlive).Count);
            Assert.Contains(ID.Quit, received);
        }

        [Fact]
        public void RoomListRequestGetsRegisteredRooms()
        {
            var host = Host("Room");
            var client = new GameClient(port);
            client.Send(ID.RoomListRequest);
            Packet list = client.Receive();
            Assert.Equal(ID.CurrentRoomList, list.PacketID);
            var rooms = list.Message!.FromJson<List<GameRoomInfo>>();
            // Assert.Single returns the only room, so exactly one room must be listed.
            Assert.Equal("Room", Assert.Single(rooms).Name);
            Assert.Equal("host", rooms[0].HostUsername);
        }

        [Fact]
        public void RegisterRejectsTakenNameAndSecondRoom()
        {
            var host = Host("Room");
            host.Send(ID.RoomRegisterRequest, Room("Other"));
            host.Expect(
                ID.RoomRegisterReject, "You are already hosting a room");
            var other = new GameClient(port);
            // "ROOM" differs from "Room" only in case, so name clashes are expected to ignore
            // case.
            other.Send(ID.RoomRegisterRequest, Room("ROOM"));
            other.Expect(
                ID.RoomRegisterReject, "The room name already exists");
        }

        [Fact]
        public void CloseRemovesHostedRoomOnly()
        {
            var host = new GameClient(port);
            host.Send(ID.RoomCloseRequest);
            // A close before registering is rejected. The later room list shows that the accepted
            // close removed the room.
            host.Expect(ID.RoomCloseReject, "You are hosting no game room");
            host.Send(ID.RoomRegisterRequest, Room("Room"));
            host.Expect(ID.RoomRegisterAccepted);
            host.Send(ID.RoomCloseRequest);
            host.Expect(ID.RoomCloseAccepted);
            host.Send(ID.RoomListRequest);
            host.Expect(ID.CurrentRoomList, "[]");
        }

        [Fact]
        public void JoinNeedsNameAndStartingPosition()
        {
            var host = Host("Room");
            // The joiner hosts a room of its own. Joining still works, and afterwards neither room
            // is listed.
            var joiner = Host("Mine");
            joiner.Send(ID.RoomJoinRequest, Room("Nope"));
            joiner.Expect(ID.RoomJoinReject, "Given room does not exist");
            // The right name with a different starting position gets the same reject as an unknown
            // name.
            joiner.Send(ID.RoomJoinRequest, Room("Room", Over));
            joiner.Expect(ID.RoomJoinReject, "Given room does not exist");
            joiner.Send(ID.RoomJoinRequest, Room("Room"));
            joiner.Expect(ID.RoomJoinAccepted);
            host.Expect(ID.GameStart);
            joiner.Send(ID.RoomListRequest);
            joiner.Expect(ID.CurrentRoomList, "[]");
        }

        [Fact]
        public void MovesAndMessagesReachOpponent()
        {
            var (host, joiner) = StartGame();
            // Move and MoveProhibited messages are relayed to the opponent unchanged.
            host.Send(ID.Move, "move");
            joiner.Expect(ID.Move, "move");
            host.Send(ID.MoveProhibited, "prohibited");
            joiner.Expect(ID.MoveProhibited, "prohibited");
            joiner.Send(ID.PrivateMsgSend, "hello");
            host.Expect(ID.PrivateMsgSend, "hello");
        }

        [Fact]
        public void PositionUpdateReachesOpponentAndEndsGameWithNoMove()
        {
            var (host, joiner) = StartGame();
            // After a position that still allows moves, play-again requests are expected to get no
            // answer. After Over, the pair is answered to both players, and a further pair again
            // gets nothing.
            host.Send(ID.PositionUpdate, Move(Open));
            joiner.Expect(ID.PositionUpdate, Move(Open));
            BothAskToPlayAgain(host, joiner);
            Quiet(host, joiner);
            joiner.Send(ID.PositionUpdate, Move(Over));
            host.Expect(ID.PositionUpdate, Move(Over));
            BothAskToPlayAgain(host, joiner);
            host.Expect(ID.PlayAgainRequest);
            joiner.Expect(ID.PlayAgainRequest);
            BothAskToPlayAgain(host, joiner);
            Quiet(host, joiner);
        }

        [Fact]
        public void PlayAgainNeedsBothPlayers()
        {
            // Starting from Over, the game is over before any move. One request alone gets no
            // answer. After both requests, each player gets PlayAgainRequest, and the next pair is
            // answered too.
            var (host, joiner) = StartGame(Over);
            host.Send(ID.PlayAgainRequest);
            Quiet(host, joiner);
            joiner.Send(ID.PlayAgainRequest);
            host.Expect(ID.PlayAgainRequest);
            joiner.Expect(ID.PlayAgainRequest);
            BothAskToPlayAgain(host, joiner);
            host.Expect(ID.PlayAgainRequest);
            joiner.Expect(ID.PlayAgainRequest);
        }

        [Fact]
        public void GameOverReachesOpponentAndPlayQuitEndsGame()
        {
            var (host, joiner) = StartGame();
            // PlayQuit before the game is over is expected to be ignored. After GameOver is
            // relayed, PlayQuit reaches both players and ends the game, so a later Move reaches
            // nobody.
            host.Send(ID.PlayQuit);
            Quiet(host, joiner);
            host.Send(ID.GameOver);
            joiner.Expect(ID.GameOver);
            joiner.Send(ID.PlayQuit);
            host.Expect(ID.PlayQuit);
            joiner.Expect(ID.PlayQuit);
            host.Send(ID.Move, "move");
            Quiet(host, joiner);
        }

        [Fact]
        public void LeavingPlayerQuitsGameAndRemovesRoom()
        {
            var (host, joiner) = StartGame();
            // Closing the joiner's socket is expected to send Quit to the host. The room list is
            // polled because the room of the host that left is removed some time after it
            // disconnects.
            joiner.Client.Close();
            host.Expect(ID.Quit);
            Host("Other").Client.Close();
            Assert.True(SpinWait.SpinUntil(() =>
            {
                host.Send(ID.RoomListRequest);
                return host.Receive().Message == "[]";
            }, 5000));
        }

        [Fact]
        public void PacketOfWrongKindClosesConnection()
        {
            var client = new GameClient(port);
            // Identify is a packet the server sends, so sending it earns a CommunicationError with
            // a reason and then a disconnect. A CommunicationError from a client closes the
            // connection without a reply.
            client.Send(ID.Identify);
            client.Expect(
                ID.CommunicationError,
                "Server does not accept packets of this kind");
            Assert.Null(client.ReadLine());
            var other = new GameClient(port);
            other.Send(ID.CommunicationError);
            Assert.Null(other.ReadLine());
        }
    }
}
