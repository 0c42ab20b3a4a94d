using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Alexa.DesktopExtension.Handlers;
using Alexa.Device;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// Requests from the app, answered by the handlers that CoreModule and HPLedModule build.
    /// </summary>
    [Collection("Extension")]
    public class RequestTests
    {
        /// <summary>
        /// Ends with a backslash so an executable name can be appended directly, as in AppPaths +
        /// "notepad.exe".
        /// </summary>
        private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
        private const string UserChoice = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        private static readonly string ShellLog = Path.Combine(StandIn.Home, "shell.log");

        private readonly ExtensionFixture extension;

        public RequestTests(ExtensionFixture extension)
        {
            this.extension = extension;
        }

        /// <summary>
        /// Returns the extension's "Response" JSON, or null when the answer carries none.
        /// </summary>
        private JObject Send(CoreMessage message) => App.Send(extension.Connection, message);

        /// <summary>
        /// The text must be followed directly by a newline, so a line that merely starts with it
        /// does not match. It is false until the log file exists, which lets WaitFor poll before
        /// the first command has run.
        /// </summary>
        private static bool Logged(string line) => File.Exists(ShellLog) && File.ReadAllText(ShellLog).Contains(line + "\n");

        /// <summary>
        /// Writes the rows for one WMI class to Home/wmi/root/&lt;ns&gt;/&lt;class&gt;.json and
        /// returns the path so the test can delete it. The directory is created first because
        /// WriteAllText does not create missing folders.
        /// </summary>
        private static string WmiFile(string ns, string className, string json)
        {
            var file = Path.Combine(StandIn.Home, "wmi", "root", ns, className + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
            return file;
        }

        [Fact]
        public void LockScreenLocksTheSessionAndTellsTheApp()
        {
            // Deleted first so a marker left by another test cannot make the final assertion pass.
            File.Delete(StandIn.DeviceFile("session_locked"));
            try
            {
                // The synchronous answer and the separate LockScreenResultMessage the extension
                // sends to the app are both checked.
                Assert.True((bool)Send(new LockScreenMessage())["IsSuccessful"]);
                Assert.True((bool)extension.App.TakeRequest<LockScreenResultMessage>()["Result"]);
                Assert.True(File.Exists(StandIn.DeviceFile("session_locked")));
            }
            finally
            {
                File.Delete(StandIn.DeviceFile("session_locked"));
            }
        }

        [Fact]
        public void LockStatusFollowsTheSession()
        {
            File.Delete(StandIn.DeviceFile("session_locked"));
            Assert.False((bool)App.Send(extension.Connection, new CheckLockScreenStatusMessage())["IsLocked"]);

            // An empty file is enough: the marker's presence is the locked state.
            File.WriteAllText(StandIn.DeviceFile("session_locked"), "");
            Assert.True((bool)App.Send(extension.Connection, new CheckLockScreenStatusMessage())["IsLocked"]);
            File.Delete(StandIn.DeviceFile("session_locked"));
        }

        [Fact]
        public void BrightnessIsSetOnBothDisplaysAndReadFromTheExternalMonitorElseThePanel()
        {
            var monitor = StandIn.DeviceFile("external_monitor");
            // Both stay null until the WMI files are written, so the finally block knows which
            // ones exist.
            string methods = null, panel = null;
            try
            {
                // No display to set.
                Assert.False((bool)Send(new SetBrightnessMessage { Brightness = 0.6 })["IsSuccessful"]);
                // The failed set still reaches the app as a SetByCloud report, with IsSuccess
                // false.
                Assert.False((bool)TakeReport(BrightnessReportMessage.ReportType.SetByCloud)["IsSuccess"]);

                // The methods row makes DISPLAY1 settable; the second row gives the panel a
                // current level of 40.
                methods = WmiFile("WMI", "WmiMonitorBrightnessMethods", "[{\"InstanceName\":\"DISPLAY1\"}]");
                panel = WmiFile("WMI", "WmiMonitorBrightness", "[{\"InstanceName\":\"DISPLAY1\",\"CurrentBrightness\":40}]");
                Assert.True((bool)Send(new GetBrightnessMessage())["IsSuccessful"]);
                // With no external_monitor file the panel is read, and its 40 is reported
                // unchanged rather than scaled to 0..1.
                Assert.Equal(40d, (double)TakeReport(BrightnessReportMessage.ReportType.Get)["Brightness"]);

                // Once the external monitor file exists, its 0.3 is reported in place of the
                // panel's 40.
                File.WriteAllText(monitor, "0.3");
                Send(new GetBrightnessMessage());
                Assert.Equal(0.3, (double)TakeReport(BrightnessReportMessage.ReportType.Get)["Brightness"]);

                Assert.True((bool)Send(new SetBrightnessMessage { Brightness = 0.6 })["IsSuccessful"]);
                var report = TakeReport(BrightnessReportMessage.ReportType.SetByCloud);
                Assert.Equal(0.6, (double)report["Brightness"]);
                Assert.True((bool)report["IsSuccess"]);
                Assert.Equal("0.6", File.ReadAllText(monitor).Trim());
                Assert.Equal(1, (int)JArray.Parse(File.ReadAllText(panel))[0]["CurrentBrightness"]); // WmiSetBrightness takes a byte
            }
            finally
            {
                File.Delete(monitor);
                // When methods is null, monitor, which is already deleted, is passed instead;
                // File.Delete ignores a missing file but throws on null.
                File.Delete(methods ?? monitor);
                File.Delete(panel ?? monitor);
                // The panel's changes also raise local reports (SetByLocal); leave none behind.
                while (extension.App.TakeRequest<BrightnessReportMessage>(1500) != null)
                {
                }
            }
        }

        /// <summary>
        /// Discards reports of other types until one of the requested type arrives. It returns null
        /// when none comes within TakeRequest's default wait. Type is compared as an int, the
        /// numeric form the enum takes in the JSON.
        /// </summary>
        private JObject TakeReport(BrightnessReportMessage.ReportType type)
        {
            JObject report;
            // Example: with SetByLocal then SetByCloud queued and SetByCloud wanted, the first
            // pass takes SetByLocal and loops; the second returns SetByCloud. The skipped report
            // is gone.
            while ((report = extension.App.TakeRequest<BrightnessReportMessage>()) != null && (int)report["Type"] != (int)type)
            {
            }
            return report;
        }

        [Fact]
        public void Win32AppFoundThroughAppPathsIsStartedAndAnUnknownOneIsNot()
        {
            // The empty name sets the key's default value, which holds the executable path under
            // App Paths.
            using (new TempKey(Registry.LocalMachine, AppPaths + "notepad.exe", ("", "/opt/notepad/notepad.exe")))
            {
                var unknown = Send(new Win32AppLaunchMessage("nosuch.exe"));
                Assert.False((bool)unknown["IsInstalled"]);
                Assert.False((bool)unknown["IsSuccessful"]);

                // Differs in case from the registered "notepad.exe", so the lookup has to ignore
                // case, as registry key names do.
                var known = Send(new Win32AppLaunchMessage("Notepad.exe"));
                Assert.True((bool)known["IsInstalled"]);
                Assert.True((bool)known["IsSuccessful"]);
                // Launching is asynchronous, so the log is polled rather than read once.
                Assert.True(StandIn.WaitFor(() => Logged("cmd start /opt/notepad/notepad.exe")));
                // The unknown name must not have been passed to any command.
                Assert.DoesNotContain("nosuch", File.ReadAllText(ShellLog));
            }

            // A registered open command whose quoted executable path has a space.
            using (new TempKey(Registry.ClassesRoot, @"Applications\vlc.exe\shell\open\command", ("", "\"/opt/Video LAN/vlc.exe\" \"%1\"")))
            {
                Assert.True((bool)Send(new Win32AppLaunchMessage("vlc.exe"))["IsSuccessful"]);
                // The quoted path keeps its space but loses its quotes, and the "%1" argument is
                // not passed on.
                Assert.True(StandIn.WaitFor(() => Logged("cmd start /opt/Video LAN/vlc.exe")));
            }
        }

        [Fact]
        public void UwpAppIsStartedThroughTheAppsFolderOnlyWhenInstalledAndSafe()
        {
            // An uninstalled family name fails; an app id containing & fails even for the
            // installed family.
            Assert.False((bool)Send(new UWPAppLaunchMessage("Contoso.NotInstalled_1", "App"))["IsSuccessful"]);
            Assert.False((bool)Send(new UWPAppLaunchMessage(StandIn.FamilyName, "App&calc"))["IsSuccessful"]);

            Assert.True((bool)Send(new UWPAppLaunchMessage(StandIn.FamilyName, "App"))["IsSuccessful"]);
            // An installed package starts as shell:appsFolder\<family>!<app id>.
            Assert.True(StandIn.WaitFor(() => Logged(@"cmd start shell:appsFolder\" + StandIn.FamilyName + "!App")));
            // Neither rejected launch may have reached a command.
            Assert.DoesNotContain("calc", File.ReadAllText(ShellLog));
            Assert.DoesNotContain("Contoso", File.ReadAllText(ShellLog));
        }

        [Fact]
        public void LaunchStringIsStartedWithSpacesAsPlusAndCmdSpecialsEscaped()
        {
            // The request text "rock & roll ^_^" must come out as "rock+&+roll+^_^".
            Assert.True((bool)Send(new AppLaunchAndActivateMessage("spotify:search:rock & roll ^_^"))["IsSuccessful"]);

            // The cmd.exe stand-in undoes ^ escapes: an unescaped ^ would be lost.
            Assert.True(StandIn.WaitFor(() => Logged("cmd start spotify:search:rock+&+roll+^_^")));
        }

        [Fact]
        public void DefaultBrowserComesFromTheUserChoiceAndEdgeOpensThroughExplorer()
        {
            // A shell script standing in for a browser; WaitForExit makes sure chmod has marked it
            // executable before the extension runs it.
            var browser = Path.Combine(StandIn.Home, "browser.exe");
            File.WriteAllText(browser, "#!/bin/sh\necho browser started >> \"$STANDIN_HOME/shell.log\"\n");
            Process.Start("chmod", "+x " + browser).WaitForExit();

            Assert.False((bool)Send(new LaunchDefaultWebBrowserMessage())["IsSuccessful"]); // no user choice

            // Two ProgIds are registered in ClassesRoot; the UserChoice ProgId decides whose open
            // command runs.
            using (new TempKey(Registry.ClassesRoot, @"BrowserURL\shell\open\command", ("", "\"" + browser + "\" -url \"%1\"")))
            using (new TempKey(Registry.ClassesRoot, @"EdgeURL\shell\open\command", ("", "/windows/system32/LaunchWinApp.exe \"%1\"")))
            {
                // Each UserChoice TempKey is disposed before the next is created, so only one
                // ProgId is set at a time.
                using (new TempKey(Registry.CurrentUser, UserChoice, ("ProgId", "BrowserURL")))
                {
                    Assert.True((bool)Send(new LaunchDefaultWebBrowserMessage())["IsSuccessful"]);
                    Assert.True(StandIn.WaitFor(() => Logged("browser started")));
                }
                using (new TempKey(Registry.CurrentUser, UserChoice, ("ProgId", "EdgeURL")))
                {
                    Assert.True((bool)Send(new LaunchDefaultWebBrowserMessage())["IsSuccessful"]);
                    // The Edge ProgId's LaunchWinApp command is not run; explorer is started with
                    // microsoft-edge: instead.
                    Assert.True(StandIn.WaitFor(() => Logged("explorer microsoft-edge:")));
                }
            }
        }

        [Fact]
        public void InstalledChecksFindPackagesAndWin32AppsInEveryPlaceTheyAreRegistered()
        {
            bool UwpInstalled(string name) => (bool)Send(new CheckUWPAppInstalledMessage(name))["IsInstalled"];
            Assert.True(UwpInstalled(StandIn.FamilyName));
            Assert.False(UwpInstalled("Contoso.NotInstalled_1"));
            // Contoso.NotInstalled_1 fails.
            Assert.True(UwpInstalled("2f1e9d6c-1a3b-4c5d-8e7f-0a1b2c3d4e5f")); // a GUID skips the check

            bool Win32Installed(string exe) => (bool)Send(new CheckWin32AppInstalledMessage(exe))["IsInstalled"];
            // Three different registrations, each checked with the lookup the asserts below rely
            // on. They are an App Paths default value under HKCU, an Applications open command,
            // and an Uninstall DisplayIcon whose path ends in an icon index ",0". gimp-2.10.exe is
            // found from the DisplayIcon file name.
            using (new TempKey(Registry.CurrentUser, AppPaths + "spotify.exe", ("", "/opt/spotify/spotify.exe")))
            using (new TempKey(Registry.ClassesRoot, @"Applications\vlc.exe\shell\open\command", ("", "/opt/vlc/vlc.exe \"%1\"")))
            using (new TempKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GIMP", ("DisplayIcon", "/opt/gimp/gimp-2.10.exe,0")))
            {
                Assert.True(Win32Installed("spotify.exe"));
                Assert.True(Win32Installed("vlc.exe"));
                Assert.True(Win32Installed("gimp-2.10.exe"));
                // An executable in none of the three places is not installed.
                Assert.False(Win32Installed("nosuch.exe"));
            }
        }

        [Fact]
        public void PushToTalkShortcutIsCtrlShiftKeyUnlessAnotherWindowHoldsItAndPushToTalkIsAcknowledged()
        {
            var hotkeys = StandIn.DeviceFile("hotkeys");
            File.Delete(hotkeys);
            try
            {
                Assert.True((bool)Send(new RegisterPushToTalkShortcutMessage('k'))["IsSuccessful"]);
                Assert.Contains(" 9000 0x4006 0x4b", File.ReadAllText(hotkeys)); // Ctrl+Shift (no repeat) + K

                File.AppendAllText(hotkeys, "0x5a5a 1 0x6 0x4a\n"); // another window holds Ctrl+Shift+J
                // J is refused because it is already taken in the file.
                Assert.False((bool)Send(new RegisterPushToTalkShortcutMessage('J'))["IsSuccessful"]);
                Assert.DoesNotContain(" 9000 ", File.ReadAllText(hotkeys)); // K was let go first

                // Push-to-talk needs no setup; the extension only acknowledges it.
                Assert.True((bool)Send(new PushToTalkMessage())["IsSuccessful"]);
            }
            finally
            {
                File.Delete(hotkeys);
            }
        }

        [Fact]
        public void LedStateReachesTheOemExtensionAndFailsWithoutOne()
        {
            var led = StandIn.DeviceFile("led");
            try
            {
                Assert.True((bool)Send(new LEDAlexaStateMessage { State = "Listening" })["IsSuccessful"]);
                // The OEM extension writes the state name into the led device file.
                Assert.Equal("Listening", File.ReadAllText(led));

                // A handler built directly with null has no OEM extension, so it fails and the led
                // file keeps the previous state.
                Assert.False(new LEDAlexaStateMessageHandler(null).Handle(new LEDAlexaStateMessage { State = "Idle" }).IsSuccessful);
                Assert.Equal("Listening", File.ReadAllText(led));
            }
            finally
            {
                File.Delete(led);
            }
        }

        [Fact]
        public void DeviceSerialNumbersComeFromWmiAndTheRegistryAndAMissingOneStaysNull()
        {
            var product = WmiFile("CIMV2", "Win32_ComputerSystemProduct", "[{\"UUID\":\"4C4C4544-0042\"}]");
            // The rows are out of order: the disk with Index 0 is the main disk, not the first
            // row.
            var disks = WmiFile("CIMV2", "Win32_DiskDrive", "[{\"Index\":1,\"SerialNumber\":\"USB-1\"},{\"Index\":0,\"SerialNumber\":\"S3Z9NB0K\"}]");
            try
            {
                var response = Send(new DeviceSerialNumberMessage());
                Assert.Equal("4C4C4544-0042", (string)response["HardwareUuid"]);
                Assert.Equal("S3Z9NB0K", (string)response["MainDiskSerialNumber"]);
                Assert.Equal(Environment.UserName, (string)response["UserName"]);
                // With no MachineGuid value in the registry, the field stays null rather than
                // becoming an empty string.
                Assert.Null((string)response["MachineGuid"]);

                using (new TempKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", ("MachineGuid", "0f1e2d3c")))
                {
                    Assert.Equal("0f1e2d3c", (string)Send(new DeviceSerialNumberMessage())["MachineGuid"]);
                }
            }
            finally
            {
                File.Delete(product);
                File.Delete(disks);
            }
        }

        [Fact]
        public void DeviceInfoReadsTheBiosValuesAndAoAc()
        {
            // The empty aoac file is what makes HasAoAcDeviceCapability true.
            File.WriteAllText(StandIn.DeviceFile("aoac"), "");
            try
            {
                using (new TempKey(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS",
                    ("SystemManufacturer", "HP"), ("SystemProductName", "Spectre x360"), ("SystemSKU", "5KS01EA")))
                {
                    var response = Send(new DeviceInfoMessage());
                    Assert.True((bool)response["IsSuccessful"]);
                    Assert.Equal("HP", (string)response["Manufacturer"]["Value"]);
                    Assert.Equal("Spectre x360", (string)response["Model"]["Value"]);
                    Assert.Equal("5KS01EA", (string)response["Sku"]["Value"]);
                    Assert.Equal("", (string)response["SystemFamily"]["Value"]); // missing value
                    Assert.True((bool)response["HasAoAcDeviceCapability"]["Value"]);
                }
            }
            finally
            {
                File.Delete(StandIn.DeviceFile("aoac"));
            }
        }

        [Fact]
        public void VoiceActivationSettingsAreOnOnlyWhenSetToOne()
        {
            // Ints are stored as DWORD values; only 1 counts as on, so the 0 gives false.
            using (new TempKey(Registry.CurrentUser, @"Software\Microsoft\Speech_OneCore\Settings\VoiceActivation\UserPreferenceForAllApps",
                ("AgentActivationEnabled", 1), ("AgentActivationOnLockScreenEnabled", 0)))
            {
                var response = Send(new CheckVoiceActivationSettingsMessage());
                Assert.True((bool)response["VoiceActivationOn"]);
                Assert.False((bool)response["LockScreenAccessAllowed"]);
            }
        }

        [Fact]
        public void BurstPinIsSupportedWithIntelHardwareWakeOnVoiceUnlessSoftwareIsForced()
        {
            // Read once at start, like the extension does.
            var readAtStart = typeof(IntelHardwareWakeOnVoiceAvailability).GetMethod("HasIntelHwWov", BindingFlags.NonPublic | BindingFlags.Static);
            // The static value is shared with the running extension and with other tests, so it is
            // restored in finally.
            var before = IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue;
            const string config = @"SYSTEM\CurrentControlSet\Services\IntelAudioService\Config";
            // Calls the private reader through reflection and stores its result in the static
            // value, which the extension otherwise reads once at start. Each registry state below
            // is then seen, and the extension is asked.
            bool BurstPin()
            {
                IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue = (bool)readAtStart.Invoke(null, null);
                return (bool)Send(new CheckMicrophonesForMVABurstPinSupportMessage())["BurstPinSupported"];
            }

            try
            {
                // No Config key gives false. An empty key gives true. ForceSwWov set to 1 gives
                // false again.
                Assert.False(BurstPin());
                // A TempKey without values only creates the key.
                using (new TempKey(Registry.LocalMachine, config))
                {
                    Assert.True(BurstPin());
                }
                using (new TempKey(Registry.LocalMachine, config, ("ForceSwWov", 1)))
                {
                    Assert.False(BurstPin());
                }
            }
            finally
            {
                IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue = before;
            }
        }

        [Fact]
        public void SuperResolutionIsSetAndReadBackOrAnswersTheHResult()
        {
            var state = StandIn.DeviceFile("super_resolution");
            File.Delete(state);
            try
            {
                Assert.False((bool)Send(new GetSuperResolutionMessage())["IsEnabled"]);

                var set = Send(new SetSuperResolutionMessage { IsEnabled = true, Mode = 2 });
                Assert.True((bool)set["IsEnabled"]);
                Assert.False((bool)set["HasError"]);
                // The setting is read back through a separate Get request after the set.
                Assert.True((bool)Send(new GetSuperResolutionMessage())["IsActive"]);

                var invalid = Send(new SetSuperResolutionMessage { IsEnabled = true, Mode = -1 });
                // A rejected mode is answered with the HRESULT as text, the form
                // SuperResolutionResponse.GetHResult parses back.
                Assert.Equal("HRESULT 0x80070057", (string)invalid["ErrorMessage"]);
            }
            finally
            {
                File.Delete(state);
            }
        }

        /// <summary>Sets registry values for one test; Dispose removes the keys it created, or else the values it set.</summary>
        private sealed class TempKey : IDisposable
        {
            private readonly RegistryKey root;
            private readonly string path;
            /// <summary>
            /// The shallowest key along path that did not exist before, or null when the whole path
            /// already existed.
            /// </summary>
            private readonly string created;
            private readonly (string Name, object Value)[] values;

            public TempKey(RegistryKey root, string path, params (string Name, object Value)[] values)
            {
                this.root = root;
                this.path = path;
                this.values = values;
                var parts = path.Split('\\');
                // Stops at the first missing level. Example: for "A\B\C" with A present and B
                // missing, i=1 opens A and leaves created null; i=2 fails to open A\B, so created
                // becomes "A\B" and the loop ends.
                for (var i = 1; i <= parts.Length && created == null; i++)
                {
                    using (var key = root.OpenSubKey(string.Join(@"\", parts, 0, i)))
                    {
                        created = key == null ? string.Join(@"\", parts, 0, i) : null;
                    }
                }
                // CreateSubKey creates every missing level, so the key exists for SetValue.
                using (var key = root.CreateSubKey(path))
                {
                    foreach (var (name, value) in values)
                    {
                        key.SetValue(name, value);
                    }
                }
            }

            public void Dispose()
            {
                // When the constructor created part of the path, removing that subtree also
                // removes every value set under it.
                if (created != null)
                {
                    root.DeleteSubKeyTree(created);
                    return;
                }
                using (var key = root.OpenSubKey(path, true))
                {
                    foreach (var (name, _) in values)
                    {
                        // Otherwise only the named values are deleted; false makes a value that is
                        // already gone not throw.
                        key.DeleteValue(name, false);
                    }
                }
            }
        }
    }
}
