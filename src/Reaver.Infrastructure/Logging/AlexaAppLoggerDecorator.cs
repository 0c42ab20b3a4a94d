/*
 * Wraps an app logger so that the general log calls, Trace through Error, go through the base
 * decorator, which prefixes each with the calling file, member and line. The app event calls here
 * pass straight to the wrapped logger without that prefix.
 */
using Alexa.Logging;

namespace Reaver.Infrastructure.Logging
{
    public class AlexaAppLoggerDecorator : AlexaLoggerDecorator, IAlexaAppLogger
    {
        /// <summary>
        /// Kept separately because the base holds the logger only as IAlexaLogger, which lacks the
        /// app event methods forwarded below.
        /// </summary>
        private readonly IAlexaAppLogger decoratedLogger;

        /// <summary>
        /// The base keeps what follows the last backslash and drops the final three characters, so
        /// a path ending in \Facade.cs yields Facade and sources read like Facade.Run:113. A path
        /// with fewer than three characters after the last backslash gets the unknown placeholder
        /// instead.
        /// </summary>
        public AlexaAppLoggerDecorator(IAlexaAppLogger alexaLogger, string filePath)
            : base(alexaLogger, filePath)
        {
            this.decoratedLogger = alexaLogger;
        }

        public void ControlInteraction(string automationId)
        {
            decoratedLogger.ControlInteraction(automationId);
        }

        public void ControlFocus(string automationId, bool focused)
        {
            decoratedLogger.ControlFocus(automationId, focused);
        }

        public void KeyboardAction(string virtualKey, string keyStatus)
        {
            decoratedLogger.KeyboardAction(virtualKey, keyStatus);
        }

        public void VoiceCapture(string fileName)
        {
            decoratedLogger.VoiceCapture(fileName);
        }
        public void WakeWordDetected()
        {
            decoratedLogger.WakeWordDetected();
        }

        public void RecordingStarted(string recordingId)
        {
            decoratedLogger.RecordingStarted(recordingId);
        }

        public void RecordingEnded(string recordingId)
        {
            decoratedLogger.RecordingEnded(recordingId);
        }

        public void SpeechRecognizerStateChanged(string oldState, string newState)
        {
            decoratedLogger.SpeechRecognizerStateChanged(oldState, newState);
        }

        public void AlexaStateChanged(string oldState, string newState)
        {
            decoratedLogger.AlexaStateChanged(oldState, newState);
        }

        public void DirectiveReceived(string directiveNamespace, string directiveName, string messageId, string dialogRequestId)
        {
            decoratedLogger.DirectiveReceived(directiveNamespace, directiveName, messageId, dialogRequestId);
        }

        public void SpeechMarkupReceived(string ssml)
        {
            decoratedLogger.SpeechMarkupReceived(ssml);
        }

        public void SmartHomeResponseReceived(string api, string response)
        {
            decoratedLogger.SmartHomeResponseReceived(api, response);
        }

        public void GeneralRecording(string message)
        {
            decoratedLogger.GeneralRecording(message);
        }

        public void UserLoggedIn(string user)
        {
            decoratedLogger.UserLoggedIn(user);
        }
    }

}
