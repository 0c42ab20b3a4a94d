using Reaver.Infrastructure.Logging;

using System;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace Alexa.Logging
{

    /// <summary>
    /// EventSource derives the provider GUID from this name, and sessions and listeners select the
    /// provider by it. Renaming it detaches every existing collector.
    /// </summary>
    [EventSource(Name = PROVIDER_NAME)]
    public sealed class AlexaAppLogger : Alexa.Logging.AlexaLogger, Alexa.Logging.IAlexaAppLogger
    {

        #region Variables

        // PROVIDER_NAME
        public const String PROVIDER_NAME = "Amazon-Alexa-Application";

        /// <summary>
        /// This is the only EventSource instance for this provider, so the provider is registered
        /// once per process. Every decorator returned by GetInstance writes through it.
        /// </summary>
        private static readonly AlexaAppLogger loggerInstance = new AlexaAppLogger();

        #endregion


        #region Constructors and Destructors

        /// <summary>
        /// The constructor is internal, so code outside this assembly has to use GetInstance or
        /// GetRawInstance and share loggerInstance.
        /// </summary>
        internal AlexaAppLogger() : base()
        {
        }

        #endregion


        #region Methods

        /// <summary>
        /// Each call allocates a new decorator around the shared instance. The caller's file path
        /// is fixed at compile time at the call site, so callers keep the result in a static field,
        /// as AlexaConsoleImpl does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IAlexaAppLogger GetInstance([CallerFilePath] String sourceFilePath = "")
        {
            return new AlexaAppLoggerDecorator(loggerInstance, sourceFilePath);
        }

        /// <summary>
        /// Returns the shared instance without a decorator, so no caller file path is attached to
        /// what it writes.
        /// </summary>
        public static AlexaAppLogger GetRawInstance()
        {
            return loggerInstance;
        }

        // ---------------
        // Debug, Trace, Info, Warning, Error Methods
        // ---------------

        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 5, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public override void WriteDebug(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            // No typed WriteEvent overload takes (string, int, string, int), so this call goes
            // through the params object[] form. The IsEnabled check skips that array allocation
            // and the boxing when no session listens.
            if (IsEnabled())
            {
                // The id passed here must equal the eventId in the attribute, and the arguments
                // must follow the parameter order, because EventSource takes payload names from
                // the method signature. Positions 0 to 3 are the GENERIC_*_INDEX constants in
                // AlexaLogger.
                WriteEvent(5, message, threadId, source, lineNumber);
            }
        }

        /// <summary>
        /// Verbose tracing messages
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 1, Level = EventLevel.Verbose)]
        public override void WriteTrace(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                WriteEvent(1, message, threadId, source, lineNumber);
            }
        }

        /// <summary>
        /// An informational event. For example: an application shutdown completed successfully. 
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 2, Level = EventLevel.Informational)]
        public override void WriteInfo(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                WriteEvent(2, message, threadId, source, lineNumber);
            }
        }

        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 3, Level = EventLevel.Warning)]
        public override void WriteWarning(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                WriteEvent(3, message, threadId, source, lineNumber);
            }
        }

        /// <summary>
        /// An error that is capable of preventing a particular operation from completing.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 4, Level = EventLevel.Error)]
        public override void WriteError(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                WriteEvent(4, message, threadId, source, lineNumber);
            }
        }

        // ---------------
        // Custom Methods
        // ---------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 7, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording)]
        public void ControlInteraction(String automationId)
        {
            if (IsEnabled())
            {
                WriteEvent(7, automationId);
            }
        }

        /// <summary>
        /// Ids 1 to 19 are all taken in this provider. A new event needs an unused id, and an
        /// existing id must keep its payload shape.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 6, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording)]
        public void KeyboardAction(String virtualKey, String keyStatus)
        {
            if (IsEnabled())
            {
                WriteEvent(6, virtualKey, keyStatus);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 8, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording)]
        public void VoiceCapture(String fileName)
        {
            if (IsEnabled())
            {
                WriteEvent(8, fileName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 17, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording)]
        public void WakeWordDetected()
        {
            if (IsEnabled())
            {
                // This event has no payload; the event id alone records the detection.
                WriteEvent(17);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 9, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording)]
        public void ControlFocus(String automationId, Boolean focused)
        {
            if (IsEnabled())
            {
                // A Boolean argument has no typed overload either, so this call goes through the
                // object[] form.
                WriteEvent(9, automationId, focused);
            }
        }

        /// <summary>
        /// RecordingStarted and RecordingEnded share the Recording task with Start and Stop
        /// opcodes, so consumers can treat them as a pair.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 10, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording, Opcode = EventOpcode.Start)]
        public void RecordingStarted(String recordingId)
        {
            if (IsEnabled())
            {
                WriteEvent(10, recordingId);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 11, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording, Opcode = EventOpcode.Stop)]
        public void RecordingEnded(String recordingId)
        {
            if (IsEnabled())
            {
                WriteEvent(11, recordingId);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 14, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Expectation)]
        public void SpeechRecognizerStateChanged(String oldState, String newState)
        {
            if (IsEnabled())
            {
                WriteEvent(14, oldState, newState);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 12, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Expectation)]
        public void AlexaStateChanged(String oldState, String newState)
        {
            if (IsEnabled())
            {
                WriteEvent(12, oldState, newState);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 13, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Expectation, Opcode = EventOpcode.Receive)]
        public void DirectiveReceived(String directiveNamespace, String directiveName, String messageId, String dialogRequestId)
        {
            // This is the only event that replaces null arguments with "[Missing]". The other
            // events pass their strings through unchanged.
            if (IsEnabled()) WriteEvent(13, (directiveNamespace ?? "[Missing]"), (directiveName ?? "[Missing]"), (messageId ?? "[Missing]"), (dialogRequestId ?? "[Missing]"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 16, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Expectation)]
        public void SpeechMarkupReceived(String ssml)
        {
            if (IsEnabled())
            {
                WriteEvent(16, ssml);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 18, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Expectation)]
        public void SmartHomeResponseReceived(String api, String response)
        {
            if (IsEnabled())
            {
                WriteEvent(18, api, response);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 15, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Recording)]
        public void GeneralRecording(String message)
        {
            if (IsEnabled())
            {
                WriteEvent(15, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 19, Level = EventLevel.Verbose, Task = AlexaAppLogger.Tasks.Expectation)]
        public void UserLoggedIn(String user)
        {
            if (IsEnabled())
            {
                WriteEvent(19, user);
            }
        }

        #endregion


        #region Enclosed Types

        /// <summary>
        /// EventSource reads a nested class named Tasks to name task values in its manifest, and
        /// the constant names become the task names. Values must be distinct and nonzero, because 0
        /// means no task.
        /// </summary>
        public class Tasks
        {
            public const EventTask Recording = (EventTask)0x0001; // Recording

            public const EventTask Expectation = (EventTask)0x0002; // Expectation
        }

        #endregion

    }

}
