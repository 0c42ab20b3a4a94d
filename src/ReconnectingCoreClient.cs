using Alexa.Logging;
using Microsoft.Win32;
using Reaver.Core.Infrastructure;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Storage;

namespace Alexa.DesktopExtension
{
    /// <summary>
    /// Aware of suspend/resume events, and will automatically attempt a reconnect on disconnect if the UWP app
    /// is still running, and system is not suspending. 
    /// </summary>
    public class ReconnectingCoreClient : CoreClient
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Pause between failed reconnect attempts, in milliseconds.
        /// </summary>
        private const int RECONNECT_DELAY = 100; // 100 ms delay

        /// <summary>
        /// These flags are volatile because they are written from event and Dispose threads while
        /// the reconnect loop reads them.
        /// </summary>
        private volatile bool isSuspending = false;

        private volatile bool isDisposed = false;

        private volatile bool stopReconnecting = false;

        public ReconnectingCoreClient() : base()
        {
            SystemEvents.PowerModeChanged += UpdateSuspendingState;
            // The handler removes itself when it runs and is added again only after a successful
            // reconnect. A close during a running reconnect loop therefore does not start a second
            // loop.
            AppServiceClosed += ReconnectIfNotSuspending;
        }

        /// <summary>
        /// Extend functionality so that upon a successful reconnect, we're alerted when the connection is closed.
        /// </summary>
        protected override void OnSuccessfulReconnect()
        {
            AppServiceClosed += ReconnectIfNotSuspending;
        }

        /// <summary>
        /// Extend functionality so that once the reconnect logic is stopped, we do not try to reconnect any longer.
        /// </summary>
        protected override void OnReconnectLogicStopped()
        {
            AppServiceClosed -= ReconnectIfNotSuspending;
        }

        public override void Dispose()
        {
            LOG.Info("Disposing ReconnectingCoreClient");
            // The flags are set before unsubscribing and before base.Dispose, so a reconnect loop
            // still running stops at its next check.
            isDisposed = true;
            stopReconnecting = true;
            AppServiceClosed -= ReconnectIfNotSuspending;
            SystemEvents.PowerModeChanged -= UpdateSuspendingState;
            base.Dispose();
            LOG.Info("ReconnectingCoreClient disposed.");
        }

        private void UpdateSuspendingState(object sender, PowerModeChangedEventArgs e)
        {
            // Any mode other than Suspend, including Resume, clears the flag.
            if (e.Mode == PowerModes.Suspend)
            {
                LOG.Info("SystemSuspend detected.");
                isSuspending = true;
                return;
            }
            isSuspending = false;
        }

        /// <summary>
        /// async void, so the loop keeps running after the event handler returns.
        /// </summary>
        private async void ReconnectIfNotSuspending()
        {
            AppServiceClosed -= ReconnectIfNotSuspending;
            
            // If the A4PC app is now shutting down, or the system is suspending, exit
            if (!IsAppRunning() || isSuspending || stopReconnecting)
            {
                LOG.Info("ReconnectIfNotSuspending called, but main app is either not running, " +
                    "suspending, or has asked not to reconnect.");
                return;
            }

            LOG.Info("UWP app is running and system is not suspending, Attempting to Reconnect");

            // Otherwise, try to reconnect until we're successful OR the UWP app is no longer running or
            // the system is suspended 
            while (IsAppRunning() && !stopReconnecting && !isSuspending && !isDisposed && !Reconnect())
            {
                LOG.Info($"Waiting for {RECONNECT_DELAY} ms before trying to reconnect.");
                await Task.Delay(RECONNECT_DELAY);
            }
        }

        private bool IsAppRunning()
        {
            // Throws if the processId setting is missing or is not an int.
            int processId = (int)ApplicationData.Current.LocalSettings.Values["processId"];

            Process process = null;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, which is
                // treated as the app not running.
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException exception)
            {
                LOG.Error(exception, "Couldn't get app process");
            }

            // Only the process's existence is needed, so the handle is released at once.
            process?.Dispose();
            return process != null;
        }
    }
}
