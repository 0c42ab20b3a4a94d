/*
 * Checks the logging parts directly rather than through a running extension. It covers how
 * LoggerConfiguration routes NLog output to files and the console, how LogMemoryBuffer trims its
 * entries, how LogManager creates its folders, and FileSystemUtility's copy and zip. Each test
 * works in a fresh temporary folder. NLog's configuration and time source are shared by the whole
 * process, so Dispose restores both values captured when the instance was built and deletes the
 * folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Alexa.Logging;
using Alexa.Logging.NLog;
using Alexa.LogManager;
using Alexa.Utilities;
using NLog.Time;
using Reaver.Infrastructure.Utilities;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// The logging pipeline Program.InitializeLogManager sets up: NLog targets by level and logger name,
    /// the memory buffer, the log manager's folders and the file utility that copies and zips reports.
    /// </summary>
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "alexa-logs-" + Guid.NewGuid().ToString("N"));
        private readonly global::NLog.Config.LoggingConfiguration savedConfig = global::NLog.LogManager.Configuration;
        private readonly TimeSource savedTime = TimeSource.Current;

        public void Dispose()
        {
            global::NLog.LogManager.Configuration = savedConfig;
            TimeSource.Current = savedTime;
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Single() fails the test if the pattern matches no file or more than one.
        /// </summary>
        private string[] Lines(string folder, string pattern) =>
            File.ReadAllLines(Directory.GetFiles(Path.Combine(root, folder), pattern).Single());

        [Fact]
        public void LoggerConfigurationRoutesByLevelAndLoggerName()
        {
            var console = new StringWriter();
            var savedOut = Console.Out;
            // Console output is captured so the console target can be checked, and it is restored
            // in finally.
            Console.SetOut(console);
            try
            {
                // As Program configures it, with the recording log added.
                new LoggerConfiguration(new LogLocation(root))
                    .WithConsoleLogger()
                    .WithTraceLogger()
                    .WithCustomFilter(new CustomLogFilter("Audio", "Alexa.Audio.*", new LogFilePath("audio.log")))
                    .WithDebugLogger()
                    .WithRecordingLogger()
                    .Initialize();

                // Per the asserts below: the trace log takes every entry; the debug log takes
                // Debug and above but not the Alexa.Shopping logger; audio.log takes only
                // Alexa.Audio.* loggers; the recording log takes only recording entries starting
                // with "[Record]".
                global::NLog.LogManager.GetLogger("Alexa.Audio.Player").Trace("audio trace");
                global::NLog.LogManager.GetLogger("Alexa.Other").Trace("other trace");
                global::NLog.LogManager.GetLogger("Alexa.Other").Debug("other debug");
                global::NLog.LogManager.GetLogger("Alexa.Shopping.Cart").Info("shopping info");
                global::NLog.LogManager.GetLogger("recording").Debug("[Record]clicked");
                global::NLog.LogManager.GetLogger("recording").Info("not a record");
                // Flush forces buffered targets to write before the files are read.
                global::NLog.LogManager.Flush();
            }
            finally
            {
                Console.SetOut(savedOut);
            }

            Assert.Equal(new[] { "audio trace", "other trace", "other debug", "shopping info", "[Record]clicked", "not a record" },
                Lines("Trace", "alexa-trace-*.log"));
            Assert.Equal(new[] { "other debug", "[Record]clicked", "not a record" }, Lines("Debug", "alexa-debug-*.log"));
            Assert.Equal(new[] { "audio trace" }, Lines("", "audio.log"));
            Assert.Equal(new[] { "[Record]clicked" }, Lines("Recording", "alexa-recording-*.log"));
            Assert.Contains("other trace", console.ToString());
        }

        [Fact]
        public void MemoryBufferIsTrimmedToPreservedNumberOfTraces()
        {
            var timer = new BackgroundTimer(false);
            try
            {
                // With PreservedNumberOfTraces set to 3, adding a to e leaves a snapshot of the
                // newest three: c, d and e.
                var buffer = new LogMemoryBuffer(timer) { PreservedNumberOfTraces = 3 };
                foreach (var line in new[] { "a", "b", "c", "d", "e" })
                {
                    buffer.Add(line);
                }

                var snapshot = buffer.LogSnapshot;
                // The snapshot is checked after Clear, so it must be a copy and not a view of the
                // buffer.
                buffer.Clear();
                Assert.Equal(new[] { "c", "d", "e" }, snapshot);

                // Between snapshots the timer trims the buffer every FlushInterval.
                foreach (var line in new[] { "f", "g", "h", "i" })
                {
                    buffer.Add(line);
                }
                // A 20 ms interval lets the timer trim the four new lines, f to i, down to three
                // well within the two-second wait.
                timer.Interval = TimeSpan.FromMilliseconds(20);
                Assert.True(StandIn.WaitFor(() => buffer.Count == 3, 2000));

                // NLog writes into the buffer on other threads while snapshots are taken.
                var logging = new Thread(() =>
                {
                    for (var i = 0; i < 20000; i++)
                    {
                        global::NLog.LogManager.GetLogger("Alexa.Other").Info("line");
                    }
                });
                // Twenty thousand Info lines from another thread race the snapshots. Each snapshot
                // must hold three entries or fewer, and the last one must carry the "[Info] "
                // prefix.
                logging.Start();
                while (logging.IsAlive)
                {
                    Assert.True(buffer.LogSnapshot.Count <= 3);
                }
                Assert.Equal("[Info] line", buffer.LogSnapshot.Last());
            }
            finally
            {
                timer.Dispose();
            }
        }

        [Fact]
        public void LogManagerCreatesReportsFolderAndReportsAreCopiedAndZipped()
        {
            var files = new FileSystemUtility();
            // A log folder that can be created must leave the manager enabled, with a Reports
            // subfolder inside it.
            var manager = new Alexa.LogManager.LogManager(new DirectoryInfo(Path.Combine(root, "Logs")), files);
            Assert.True(manager.Enabled);
            Assert.True(Directory.Exists(Path.Combine(root, "Logs", "Reports")));

            var report = Directory.CreateDirectory(Path.Combine(manager.ReportLocation.FullName, "report"));
            // The report already holds an a.log, so copying must overwrite it: the zip holds one
            // entry with the new text.
            File.WriteAllText(Path.Combine(root, "Logs", "a.log"), "new");
            File.WriteAllText(Path.Combine(report.FullName, "a.log"), "old");
            files.CopyDirectoryContents(manager.LogLocation, report);
            files.ZipDirectory(report, new FileInfo(Path.Combine(root, "report.zip")));
            using (var zip = ZipFile.OpenRead(Path.Combine(root, "report.zip")))
            {
                Assert.Equal("a.log", zip.Entries.Single().FullName);
                Assert.Equal("new", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
            }

            // A log folder that cannot be made disables reporting instead of failing the start.
            File.WriteAllText(Path.Combine(root, "file"), "");
            Assert.False(new Alexa.LogManager.LogManager(new DirectoryInfo(Path.Combine(root, "file")), files).Enabled);
        }
    }
}
