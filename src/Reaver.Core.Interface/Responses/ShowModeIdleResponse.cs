/*
 * Response carrying the time since last input and a CPU usage value, always marked successful by
 * its constructor; no range is enforced on either.
 */
using System;

namespace Reaver.Core.Interface.Responses
{
    public class ShowModeIdleResponse : CoreResponse
    {
        public ShowModeIdleResponse(TimeSpan timeSinceLastInput, double cpuUsage)
        {
            TimeSinceLastInput = timeSinceLastInput;
            CpuUsage = cpuUsage;
            IsSuccessful = true;
        }

        public TimeSpan TimeSinceLastInput { get; private set; }
        public double CpuUsage { get; private set; }
    }
}
