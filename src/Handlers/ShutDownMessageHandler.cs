using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the ShutDownMessage process message: the app is closing, so a closed connection must not be reopened.
    /// </summary>
    internal class ShutDownMessageHandler : CoreMessageHandler<ShutDownMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private readonly ReconnectingCoreClient coreClient;

        public ShutDownMessageHandler(ReconnectingCoreClient coreClient)
        {
            this.coreClient = coreClient;
        }

        /// <summary>
        /// Handles a ShutDownMessage
        /// </summary>
        public override CoreResponse Handle(ShutDownMessage message)
        {
            LOG.Info("The app is shutting down.");
            coreClient.StopReconnecting();
            return new SimpleSuccessResponse();
        }
    }
}
