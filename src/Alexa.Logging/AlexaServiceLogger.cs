using Reaver.Infrastructure.Logging;

using System;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace Alexa.Logging
{
    /// <summary>
    /// The provider name is what listeners subscribe by, and EventSource derives the provider GUID
    /// from it, so renaming it detaches existing trace sessions.
    /// </summary>
    [EventSource(Name = PROVIDER_NAME)]
    public sealed class AlexaServiceLogger : Alexa.Logging.AlexaLogger, Alexa.Logging.IAlexaServiceLogger
    {
        // PROVIDER_NAME
        public const String PROVIDER_NAME = "Amazon-Alexa-Service";

        /// <summary>
        /// The one EventSource instance for the process; every logger returned by GetInstance
        /// writes through it.
        /// </summary>
        private static readonly AlexaServiceLogger LoggerInstance = new AlexaServiceLogger();

        /// <summary>
        /// Internal so code outside this assembly cannot create a second source with the same
        /// provider name.
        /// </summary>
        internal AlexaServiceLogger() : base() { }

        /// <summary>
        /// Each call returns a new decorator around the shared instance, carrying the caller's file
        /// path, which the compiler fills in at the call site.
        /// </summary>
        public static IAlexaServiceLogger GetInstance([CallerFilePath] String filePath = "")
        {
            return new AlexaServiceLoggerDecorator(AlexaServiceLogger.LoggerInstance, filePath);
        }

        #region Methods 

        // ---------------
        // Debug, Trace, Info, Warning, Error Methods
        // ---------------

        /// <summary>
        /// Verbose tracing messages
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 5, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public override void WriteDebug(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            // Skips the event payload work when no listener has enabled this source.
            if (IsEnabled())
            {
                // The id must equal the Event attribute's eventId (5). The arguments must also
                // match the method's parameters in order and type, or the emitted event will not
                // match its manifest.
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
                // Id 1 must stay in step with the Event attribute above, as in every method here.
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
                // Error events use id 4. Ids 1 to 5 are each taken once in this class, so a new
                // event needs an unused id.
                WriteEvent(4, message, threadId, source, lineNumber);
            }
        }

        #endregion

    }
}
