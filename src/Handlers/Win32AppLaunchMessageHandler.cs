/*
 * Answers a Win32 app launch request from the core by asking the app launcher to start the named
 * executable, then reports whether it launched and whether it is installed.
 */
using Alexa.DesktopExtension.AppLaunch;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    internal class Win32AppLaunchMessageHandler : CoreMessageHandler<Win32AppLaunchMessage>
    {
        #region Fields

        /// <summary>
        /// Service used to launch Win32 applications.
        /// </summary>
        private readonly IAppLauncher appLauncher;

        #endregion Fields

        #region Constructors

        public Win32AppLaunchMessageHandler(IAppLauncher appLauncher)
        {
            this.appLauncher = appLauncher;
        }

        #endregion Constructors

        #region Methods

        public override CoreResponse Handle(Win32AppLaunchMessage win32AppLaunchMessage)
        {
            // Both results come back through out parameters and are packed unchanged into the
            // response.
            appLauncher.LaunchWin32App(win32AppLaunchMessage.Win32AppExeName, out bool launched, out bool installed);
            return new Win32AppLaunchResponse(launched, installed);
        }

        #endregion Methods
    }
}
