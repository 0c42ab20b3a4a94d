using System;
using System.Threading.Tasks;
using WebSocketSharp;

namespace Alexa.Logging
{
    /// <summary>
    /// A WebSocket to url + path that connects again after a close it did not ask for, until <see cref="Close"/>.
    /// OnClose reports the loss of an open connection, not each refused attempt.
    /// </summary>
    internal class ReconnectingSocket
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private const int RECONNECT_DELAY_MS = 1000;

        private readonly string address;

        private WebSocket socket;

        private volatile bool closeRequested;

        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler OnOpen;
        public event EventHandler OnClose;

        public ReconnectingSocket(string url, string path)
        {
            address = url.TrimEnd('/') + path;
        }

        public void Connect()
        {
            // A reconnect scheduled before Close still runs and ends here without creating a
            // socket.
            if (closeRequested)
            {
                return;
            }

            var newSocket = new WebSocket(address);
            // The library writes each refused attempt with its stack trace to the console; keep it in the log instead.
            newSocket.Log.Output = (data, file) => LOG.Debug(data.Message);
            // Each attempt has its own flag in its closures. A refused attempt never sets it, so
            // its close is not reported.
            var opened = false;
            newSocket.OnMessage += (sender, e) => OnMessage?.Invoke(this, e);
            newSocket.OnOpen += (sender, e) =>
            {
                // Close may have run before this socket was stored: it must not stay open.
                if (closeRequested)
                {
                    newSocket.CloseAsync();
                    return;
                }
                opened = true;
                OnOpen?.Invoke(this, e);
            };
            newSocket.OnClose += (sender, e) =>
            {
                if (opened)
                {
                    OnClose?.Invoke(this, e);
                }
                if (!closeRequested)
                {
                    // A new socket is tried about every second, with no limit on attempts, until
                    // Close sets closeRequested.
                    Task.Delay(RECONNECT_DELAY_MS).ContinueWith(t => Connect());
                }
            };
            // Stored before ConnectAsync so that Close can reach an attempt that is still
            // connecting.
            socket = newSocket;
            newSocket.ConnectAsync();
        }

        public void Close()
        {
            // Set before closing, so the OnClose handler of this socket sees it and schedules no
            // reconnect.
            closeRequested = true;
            socket?.CloseAsync();
        }

        public void Send(string data)
        {
            // Connect may replace the field from another thread, so checking and sending go
            // through one copy of it.
            var current = socket;
            // Data sent while no socket is open is dropped, not queued.
            if (current != null && current.ReadyState == WebSocketState.Open)
            {
                current.Send(data);
            }
        }
    }
}
