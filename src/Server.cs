using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GameModel.Drawing;
using NetworkClasses;
using static NetworkClasses.Packet;

namespace Server
{
    /// <summary>
    /// A class providing the functionality of a server
    /// capable of hosting game rooms and creating games
    /// for players over the network that want to play.
    /// </summary>
    class Server
    {
        /// <summary>
        /// Listens for the connections of new players. If a
        /// new sonnection is established, the correspoding
        /// task will complete and return the connection.
        /// </summary>
        private readonly TcpListener listener;

        /// <summary>
        /// Tasks that will return a client object
        /// which periodically checks for new incomming connections.
        /// If a connection has been established, the task is
        /// completed and the client object, through which to
        /// communicate with the connected player, is returned.
        /// The connected player is then added to the list of
        /// existing players.
        /// </summary>
        private readonly List<Task<TcpClient>> connectingTasks =
            new List<Task<TcpClient>>();

        /// <summary>
        /// Tasks that listen for new packets from the player and deals
        /// with them accordingly. Completes when the player
        /// disconnects or the server shuts down.
        /// </summary>
        private readonly List<Task> listeningTasks = new List<Task> ();

        /// <summary>
        /// Lock objects used while disconnecting to prevent
        /// any other thread trying to do something before
        /// the disconnection ends.
        /// </summary>
        private readonly List<object> disconnectLocks = new List<object>();

        /// <summary>
        /// List of the currently connected players.
        /// </summary>
        private readonly List<Player> players = new List<Player>();

        /// <summary>
        /// List of the currently registered game rooms.
        /// </summary>
        private readonly List<GameRoom> gameRooms = new List<GameRoom>();

        /// <summary>
        /// Returns whether the server is currently running.
        /// </summary>
        private volatile bool running;

        /// <summary>
        /// Initializes the server instance.
        /// </summary>
        /// <param name="port">
        /// Port on which the server will listen for new connections.
        /// </param>
        public Server(int port)
        {
            listener = new TcpListener(IPAddress.IPv6Any, port);
            // With IPv6Only turned off, the IPv6Any listener is one dual-mode socket that accepts
            // both IPv4 and IPv6 clients.
            listener.Server.SetSocketOption(
                SocketOptionLevel.IPv6,
                SocketOptionName.IPv6Only,
                false);

            running = false;
        }

        /// <summary>
        /// Shutdowns the server.
        /// </summary>
        public void Shutdown()
        {
            // Only clears the flag; Run sees it on its next loop pass and does the actual
            // shutdown, so repeated Ctrl-C presses print the message once.
            if (running is true)
            {
                running = false;
                Console.WriteLine("Shutting down the server...");
            }
        }

