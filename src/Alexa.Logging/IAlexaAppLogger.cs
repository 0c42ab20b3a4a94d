/*
 * Declares the application logger: the level methods inherited from IAlexaLogger plus one method
 * for each recorded app event, such as control use, keyboard and voice input, recordings, state
 * changes, received directives and login.
 */
namespace Alexa.Logging
{
    /// <summary>
    /// Logger of the Alexa application, with the events that record user interaction and expectations.
    /// </summary>
    public interface IAlexaAppLogger : IAlexaLogger
    {
        void ControlInteraction(string automationId);

        void ControlFocus(string automationId, bool focused);

        void KeyboardAction(string virtualKey, string keyStatus);

        void VoiceCapture(string fileName);

        void WakeWordDetected();

        void RecordingStarted(string recordingId);

        void RecordingEnded(string recordingId);

        /// <summary>
        /// State change events take the previous state first and the new state second, both as
        /// plain strings.
        /// </summary>
        void SpeechRecognizerStateChanged(string oldState, string newState);

        void AlexaStateChanged(string oldState, string newState);

        void DirectiveReceived(string directiveNamespace, string directiveName, string messageId, string dialogRequestId);

        void SpeechMarkupReceived(string ssml);

        void SmartHomeResponseReceived(string api, string response);

        void GeneralRecording(string message);

        void UserLoggedIn(string user);
    }
}
