/*
 * Hosts an invisible window whose handle receives Win32 messages and republishes them as .NET
 * events. The registered hotkey, console display changes and lid switch changes arrive through
 * WndProc, and session switches arrive from SystemEvents once the form loads. The constructor
 * captures its thread's synchronization context, so Run and RunAsync execute work on the window's
 * thread; PowerEventManager relies on this to register power notifications against this handle.
 * When the extension manager reports that its process exited, the form unhooks itself and closes
 * on its own thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Alexa.DesktopExtension.Native;
using Alexa.Device;
using Alexa.Logging;
using Microsoft.Win32;
using static Alexa.DesktopExtension.Native.SystemPower;

namespace Alexa.DesktopExtension.Forms
{
    public class BackgroundForm : Form, IBackgroundForm
    {
        #region Fields

        private readonly IDesktopExtensionManager desktopExtensionManager;

        /// <summary>
        /// Captured from the constructing thread; Run and RunAsync dispatch through it, so that
        /// thread must be the one pumping this form's messages.
        /// </summary>
        private readonly System.Threading.SynchronizationContext formThreadContext;

        private delegate void HandleProcessExitedDelegate();

        private bool HasAoAcDeviceCapability;

        private const string INTEL_AUDIO_SERVICE_CONFIG = "SYSTEM\\CurrentControlSet\\Services\\IntelAudioService\\Config";

        private const string FORCE_SW_WOV_VALUE_NAME = "ForceSwWov";

        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        #endregion Fields

        #region Events

        public event Action OnHotKeyPressed;
        
        public event Action<SessionSwitchReason> SessionSwitched;

        public event Action<byte> ConsoleDisplayStateChanged;

        public event Action<byte> LidSwitchStateChanged;

        #endregion Events

        #region Constructors

        public BackgroundForm(IDesktopExtensionManager desktopExtensionManager)
        {
            this.desktopExtensionManager = desktopExtensionManager;
            this.desktopExtensionManager.ProcessExited += HandleProcessExited;
            formThreadContext = System.Threading.SynchronizationContext.Current;

            InitializeComponent();

            HasAoAcDeviceCapability = GetAlwaysOnAlwaysConnectedCapability();
        }

        #endregion Constructors

        #region EventHandlers

        private void OnFormLoad(object sender, EventArgs e)
        {
            // Subscribed on load and removed in OnFormClosing; SystemEvents is static and keeps a
            // reference to this form for as long as the handler stays attached.
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            Load -= this.OnFormLoad;
            FormClosing -= this.OnFormClosing;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
        }

        #endregion EventHandlers

        #region Methods

        /// <summary>
        /// Zero-size, fully transparent, hidden tool window kept out of the taskbar; it exists only
        /// to own a window handle for messages.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoScaleDimensions = new System.Drawing.SizeF(0F, 0F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ShowInTaskbar = false;
            this.Name = "";
            this.Text = "";
            this.WindowState = FormWindowState.Minimized;
            this.Visible = false;
            this.Opacity = 0D;
            this.Load += this.OnFormLoad;
            this.FormClosing += this.OnFormClosing;
        }

        public void Run(Action action)
        {
            // Send blocks the caller until the action has run on the form thread.
            this.formThreadContext.Send((o) => action(), null);
        }

        public void RunAsync(Action action)
        {
            // Post queues the action and returns at once, so the caller sees neither completion
            // nor exceptions.
            this.formThreadContext.Post((o) => action(), null);
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            SessionSwitched?.Invoke(e.Reason);
        }

        private void HandleProcessExited()
        {
            LOG.Info("Attempting to close BackgroundForm.");

            // Added InvokeRequired check to ensure proper usage.
            if (this.InvokeRequired)
            {
                LOG.Debug("HandleProcessExited called from non-owning thread; delegating to owning thread.");
                // Invoke blocks until the re-entrant call finishes on the owning thread, where
                // InvokeRequired is false and the body below runs.
                this.Invoke(new HandleProcessExitedDelegate(this.HandleProcessExited));
                return;
            }

            // Unhooked before closing so a later ProcessExited does not try to close the form
            // again.
            desktopExtensionManager.ProcessExited -= HandleProcessExited;

            // Since the body of HandleProcessExited can be executing when the application exits, calling Dispose
            // can cause an ObjectDisposedException. Use Close instead since the app is shutting down and we don't
            // care whether the window is disposed or not.
            try
            {
                LOG.Info("Closing background form.");

                // Close raises FormClosing, which runs OnFormClosing and detaches the load,
                // closing and session switch handlers.
                this.Close();

                LOG.Info("BackgroundForm closed.");
            }
            catch (Exception ex)
            {
                LOG.Error(ex, "Error closing background form.");
            }
        }

        protected override void WndProc(ref Message m)
        {
            WindowMessage message = (WindowMessage)m.Msg;
            WindowMessageParameter wParam = (WindowMessageParameter)m.WParam.ToInt32();

            // If the user presses the registered hotkey then WM_HOTKEY will get called.
            if (message == WindowMessage.WM_HOTKEY && wParam.Equals(WindowMessageParameter.HOTKEY_ID))
            {
                OnHotKeyPressed?.Invoke();
            }
            // Process power events
            else if ((message == WindowMessage.WM_POWERBROADCAST) && (wParam == WindowMessageParameter.PBT_POWERSETTINGCHANGE))
            {
                // Retrieve the payload that contains GUID and instance identifier with the device event.
                // https://msdn.microsoft.com/en-us/library/windows/desktop/aa363480%28v=vs.85%29.aspx
                POWERBROADCAST_SETTING currentSetting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(m.LParam, typeof(POWERBROADCAST_SETTING));
                
                if (String.Equals(currentSetting.PowerSetting.ToString(), Constants.GUID_CONSOLE_DISPLAY_STATE_VALUE, StringComparison.OrdinalIgnoreCase))
                {
                    LOG.Info($"Received power setting change event with a change in display state.");
                    ConsoleDisplayStateChanged?.Invoke(currentSetting.Data);
                }

                // Guid.ToString yields lowercase text while GUID_LIDSWITCH_STATE_CHANGE_VALUE is
                // written in uppercase, so an ordinal comparison that did not ignore case would
                // never match lid events.
                if (String.Equals(currentSetting.PowerSetting.ToString(), Constants.GUID_LIDSWITCH_STATE_CHANGE_VALUE, StringComparison.OrdinalIgnoreCase))
                {
                    LOG.Info($"Received power setting change event with a change in lid switch state.");
                    // Lid changes are forwarded only when both the flag set once in the
                    // constructor and IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue are
                    // true; otherwise they are only logged.
                    if (HasAoAcDeviceCapability && IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue)
                        LidSwitchStateChanged?.Invoke(currentSetting.Data);
                }
            }

            // Every message, including those handled above, still reaches default processing.
            base.WndProc(ref m);
        }

        #endregion Methods
    }

    internal class Constants
    {
        #region Constants

        public const string GUID_CONSOLE_DISPLAY_STATE_VALUE = "6fe69556-704a-47a0-8f24-c28d936fda47";
        public const string GUID_LIDSWITCH_STATE_CHANGE_VALUE = "BA3E0F4D-B817-4094-A2D1-D56379E6A0F3";
        /// <summary>
        /// Flag telling RegisterPowerSettingNotification that the recipient is a window handle, so
        /// notifications arrive as WM_POWERBROADCAST messages.
        /// </summary>
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        #endregion

        /// <summary>
        /// These must stay writable static fields because RegisterPowerSettingNotification takes
        /// the Guid by ref, which C# does not allow for a readonly field.
        /// </summary>
        public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid(GUID_CONSOLE_DISPLAY_STATE_VALUE);
        public static Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid(GUID_LIDSWITCH_STATE_CHANGE_VALUE);
    }
}
