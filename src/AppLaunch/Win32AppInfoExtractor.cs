/*
 * Looks up in the Windows registry the executable path of a desktop app given its exe file name,
 * and the launch command of the user's default web browser. GetWin32AppExePath tries four sources
 * in a fixed order and keeps the first non-null answer. The order is App Paths under HKLM, App
 * Paths under HKCU, verb commands under HKCR\Applications, then DisplayIcon values of Uninstall
 * entries across hives and 32/64-bit views. Each source catches its own exceptions, so a missing
 * key makes that source return null and the next one is tried. Found paths are cut right after
 * .exe, which drops surrounding quotes and arguments.
 */
using System;
using System.IO;
using Alexa.Logging;
using Microsoft.Win32;

namespace Alexa.DesktopExtension.AppLaunch
{
    public class Win32AppInfoExtractor
    {
        private const string APPLICATIONS_SUBKEY = "Applications";
        private const string APP_PATHS = "App Paths";
        private const string APP_PATHS_SUBKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        private const string UNINSTALL_REGISTRY = "Uninstall Registry";
        private const string UNINSTALL_SUBKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string UNINSTALL_WOW6432NODE_SUBKEY = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string URL_ASSOCIATIONS_HTTP_USER_CHOICE_KEY = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        private const string USER_CHOICE_PROG_ID_KEY = "ProgId";
        private const string DEFAULT_WEB_BROWSER_LAUNCH_COMMAND_SUBKEY = @"\shell\open\command";
        private const string LAUNCH_WIN_APP_EXE_NAME = "LaunchWinApp";
        /// <summary>
        /// Returned in place of an exe path when the browser handler is LaunchWinApp; AppLauncher
        /// opens it through explorer.exe.
        /// </summary>
        private const string MS_EDGE_LAUNCH_URI = "microsoft-edge:";
        private const string SHELL_SUBKEY = "shell";
        private const string OPEN_SUBKEY = "open";
        private const string PLAY_SUBKEY = "play";
        private const string EDIT_SUBKEY = "edit";
        private const string COMMAND_SUBKEY = "command";

        private const string REGISTRY_CHECK_FAILURE_MESSAGE = "Failed to find EXE in {0}";
        private const string REGISTRY_CHECK_EXCEPTION_MESSAGE = "Exception occurred when searching for EXE in {0}";
        private const string DEFAULT_WEB_BROWSER_REGISTRY_CHECK_EXCEPTION_MESSAGE = "Exception occurred when searching registry for the default web browser launch command";

        /// <summary>
        /// Example: an Uninstall match "c:\app\tool.exe",0 loses its leading quote and is cut right
        /// after the first .exe, giving c:\app\tool.exe. An empty string from App Paths is returned
        /// as is and ends the chain, because ?? skips only null.
        /// </summary>
        public string GetWin32AppExePath(string win32AppExeName)
        {
            // ?? stops at the first non-null result, so an earlier source wins even when a later
            // one would also match.
            string win32AppExePath = CheckAppPathsRegistryKeys(win32AppExeName, Registry.LocalMachine) ??
                CheckAppPathsRegistryKeys(win32AppExeName, Registry.CurrentUser) ??
                CheckApplicationsRegistryKey(win32AppExeName) ??
                CheckUninstallRegistryKeys(win32AppExeName);

            if (win32AppExePath != null)
            {
                // Remove the leading quote that commonly surrounds the path
                win32AppExePath = win32AppExePath.TrimStart('"');
                int exeIdx = win32AppExePath.IndexOf(".exe");
                if (exeIdx != -1)
                {
                    win32AppExePath = win32AppExePath.Substring(0, exeIdx + 4);
                }
            }

            return win32AppExePath;
        }

