// Connects the Alexa console client of the extension (AlexaConsole.Current) to a console relay, prints every
// message that arrives, answers each command with a result and sends a command for every line typed.
// Usage: AlexaConsoleExample [url] (default ws://127.0.0.1:8787); runs until standard input closes.
using System;
using System.IO;
using System.Threading;
using Alexa.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlexaConsoleExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "ws://127.0.0.1:8787";
            var listener = new PrintingListener();
            AlexaConsole.Current.RegisterListener(listener);
            AlexaConsole.Current.Connect(url);
            Console.WriteLine($"connecting to {url}/Relay");
            if (!listener.Opened.WaitOne(TimeSpan.FromSeconds(10)))
            {
                Console.WriteLine("no relay answered yet; still trying");
            }

            var id = 0;
            Send(listener, ++id, "hello");
            using (var input = new StreamReader(Console.OpenStandardInput()))
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    Send(listener, ++id, line);
                }
            }

            // The close handshake runs in the background; wait for it so the relay sees a clean close.
            var connected = listener.Connected;
            listener.Closed.Reset();
            AlexaConsole.Current.Disconnect();
            if (connected)
            {
                listener.Closed.WaitOne(TimeSpan.FromSeconds(5));
            }
        }

        private static void Send(PrintingListener listener, int id, string text)
        {
            var message = new JObject
            {
                { AlexaConsole.ID, id },
                { AlexaConsole.METHOD, "example.say" },
                { AlexaConsole.PARAMS, new JObject { { "text", text } } }
            };
            // The console drops what it cannot send while it is not connected.
            AlexaConsole.Current.Send(message);
            Console.WriteLine((listener.Connected ? "sent: " : "not connected, dropped: ") + message.ToString(Formatting.None));
        }

        private class PrintingListener : IAlexaConsoleListener
        {
            public readonly AutoResetEvent Opened = new AutoResetEvent(false);
            public readonly AutoResetEvent Closed = new AutoResetEvent(false);
            public volatile bool Connected;

            public bool ProcessConsoleMessage(JToken message, byte[] attachment)
            {
                Console.WriteLine("received: " + message.ToString(Formatting.None));
                if (message is JObject command && command[AlexaConsole.METHOD] != null && command[AlexaConsole.ERROR] == null)
                {
                    var result = new JObject { { "said", command[AlexaConsole.PARAMS]?["text"] } };
                    AlexaConsole.Current.SendResult(0, command, result);
                    Console.WriteLine("answered with result: " + result.ToString(Formatting.None));
                }
                return true;
            }

            public void ProcessConsoleOpen()
            {
                Console.WriteLine("connected");
                Connected = true;
                Opened.Set();
            }

            public void ProcessConsoleClose()
            {
                Console.WriteLine("disconnected");
                Connected = false;
                Closed.Set();
            }
        }
    }
}
