using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Alexa.DesktopExtension.Forms;
using Alexa.Logging;
using Alexa.Utilities;
using Autofac;
using Reaver.Core.Infrastructure;
using Windows.Storage;

namespace Alexa.DesktopExtension
{
    /// <summary>
    /// Manages the lifetime of this application:
    /// 1. Initializes the Autofac dependency injection container
    /// 2. Resolves IFacade through the container and initializes it to take in Extension Protocol Messages
    /// 3. Starts an independent thread to register with the A4PC UWP app and loops while waiting to receive messages
    /// </summary>
    public class DesktopExtensionManager : IDesktopExtensionManager
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();
        
		/// <summary>
		/// Time the show-mode watchdog waits after being started before it shuts the extension
		/// down: 3100 ms.
		/// </summary>
		private const int HEART_BEAT_TIMEOUT_IN_MS = 3100; // 3.1s

        /// <summary>
        /// A BackgroundForm that contains our UWP App.
        /// </summary>
        private IBackgroundForm backgroundForm;

        /// <summary>
        /// Facade.
        /// </summary>
        private Facade facade;

        /// <summary>
        /// SystemEventManager helps to deal with the various system events.
        /// </summary>
        private SystemEventManager systemEventManager;

        /// <summary>
        /// PowerEventManager helps to deal with power system events.
        /// </summary>
        private PowerEventManager powerEventManager;

        /// <summary>
        /// Cortana Manager to help to deal with the Cortana related work.
        /// </summary>
        private CortanaManager cortanaManager;

        /// <summary>
        /// Timer to track heart beat messge.
        /// </summary>
        private ITimer showModeHeartBeatTimer;

        /// <summary>
        /// Track whether it's in show mode. We should only try to lock the 
        /// screen when that's true.
        /// </summary>
        private bool isInShowMode;

        /// <summary>
        /// Run extension, do not return until the extension is complete
        /// </summary>
        public bool Run()
        {
            try
            {
                LOG.Info("Starting Desktop Extension.");
                // The parent app's process id comes from the package's local settings. A missing
                // key, a non-int value or an exited process all throw, and the catch below turns
                // that into a false return.
                var parentProcess = Process.GetProcessById((int)ApplicationData.Current.LocalSettings.Values["processId"]);
                if (parentProcess.HasExited)
                {
                    LOG.Warn("DesktopExtension attempted to connect to a closed process.");
                    return false;
                }

                // Exited is only raised when EnableRaisingEvents is set. Without it the extension
                // would keep running after the app is gone.
                parentProcess.EnableRaisingEvents = true;
                parentProcess.Exited += HandleProcessExited;
                
                var form = new BackgroundForm(this);
                backgroundForm = form;
                // Initialize builds the container, which holds the form instance. If the form is
                // disposed by then, Application.Run could not show it, so Run gives up first.
                Initialize();
                if (form.IsDisposed)
                {
                    LOG.Warn("Background form was disposed prior to attempting to run it.");
                    return false;
                }
                // The timer exists only from here on. ShowModeHeartBeat uses it without a null
                // check, so it must not be called before this point.
                showModeHeartBeatTimer = new BackgroundTimer(true)
                {
                    Name = "showModeHeartBeatTimer",
                    Interval = TimeSpan.FromMilliseconds(HEART_BEAT_TIMEOUT_IN_MS),
                };
                showModeHeartBeatTimer.IntervalElapsed += OnHeartBeatTimeOut;
                // Blocks in the message loop until the form closes; only then does Run return
                // true.
                Application.Run(form);

                return true;
            }
            catch (Exception exception)
            {
                LOG.Error(exception, "Exception encountered attempting to start Desktop Extension.");
                return false;
            }
        }
        
        /// <summary>
        /// Update the show mode information. We can have a timer to check that 
        /// we are in show mode, without receiving a heartbeat for a period of time.
        /// </summary>
        /// <param name="isInShowMode">Whether it's in show mode.</param>
        public void ShowModeHeartBeat(bool isInShowMode)
        {
            // Stored before the timer changes, so a timeout or Shutdown sees the latest mode.
            this.isInShowMode = isInShowMode;
            if (isInShowMode)
            {
                showModeHeartBeatTimer.Start();
            }
            else
            {
                showModeHeartBeatTimer.Stop();
            }
        }

