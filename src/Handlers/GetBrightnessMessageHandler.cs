/*
 * Reports monitor brightness to the connected app in two ways. On request, it reads the level
 * through a native call with a WMI fallback, sends it as a Get report and returns a status.
 * Meanwhile, a WMI event watcher started in the constructor feeds local changes into a 500 ms
 * debounce timer, which sends only the last value as a SetByLocal report. A shared lock keeps the
 * stored value and the timer restarts consistent between the WMI callback and the timer callback.
 */
using Alexa.Logging;
using Alexa.Utilities;
using Reaver.Core.Interface;
using System;
using System.Management;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the monitor brightness queries from the uwp app.
    /// </summary>
    internal class GetBrightnessMessageHandler : CoreMessageHandler<GetBrightnessMessage>
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Debounce window: a report goes out only after this long passes with no new brightness
        /// event.
        /// </summary>
        private static readonly TimeSpan TIME_FRAME_TO_ONLY_RAISE_ONE_EVENT = TimeSpan.FromMilliseconds(500);

        private readonly ITimer timer;

        /// <summary>
        /// Latest brightness taken from a WMI event and read by the timer callback; guarded by
        /// timerLock.
        /// </summary>
        private double finalBrightness;

        private readonly object timerLock = new object();

        private readonly ICoreClient coreClient;

        private readonly ManagementEventWatcher watcher;

        public GetBrightnessMessageHandler(ICoreClient coreClient)
        {
            this.coreClient = coreClient;
            // We are throttling the Brightness events so only one event gets raised every
            // TIME_FRAME_TO_ONLY_RAISE_ONE_EVENT timeframe.
            timer = new BackgroundTimer(true)
            {
                Name = "GetBrightnessTimer",
                Interval = TIME_FRAME_TO_ONLY_RAISE_ONE_EVENT
            };
            timer.IntervalElapsed += ThrottleBrightnessChangedEvent;
            finalBrightness = 0d;

            var scope = new ManagementScope(@"root\WMI");
            // Subscribes to every WmiMonitorBrightnessEvent in root\WMI; the watcher runs from
            // construction onward, so local changes are tracked before any request arrives.
            watcher = new ManagementEventWatcher(scope, new EventQuery("Select * From WmiMonitorBrightnessEvent"));
            watcher.EventArrived += WmiEventArrivedHandler;
            watcher.Start();
        }

        private void ThrottleBrightnessChangedEvent()
        {
            lock (timerLock)
            {
                var brightnessMessage = new BrightnessReportMessage()
                {
                    Brightness = finalBrightness,
                    IsSuccess = true,
                    Type = BrightnessReportMessage.ReportType.SetByLocal
                };

                coreClient.SendAsync<BrightnessReportMessage, StatusResponse>(brightnessMessage, true);

                // Stopping here makes each quiet period produce one report rather than one per
                // interval.
                timer.Stop();
            }
        }

        private void WmiEventArrivedHandler(object sender, EventArrivedEventArgs e)
        {
            lock (timerLock)
            {
                finalBrightness = Convert.ToDouble(e.NewEvent.Properties["Brightness"].Value);
                // Stop then Start restarts the countdown, so events at 0, 200 and 400 ms yield one
                // report near 900 ms carrying the value from the 400 ms event.
                timer.Stop();
                timer.Start();
            }
        }

        /// <summary>
        /// Returns CurrentBrightness of the first WmiMonitorBrightness instance that has that
        /// property, or 0 when none does.
        /// </summary>
        private static double GetLocalScreenBrightness()
        {
            var scope = new ManagementScope(@"root\WMI");
            var query = new SelectQuery("SELECT * FROM WmiMonitorBrightness");
            using (var searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection queryCollection = searcher.Get())
            {
                foreach (ManagementObject m in queryCollection)
                {
                    foreach (PropertyData o in m.Properties)
                    {
                        if (o.Name == "CurrentBrightness")
                        {
                            return Convert.ToDouble(o.Value.ToString());
                        }
                    }
                }

            }

            return 0d;
        }

        // Return brightness: 0 to 1.0 float
        [System.Runtime.InteropServices.DllImport("Reaver.SystemControlWin32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern double GetExternalMonitorBrightness();

        public override CoreResponse Handle(GetBrightnessMessage message)
        {
            bool isSuccess;
            double brightness = 0d;
            try
            {
                // Only do a REAL read when responding to a UWP request. We don't want to
                // do the original reading when the event comes from this very event hander.                
                brightness = GetExternalMonitorBrightness();

                // For some specific displays (e.g., Dell Laptop), the function call above
                // will not return the right brightness value, fall back to the local display
                // in that situation.
                if (brightness < 0.01)
                {
                    // Readings below 0.01 from the native call are treated as unusable, so the WMI
                    // local-display reading replaces them.
                    LOG.Debug($"Brightness value from the external monitors are very small: [{brightness.ToString()}], try to get the local brightness instead.");
                    brightness = GetLocalScreenBrightness();
                    LOG.Debug($"Brightness value from the local monitor: [{brightness.ToString()}].");
                }


                // A reading of exactly zero counts as failure, so IsSuccess is false even when no
                // exception occurred.
                isSuccess = brightness != 0d;
            }
            catch(Exception exception)
            {
                // If the native call throws, brightness stays 0; if only the fallback throws, the
                // small native value is kept but marked unsuccessful.
                LOG.Error(exception, "Failed to get brightness from the monitors.");
                isSuccess = false;
            }

            var brigthnessMessage = new BrightnessReportMessage()
            {
                Brightness = brightness,
                IsSuccess = isSuccess,
                Type = BrightnessReportMessage.ReportType.Get
            };

            // The report goes to the app asynchronously, and the same success flag is also
            // returned as the direct response.
            coreClient.SendAsync<BrightnessReportMessage, StatusResponse>(brigthnessMessage, true);

            return new StatusResponse(isSuccess);
        }
    }
}
