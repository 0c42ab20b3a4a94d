using System;
using System.Threading.Tasks;
using WebSocketSharp;

namespace Alexa.Logging
{
    /// <summary>
    /// A WebSocket to url + path that connects again after a close it did not ask for, until <see cref="Close"/>.
    /// </summary>
    internal class ReconnectingSocket
    {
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
            if (closeRequested)
            {
                return;
            }

            var newSocket = new WebSocket(address);
            newSocket.OnMessage += (sender, e) => OnMessage?.Invoke(this, e);
            newSocket.OnOpen += (sender, e) => OnOpen?.Invoke(this, e);
            newSocket.OnClose += (sender, e) =>
            {
                OnClose?.Invoke(this, e);
                if (!closeRequested)
                {
                    Task.Delay(RECONNECT_DELAY_MS).ContinueWith(t => Connect());
                }
            };
            socket = newSocket;
            newSocket.ConnectAsync();
        }

        public void Close()
        {
            closeRequested = true;
            socket?.CloseAsync();
        }

        public void Send(string data)
        {
            var current = socket;
            if (current != null && current.ReadyState == WebSocketState.Open)
            {
                current.Send(data);
            }
        }
    }
}
