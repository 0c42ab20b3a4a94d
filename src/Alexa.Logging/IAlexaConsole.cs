/*
 * Declares the console contract: a console connects to a url, sends messages and coded results for
 * requests, and dispatches each incoming message with an attachment byte array to its listeners.
 * Listeners are also told when the connection opens and closes, and a transport with the same two
 * send methods can be registered as well.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Alexa.Logging
{
    public interface IAlexaConsole
    {
        void Connect(string url);

        void Disconnect();

        void Send(JToken msg);

        void SendResult(int code, JToken request, JToken response);

        void RegisterListener(IAlexaConsoleListener listener);

        void UnregisterListener(IAlexaConsoleListener listener);

        void RegisterTransport(IAlexaConsoleTransport transport);

        void UnregisterTransport();

        void Dispatch(JToken message, Byte[] attachment);
    }

    public interface IAlexaConsoleListener
    {
        /// <summary>
        /// Returns true when the listener took the message, which ends its dispatch.
        /// </summary>
        bool ProcessConsoleMessage(JToken message, byte[] attachment);

        void ProcessConsoleOpen();

        void ProcessConsoleClose();
    }

    public interface IAlexaConsoleTransport
    {
        void Send(JToken msg);

        void SendResult(int code, JToken request, JToken response);
    }
}