        /// <summary>
        /// Deals with incomming connections and received packets.
        /// </summary>
        public void Run()
        {
            // Announce the server start
            Console.WriteLine("Starting the server...");
            Console.WriteLine(
                "Press Ctrl-C to shutdown the server at any time.");

            // Start the server
            listener.Start();
            running = true;
            Console.WriteLine("Waiting for incommming connections...\n");

            int connectingTasksIndex;
            int listeningTasksIndex;
            Task[] currentConnectingTasks;
            // Single-threaded polling loop: each pass accepts connections, registers new players
            // and removes finished or timed-out ones, and each wait is capped at about 10 ms so a
            // shutdown request is noticed quickly.
            while (running is true)
            {
                // Look for new connections
                if (listener.Pending())
                {
                    // An accept task is started only when a connection is already waiting.
                    connectingTasks.Add(HandleNewConnectionAsync());
                }

                // Wait for tasks to complete
                currentConnectingTasks = connectingTasks.ToArray();
                // A value of -1 means no accept finished within 10 ms.
                connectingTasksIndex = Task.WaitAny(
                    currentConnectingTasks, /*ms*/ 10);

                // If a connection has been established, add the new player
                if (connectingTasksIndex != -1)
                {
                    Task<TcpClient> connectingTask =
                        connectingTasks[connectingTasksIndex];
                    // A faulted or canceled accept produces no player, but its task is still
                    // removed below.
                    if (connectingTask.IsCompletedSuccessfully)
                    {
                        var newPlayer = new Player(connectingTask.Result);
                        // players, disconnectLocks and listeningTasks are appended together, so
                        // one index refers to the same player in all three lists; CloseConnection
                        // removes entries by that shared index.
                        players.Add(newPlayer);

                        var disconnectLock = new object();
                        disconnectLocks.Add(disconnectLock);

                        listeningTasks.Add(
                            ListenAsync(newPlayer, disconnectLock));
                    }
                    // connectingTasks keeps only accepts that are still in progress.
                    connectingTasks.RemoveAt(connectingTasksIndex);
                }

                // Process any signals received from players
                listeningTasksIndex = Task.WaitAny(
                    listeningTasks.ToArray(), /*ms*/ 10);

                // Close connections
                if (listeningTasksIndex != -1)
                {
                    // A finished listening task means that player's stream closed, an error or
                    // unknown packet arrived, or shutdown began; its index matches the player's
                    // index in players.
                    CloseConnection(listeningTasksIndex);
                }
                // Iterates a copy because CloseConnection removes entries from players.
                foreach (Player player in players.ToArray())
                {
                    // Catches clients that stay connected but send nothing, not even KeepAlive,
                    // for more than 9 seconds.
                    if (player.IsDisconnected())
                    {
                        CloseConnection(player);
                    }
                }

                // A short sleep keeps the loop from spinning when there is no work.
                Thread.Sleep(10);
            }

            // Finishing
            currentConnectingTasks = connectingTasks.ToArray();
            // In-flight accepts get up to one second; those that finish are wrapped only to be
            // closed and never join players.
            Task.WaitAll(currentConnectingTasks, /*ms*/ 1000);
            foreach (Task<TcpClient> connectingTask in connectingTasks)
            {
                if (connectingTask.IsCompletedSuccessfully)
                {
                    new Player(connectingTask.Result).Close();
                }
            }
            // A listening task checks running only after its next packet, so each gets up to one
            // second to exit before players are closed.
            Task.WaitAll(listeningTasks.ToArray(), /*ms*/ 1000);
            foreach (Player player in players.ToArray())   // Close any player
                                                           //connections
            {
                // Goes through CloseConnection, so hosted rooms and running games are torn down as
                // well.
                CloseConnection(player);
            }
            listener.Stop();

            Console.WriteLine("The server has been shut down.");
        }

        /// <summary>
        /// Logs a message to the console along with the timestamp of when
        /// it happened and the source of the event.
        /// </summary>
        /// <param name="client">
        /// The source of the event to log.
        /// </param>
        /// <param name="message">
        /// A description of the event to log.
        /// </param>
        public static void Log(TcpClient client, string message)
        {
            // Timestamps use the German culture's general date-time pattern, so the log format is
            // the same on every host.
            Console.WriteLine(
                $"({DateTime.Now.ToString(@"G", CultureInfo.CreateSpecificCulture("de-DE"))}) " +
                $"{client.Client.RemoteEndPoint}> " +
                $"{message}.");
        }

        /// <summary>
        /// Accepts the connection from a new player.
        /// </summary>
        /// <returns>The client object to communicate with the player.</returns>
        private async Task<TcpClient> HandleNewConnectionAsync()
        {
            // Logs only after the accept succeeds, when the remote endpoint is known.
            TcpClient client = await listener.AcceptTcpClientAsync();
            Log(client, "Connected");
            return client;
        }

        /// <summary>
        /// Listens for signals sent by the player and deals
        /// with them accordingly.
        /// </summary>
        /// <param name="player">
        /// The player object of the player to be listened to.
        /// </param>
        /// <param name="disconnectLock">
        /// The lock object used while disconnecting the player.
        /// </param>
        private async Task ListenAsync(Player player, object disconnectLock)
        {
            // Idenify to the player and send already existing game rooms
            player.SendPacket(new Packet(ID.Identify));
            // Held so no other handler adds or removes rooms while the list is serialized and
            // sent.
            lock (gameRooms)
            {
                player.SendPacket(new Packet(
                    ID.CurrentRoomList,
                    gameRooms.ToInfo().ToJson()));
            }

            // Deal with the packets sent by the player
            Task<Packet?> receivingTask = player.ReceivePacketAsync();
            Packet? maybePacket;
            do
            {
                // Checked before each await; after shutdown the loop ends on its next pass without
                // processing more packets.
                if (running is false)
                {
                    break;
                }

                maybePacket = await receivingTask;
                // The next read starts as soon as a packet arrives and before it is processed; at
                // most one read is pending on the reader at any time.
                receivingTask = player.ReceivePacketAsync();
                // Ending the task lets Run close this connection.
                if (maybePacket == null)    // Player has disconnected
                {
                    break;
                }
            } while (
                ProcessReceivedPacket(
                    player, maybePacket.Value, disconnectLock)
                is false
            );
        }

