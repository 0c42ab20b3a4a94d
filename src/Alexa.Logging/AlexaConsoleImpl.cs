/*
 * Relays JSON command messages between the app and a console over a reconnecting WebSocket, or
 * through a registered transport, which takes over outgoing sends whenever one is set. Incoming
 * socket text is parsed and appended to a queue under syncObj. A single thread-pool worker at a
 * time takes the head of that queue and offers it to listeners in registration order until one
 * returns true. It then removes the head and reschedules itself while items remain. Listeners are
 * also told when the socket opens or closes, and AlexaConsole.Current holds the one shared
 * instance.
 */
using System;
using Alexa.Logging;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using WebSocketSharp;

namespace Alexa.Logging
{
    internal class AlexaConsoleImpl : IAlexaConsole
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Null until Connect is first called, and replaced on each later Connect.
        /// </summary>
        private ReconnectingSocket consoleSocket;

        private IAlexaConsoleTransport consoleTransport;

        /// <summary>
        /// Guards queuedRequests and registeredListeners; listener callbacks run on a copied list
        /// outside this lock.
        /// </summary>
        private object syncObj = new object();
        /// <summary>
        /// The head stays in the list while it is being dispatched, so a non-empty list means a
        /// worker is already scheduled or running.
        /// </summary>
        private List<JToken> queuedRequests = new List<JToken>();
        private List<IAlexaConsoleListener> registeredListeners = new List<IAlexaConsoleListener>();

        internal AlexaConsoleImpl() { }

        /// <summary>
        /// Any previous socket is closed and dropped first, so at most one socket is held; handlers
        /// are attached before Connect is called, so events raised while connecting reach them.
        /// </summary>
        public void Connect(string url)
        {
            if (consoleSocket != null)
            {
                consoleSocket.Close();
                consoleSocket = null;
            }

            // create new socket
            LOG.Info("Socket connecting: " + url); 
            consoleSocket = new ReconnectingSocket(url, "/Relay?name=alexa-app");

            // register for events
            consoleSocket.OnMessage += (ConsoleSocket_OnMessage);
            consoleSocket.OnOpen += (ConsoleSocket_OnOpen);
            consoleSocket.OnClose += (ConsoleSocket_OnClose);

            // connect
            consoleSocket.Connect();
        }

        public void Disconnect()
        {
            consoleSocket.Close();
        }

        /// <summary>
        /// A registered transport wins over the socket; with neither, the message is dropped
        /// without error. The socket path sends compact JSON with no indentation.
        /// </summary>
        public void Send(JToken msg)
        {
            if (consoleTransport != null)
            {
                consoleTransport.Send(msg);
            }
            else if (consoleSocket != null)
            {
                String jsonMsg = msg.ToString(Newtonsoft.Json.Formatting.None);

                consoleSocket.Send(jsonMsg);
            }
        }

        public void SendResult(int code, JToken request, JToken response)
        {
            if (consoleTransport != null)
            {
                consoleTransport.SendResult(code, request, response);
            }
            else if (consoleSocket != null)
            {
                // Example: code 0, request {"command":"ui.checkCard"} and response {"ok":true}
                // give {"error":0,"command":"ui.checkCard","result":{"ok":true}}; command and
                // result are left out when absent.
                JObject msg = new JObject { { AlexaConsole.ERROR, code } };
                JToken cmd = request[AlexaConsole.METHOD];
                if (cmd != null)
                {
                    msg.Add(AlexaConsole.METHOD, cmd.Value<string>());
                }
                if (response != null)
                {
                    msg.Add(AlexaConsole.RESULT, response);
                }

                String jsonMsg = msg.ToString(Newtonsoft.Json.Formatting.None);

                consoleSocket.Send(jsonMsg);
            }
        }

        public void RegisterListener(IAlexaConsoleListener listener)
        {
            lock (syncObj)
            {
                registeredListeners.Add(listener);
            }
        }

        public void UnregisterListener(IAlexaConsoleListener listener)
        {
            lock (syncObj)
            {
                registeredListeners.Remove(listener);
            }
        }

        /// <summary>
        /// Only one transport is held; registering another replaces it.
        /// </summary>
        public void RegisterTransport(IAlexaConsoleTransport transport)
        {
            consoleTransport = transport;
        }

        public void UnregisterTransport()
        {
            consoleTransport = null;
        }

