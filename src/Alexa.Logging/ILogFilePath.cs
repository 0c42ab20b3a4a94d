/*
 * Declares a log file path that exposes its full path as a string.
 */
using System;

namespace Alexa.Logging
{
    public interface ILogFilePath
    {
        String FullPath { get; }
    }
}
