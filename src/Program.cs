/*
 * Entry point that sets up logging, confirms the process runs inside a UWP package, and ensures
 * only one instance runs by taking a mutex named after the process. It then runs the
 * DesktopExtensionManager until its message loop ends. Unhandled exceptions from any thread or the
 * Windows Forms loop are routed to the manager's Shutdown, and the mutex is released on exit only
 * if this process acquired it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Alexa.LogManager;
using Alexa.Logging;
using Alexa.Logging.NLog;
using Reaver.LogManager;
using Windows.ApplicationModel;

namespace Alexa.DesktopExtension
{
    /// <summary>
    /// Main entry point. Starts a DesktopExtensionManager if a different instance of the application 
    /// doesn't already exist.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Seconds, converted with TimeSpan.FromSeconds when waiting on the instance mutex.
        /// </summary>
        private const int MUTEX_ACQUIRE_TIMEOUT = 1; // 1s

        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static IAlexaAppLogger LOG;

        /// <summary>
        /// Manager of the lifetime of the application.
        /// </summary>
        private static DesktopExtensionManager desktopExtensionManager;

        private static ILogManager logManager;
        /// <summary>
        /// Held in a static field so the started listener stays referenced for the life of the
        /// process.
        /// </summary>
        private static EtwToLogListener etwListner;

        /// <summary>
        /// Entry point for the application. Ensures a single instance of our application is running and proceeds
        /// to start the extension.
        /// </summary>
        private static void Main(string[] args)
        {
            // Logging starts first so that even the package checks below can write errors.
            InitializeLogManager();
            LOG = AlexaAppLogger.GetInstance();

            string familyName = null;
            try
            {
                // Package.Current throws when the process has no package identity, which the catch
                // treats as a launch outside the app package.
                familyName = Package.Current.Id.FamilyName;
            }
            catch
            {
                LOG.Error("The Alexa desktop extension was started outside of the UWP app package.");
                return;
            }

            if (string.IsNullOrWhiteSpace(familyName))
            {
                LOG.Error("Package FamilyName was null or whitespace; exiting.");
                return;
            }

            // Registered only after the package checks pass, so the early exits above never reach
            // Shutdown.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledAppDomainException;
            Application.ThreadException += OnThreadException;

            Mutex mutex = null;
            var hasHandle = false;
            try
            {
                // If this call creates the mutex, the caller already owns it and the wait returns
                // at once; if another instance holds it, the wait blocks up to
                // MUTEX_ACQUIRE_TIMEOUT seconds.
                mutex = new Mutex(true, Process.GetCurrentProcess().ProcessName);
                try
                {
                    hasHandle = mutex.WaitOne(TimeSpan.FromSeconds(MUTEX_ACQUIRE_TIMEOUT));
                }
                catch (AbandonedMutexException)
                {
                    // Another instance of this process died without calling ReleaseMutex; the wait acquired it.
                    LOG.Warn("Another instance exited without releasing the mutex; continuing.");
                    // An abandoned mutex is still acquired by the waiting thread, so this instance
                    // proceeds as owner.
                    hasHandle = true;
                }

                if (!hasHandle)
                {
                    LOG.Info("Another instance is aleady running, exiting.");
                    return;
                }

                desktopExtensionManager = new DesktopExtensionManager();
                // Run blocks inside Application.Run, so the finally below executes only after the
                // extension stops or fails to start.
                if (!desktopExtensionManager.Run())
                {
                    LOG.Error("Unable to start DesktopExtensionManager; exiting from Main.");
                }
            }
            finally
            {
                // Release Mutex if we acquire it.
                // https://docs.microsoft.com/en-us/dotnet/api/system.threading.mutex?view=netframework-4.7.1
                if (mutex != null)
                {
                    // ReleaseMutex throws when the calling thread does not own the mutex, so
                    // release is limited to the acquired case.
                    if (hasHandle)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Unsubscribing first keeps an exception raised during Shutdown from re-entering this
            // handler.
            Application.ThreadException -= OnThreadException;
            LOG.Error(e.Exception, "Unhandled Thread Exception caught; shutting down.");
            desktopExtensionManager.Shutdown();
        }

        private static void OnUnhandledAppDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledAppDomainException;
            LOG.Error((Exception)e.ExceptionObject, "Unhandled AppDomain Exception caught; shutting down.");
            desktopExtensionManager.Shutdown();
        }

        private static void InitializeLogManager()
        {
            var memoryLogBuffer = LogUtils.CreateMemoryBuffer();

            logManager = LogUtils.CreateLogManager();
            // Log files go under the log manager's folder; the three custom filters route logs
            // from the matching namespaces into audio.log.
            var loggerConfiguration = new LoggerConfiguration(new LogLocation(logManager.LogLocation.FullName));
            var audioFilter = new LogFilePath("audio.log");

            loggerConfiguration
                .WithConsoleLogger()
                .WithTraceLogger()
                .WithCustomFilter(new CustomLogFilter("Audio", "Alexa.Capabilities.AudioPlayer.*", audioFilter))
                .WithCustomFilter(new CustomLogFilter("Audio", "Alexa.Audio.*", audioFilter))
                .WithCustomFilter(new CustomLogFilter("Audio", "Alexa.Channels.*", audioFilter))
                ;

            loggerConfiguration.WithDebugLogger();

            loggerConfiguration.Initialize();
            // The ETW listener receives the memory buffer created at the start of this method.
            etwListner = new EtwToLogListener(memoryLogBuffer);
            etwListner.StartListening();
        }
    }
}