        /// <summary>
        /// Runs on the caller's thread, unlike socket messages, which go through the queue; the
        /// first listener returning true stops the loop, so later listeners never see that message.
        /// </summary>
        public void Dispatch(JToken message, Byte[] attachment)
        {
            var listeners = GetListenersCopy();
            foreach (var listener in listeners)
            {
                if (listener.ProcessConsoleMessage(message, attachment))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Creates a copy of registered listeners. This method is decessary because during dispatch a listener may call unregister which would throw
        /// an exception of we iterated the list directly.
        /// </summary>
        /// <returns>Copy of registered listeners.</returns>
        private List<IAlexaConsoleListener> GetListenersCopy()
        {
            List<IAlexaConsoleListener> listenersCopy = new List<IAlexaConsoleListener>();

            lock (syncObj)
            {
                foreach (IAlexaConsoleListener listener in registeredListeners)
                {
                    listenersCopy.Add(listener);
                }
            }

            return listenersCopy;
        }

        /// <summary>
        /// Peeks rather than removes, so ConsoleSocket_OnMessage sees a non-zero count and starts
        /// no second worker. Example: A and B arrive together; A schedules a worker and B only
        /// queues; after A is handled and removed the count is 1, so the worker reschedules itself
        /// for B.
        /// </summary>
        private void ProcessMessage(System.Object state)
        {
            JToken msg = null;

            lock (syncObj)
            {
                if (queuedRequests.Count > 0)
                {
                    msg = queuedRequests[0];
                }
            }

            if (msg != null)
            {
                var listeners = GetListenersCopy();

                foreach (var listener in listeners)
                {
                    if (listener.ProcessConsoleMessage(msg, null))
                    {
                        break;
                    }
                }

                lock (syncObj)
                {
                    queuedRequests.RemoveAt(0);

                    // a message that arrives once the queue is empty schedules its own worker
                    if (queuedRequests.Count > 0)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(ProcessMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Text that fails to parse as JSON is discarded silently. Only the step from empty to one
        /// item schedules a worker, which keeps processing single-threaded and in arrival order.
        /// </summary>
        private void ConsoleSocket_OnMessage(Object sender, MessageEventArgs e)
        {
            JToken json = null;
            try
            {
                json = JToken.Parse(e.Data);
            }
            catch (Exception)
            {

            }

            if (json != null)
            {
                lock (syncObj)
                {
                    queuedRequests.Add(json);

                    if (queuedRequests.Count == 1)
                    {
                        // and process this new message
                        System.Threading.ThreadPool.QueueUserWorkItem(ProcessMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Listeners are notified before the literal "upstream" text is sent on the new socket.
        /// </summary>
        private void ConsoleSocket_OnOpen(Object sender, EventArgs e)
        {
            LOG.Info("Socket connected.");

            var listeners = GetListenersCopy();
            foreach (var listener in listeners)
            {
                listener.ProcessConsoleOpen();
            }

            consoleSocket.Send("upstream");
        }

        private void ConsoleSocket_OnClose(Object sender, EventArgs e)
        {
            LOG.Info("Socket disconnected.");

            var listeners = GetListenersCopy();
            foreach (var listener in listeners)
            {
                listener.ProcessConsoleClose();
            }
        }
    }

    /// <summary>
    /// String values for console commands and their parameter names; none are referenced in this
    /// file.
    /// </summary>
    public sealed class ConsoleConstants
    {
        public const String AlexaDirective = "app.triggerWakeword";
        public const String AudioReset = "audio.reset";
        public const String AudioSetFile = "audio.buffer.inject";

        // new methods
        public const String AudioClearAll = "audio.buffer.clear";
        public const String UISelectWindow = "ui.selectWindow";
        public const String UIInvokeControl = "ui.invokeControl";
        public const String UIMoveScrubber = "ui.moveScrubber";

        public const String UICheckCard = "ui.checkCard";
        // Sent to console client to request list of connected devices.
        public const String AlexaDevicesRequest = "alexa.devices.request";

        /// <summary>
        /// Sent from console client with list of connected devices.
        /// </summary>
        public const String AlexaDevicesResponse = "alexa.devices.response";

        // parameters for certain methods
        public const String ParamFilename = "filename";
        public const String ParamUsePTT = "usePTT";
        public const String ParamUseWakeword = "useWOV";
    }

    /// <summary>
    /// SendResult builds its replies from ERROR, METHOD and RESULT, so changing these changes the
    /// messages sent.
    /// </summary>
    public static class AlexaConsole
    {
        // json properties
        /// <summary>
        /// Unique identifier property of json messages
        /// </summary>
        public const String ID = "id";

        /// <summary>
        /// Method indicator property of json messages.
        /// </summary>
        public const String METHOD = "command";

        /// <summary>
        /// Payload property of json messages. Normally an object containing property name+value pairs.
        /// </summary>
        public const String PARAMS = "params";

        /// <summary>
        /// Error response property of json messages.
        /// </summary>
        public const String ERROR = "error";

        /// <summary>
        /// Result of successful request.
        /// </summary>
        public const String RESULT = "result";

        /// <summary>
        /// Created when the type loads; AlexaConsoleImpl's constructor is internal, so code outside
        /// this assembly reaches the console through this field.
        /// </summary>
        public static IAlexaConsole Current = new AlexaConsoleImpl();
    }
}
