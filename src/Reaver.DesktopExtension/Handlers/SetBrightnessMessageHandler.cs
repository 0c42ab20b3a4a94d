/*
 * Applies a brightness value requested by the cloud to external monitors through a native helper
 * and to the built-in display through WMI's WmiMonitorBrightnessMethods. Each attempt catches its
 * own exceptions and returns false, so a failure in one never prevents the other. Handle always
 * tries the external path first and then the local one, whatever the first result. It then sends a
 * brightness report to the core and returns the same combined success flag as a status.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

using Alexa.Logging;

using Reaver.Core.Interface;

namespace Alexa.DesktopExtension.Handlers
{
    class SetBrightnessMessageHandler : CoreMessageHandler<SetBrightnessMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private readonly ICoreClient coreClient;

        [DllImport("Reaver.SystemControlWin32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool SetExternalMonitorBrightness(double value);

        public SetBrightnessMessageHandler(ICoreClient coreClient)
        {
            this.coreClient = coreClient;
        }

        /// <summary>
        /// Turns a thrown exception, such as a missing or unloadable DLL, into false, just like a
        /// native failure.
        /// </summary>
        private static bool TryToSetExternalMonitor(double value)
        {
            bool result;
            try
            {
                result = SetExternalMonitorBrightness(value);
            }
            catch (Exception exc)
            {
                LOG.Error(exc, "Failed to set the brightness to the external monitor(s).");
                return false;
            }
            
            return result;
        }

        /// <summary>
        /// Returns false when no WMI brightness instance exists or anything throws; otherwise it
        /// returns true once the method has been invoked.
        /// </summary>
        private static bool TryToSetLocalScreen(double value)
        {
            try
            {
                ManagementScope scope = new ManagementScope("root\\WMI");
                SelectQuery query = new SelectQuery("WmiMonitorBrightnessMethods");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (ManagementObjectCollection objectCollection = searcher.Get())
                    {
                        // An empty result set means no display exposes WMI brightness control, so
                        // there is nothing to set locally.
                        if (objectCollection.Count == 0)
                        {
                            LOG.Info("No local monitor is found.");
                            return false;
                        }

                        foreach (ManagementObject mObj in objectCollection)
                        {
                            // The value for the timeout should be bigger than the T-Con OSD display timeout.
                            mObj.InvokeMethod("WmiSetBrightness", new object[] { uint.MaxValue, value });
                            // Only the first instance is set; the break leaves the loop after one
                            // call.
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LOG.Error(exc, "Failed to set the brightness to the local monitor(s).");
                return false;
            }

            return true;
        }

        public override CoreResponse Handle(SetBrightnessMessage message)
        {
            LOG.Debug("Incoming brightness value: " + message.Brightness);

            bool isSuccessExternalMonitor = TryToSetExternalMonitor(message.Brightness);
            LOG.Debug("Setting brightness to the external monitors, result is " + isSuccessExternalMonitor);

            bool isSuccessLocalMonitor = TryToSetLocalScreen(message.Brightness);
            LOG.Debug("Setting brightness to the local monitors, result is " + isSuccessLocalMonitor);
                
            // Marked as set by the cloud, to distinguish it from other report types.
            BrightnessReportMessage brightnessReportMessage = new BrightnessReportMessage
            {
                Brightness = message.Brightness,
                IsSuccess = (isSuccessLocalMonitor || isSuccessExternalMonitor),
                Type = BrightnessReportMessage.ReportType.SetByCloud
            };

            // Sent without awaiting, so Handle returns before the core answers.
            coreClient.SendAsync<BrightnessReportMessage, StatusResponse>(brightnessReportMessage, withResponse: true);

            return new StatusResponse(brightnessReportMessage.IsSuccess);
        }
    }
}
