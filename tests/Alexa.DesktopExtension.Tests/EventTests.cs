/*
 * Checks the events the running extension reports to the app, taking the extension's messages from
 * the shared ExtensionFixture's App. Window messages and the private session-switch handler are
 * invoked by reflection and run on the form's UI thread through Form.Run. Brightness is fed
 * through a JSON file under StandIn.Home's wmi folder, and voice activation through event log
 * entries. Most tests take one expected report and then require that no second one arrives within
 * a second, which catches duplicate or unfiltered reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Alexa.Device;
using Microsoft.Win32;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// Events the extension raises to the app. Mono raises no WM_HOTKEY, WM_POWERBROADCAST or session switch,
    /// so those are delivered to the real BackgroundForm on its UI thread, as Windows would.
    /// </summary>
    [Collection("Extension")]
    public class EventTests
    {
        /// <summary>
        /// The two power setting GUIDs that PowerSettingChange sends; the form must report display
        /// changes for the first and lid changes for the second.
        /// </summary>
        private const string DisplayState = "6fe69556-704a-47a0-8f24-c28d936fda47";
        private const string LidSwitch = "BA3E0F4D-B817-4094-A2D1-D56379E6A0F3";

        private readonly ExtensionFixture extension;

        public EventTests(ExtensionFixture extension)
        {
            this.extension = extension;
        }

        [Fact]
        public void LocalBrightnessBurstIsReportedOnce()
        {
            var panels = Path.Combine(StandIn.Home, "wmi", "root", "WMI", "WmiMonitorBrightness.json");
            Directory.CreateDirectory(Path.GetDirectoryName(panels));
            // Drains brightness reports left over from startup or earlier tests, waiting 700 ms
            // each time, so the report taken below belongs to this burst.
            while (extension.App.TakeRequest<BrightnessReportMessage>(700) != null)
            {
            }

            // Three values written 150 ms apart form one burst. The extension must collapse them
            // into a single SetByLocal report of the last value, 33.
            foreach (var brightness in new[] { 11, 22, 33 })
            {
                File.WriteAllText(panels, "[{\"InstanceName\":\"DISPLAY1\",\"CurrentBrightness\":" + brightness + "}]");
                Thread.Sleep(150);
            }

            var report = extension.App.TakeRequest<BrightnessReportMessage>();
            File.Delete(panels);
            Assert.NotNull(report);
            Assert.Equal(33.0, (double)report["Brightness"]);
            Assert.Equal((int)BrightnessReportMessage.ReportType.SetByLocal, (int)report["Type"]);
            Assert.Null(extension.App.TakeRequest<BrightnessReportMessage>(1000));
        }

        [Fact]
        public void PushToTalkHotKeyIsReported()
        {
            // Two WM_HOTKEY messages with different ids are delivered, and exactly one
            // push-to-talk report is expected, so only one of the ids counts as the shortcut.
            Deliver(0x0312, 9001, IntPtr.Zero);
            Deliver(0x0312, 9000, IntPtr.Zero);

            Assert.NotNull(extension.App.TakeRequest<PushToTalkShortcutPressedMessage>());
            Assert.Null(extension.App.TakeRequest<PushToTalkShortcutPressedMessage>(1000));
        }

        [Fact]
        public void SessionSwitchIsReported()
        {
            // OnSessionSwitch is private, so it is found by reflection and called on the UI thread
            // with a null sender, as the SessionSwitch event would call it.
            var handler = typeof(Forms.BackgroundForm).GetMethod("OnSessionSwitch", BindingFlags.NonPublic | BindingFlags.Instance);
            extension.Form.Run(() =>
                handler.Invoke(extension.Form, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock) }));

            Assert.Equal("SessionLock", (string)extension.App.TakeRequest<SystemEventMessage>()["SessionSwitchReason"]);
        }

        [Fact]
        public void DisplayAndLidChangesAreReported_LidOnlyWithHardwareWakeOnVoice()
        {
            // A data byte of 0 or 1 on the display setting must map to display off and on
            // respectively.
            Assert.Equal("ConsoleDisplayOff", PowerSettingChange(DisplayState, 0));
            Assert.Equal("ConsoleDisplayOn", PowerSettingChange(DisplayState, 1));

            // The fixture's form was built on an AoAc device; the wake-on-voice value is read once per process.
            var hardwareWakeOnVoice = IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue;
            // The wake-on-voice flag is static and shared across the collection, so it is saved
            // above and restored in finally.
            try
            {
                IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue = false;
                // Without hardware wake-on-voice the lid change must not be reported at all; a
                // one-second wait is enough to accept the null.
                Assert.Null(PowerSettingChange(LidSwitch, 0, 1000));

                IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue = true;
                Assert.Equal("LidClose", PowerSettingChange(LidSwitch, 0));
                Assert.Equal("LidOpen", PowerSettingChange(LidSwitch, 1));
            }
            finally
            {
                IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue = hardwareWakeOnVoice;
            }
        }

        [Fact]
        public void HeyCortanaInTheEventLogIsReported()
        {
            const string detected = "Voice Activation Event: Detected 'Hey Cortana'";
            // Only the entry from the SpeechRuntime source carrying the detected text may produce
            // a message. The same text from another source and other text from SpeechRuntime are
            // both ignored.
            EventLog.WriteEntry("Contoso", detected);
            EventLog.WriteEntry("SpeechRuntime", "Voice Activation Event: Listening");
            EventLog.WriteEntry("SpeechRuntime", detected);

            Assert.NotNull(extension.App.TakeRequest<CortanaMessage>());
            Assert.Null(extension.App.TakeRequest<CortanaMessage>(1000));
        }

        /// <summary>Sends WM_POWERBROADCAST PBT_POWERSETTINGCHANGE; returns the SystemEventMessage reason the app got, or null.</summary>
        private string PowerSettingChange(string setting, byte data, int timeoutMs = 5000)
        {
            // Builds a POWERBROADCAST_SETTING in unmanaged memory: the 16-byte setting GUID, a
            // DataLength of 1 at offset 16 and the single data byte at offset 20, in 24 bytes
            // including padding.
            var powerSetting = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.Copy(new Guid(setting).ToByteArray(), 0, powerSetting, 16);
                Marshal.WriteInt32(powerSetting, 16, 1);
                Marshal.WriteByte(powerSetting, 20, data);
                Deliver(0x0218, 0x8013, powerSetting);
            }
            finally
            {
                Marshal.FreeHGlobal(powerSetting);
            }
            // Power events are reported as SystemEventMessage with the reason in
            // SessionSwitchReason. The null-conditional turns a timeout into a null result.
            return (string)extension.App.TakeRequest<SystemEventMessage>(timeoutMs)?["SessionSwitchReason"];
        }

        /// <summary>Hands a window message to the form's WndProc on its UI thread.</summary>
        private void Deliver(int msg, int wParam, IntPtr lParam)
        {
            // WndProc is not public on Form, so it is reached by reflection. The message is built
            // against the form's own handle.
            var wndProc = typeof(Forms.BackgroundForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            extension.Form.Run(() => wndProc.Invoke(extension.Form,
                new object[] { Message.Create(extension.Form.Handle, msg, (IntPtr)wParam, lParam) }));
        }
    }
}
