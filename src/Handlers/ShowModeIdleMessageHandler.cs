using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the ShowModeIdleMessage process message: reports the time since the last user input and the total CPU use.
    /// </summary>
    internal class ShowModeIdleMessageHandler : CoreMessageHandler<ShowModeIdleMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Time between the two CPU samples; the first sample of a counter is always 0.
        /// </summary>
        private const int CPU_SAMPLE_INTERVAL_MS = 500;

        /// <summary>
        /// Wrapper for the user32 LASTINPUTINFO structure.
        /// </summary>
        struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// Handles a ShowModeIdleMessage
        /// </summary>
        public override CoreResponse Handle(ShowModeIdleMessage message)
        {
            try
            {
                var lastInputInfo = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                if (!GetLastInputInfo(ref lastInputInfo))
                {
                    LOG.Error("Unable to get the time of the last user input.");
                    return new ShowModeIdleResponse(TimeSpan.Zero, 0d) { IsSuccessful = false };
                }

                // Both are milliseconds since system start that wrap around together, so the unsigned difference is right.
                uint idleMilliseconds = unchecked((uint)Environment.TickCount - lastInputInfo.dwTime);

                double cpuUsage;
                using (var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    cpuCounter.NextValue();
                    Thread.Sleep(CPU_SAMPLE_INTERVAL_MS);
                    cpuUsage = cpuCounter.NextValue();
                }

                return new ShowModeIdleResponse(TimeSpan.FromMilliseconds(idleMilliseconds), cpuUsage);
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to get the show mode idle state.");
                return new ShowModeIdleResponse(TimeSpan.Zero, 0d) { IsSuccessful = false };
            }
        }
    }
}
