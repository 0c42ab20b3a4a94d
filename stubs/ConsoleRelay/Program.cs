// Stands in for the Alexa console relay: a WebSocket server on 127.0.0.1 that serves /Relay and passes every
// text message from one client to all the other connected clients.
// Usage: ConsoleRelay [port] (default 8787); runs until standard input closes, Ctrl+C or SIGTERM.
using System;
using System.IO;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace ConsoleRelay
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8787;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: ConsoleRelay [port]");
                return 2;
            }

            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Relay>("/Relay");
            try
            {
                server.Start();
            }
            catch (InvalidOperationException e)
            {
                Console.Error.WriteLine($"relay cannot listen on 127.0.0.1:{port}: {e.InnerException?.Message ?? e.Message}");
                return 1;
            }

            Console.WriteLine($"relay listening on ws://127.0.0.1:{port}/Relay");

            // Ctrl+C and SIGTERM end the process by their default action. Standard input is read as a plain stream:
            // Mono's Console.In would put a terminal into keypad mode and query the cursor.
            using (var input = new StreamReader(Console.OpenStandardInput()))
            {
                while (input.ReadLine() != null)
                {
                }
            }

            server.Stop();

            // Returning from Main lets Mono's shutdown wait, at times for many seconds, on the library's leftover
            // socket work; the sessions are closed by now, so the process ends here.
            Environment.Exit(0);
            return 0;
        }
    }

    /// <summary>One client's session on /Relay.</summary>
    public class Relay : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            if (!e.IsText)
            {
                return;
            }

            foreach (var session in Sessions.Sessions)
            {
                if (session.ID == ID || session.State != WebSocketState.Open)
                {
                    continue;
                }

                try
                {
                    Sessions.SendTo(e.Data, session.ID);
                }
                catch (InvalidOperationException)
                {
                    // That client left meanwhile; the others still get the message.
                }
            }
        }
    }
}