        /// <summary>
        /// The handler that will be called when we don't have hear beat
        /// message. Check whether we are in show mode, if so, lock the screen.
        /// </summary>
        private void OnHeartBeatTimeOut()
        {
            LOG.Info("No heart beat from A4PC app in show mode. Trying to lock the screen and shut down.");

            // Shut down everything:
            Shutdown();
        }

        /// <summary>
        /// Win32 call that locks the workstation. It reports failure by returning false, with the
        /// error code kept for GetLastError.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LockWorkStation();

        /// <summary>
        /// Initialize autofac, and use it to construct everything we need. Initialize the facade
        /// on its own thread.
        /// </summary>
        private void Initialize()
        {
            try
            {
                var container = InitializeAutofac();
                facade = container.Resolve<Facade>();

                // Run the Facade on it's own thread because it's a blocking call
                var facadeThread = new Thread(() => facade.Run())
                {
                    IsBackground = true
                };
                // A background thread, so a facade.Run that is still blocking does not keep the
                // process alive once the message loop ends.
                facadeThread.Start();

                // These are resolved after the facade thread has started, so the facade may
                // already be handling messages while they initialize.
                systemEventManager = container.Resolve<SystemEventManager>();
                systemEventManager.Initialize();

                powerEventManager = container.Resolve<PowerEventManager>();
                powerEventManager.Initialize();

                cortanaManager = container.Resolve<CortanaManager>();
                cortanaManager.Initialize();
            }
            catch (Exception exception)
            {
                LOG.Error(exception, "Error starting Desktop Extension.");
                // Rethrown so Run logs it and returns false instead of running the form half
                // initialized.
                throw;
            }
        }

        /// <summary>
        /// Set up and return an Autofac container
        /// </summary>
        /// <returns>An Autofac container used to resolve our IFacade dependency</returns>
        private ILifetimeScope InitializeAutofac()
        {
            var builder = new ContainerBuilder();
            // Lets resolved components call back into this manager, for heartbeats and shutdown.
            builder.RegisterInstance<IDesktopExtensionManager>(this);

            // Allow us to resolve the Background form instance
            builder.RegisterInstance(backgroundForm);
            
            builder.RegisterModule(new CoreModule());
            builder.RegisterModule(new HPLedModule());

            return builder.Build();
        }

        /// <summary>
        /// Passed to the A4PC parent process so that it can alert us when it's shutting down
        /// </summary>
        public event Action ProcessExited;

        private void HandleProcessExited(object sender, EventArgs e)
        {
            LOG.Info("Main app exited; shutting down desktop extension.");

            Shutdown();
        }

        /// <summary>
        /// Will lock OS if <see cref="isInShowMode"/> is <value>true</value>.
        /// </summary>
        private void TryToLockIfInShowMode()
        {
            // Stopped first so the watchdog cannot fire again during shutdown. The null check
            // covers a Shutdown that runs before Run has created the timer.
            showModeHeartBeatTimer?.Stop();
            if (isInShowMode)
            {
                // Cleared before locking, so when Shutdown is reached twice (process exit and
                // timeout) the screen is locked once.
                isInShowMode = false;
                try
                {
                    // A failed lock is reported through the return value. The catch covers errors
                    // from the native call itself.
                    if (LockWorkStation())
                    {
                        LOG.Info("Screen is be locked when shutting down desktop extension when in show mode.");
                    }
                    else
                    {
                        LOG.Info("Failed to lock the screen when shutting down desktop extension when in show mode.");
                    }
                }
                catch(Exception exception)
                {
                    LOG.Error(exception, "Exception when LockWorkStation is called. ");
                }
            }
        }

        /// <summary>
        /// Shut our app down and dispose members
        /// </summary>
        public void Shutdown()
        {
            // Locking comes before the disposals, so the screen is locked even if a Dispose below
            // throws.
            TryToLockIfInShowMode();

            LOG.Info("Shutting down desktop extension.");
            
            facade?.Dispose();
            systemEventManager?.Dispose();
            cortanaManager?.Dispose();
            // Raised last, after the members are disposed. Shutdown can be reached from several
            // paths, so subscribers may be notified more than once.
            ProcessExited?.Invoke();
        }
    }
}
