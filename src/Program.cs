using System;

namespace Server
{
    /// <summary>
    /// Program class containing the entry point for the program.
    /// </summary>
    class Program
    {
        public static Server server;

        /// <summary>
        /// Handles the interruption from the user trying to close
        /// the program (by pressing Ctrl-C) and turns
        /// an abrupt shutdown into a controlled one.
        /// </summary>
        /// <param name="sender">
        /// Sender of the interruption event.
        /// </param>
        /// <param name="args">
        /// Arguments about the interruption event.
        /// </param>
        public static void InterruptHandler(
            object? sender, ConsoleCancelEventArgs args)
        {
            // Cancelling the event keeps the process alive, so Run can leave its loop and close
            // connections; the null check covers Ctrl-C before the server exists.
            args.Cancel = true;
            server?.Shutdown();
        }

        /// <summary>
        /// Main method that acts as the entry point for the program.
        /// </summary>
        /// <param name="_">
        /// Arguments to the program. Currently not in use.
        /// </param>
        public static void Main(string[] _)
        {
            Console.CancelKeyPress += InterruptHandler;

            // Port 20100, on a listener that accepts both IPv4 and IPv6 clients.
            server = new Server(port: 20100);
            server.Run();
        }
    }
}
