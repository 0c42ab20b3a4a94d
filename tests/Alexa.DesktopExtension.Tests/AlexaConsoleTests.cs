/*
 * Drives AlexaConsole.Current end to end. A relay process is started on a free loopback port, and
 * a WebSocketSharp client plays the console on the far side. Three listeners registered in a fixed
 * order record the opens, closes and messages they are offered. The test checks the first frame
 * the console receives, how a message passes along the listener chain, the JSON that SendResult
 * produces, and that the singleton reconnects by itself when the relay restarts on the same port.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alexa.Logging;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// AlexaConsole.Current against the console relay (out/ConsoleRelay.exe), with a plain WebSocket client as the
    /// console on the other side.
    /// </summary>
    public class AlexaConsoleTests
    {
        /// <summary>
        /// Owns the relay child process, run under mono with the port as its only argument. The
        /// constructor returns only after the relay's first output line, so callers can connect
        /// straight away.
        /// </summary>
        private sealed class Relay : IDisposable
        {
            private readonly Process process;

            public Relay(int port)
            {
                process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(StandIn.Out, "ConsoleRelay.exe")}\" {port}")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                });
                // Reading that first line synchronously is the readiness handshake. If the relay
                // dies before printing, ReadLine returns null and StartsWith fails instead of the
                // test racing an unbound port.
                Assert.StartsWith("relay listening", process.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                // Closing the relay's standard input is how it is asked to stop here. It gets ten
                // seconds to exit before being killed.
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Records every message it is offered and answers with a fixed verdict: true claims the
        /// message, false lets it pass on. The counters use Interlocked because the callbacks may
        /// run off the test thread.
        /// </summary>
        private sealed class Listener : IAlexaConsoleListener
        {
            private readonly bool takes;
            public readonly BlockingCollection<JToken> Messages = new BlockingCollection<JToken>();
            public int Opens;
            public int Closes;

            public Listener(bool takes) => this.takes = takes;

            public bool ProcessConsoleMessage(JToken message, byte[] attachment)
            {
                Messages.Add(message);
                return takes;
            }

            public void ProcessConsoleOpen() => Interlocked.Increment(ref Opens);

            public void ProcessConsoleClose() => Interlocked.Increment(ref Closes);
        }

        /// <summary>
        /// Connects to the relay's /Relay path and queues each text frame, so assertions take
        /// frames in arrival order.
        /// </summary>
        private static WebSocket Client(int port, BlockingCollection<string> received)
        {
            var socket = new WebSocket($"ws://127.0.0.1:{port}/Relay");
            socket.OnMessage += (sender, e) => received.Add(e.Data);
            socket.Connect();
            return socket;
        }

        /// <summary>
        /// Waits up to ten seconds for the next item, so a missing message fails an assertion
        /// instead of hanging the run.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> queue)
        {
            Assert.True(queue.TryTake(out var item, 10000));
            return item;
        }

        [Fact]
        public void ConsoleTalksThroughTheRelayAndReconnectsAfterItRestarts()
        {
            // Binding port 0 makes the OS pick a free loopback port. It is released at once so the
            // relay can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var declines = new Listener(false);
            var takes = new Listener(true);
            var after = new Listener(true);
            var received = new BlockingCollection<string>();
            var relay = new Relay(port);
            var console = Client(port, received);
            try
            {
                foreach (var listener in new[] { declines, takes, after })
                {
                    AlexaConsole.Current.RegisterListener(listener);
                }
                // Connecting must make the console client receive "upstream" as its first frame
                // and call ProcessConsoleOpen; only the first listener's count is checked.
                AlexaConsole.Current.Connect($"ws://127.0.0.1:{port}");
                Assert.Equal("upstream", Take(received));
                Assert.Equal(1, declines.Opens);

                // The takes listener must get the message and declines must also have seen it. The
                // after listener, registered behind the listener that returned true, must see
                // nothing.
                console.Send("{\"id\":7,\"command\":\"ui.checkCard\"}");
                Assert.Equal("ui.checkCard", (string)Take(takes.Messages)["command"]);
                Assert.Equal(7, (int)Take(declines.Messages)["id"]);
                Assert.Empty(after.Messages);

                // SendResult puts the code under "error", keeps the request's command, drops its
                // id and puts the result under "result". With an empty request and a null result,
                // only the error code is sent.
                AlexaConsole.Current.SendResult(3, JObject.Parse("{\"id\":7,\"command\":\"ui.checkCard\"}"), new JObject { { "shown", true } });
                Assert.Equal("{\"error\":3,\"command\":\"ui.checkCard\",\"result\":{\"shown\":true}}", Take(received));
                AlexaConsole.Current.SendResult(0, new JObject(), null);
                Assert.Equal("{\"error\":0}", Take(received));

                // Stopping the relay must raise one close. A new relay on the same port must then
                // draw a second open with no call from the test. The client socket is replaced
                // because its old connection ended with the first relay.
                relay.Dispose();
                Assert.True(StandIn.WaitFor(() => declines.Closes == 1));
                relay = new Relay(port);
                Assert.True(StandIn.WaitFor(() => declines.Opens == 2));
                console.Close();
                console = Client(port, received);
                console.Send("{\"command\":\"after.restart\"}");
                Assert.Equal("after.restart", (string)Take(takes.Messages)["command"]);
            }
            finally
            {
                // AlexaConsole.Current is shared by the whole process, so it is disconnected and
                // its listeners removed even when an assertion fails.
                AlexaConsole.Current.Disconnect();
                foreach (var listener in new[] { declines, takes, after })
                {
                    AlexaConsole.Current.UnregisterListener(listener);
                }
                console.Close();
                relay.Dispose();
            }
        }
    }
}
