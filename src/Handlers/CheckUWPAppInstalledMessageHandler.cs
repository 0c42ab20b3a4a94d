/*
 * Answers a query for whether a Store app is installed, identified by package family name, by
 * asking the injected app launcher and wrapping its answer in a response.
 */
using Alexa.DesktopExtension.AppLaunch;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the CheckUWPAppInstalledMessage process message
    /// </summary>
    internal class CheckUWPAppInstalledMessageHandler : CoreMessageHandler<CheckUWPAppInstalledMessage>
    {
        private readonly IAppLauncher appLauncher;

        public CheckUWPAppInstalledMessageHandler(IAppLauncher appLauncher)
        {
            this.appLauncher = appLauncher;
        }

        /// <summary>
        /// Handles an CheckUWPAppInstalledMessage
        /// </summary>
        public override CoreResponse Handle(CheckUWPAppInstalledMessage checkUWPAppInstalledMessage)
        {
            var isInstalled = appLauncher.IsStoreAppInstalled(checkUWPAppInstalledMessage.PackageFamilyName);
            // The first argument is always true here; the install result travels only in the
            // second, so "not installed" is still a handled query.
            return new CheckUWPAppInstalledResponse(true, isInstalled);
        }
    }
}
