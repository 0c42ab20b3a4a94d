/*
 * Reports whether super resolution is enabled and active by calling a native export that fills two
 * integer flags and returns a status code. A zero code, a nonzero code and a thrown exception each
 * map to their own kind of response.
 */
using System;

using Alexa.Logging;

using Reaver.Core.Interface;

using System.Runtime.InteropServices;

namespace Alexa.DesktopExtension.Handlers
{
    class GetSuperResolutionMessageHandler : CoreMessageHandler<GetSuperResolutionMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private const int SUCCESS = 0;

        /// <summary>
        /// The managed name differs from the exported entry point; both flags are passed by
        /// reference and start at 0.
        /// </summary>
        [DllImport("Reaver.SuperResolution.dll", EntryPoint = "IsSuperResolutionEnabled", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int GetSuperResolution(ref int isEnabled, ref int isActive);

        public override CoreResponse Handle(GetSuperResolutionMessage message)
        {
            try
            {
                int isEnabled = 0;
                int isActive = 0;
                int hr = GetSuperResolution(ref isEnabled, ref isActive);
                if (hr == SUCCESS)
                {
                    LOG.Debug("GetSuperResolution completed successfully: Enabled");
                    // Only a value of exactly 1 counts as true, so a flag left at 0, or set to 2,
                    // maps to false.
                    return SuperResolutionResponse.FromResult(isEnabled == 1, isActive == 1);
                }
                else
                {
                    LOG.Debug("Getting Super Resolution failed with HRESULT: 0x" + hr.ToString("x"));
                    return SuperResolutionResponse.FromHResult(hr);
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to get Super Resolution");
                return SuperResolutionResponse.FromException(e);
            }
        }
    }
}