        /// <summary>
        /// Reads the ProgId the user chose for http links, then the default value of
        /// HKCR\&lt;ProgId&gt;\shell\open\command. A missing key or value throws a
        /// NullReferenceException inside the try. That exception is logged and turned into null,
        /// with isEdgeBrowser left false.
        /// </summary>
        public string GetDefaultWebBrowserLaunchCommand(out bool isEdgeBrowser)
        {
            isEdgeBrowser = false;
            try
            {
                using (RegistryKey urlAssociationsUserChoiceRegKey = Registry.CurrentUser.OpenSubKey(URL_ASSOCIATIONS_HTTP_USER_CHOICE_KEY))
                {
                    using (RegistryKey defaultWebBrowserInformation = Registry.ClassesRoot.OpenSubKey(urlAssociationsUserChoiceRegKey.GetValue(USER_CHOICE_PROG_ID_KEY)?.ToString() + DEFAULT_WEB_BROWSER_LAUNCH_COMMAND_SUBKEY))
                    {
                        string defaultWebBrowserLaunchCommand = defaultWebBrowserInformation.GetValue("").ToString();

                        // Windows system paths contain '.exe' end-markers that correspond to properly formatted paths
                        // Further extracting the app exe removes any arguments that are passed
                        int exeIdx = defaultWebBrowserLaunchCommand.IndexOf(".exe");
                        if (exeIdx != -1)
                        {
                            // Cutting before stripping the quote also drops the closing quote. For
                            // example, "C:\Apps\browser.exe" %1 becomes "C:\Apps\browser.exe, then
                            // C:\Apps\browser.exe once the opening quote is removed below.
                            defaultWebBrowserLaunchCommand = defaultWebBrowserLaunchCommand.Substring(0, exeIdx + 4);
                        }

                        // Remove the leading quote that commonly surrounds the path
                        if (defaultWebBrowserLaunchCommand.StartsWith("\""))
                        {
                            defaultWebBrowserLaunchCommand = defaultWebBrowserLaunchCommand.Substring(1);
                        }

                        // Only the file name is compared, case-sensitively, so the handler's
                        // folder does not matter.
                        if (Path.GetFileNameWithoutExtension(defaultWebBrowserLaunchCommand) == LAUNCH_WIN_APP_EXE_NAME)
                        {
                            isEdgeBrowser = true;
                            return MS_EDGE_LAUNCH_URI;
                        }

                        return defaultWebBrowserLaunchCommand;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, DEFAULT_WEB_BROWSER_REGISTRY_CHECK_EXCEPTION_MESSAGE);
            }
            return null;
        }

        /// <summary>
        /// Matches the exe name against subkey names case-insensitively and returns the matching
        /// key's default value. A matching key with no default value ends the search with null. If
        /// App Paths is missing under baseKey, GetSubKeyNames throws on the null key, and this is
        /// logged as an error rather than as a miss.
        /// </summary>
        private string CheckAppPathsRegistryKeys(string win32AppExeName, RegistryKey baseKey)
        {
            try
            {
                using (RegistryKey appPaths = baseKey.OpenSubKey(APP_PATHS_SUBKEY))
                {
                    foreach (string appKeyName in appPaths.GetSubKeyNames())
                    {
                        if (appKeyName.Equals(win32AppExeName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Opens the key by the requested name rather than the enumerated one;
                            // registry key names are case-insensitive, so both reach the same key.
                            using (RegistryKey win32AppExeKey = appPaths.OpenSubKey(win32AppExeName))
                            {
                                object win32AppExePathValue = win32AppExeKey.GetValue("");
                                if (win32AppExePathValue != null)
                                {
                                    return win32AppExePathValue.ToString();
                                }
                                break;
                            }
                        }
                    }
                }
                LOG.Debug(REGISTRY_CHECK_FAILURE_MESSAGE, AlexaLogger.Args(APP_PATHS));
            }
            catch (Exception e)
            {
                LOG.Error(e, REGISTRY_CHECK_EXCEPTION_MESSAGE, AlexaLogger.Args(APP_PATHS));
            }
            return null;
        }

        /// <summary>
        /// Under HKCR\Applications\&lt;exe&gt;, only the shell subkey is examined, and its verb
        /// commands supply the path. An empty result lets the loop keep searching.
        /// </summary>
        private string CheckApplicationsRegistryKey(string win32AppExeName)
        {
            try
            {
                using (RegistryKey applications = Registry.ClassesRoot.OpenSubKey(APPLICATIONS_SUBKEY))
                {
                    foreach (string appKeyName in applications.GetSubKeyNames())
                    {
                        if (appKeyName.Equals(win32AppExeName, StringComparison.OrdinalIgnoreCase))
                        {
                            using (RegistryKey win32AppExeKey = applications.OpenSubKey(appKeyName))
                            {
                                foreach (string subKeyName in win32AppExeKey.GetSubKeyNames())
                                {
                                    if (SHELL_SUBKEY.Equals(subKeyName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        string win32AppExePath = this.GetAppExePathFromCommandSubKey(win32AppExeKey, subKeyName);
                                        if (!string.IsNullOrEmpty(win32AppExePath))
                                        {
                                            return win32AppExePath;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                LOG.Debug(REGISTRY_CHECK_FAILURE_MESSAGE, AlexaLogger.Args(APPLICATIONS_SUBKEY));
            }
            catch (Exception e)
            {
                LOG.Error(e, REGISTRY_CHECK_EXCEPTION_MESSAGE, AlexaLogger.Args(APPLICATIONS_SUBKEY));
            }
            return null;
        }

        /// <summary>
        /// Machine hive is checked before user hive, and the 32-bit view before the 64-bit view;
        /// the first non-null result wins.
        /// </summary>
        private string CheckUninstallRegistryKeys(string win32AppExeName)
        {
            //handling both current user and local machine hives with both 32 and 64 bit registry views
            return CheckUninstallRegistryKeysInRegistryView(win32AppExeName, RegistryHive.LocalMachine, RegistryView.Registry32) ??
                CheckUninstallRegistryKeysInRegistryView(win32AppExeName, RegistryHive.LocalMachine, RegistryView.Registry64) ??
                CheckUninstallRegistryKeysInRegistryView(win32AppExeName, RegistryHive.CurrentUser, RegistryView.Registry32) ??
                CheckUninstallRegistryKeysInRegistryView(win32AppExeName, RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        /// <summary>
        /// Each view scans both the Uninstall key and its WOW6432Node counterpart, and either may
        /// be absent. Each program's DisplayIcon is lowercased and matched by substring. For
        /// example, c:\app\tool.exe,0 matches tool.exe and is returned lowercased with its icon
        /// index, which GetWin32AppExePath then cuts off. An exception anywhere abandons the rest
        /// of this view.
        /// </summary>
        private string CheckUninstallRegistryKeysInRegistryView(string win32AppExeName, RegistryHive hive, RegistryView view)
        {
            string[] uninstallSubkeys = { UNINSTALL_SUBKEY, UNINSTALL_WOW6432NODE_SUBKEY };

            try
            {
                using (RegistryKey registry = RegistryKey.OpenBaseKey(hive, view))
                {
                    foreach (string uninstallSubkey in uninstallSubkeys)
                    {
                        using (RegistryKey uninstallKey = registry.OpenSubKey(uninstallSubkey))
                        {
                            if (uninstallKey == null)
                            {
                                continue;
                            }

                            foreach (string programKeyName in uninstallKey.GetSubKeyNames())
                            {
                                using (RegistryKey programKey = uninstallKey.OpenSubKey(programKeyName))
                                {
                                    object displayIconValue = programKey.GetValue("DisplayIcon");
                                    if (displayIconValue == null)
                                    {
                                        continue;
                                    }

                                    string displayIconStr = displayIconValue.ToString().ToLower();
                                    if (displayIconStr.Contains(win32AppExeName.ToLower()))
                                    {
                                        return displayIconStr;
                                    }
                                }
                            }
                        }
                    }
                }
                LOG.Debug(REGISTRY_CHECK_FAILURE_MESSAGE, AlexaLogger.Args(UNINSTALL_REGISTRY));
            }
            catch (Exception e)
            {
                LOG.Error(e, REGISTRY_CHECK_EXCEPTION_MESSAGE, AlexaLogger.Args(UNINSTALL_REGISTRY));
            }
            return null;
        }

        /// <summary>
        /// Scans the shell key for open, edit or play verbs in registry enumeration order and
        /// returns the first token of the first command value found. Quoted example: "C:\A B\x.exe"
        /// "%1" loses its first quote, and splitting on quotes gives C:\A B\x.exe first. Unquoted
        /// example: C:\x.exe %1 split on spaces gives C:\x.exe. Exceptions here propagate to the
        /// caller's catch.
        /// </summary>
        private string GetAppExePathFromCommandSubKey(RegistryKey win32AppExeKey, string shellKeyName)
        {
            using (RegistryKey shellKey = win32AppExeKey.OpenSubKey(shellKeyName))
            {
                foreach (string subKeyName in shellKey.GetSubKeyNames())
                {
                    if (subKeyName.Equals(OPEN_SUBKEY, StringComparison.OrdinalIgnoreCase)
                        || subKeyName.Equals(EDIT_SUBKEY, StringComparison.OrdinalIgnoreCase)
                        || subKeyName.Equals(PLAY_SUBKEY, StringComparison.OrdinalIgnoreCase))
                    {
                        using (RegistryKey openSubKey = shellKey.OpenSubKey(subKeyName))
                        {
                            foreach (string openKeyName in openSubKey.GetSubKeyNames())
                            {
                                if (COMMAND_SUBKEY.Equals(openKeyName, StringComparison.OrdinalIgnoreCase))
                                {
                                    using (RegistryKey commandKey = openSubKey.OpenSubKey(openKeyName))
                                    {
                                        object commandValue = commandKey.GetValue("");
                                        if (commandValue != null)
                                        {
                                            // A quoted executable path may contain spaces: it ends at the closing quote
                                            string command = commandValue.ToString();
                                            string[] commandArgs = command.StartsWith("\"") ? command.Substring(1).Split('"') : command.Split(' ');
                                            if (commandArgs.Length > 0)
                                            {
                                                return commandArgs[0];
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();
    }
}
