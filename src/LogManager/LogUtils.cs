/*
 * Factory helpers for logging: one builds an in-memory log buffer driven by a named background
 * timer, the other a log manager writing under a per-user folder.
 */
using Alexa.LogManager;
using Alexa.Utilities;
using Reaver.Infrastructure.Utilities;
using System;
using System.IO;

namespace Reaver.LogManager
{
    public class LogUtils
    {
        public static ILogMemoryBuffer CreateMemoryBuffer()
        {
            return new LogMemoryBuffer(new BackgroundTimer(enableVerboseLogging: false) { Name = "LogMemoryBufferTimer" });
        }

        public static ILogManager CreateLogManager()
        {
            // This is combined with LocalApplicationData below, so each user gets their own log
            // directory.
            var path = Path.Combine("Alexa", "Logs");
            var directory = new DirectoryInfo(
                Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), path));

            var fileSystem = new FileSystemUtility();
            return new Alexa.LogManager.LogManager(directory, fileSystem);
        }
    }
}
