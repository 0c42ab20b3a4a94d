using Alexa.Logging;

using Reaver.Core.Interface;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the PushToTalkMessage process message
    /// </summary>
    internal class PushToTalkMessageHandler : CoreMessageHandler<PushToTalkMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Handles a PushToTalkMessage by acknowledging it.
        /// </summary>
        public override CoreResponse Handle(PushToTalkMessage message)
        {
            LOG.Trace("Push to talk message received.");
            return new PushToTalkMessageResponse();
        }
    }
}
