/*
 * Launches a Store app, named by package family name and application id, through the injected
 * launcher and wraps its boolean result in a UWPAppLaunchResponse.
 */
using Alexa.DesktopExtension.AppLaunch;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the UWPAppLaunchMessage process message
    /// </summary>
    internal class UwpAppLaunchMessageHandler : CoreMessageHandler<UWPAppLaunchMessage>
    {
        private readonly IAppLauncher appLauncher;

        public UwpAppLaunchMessageHandler(IAppLauncher appLauncher)
        {
            this.appLauncher = appLauncher;
        }

        /// <summary>
        /// Handles an UWPAppLaunchMessage
        /// </summary>
        public override CoreResponse Handle(UWPAppLaunchMessage uwpAppLaunchMessage)
        {
            // Nothing here catches exceptions from the launcher, so any it throws leaves this
            // method.
            var isLaunched = appLauncher.LaunchStoreApp(uwpAppLaunchMessage.PackageFamilyName, uwpAppLaunchMessage.ApplicationId);
            return new UWPAppLaunchResponse(isLaunched);
        }
    }
}
