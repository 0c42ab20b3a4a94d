using System;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Alexa.Logging
{
    /// <summary>
    /// Defines the base class for <see cref="AlexaAppLogger"/> and <see cref="AlexaServiceLogger"/>. 
    /// Provides methods to produce tracing events based on each logging level.
    /// </summary>
    public abstract class AlexaLogger : EventSource, Alexa.Logging.IAlexaLogger
    {
        /// <summary>
        /// The tracing event payload field name at position 0, used by
        /// <see cref="WriteTrace(string, int, string, int)"/>,
        /// <see cref="WriteDebug(string, int, string, int)"/>,
        /// <see cref="WriteInfo(string, int, string, int)"/>,
        /// <see cref="WriteWarning(string, int, string, int)"/>, and
        /// <see cref="WriteError(string, int, string, int)"/>
        /// methods.
        /// </summary>
        public const Int32 GENERIC_MESSAGE_PAYLOAD_INDEX = 0;

        /// <summary>
        /// The tracing event payload field name at position 1, used by
        /// <see cref="WriteTrace(string, int, string, int)"/>,
        /// <see cref="WriteDebug(string, int, string, int)"/>,
        /// <see cref="WriteInfo(string, int, string, int)"/>,
        /// <see cref="WriteWarning(string, int, string, int)"/>, and
        /// <see cref="WriteError(string, int, string, int)"/>
        /// methods.
        /// </summary>
        public const Int32 GENERIC_THREAD_ID_INDEX = 1;

        /// <summary>
        /// The tracing event payload field name at position 2, used by
        /// <see cref="WriteTrace(string, int, string, int)"/>,
        /// <see cref="WriteDebug(string, int, string, int)"/>,
        /// <see cref="WriteInfo(string, int, string, int)"/>,
        /// <see cref="WriteWarning(string, int, string, int)"/>, and
        /// <see cref="WriteError(string, int, string, int)"/>
        /// methods.
        /// </summary>
        public const Int32 GENERIC_SOURCE_PAYLOAD_INDEX = 2;

        /// <summary>
        /// The tracing event payload field name at position 3, used by
        /// <see cref="WriteTrace(string, int, string, int)"/>,
        /// <see cref="WriteDebug(string, int, string, int)"/>,
        /// <see cref="WriteInfo(string, int, string, int)"/>,
        /// <see cref="WriteWarning(string, int, string, int)"/>, and
        /// <see cref="WriteError(string, int, string, int)"/>
        /// methods.
        /// </summary>
        public const Int32 GENERIC_LINE_NUMBER_PAYLOAD_INDEX = 3;

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Verbose"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="threadId">The managed thread id of the calling thread.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 5, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public abstract void WriteDebug(string message, int threadId, [CallerMemberName] string source = "", [CallerLineNumber] Int32 lineNumber = 0);

        /// <summary>
        /// Defines the verbose application tracing event.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. 
        /// Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. 
        /// Do not pass a value for this parameter. This value will be populated automatically.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 1, Level = EventLevel.Verbose)]
        public abstract void WriteTrace(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        /// <summary>
        /// Defines the tracing event for informational warning messages.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. 
        /// Do not pass a value for this parameter. This value will be populated automatically.
        /// </param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. 
        /// Do not pass a value for this parameter. This value will be populated automatically.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 2, Level = EventLevel.Informational)]
        public abstract void WriteInfo(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        /// <summary>
        /// Defines the tracing event for warning messages.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. 
        /// Do not pass a value for this parameter. This value will be populated automatically.
        /// </param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. 
        /// Do not pass a value for this parameter. This value will be populated automatically.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 3, Level = EventLevel.Warning)]
        public abstract void WriteWarning(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);


        /// <summary>
        /// Defines the tracing event for messages alerting damage to operation completion.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="source">The member name of the calling method. 
        /// Do not pass a value for this parameter. This value will be populated automatically.
        /// </param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. 
        /// Do not pass a value for this parameter. This value will be populated automatically.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Event(eventId: 4, Level = EventLevel.Error)]
        public abstract void WriteError(String message, Int32 threadId, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);



        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Verbose"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Trace(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            // The check comes before string.Format, so the formatting cost is paid only when some
            // listener is enabled. WriteTrace checks again on its own.
            if (IsEnabled())
            {
                // With args null the message is written as is, and braces stay literal. With args
                // it is a format string, so "took {0} ms" with Args(12) writes "took 12 ms", and a
                // placeholder beyond the end of args throws FormatException. source and lineNumber
                // are passed explicitly; otherwise WriteTrace's caller attributes would record
                // Trace and this line.
                WriteTrace(args != null ? string.Format(message, args) : message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
            }
        }

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Verbose"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Debug(String message, Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            // Debug differs from Trace only in the event it writes: id 5 on the Debug channel
            // instead of id 1.
            if (IsEnabled())
            {
                // The thread id is read here, on the caller's thread, before the event is written.
                WriteDebug(args != null ? string.Format(message, args) : message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
            }
        }

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Verbose"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> and the serialized <paramref name="e"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="e">The exception messages to capture. If <c>null</c>, calls the version of this method which doesn't take 
        /// exception arguments</param>
        /// <param name="message">The text message to be logged. If not specified, will only log <paramref name="e"/>.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Debug(Exception e, String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            // A bare null first argument is ambiguous between the two Debug overloads and does not
            // compile, so callers must cast it. The same holds for Warn and Error.
            if (IsEnabled())
            {
                if (e == null)
                {
                    // A null exception makes this the same as Debug(message, args). Forwarding
                    // source and lineNumber keeps the original caller's location instead of this
                    // method's.
                    Debug(message, args, source, lineNumber);
                    return;
                }
                else
                {
                    if (args != null)
                    {
                        // The payload is the serialized exception, a newline, then the formatted
                        // message. With the default empty message it ends in a bare newline.
                        WriteDebug(SerializeException(e) + "\n" + string.Format(message, args), Thread.CurrentThread.ManagedThreadId, source, lineNumber);
                        return;
                    }
                    // Without args the message is not formatted, so any braces in it are written
                    // literally.
                    WriteDebug(SerializeException(e) + "\n" + message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
                }
            }
        }

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Informational"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Info(String message, Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                // Info has no overload that takes an exception. Example: Info("Connected to {0}",
                // Args(url)) writes one Informational event with the url substituted.
                WriteInfo(args != null ? string.Format(message, args) : message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
            }
        }

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Warning"/> level tracing event. 
        /// </summary>
        /// <param name="e">The exception messages to capture. If <c>null</c>, calls the version of this method which 
        /// doesn't take exception arguments</param>
        /// <param name="message">The text message to be logged. If not specified, will only log <paramref name="e"/>.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Warn(Exception e, String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                if (e == null)
                {
                    // This resolves to the string overload because message is typed String. The
                    // caller's source and lineNumber travel with it.
                    Warn(message, args, source, lineNumber);                                // Call just the version with message if no Exception e was passed.
                    return;
                }
                else
                {
                    if (args != null)
                    {
                        // The layout matches Debug: exception text, a newline, then the formatted
                        // message. A mismatch between placeholders and args throws FormatException
                        // here, before anything is written.
                        WriteWarning(SerializeException(e) + "\n" + string.Format(message, args), Thread.CurrentThread.ManagedThreadId, source, lineNumber);
                        return;
                    }
                    WriteWarning(SerializeException(e) + "\n" + message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
                }
            }
        }


        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Warning"/> level tracing event. 
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Warn(String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            // Every parameter is optional, so Warn() with no arguments writes an empty warning.
            if (IsEnabled())
            {
                WriteWarning(args != null ? string.Format(message, args) : message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
            }
        }

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Error"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="message">The text message to be logged.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Error(String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                // This writes event id 4 at Error level, the only level here meant for failures
                // that stop an operation.
                WriteError(args != null ? string.Format(message, args) : message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
            }
        }

        /// <summary>
        /// Writes a <see cref="T:System.Diagnostics.Tracing.EventLevel.Error"/> level tracing event.
        /// Only one such event is produced for the <paramref name="message"/> regardless of whether any listener is 
        /// enabled for any of the keywords defined in <see cref="T:Alexa.Logging.Keywords"/>.
        /// </summary>
        /// <param name="e">The exception messages to capture. If <c>null</c>, calls the version of this method which 
        /// doesn't take exception arguments</param>
        /// <param name="message">The text message to be logged. If not specified, will only log <paramref name="e"/>.</param>
        /// <param name="args">Optional arguments object used when applying format within <paramref name="message"/>.</param>
        /// <param name="source">The member name of the calling method. Do not pass a value for this parameter. This value will be populated automatically.</param>
        /// <param name="lineNumber">The line number in the source code file to which the message refers. Do not pass a value for this parameter. This value will be populated automatically.</param>
        [NonEvent]
        public void Error(Exception e, String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0)
        {
            if (IsEnabled())
            {
                if (e == null)
                {
                    // A null exception falls back to the message-only Error with the caller's
                    // location. The else branch keeps the two paths from both writing.
                    Error(message, args, source, lineNumber);
                }
                else
                {
                    if (args != null)
                    {
                        WriteError(SerializeException(e) + "\n" + string.Format(message, args), Thread.CurrentThread.ManagedThreadId, source, lineNumber);
                        return;
                    }
                    // The default message is empty, so Error(e) alone logs the exception text
                    // followed by a newline.
                    WriteError(SerializeException(e) + "\n" + message, Thread.CurrentThread.ManagedThreadId, source, lineNumber);
                }
            }
        }


        /// <summary>
        /// Builds an array collecting the parameters given in the call.
        /// </summary>
        /// <param name="args">The values given in the method call.</param>
        /// <returns>Collected arguments array.</returns>
        public static object[] Args(params object[] args)
        {
            // Args(12, "x") gives a two-element array. Args() gives an empty array, not null, so
            // the message still goes through string.Format and any literal brace in it must be
            // doubled. Args(null) passes a null array, and the message is written unformatted.
            return args;
        }

        /// <summary>
        /// Produces a string representing the <paramref name="ex"/> exception followed by its stack trace.
        /// </summary>
        /// <param name="ex">The exceptin to serialize.</param>
        /// <returns>The formatted exception.</returns>
        private String SerializeException(Exception ex)
        {
            // A null exception yields an empty string rather than an exception.
            if (ex == null)
            {
                return string.Empty;
            }

            // Exception.ToString already gives the type, the message, any inner exceptions and the
            // stack trace.
            StringBuilder messageBuilder = new StringBuilder(ex.ToString());

            if (ex.StackTrace != null)
            {
                messageBuilder.Append("at ");
                messageBuilder.Append(ex.StackTrace);
            }

            return messageBuilder.ToString();
        }
    }
}
