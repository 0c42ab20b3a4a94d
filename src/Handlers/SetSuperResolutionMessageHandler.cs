using System;
using System.Runtime.InteropServices;

using Alexa.Logging;

using Reaver.Core.Interface;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the SetSuperResolutionMessage process message
    /// </summary>
    internal class SetSuperResolutionMessageHandler : CoreMessageHandler<SetSuperResolutionMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private const int SUCCESS = 0;

        [DllImport("Reaver.SuperResolution.dll", EntryPoint = "EnableSuperResolution", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int EnableSuperResolution(int isEnabled, int mode);

        /// <summary>
        /// Reads the state back once it has been set.
        /// </summary>
        private readonly GetSuperResolutionMessageHandler getSuperResolution = new GetSuperResolutionMessageHandler();

        /// <summary>
        /// Handles a SetSuperResolutionMessage and answers with the Super Resolution state read back afterwards.
        /// </summary>
        public override CoreResponse Handle(SetSuperResolutionMessage message)
        {
            try
            {
                int hr = EnableSuperResolution(message.IsEnabled ? 1 : 0, message.Mode);
                if (hr != SUCCESS)
                {
                    LOG.Debug("Setting Super Resolution failed with HRESULT: 0x" + hr.ToString("x"));
                    return SuperResolutionResponse.FromHResult(hr);
                }

                return getSuperResolution.Handle(new GetSuperResolutionMessage());
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to set Super Resolution");
                return SuperResolutionResponse.FromException(e);
            }
        }
    }
}
