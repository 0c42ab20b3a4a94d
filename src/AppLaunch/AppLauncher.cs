/*
 * Starts Windows apps and reports whether they started, building shell commands from the caller's
 * identifiers. Store apps are checked through the package manager and started by handing a
 * shell:appsFolder address to cmd.exe's start command. Desktop apps are first resolved to an
 * executable path by the injected Win32AppInfoExtractor, then started through cmd.exe as well. The
 * default browser's launch command also comes from that extractor. The store-app and launch
 * methods log exceptions and report false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Alexa.Logging;
using Windows.Management.Deployment;

namespace Alexa.DesktopExtension.AppLaunch
{
    public class AppLauncher : IAppLauncher
    {
        private const string APP_INSTALL_CHECK_BYPASS_MESSAGE = "Skipping store app install check due to non-PFN value received";
        private const string APP_INSTALL_CHECK_MESSAGE = "UWP app installed = {0}";
        private const string APP_INSTALL_CHECK_ERROR_MESSAGE = "Failed to check is UWP is installed";

        private const string LAUNCHING_STORE_APP_MESSAGE = "Launching app via command";
        private const string FAILED_TO_LAUNCH_STORE_APP_MESSAGE = "Failed to launch app via command";
        private const string LAUNCH_STORE_APP_EXCEPTION_MESSAGE = "An exception occurred while trying to launch app via command";
        private const string UNSAFE_STORE_APP_ARGUMENTS_MESSAGE = "Refusing to launch app via command due to unsupported characters in its identifiers";

        private const string LAUNCHING_WIN32_APP_MESSAGE = "Launching Win32 app";
        private const string FAILED_TO_LAUNCH_WIN32_APP_MESSAGE = "Failed to launch Win32 app";
        private const string LAUNCH_WIN32_APP_EXCEPTION_MESSAGE = "An exception occurred while trying to launch Win32 app";

        private const string FAILED_TO_LAUNCH_DEFAULT_WEB_BROWSER = "Failed to launch default web browser";

        /// <summary>
        /// Whole-string match that allows only letters, digits and . _ - { } ( ). An empty string
        /// also matches, which is what a null identifier becomes below. Characters such as &amp; or
        /// | are refused because the command text is parsed by cmd.exe.
        /// </summary>
        private static readonly Regex SAFE_COMMAND_ARGUMENT = new Regex(@"^[A-Za-z0-9._\-{}()]*$");

        /// <summary>
        /// Resolves executable paths and the browser command for the Win32 and browser launch
        /// methods.
        /// </summary>
        private readonly Win32AppInfoExtractor win32AppInfoExtractor;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public AppLauncher(Win32AppInfoExtractor win32AppInfoExtractor)
        {
            this.win32AppInfoExtractor = win32AppInfoExtractor;
        }

        /// <summary>
        /// A value that parses as a GUID is not a package family name, so it counts as installed
        /// without any query. Otherwise PackageManager lists packages with that family name for the
        /// current user, which the empty user SID selects. Any exception yields false.
        /// </summary>
        public bool IsStoreAppInstalled(string packageFamilyName)
        {
            bool appInstalled = false;
            try
            {
                Guid parsedPackageFamilyNameInput;
                if (Guid.TryParse(packageFamilyName, out parsedPackageFamilyNameInput))
                {
                    LOG.Debug(APP_INSTALL_CHECK_BYPASS_MESSAGE, AlexaLogger.Args(packageFamilyName));
                    appInstalled = true;
                }
                else
                {
                    PackageManager packageManager = new PackageManager();
                    var packages = packageManager.FindPackagesForUser(string.Empty, packageFamilyName);
                    appInstalled = packages != null && packages.Count() > 0;
                }

                LOG.Debug(APP_INSTALL_CHECK_MESSAGE, AlexaLogger.Args(appInstalled));
                return appInstalled;
            }
            catch (Exception e)
            {
                LOG.Error(e, APP_INSTALL_CHECK_ERROR_MESSAGE);
            }
            return appInstalled;
        }

        /// <summary>
        /// Example: family name Pkg.Name_abc and id App give shell:appsFolder\Pkg.Name_abc!App,
        /// which start opens through the shell. The install check runs before the character check.
        /// The result is true once cmd.exe has started; it does not confirm that the app itself is
        /// running.
        /// </summary>
        public bool LaunchStoreApp(string packageFamilyName, string applicationId)
        {
            bool appLaunched = false;
            string startCommand = string.Format(@"shell:appsFolder\{0}!{1}", packageFamilyName, applicationId);

            if (!IsStoreAppInstalled(packageFamilyName))
            {
                return appLaunched;
            }

            // A GUID input passes the install check unconditionally, and its hex digits, hyphens
            // and braces all satisfy the pattern, so it goes on to launch.
            if (!SAFE_COMMAND_ARGUMENT.IsMatch(packageFamilyName ?? string.Empty) || !SAFE_COMMAND_ARGUMENT.IsMatch(applicationId ?? string.Empty))
            {
                LOG.Warn(UNSAFE_STORE_APP_ARGUMENTS_MESSAGE);
                return appLaunched;
            }

            try
            {
                LOG.Debug(LAUNCHING_STORE_APP_MESSAGE);

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C start " + startCommand,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                // Disposing only releases this object's handle to cmd.exe; it does not stop the
                // started process.
                using (Process process = Process.Start(startInfo))
                {
                    appLaunched = process != null;
                }

                if (!appLaunched)
                {
                    LOG.Debug(FAILED_TO_LAUNCH_STORE_APP_MESSAGE);
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, LAUNCH_STORE_APP_EXCEPTION_MESSAGE);
            }

            return appLaunched;
        }

        /// <summary>
        /// The out path is always assigned, even when nothing is found. An empty path from the
        /// registry counts as not installed.
        /// </summary>
        public bool IsWin32AppInstalled(string win32AppExeName, out string win32AppExePath)
        {
            win32AppExePath = this.win32AppInfoExtractor.GetWin32AppExePath(win32AppExeName);
            if (!string.IsNullOrEmpty(win32AppExePath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// appIntalled tells the caller whether the app could not be resolved or could not be
        /// started. appLaunched stays false on every early return and on exceptions.
        /// </summary>
        public void LaunchWin32App(string win32AppExeName, out bool appLaunched, out bool appIntalled)
        {
            appLaunched = false;
            string win32AppExePath;
            appIntalled = this.IsWin32AppInstalled(win32AppExeName, out win32AppExePath);
            if (!appIntalled)
            {
                return;
            }
            try
            {
                LOG.Debug(LAUNCHING_WIN32_APP_MESSAGE);
                // Enclose the exe path in double quotes to handle paths with whitespace
                string escapedWin32AppExePath = string.Format("\"{0}\"", win32AppExePath);
                // The empty "" is start's window-title argument. Without it, start would take the
                // quoted path as the title and open a new console window.
                Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/C start \"\" " + escapedWin32AppExePath,
                    WindowStyle = ProcessWindowStyle.Normal
                });
                appLaunched = p != null;
                if (!appLaunched)
                {
                    LOG.Debug(FAILED_TO_LAUNCH_WIN32_APP_MESSAGE);
                    return;
                }
                using (p)
                {
                    // Uses the started process's main window handle; the using block then releases
                    // the process handle.
                    SetForegroundWindow(p.MainWindowHandle);
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, LAUNCH_WIN32_APP_EXCEPTION_MESSAGE);
            }
        }

        /// <summary>
        /// For Edge, the extractor returns the microsoft-edge: URI, which explorer.exe opens. For
        /// other browsers it returns the bare exe path, which is started with no arguments. A null
        /// command from a failed lookup makes Process.Start throw, and the catch turns that into
        /// false.
        /// </summary>
        public bool LaunchDefaultWebBrowser()
        {
            try
            {
                string defaultWebBrowserLaunchCommand;
                bool isEdgeBrowser;
                defaultWebBrowserLaunchCommand = win32AppInfoExtractor.GetDefaultWebBrowserLaunchCommand(out isEdgeBrowser);

                if (isEdgeBrowser)
                {
                    using (Process process = Process.Start("explorer.exe", defaultWebBrowserLaunchCommand))
                    {
                        return process != null;
                    }
                }
                else
                {
                    using (Process process = Process.Start(defaultWebBrowserLaunchCommand))
                    {
                        return process != null;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, FAILED_TO_LAUNCH_DEFAULT_WEB_BROWSER);
            }
            return false;
        }

        /// <summary>
        /// Static initializers run before the class is first used, so declaring the logger after
        /// the methods that use it is fine.
        /// </summary>
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();
    }
}
