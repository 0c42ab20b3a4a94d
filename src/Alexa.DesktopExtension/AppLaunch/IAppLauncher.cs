/*
 * Declares operations to check whether Store or Win32 apps are installed and to launch them or the
 * default web browser.
 */
namespace Alexa.DesktopExtension.AppLaunch
{
	internal interface IAppLauncher
	{
		bool IsStoreAppInstalled(string packageFamilyName);

		bool LaunchStoreApp(string packageFamilyName, string applicationId);
		
		bool IsWin32AppInstalled(string win32AppExeName, out string win32AppExePath);

		void LaunchWin32App(string win32AppExeName, out bool appLaunched, out bool appIntalled);

		bool LaunchDefaultWebBrowser();
	}
}
