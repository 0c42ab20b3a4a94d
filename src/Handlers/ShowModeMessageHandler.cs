using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the ShowModeMessage process message: the app's show mode heart beat.
    /// </summary>
    internal class ShowModeMessageHandler : CoreMessageHandler<ShowModeMessage>
    {
        private readonly IDesktopExtensionManager desktopExtensionManager;

        public ShowModeMessageHandler(IDesktopExtensionManager desktopExtensionManager)
        {
            this.desktopExtensionManager = desktopExtensionManager;
        }

        /// <summary>
        /// Handles a ShowModeMessage
        /// </summary>
        public override CoreResponse Handle(ShowModeMessage message)
        {
            desktopExtensionManager.ShowModeHeartBeat(message.IsInShowMode);
            return new SimpleSuccessResponse();
        }
    }
}
