/*
 * Answers whether a Win32 app is installed, given its executable name, by asking the injected app
 * launcher and returning the yes/no in a response.
 */
using Alexa.DesktopExtension.AppLaunch;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the CheckWin32AppInstalledMessage process message
    /// </summary>
    internal class CheckWin32AppInstalledMessageHandler : CoreMessageHandler<CheckWin32AppInstalledMessage>
    {
        private readonly IAppLauncher appLauncher;

        public CheckWin32AppInstalledMessageHandler(IAppLauncher appLauncher)
        {
            this.appLauncher = appLauncher;
        }

        /// <summary>
        /// Handles an CheckWin32AppInstalledMessage
        /// </summary>
        public override CoreResponse Handle(CheckWin32AppInstalledMessage checkWin32AppInstalledMessage)
        {
            // The second output of the check is discarded; only the boolean result is used.
            var isInstalled = appLauncher.IsWin32AppInstalled(checkWin32AppInstalledMessage.Win32AppExeName, out string _);
            // true marks the query as handled whether or not the app was found; the found result
            // is the second argument.
            return new CheckWin32AppInstalledResponse(true, isInstalled);
        }
    }
}
