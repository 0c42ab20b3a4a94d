/*
 * Covers the extension's lifetime from outside and inside its process. Extension starts the built
 * executable under mono and records a sleeping process in LocalSettings "processId" as the app's
 * process; an in-process App accepts the connections. The tests cover retrying until the app's
 * service listens, Main returning early without package identity or while another instance holds
 * the mutex, taking over an abandoned mutex, exiting when the app's process dies, reopening closed
 * connections until a ShutDownMessage, and the show-mode heartbeat that locks the session when it
 * is missed. ShowModeIdleTests uses the shared in-process extension instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Windows.ApplicationModel.AppService;
using Windows.Storage;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// The extension's lifetime: the built extension started as the app starts it, in its own process,
    /// with a process of the test's standing for the app's process (LocalSettings "processId").
    /// </summary>
    public class LifecycleTests
    {
        /// <summary>
        /// Owns both child processes for one test and kills whichever still runs on dispose.
        /// </summary>
        private sealed class Extension : IDisposable
        {
            /// <summary>
            /// A ten-minute sleep gives the extension an app process that stays alive until the
            /// test kills it or disposes.
            /// </summary>
            public readonly Process AppProcess = Process.Start("sleep", "600");
            public readonly Process Process;
            public readonly ManualResetEventSlim LoggingSetUp = new ManualResetEventSlim();

            public Extension()
            {
                // Written before the extension starts, so the id is already in place whenever the
                // extension looks up the app's process.
                ApplicationData.Current.LocalSettings.Values["processId"] = AppProcess.Id;
                var exe = Path.Combine(StandIn.Out, "Alexa.DesktopExtension.exe");
                Process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true } };
                Process.OutputDataReceived += (sender, line) => LoggingSetUp.Set(); // its console log's first line
                Process.Start();
                Process.BeginOutputReadLine();
            }

            public void Dispose()
            {
                foreach (var process in new[] { Process, AppProcess })
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                // Points processId back at the test process, which keeps running, so in-process
                // code that reads it later finds a live process.
                ApplicationData.Current.LocalSettings.Values["processId"] = Process.GetCurrentProcess().Id;
            }
        }

        [Fact]
        public void StartedBeforeTheAppListensItRetriesConnectsAndAnswers()
        {
            StandIn.Init();
            // The service is published but nobody listens yet (the app is still starting).
            var closed = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 picks a free port; stopping the listener at once leaves the published port
            // with nobody listening.
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Directory.CreateDirectory(Path.Combine(StandIn.PackageFolder, "AppServices"));
            File.WriteAllText(Path.Combine(StandIn.PackageFolder, "AppServices", StandIn.ServiceName), port.ToString());

            using (var extension = new Extension())
            {
                // The first output line shows logging is up. The two-second pause lets the
                // extension meet refused connections before App starts listening, and a request
                // must still be answered afterwards.
                Assert.True(extension.LoggingSetUp.Wait(15000));
                Thread.Sleep(2000); // it tries to connect meanwhile
                using (var app = new App())
                {
                    var connection = app.WaitForConnection();
                    Assert.NotNull(App.Send(connection, new CheckLockScreenStatusMessage())["IsLocked"]);
                }
            }
        }

        [Fact]
        public void HarmlessMistakesEndMainWithoutConnectingAndAnAbandonedMutexIsTakenOver()
        {
            // Main is run on a background thread so that a Main still running after five seconds
            // shows up as false instead of blocking the test run.
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            bool MainReturns()
            {
                var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
                thread.Start();
                return thread.Join(5000);
            }

            using (var app = new App())
            {
                // Clearing PACKAGE_FAMILY_NAME removes package identity. It is restored in finally
                // because other tests and the later steps here rely on it.
                Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", null);
                try
                {
                    Assert.True(MainReturns(), "started without package identity, it did not exit");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", StandIn.FamilyName);
                }

                // Another instance holds the mutex (Mono's named mutex is per process, so in-process).
                using (var running = new Mutex(true, Process.GetCurrentProcess().ProcessName))
                {
                    Assert.True(MainReturns(), "the second instance did not exit");
                    running.ReleaseMutex();
                }

                // None of these early exits may have connected to the app, so no connection may
                // arrive within a second.
                Assert.False(app.Connections.TryTake(out _, 1000));

                // An instance that died holding the mutex abandoned it: Main takes it over and releases it once the
                // extension ends (at once here, as the app's process has exited).
                var exited = Process.Start("true");
                exited.WaitForExit();
                ApplicationData.Current.LocalSettings.Values["processId"] = exited.Id;
                using (var abandoned = new Mutex(false, Process.GetCurrentProcess().ProcessName))
                {
                    try
                    {
                        // The mutex is acquired on a thread that ends without releasing it, which
                        // leaves it abandoned as a crashed instance would.
                        var dead = new Thread(() => abandoned.WaitOne());
                        dead.Start();
                        dead.Join();
                        Assert.True(MainReturns(), "started after an abandoned mutex, it did not exit");
                        // WaitOne(0) succeeds only if Main no longer holds the mutex; the test
                        // then releases it itself.
                        Assert.True(abandoned.WaitOne(0), "Main kept the mutex");
                        abandoned.ReleaseMutex();
                    }
                    finally
                    {
                        ApplicationData.Current.LocalSettings.Values["processId"] = Process.GetCurrentProcess().Id;
                    }
                }
            }
        }

        [Fact]
        public void WhenTheAppExitsTheExtensionShutsDown()
        {
            using (var app = new App())
            using (var extension = new Extension())
            {
                // Waiting for the connection shows the extension is up before the app's process is
                // killed. Exit code 0 shows an orderly shutdown rather than a crash.
                app.WaitForConnection();

                extension.AppProcess.Kill();

                Assert.True(extension.Process.WaitForExit(10000), "the extension still runs");
                Assert.Equal(0, extension.Process.ExitCode);
            }
        }

        [Fact]
        public void ClosedConnectionIsReopenedUntilShutDownMessage()
        {
            using (var app = new App())
            using (new Extension())
            {
                // An answered request shows the connection is set up on the extension's side, close handler included.
                AppServiceConnection Answering()
                {
                    var opened = app.WaitForConnection();
                    Assert.NotNull(App.Send(opened, new CheckLockScreenStatusMessage()));
                    return opened;
                }

                var connection = Answering();
                // Each dispose closes the app's end. The extension must open a new connection
                // every time, which Answering waits for and checks.
                connection.Dispose();
                connection = Answering();
                connection.Dispose();
                connection = Answering();

                // Once ShutDownMessage is acknowledged, closing the connection must not bring a
                // new one within two seconds.
                Assert.True((bool)App.Send(connection, new ShutDownMessage())["IsSuccessful"]);
                connection.Dispose();

                Assert.False(app.Connections.TryTake(out _, 2000), "reconnected after ShutDownMessage");
            }
        }

        [Fact]
        public void MissedShowModeHeartBeatLocksAndShutsDown()
        {
            // The session_locked device file marks a lock. It is deleted before and after, so its
            // presence proves this run locked the session.
            var locked = StandIn.DeviceFile("session_locked");
            File.Delete(locked);
            try
            {
                using (var app = new App())
                using (var extension = new Extension())
                {
                    var connection = app.WaitForConnection();
                    // Show mode on then off must leave the extension running and unlocked for 3.6
                    // seconds. Turning it on again with no further heartbeat must lock the session
                    // and end the process within 6 seconds.
                    App.Send(connection, new ShowModeMessage(true));
                    App.Send(connection, new ShowModeMessage(false));
                    Assert.False(extension.Process.WaitForExit(3600), "shut down after show mode ended");
                    Assert.False(File.Exists(locked));

                    App.Send(connection, new ShowModeMessage(true));

                    Assert.True(extension.Process.WaitForExit(6000), "the extension still runs");
                    Assert.True(File.Exists(locked));
                }
            }
            finally
            {
                File.Delete(locked);
            }
        }
    }

    [Collection("Extension")]
    public class ShowModeIdleTests
    {
        private readonly ExtensionFixture extension;

        public ShowModeIdleTests(ExtensionFixture extension)
        {
            this.extension = extension;
        }

        [Fact]
        public void ShowModeIdleGivesTimeSinceLastInputAndCpuUse()
        {
            var lastInput = StandIn.DeviceFile("last_input");
            File.WriteAllText(lastInput, "");
            // The file's write time, set 90 seconds back, is read as the last input; the range 89
            // to 120 allows for rounding and slow runs.
            File.SetLastWriteTimeUtc(lastInput, DateTime.UtcNow.AddSeconds(-90));
            try
            {
                var response = App.Send(extension.Connection, new ShowModeIdleMessage());

                var idle = TimeSpan.Parse((string)response["TimeSinceLastInput"]).TotalSeconds;
                Assert.InRange(idle, 89, 120);
                Assert.InRange((double)response["CpuUsage"], 0, 100);
            }
            finally
            {
                File.Delete(lastInput);
            }
        }
    }
}
