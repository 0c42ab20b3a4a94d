/*
 * Handles a request to open the default web browser by delegating to the injected app launcher and
 * wrapping the launcher's result in a response.
 */
using Alexa.DesktopExtension.AppLaunch;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    class LaunchDefaultWebBrowserHandler : CoreMessageHandler<LaunchDefaultWebBrowserMessage>
    {
        private readonly IAppLauncher appLauncher;

        public LaunchDefaultWebBrowserHandler(IAppLauncher appLauncher)
        {

            this.appLauncher = appLauncher;
        }

        public override CoreResponse Handle(LaunchDefaultWebBrowserMessage launchDefaultWebBrowserMessage)
        {
            return new LaunchDefaultWebBrowserResponse(appLauncher.LaunchDefaultWebBrowser());
        }
    }
}
