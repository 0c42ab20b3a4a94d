using Alexa.Device;
using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the CheckMicrophonesForMVABurstPinSupportMessage process message: burst pin is supported
    /// when the microphone array's hardware keyword spotter is in use.
    /// </summary>
    internal class CheckMicrophonesForMVABurstPinSupportMessageHandler : CoreMessageHandler<CheckMicrophonesForMVABurstPinSupportMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Handles a CheckMicrophonesForMVABurstPinSupportMessage
        /// </summary>
        public override CoreResponse Handle(CheckMicrophonesForMVABurstPinSupportMessage message)
        {
            bool burstPinSupported = IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue;
            LOG.Debug("MVA burst pin supported: [{0}].", AlexaLogger.Args(burstPinSupported));
            return new CheckMicrophonesForMVABurstPinSupportMessageResponse { BurstPinSupported = burstPinSupported };
        }
    }
}
