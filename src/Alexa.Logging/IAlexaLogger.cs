/*
 * Declares the logging levels from Trace to Error, each taking a format message and an optional
 * argument array; Debug, Warn and Error also come in forms that take an exception first.
 */
using System;
using System.Runtime.CompilerServices;

namespace Alexa.Logging
{
    /// <summary>
    /// Produces tracing events for each logging level. The caller attributes live here as well, since callers
    /// hold loggers through this interface.
    /// </summary>
    public interface IAlexaLogger
    {
        /// <summary>
        /// The compiler fills source and lineNumber with the calling member's name and line at each
        /// call site, but only when the caller leaves them out; a caller that passes extra
        /// positional values after args overwrites them.
        /// </summary>
        void Trace(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Debug(String message, Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Debug(Exception e, String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Info(String message, Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Warn(Exception e, String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Warn(String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Error(String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);

        void Error(Exception e, String message = "", Object[] args = null, [CallerMemberName] String source = "", [CallerLineNumber] Int32 lineNumber = 0);
    }
}