        /// <summary>
        /// Processes a packet received from a player and responds
        /// accordingly.
        /// </summary>
        /// <param name="packet">The received packet.</param>
        /// <param name="disconnectLock">
        /// The player's disconnect lock to prevent simultaneous
        /// disconnecting.
        /// </param>
        /// <returns>
        /// Returns whether the function is done processing
        /// packets or not.
        /// </returns>
        private bool ProcessReceivedPacket(
            Player player, Packet packet, object disconnectLock)
        {
            // KeepAlive is left out of the log so routine keep-alive traffic does not flood it.
            if (packet.PacketID != ID.KeepAlive)
            {
                Log(player.Client, packet.PacketID.ToString(@"g"));
            }

            // Held for the whole packet, so CloseConnection, which takes every player's disconnect
            // lock, cannot tear down state while the packet is handled.
            lock (disconnectLock)
            {
                switch (packet.PacketID)
                {
                    case ID.CommunicationError:     // Communication error
                        // Returning true ends ListenAsync, which makes Run close this player's
                        // connection.
                        return true;
                    // The echo shows the client the server is alive; receiving the packet already
                    // reset this player's timeout.
                    case ID.KeepAlive:              // Keep-Alive - send back
                        // Keep-Alive packet
                        player.SendPacket(new Packet(ID.KeepAlive));
                        break;
                    case ID.RoomListRequest:        // Request for list of rooms
                        lock (gameRooms)
                        {
                            player.SendPacket(new Packet(
                                ID.CurrentRoomList,
                                gameRooms.ToInfo().ToJson()));
                        }
                        break;
                    case ID.RoomCloseRequest:       // Request for game room
                        {                               // closure
                            Packet returnPacket;
                            // gameRooms is taken before player, the same order the register and
                            // join handlers use.
                            lock (gameRooms)
                            {
                                lock (player)
                                {
                                    // A player that is already being closed gets no answer, and
                                    // its listener ends.
                                    if (player.Closed)
                                    {
                                        return true;
                                    }

                                    if (player.HostedGameRoom != null)
                                    {
                                        gameRooms.Remove(
                                            player.HostedGameRoom);
                                        player.HostedGameRoom = null;
                                        returnPacket = new Packet(
                                            ID.RoomCloseAccepted);
                                    }
                                    else
                                    {
                                        returnPacket = new Packet(
                                            ID.RoomCloseReject,
                                            "You are hosting no game room");
                                    }
                                }
                            }
                            // Sent after the locks are released, so a slow client does not hold up
                            // other room requests.
                            player.SendPacket(returnPacket);
                            break;
                        }
                    case ID.RoomRegisterRequest:    // Request for a new game
                                                    // room registration
                        {
                            // The null-forgiving operator only silences the nullable warning; a
                            // register request is expected to carry room info.
                            var roomInfo =
                                packet.Message!.FromJson<GameRoomInfo>();

                            Packet returnPacket;
                            lock (gameRooms)
                            {
                                lock (player)
                                {
                                    if (player.Closed)
                                    {
                                        return true;
                                    }

                                    // Room names must be unique ignoring case; for example "Lobby"
                                    // and "LOBBY" clash.
                                    if (
                                        gameRooms.Any(
                                            room => room.RoomInfo.Name
                                            .Equals(
                                                roomInfo.Name,
                                                StringComparison
                                                .OrdinalIgnoreCase))
                                        is false
                                    )
                                    {
                                        // One room per host; the name check runs first, so a
                                        // duplicate name is reported even to a player who already
                                        // hosts a room.
                                        if (player.HostedGameRoom == null)
                                        {
                                            var room = new GameRoom(
                                                roomInfo, player);
                                            player.HostedGameRoom = room;
                                            gameRooms.Add(room);
                                            returnPacket = new Packet(
                                                ID.RoomRegisterAccepted);
                                        }
                                        else
                                        {
                                            returnPacket = new Packet(
                                                ID.RoomRegisterReject,
                                                "You are already hosting" +
                                                " a room");
                                        }
                                    }
                                    else
                                    {
                                        returnPacket = new Packet(
                                            ID.RoomRegisterReject,
                                            "The room name already exists");
                                    }
                                }
                            }
                            player.SendPacket(returnPacket);
                            break;
                        }
                    case ID.RoomJoinRequest:    // Request for joining a game
                                                // room
                        {
                            var roomInfo
                                = packet.Message!.FromJson<GameRoomInfo>();
                            string roomName = roomInfo.Name;

                            lock (gameRooms)
                            {
                                if (player.Closed)
                                {
                                    return true;
                                }

                                // Unlike registration, joining matches the name case-sensitively
                                // and also requires the same starting position, compared by its
                                // JSON form.
                                int roomIndex = gameRooms.FindIndex(
                                    room => (
                                        room.RoomInfo.Name.Equals(
                                            roomName) &&
                                        room.RoomInfo.StartingPosition.ToJson()
                                        .Equals(
                                            roomInfo.StartingPosition.ToJson()))
                                    );
                                if (roomIndex != -1)
                                {
                                    GameRoom room = gameRooms[roomIndex];
                                    // The room leaves the list before the game starts, so no
                                    // second player can join it.
                                    gameRooms.RemoveAt(roomIndex);

                                    Player host = room.Host;

                                    var game = new RunningGame(
                                        host, player,
                                        room.RoomInfo.StartingPosition);

                                    // The game lock and both player locks are held while the two
                                    // players are paired, so neither sees only half of the
                                    // pairing.
                                    lock (game)
                                    {
                                        lock (player)
                                        {
                                            lock (host)
                                            {
                                                player.PlayedGame = game;
                                                // Any room the joining player was hosting is
                                                // withdrawn, because that player is now in a game.
                                                gameRooms.Remove(
                                                    player.HostedGameRoom);
                                                player.HostedGameRoom = null;
                                                host.HostedGameRoom = null;
                                                host.PlayedGame = game;

                                                // The joiner gets RoomJoinAccepted and the host gets
                                                // GameStart; from now on both route packets through
                                                // the same RunningGame.
                                                player.SendPacket(new Packet(
                                                    ID.RoomJoinAccepted));
                                                host.SendPacket(new Packet(
                                                    ID.GameStart));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    player.SendPacket(new Packet(
                                        ID.RoomJoinReject,
                                        "Given room does not exist"));
                                }
                            }
                            break;
                        }
                    case ID.Move:           // Player has made a move
                    case ID.MoveProhibited: // Player has made a prohibited move
                    case ID.PrivateMsgSend: // Player wants to send a private
                                            // message to the opponent
                        {
                            RunningGame game;
                            // PlayedGame is read under the player lock and the game lock is taken
                            // afterwards, so a disconnect can cancel the game in between; Canceled
                            // is checked again below.
                            lock (player)
                            {
                                game = player.PlayedGame;
                            }

                            if (game != null)
                            {
                                lock (game)
                                {
                                    // A canceled game relays nothing, so packets that arrive after
                                    // a quit or disconnect are dropped without a reply.
                                    if (game.Canceled)
                                    {
                                        break;
                                    }

                                    Player opponent =
                                        game.GetPlayersOpponent(player);
                                    // Relayed unchanged; the server does not inspect moves or
                                    // messages.
                                    opponent.SendPacket(packet);
                                }
                            }
                            break;
                        }
                    case ID.PositionUpdate: // Player has updated the position
                        {
                            RunningGame game;
                            lock (player)
                            {
                                game = player.PlayedGame;
                            }

                            if (game != null)
                            {
                                lock (game)
                                {
                                    if (game.Canceled)
                                    {
                                        break;
                                    }

                                    // The server tracks only game over: it reads the redrawn
                                    // position from the move and switches the game to GameOver
                                    // when that position is finished.
                                    var position
                                        = packet.Message!.FromJson
                                        <PlayersMove>().RedrawingInfo
                                        .RedrawnPosition;
                                    if (position.IsGameOver())
                                    {
                                        game.GameOver();
                                    }

                                    Player opponent = game.GetPlayersOpponent(
                                        player);
                                    opponent.SendPacket(packet);
                                }
                            }
                            break;
                        }
                    case ID.GameOver: // Player has informed the server about
                                      // reaching game over
                        {
                            RunningGame game;
                            lock (player)
                            {
                                game = player.PlayedGame;
                            }

                            if (game != null)
                            {
                                lock (game)
                                {
                                    if (game.Canceled)
                                    {
                                        break;
                                    }

                                    // A report from either player is enough to mark the game over.
                                    game.GameOver();
                                    Player opponent =
                                        game.GetPlayersOpponent(player);
                                    opponent.SendPacket(packet);
                                }
                            }
                            break;
                        }
                    case ID.PlayAgainRequest: // Player requests to play again
                        {
                            RunningGame game;
                            lock (player)
                            {
                                game = player.PlayedGame;
                            }

                            if (game != null)
                            {
                                lock (game)
                                {
                                    if (game.Canceled)
                                    {
                                        break;
                                    }

                                    // Allowed only after game over. The first request is only
                                    // recorded; the second, from the other player, restarts the
                                    // game and both players are told.
                                    if (game.State ==
                                        RunningGame.GameState.GameOver
                                        && game.PlayerWantsToPlayAgain(player))
                                    {
                                        // Clears both flags and recomputes the state from the
                                        // starting position.
                                        game.PlayAgain();

                                        var packetToSend = new Packet(
                                            ID.PlayAgainRequest);
                                        player.SendPacket(packetToSend);
                                        game.GetPlayersOpponent(player)
                                        .SendPacket(packetToSend);
                                    }
                                }
                            }
                            break;
                        }
                    case ID.PlayQuit:   // Player wants to quit game after
                                        // game over
                        {
                            RunningGame game;
                            lock (player)
                            {
                                game = player.PlayedGame;
                            }

                            if (game != null)
                            {
                                lock (game)
                                {
                                    if (game.Canceled)
                                    {
                                        break;
                                    }

                                    // Quitting is accepted only after game over; during play the
                                    // request is ignored without a reply.
                                    if (game.State ==
                                        RunningGame.GameState.GameOver)
                                    {
                                        // Canceling first makes the Canceled checks drop any
                                        // packet still in flight for this game.
                                        game.Cancel();
                                        Player otherPlayer
                                            = game.GetPlayersOpponent(
                                                player);
                                        lock (player)
                                        {
                                            lock (otherPlayer)
                                            {
                                                player.PlayedGame = null;
                                                otherPlayer.PlayedGame = null;

                                                var packetToSend = new Packet(
                                                    ID.PlayQuit);
                                                player.SendPacket(
                                                    packetToSend);
                                                otherPlayer.SendPacket(
                                                    packetToSend);
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    // Unknown packet types get an error reply, and returning true ends the
                    // listener so the connection is closed.
                    default:            // Send back illegal incomming
                                        // packet error
                        player.SendPacket(new Packet(
                            ID.CommunicationError,
                            "Server does not accept packets of this kind"));
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the connection from the player.
        /// </summary>
        /// <param name="player">The player to be disconnected.</param>
        private void CloseConnection(Player player)
        {
            // Finds the index shared by players, listeningTasks and disconnectLocks.
            int playersIndex = players.IndexOf(player);
            CloseConnection(playersIndex);
        }

        /// <summary>
        /// Closes the connection from a player at a given index
        /// in the list of existing players.
        /// </summary>
        /// <param name="playersIndex">
        /// The index of the player in the list of existing players.
        /// </param>
        private void CloseConnection(int playersIndex)
        {
            // Every player's disconnect lock is taken, so no packet handler is midway through a
            // packet while the lists, rooms and games change; locks are always taken in list
            // order.
            var lockTaken = new bool[disconnectLocks.Count];
            try
            {
                for (int index = 0; index < disconnectLocks.Count; index++)
                {
                    // lockTaken records each lock acquired, so finally releases exactly those,
                    // even if an acquisition throws partway.
                    Monitor.Enter(disconnectLocks[index], ref lockTaken[index]);
                }

                Player player = players[playersIndex];
                player.Close();

                // The same index is removed from each parallel list; disconnectLocks is removed
                // last, in finally, after its lock is released.
                players.RemoveAt(playersIndex);
                listeningTasks.RemoveAt(playersIndex);

                // A room the player still hosts is withdrawn, so nobody can join a departed host.
                if (player.HostedGameRoom != null)
                {
                    gameRooms.Remove(player.HostedGameRoom);
                }

                RunningGame game = player.PlayedGame;
                // A game already canceled by a quit or by the opponent's disconnect needs no
                // second notice.
                if (game != null && game.Canceled is false)
                {
                    game.DisconnectPlayer(player);
                }
            }
            finally
            {
                for (int index = 0; index < disconnectLocks.Count; index++)
                {
                    if (lockTaken[index])
                    {
                        Monitor.Exit(disconnectLocks[index]);
                    }
                }
                // Removed only after the release loop, so lock indices stay aligned with
                // lockTaken.
                disconnectLocks.RemoveAt(playersIndex);
            }
        }
    }
}
