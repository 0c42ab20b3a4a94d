using System;

using Alexa.Extensions;
using Alexa.Logging;

using Reaver.Core.Interface;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the LEDAlexaStateMessage process message: hands the Alexa state to the OEM extension.
    /// </summary>
    internal class LEDAlexaStateMessageHandler : CoreMessageHandler<LEDAlexaStateMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// The OEM extension that shows the Alexa state, or null when none is registered.
        /// </summary>
        private readonly IAlexaStateHandler alexaStateHandler;

        public LEDAlexaStateMessageHandler(IAlexaStateHandler alexaStateHandler)
        {
            this.alexaStateHandler = alexaStateHandler;
        }

        /// <summary>
        /// Handles a LEDAlexaStateMessage
        /// </summary>
        public override CoreResponse Handle(LEDAlexaStateMessage message)
        {
            if (alexaStateHandler == null)
            {
                LOG.Warn("No Alexa state handler is registered, Alexa state [{0}] is not shown.", AlexaLogger.Args(message.State));
                return new LEDAlexaStateMessageResponse { IsSuccessful = false };
            }

            try
            {
                alexaStateHandler.SetAlexaState(message.State);
                return new LEDAlexaStateMessageResponse();
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to set the Alexa state [{0}].", AlexaLogger.Args(message.State));
                return new LEDAlexaStateMessageResponse { IsSuccessful = false };
            }
        }
    }
}
