/*
 * Declares a log folder path that combines with folders or file paths and can be created.
 */
using System;

namespace Alexa.Logging
{
    public interface ILogLocation
    {
        String Path { get; }

        ILogLocation Combine(ILogLocation other);

        ILogFilePath Combine(ILogFilePath filePath);

        void EnsureExists();
    }
}
