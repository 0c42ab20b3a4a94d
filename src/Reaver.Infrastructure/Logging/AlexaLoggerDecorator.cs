using System;
using System.Runtime.CompilerServices;
using Alexa.Logging;

namespace Reaver.Infrastructure.Logging
{
    /// <summary>
    /// Decorates a logger instance, qualifying each logged calling member
    /// with the source file name and line number.
    /// </summary>
    public abstract class AlexaLoggerDecorator : IAlexaLogger
    {
        /// <summary>
        /// Covers a dot plus a two-letter extension such as ".cs". With a longer extension, part of
        /// it stays in the file name.
        /// </summary>
        private const int FILE_EXT_LENGTH = 3;
        private const string UKNOWN = "[UNKOWN]";

        internal IAlexaLogger DecoratedAlexaLogger { get; }

        private readonly string sourceFile;

        protected AlexaLoggerDecorator(IAlexaLogger alexaLogger, string sourceFilePath)
        {
            // A null sourceFilePath throws in the index computation below. The decorated logger
            // has already been stored by then.
            DecoratedAlexaLogger = alexaLogger;

            // Based on loggers this class decorates there is only one log for
            // the full class. This function is used to strip off the path and file
            // extension for clean logs.
            int beginIndex = Math.Min(sourceFilePath.LastIndexOf('\\') + 1, sourceFilePath.Length);
            // Example: "C:\src\Facade.cs" has length 16 and its last '\' at index 6, so begin 7,
            // end 13 and the name is "Facade". Only '\' counts as a separator.
            int endIndex = sourceFilePath.Length - FILE_EXT_LENGTH;

            // Validate indices
            if (endIndex < beginIndex || endIndex >= sourceFilePath.Length)
            {
                // Reached when the path has fewer than three characters after its last '\', for
                // example "" or "ab". Such a path gets a placeholder instead of throwing.
                sourceFile = UKNOWN;
                return;
            }

            sourceFile = sourceFilePath.Substring(beginIndex, endIndex - beginIndex);
        }

        /// <summary>
        /// The compiler fills source and lineNumber at the call site of this method. The wrapped
        /// logger gets the qualified string as its source and the same line number.
        /// </summary>
        public void Trace(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Trace(message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        public void Debug(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Debug(message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        public void Debug(Exception e, string message = "", object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Debug(e, message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        public void Info(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Info(message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        public void Warn(Exception e, string message = "", object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Warn(e, message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }
        public void Warn(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Warn(message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        public void Error(string message, object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Error(message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        public void Error(Exception e, string message = "", object[] args = null, [CallerMemberName] string source = "", [CallerLineNumber] int lineNumber = 0)
        {
            DecoratedAlexaLogger.Error(e, message, args, GetQualifiedCallingMethodName(source, lineNumber), lineNumber);
        }

        /// <summary>
        /// Add the calling method and file name to be logged.
        /// </summary>
        /// <param name="sourceMemberName">The calling method to be checked.</param>
        /// <param name="lineNumber">The line in the calling source file.</param>
        /// <returns>Qualified name of the calling method.</returns>
        private string GetQualifiedCallingMethodName(string sourceMemberName, int lineNumber)
        {
            return $"{sourceFile}.{sourceMemberName}:{lineNumber}";
        }
    }
}
