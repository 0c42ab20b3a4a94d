/*
 * Turns power setting notifications received by the background form into SystemEventMessage
 * requests for the core service. The constructor subscribes to the form's display and lid events.
 * Initialize must then register the form's window handle for both power settings, without which
 * WndProc never receives those broadcasts. Each handler maps the payload byte 0 or 1 to a reason
 * name, sends it, and logs a warning when the core reports failure.
 */
using System;
using System.Runtime.InteropServices;
using Alexa.Infrastructure;
using Alexa.Logging;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Forms
{
    internal class PowerEventManager
    {
        #region Fields

        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private readonly IBackgroundForm backgroundForm;

        private readonly ICoreClient coreClient;

        #endregion Fields

        #region Constructors

        public PowerEventManager(IBackgroundForm backgroundForm, ICoreClient coreClient)
        {
            this.backgroundForm = backgroundForm;
            this.coreClient = coreClient;

            backgroundForm.ConsoleDisplayStateChanged += OnConsoleDisplayStateChanged;
            backgroundForm.LidSwitchStateChanged += OnLidSwitchStateChanged;
        }

        #endregion Constructors

        #region Methods

        public void Initialize()
        {
            // Run executes synchronously on the form thread, so both registrations are done when
            // Initialize returns and the handle is read on the thread that owns it.
            backgroundForm.Run(() =>
            {
                IntPtr result = RegisterPowerSettingNotification(backgroundForm.Handle, ref Constants.GUID_CONSOLE_DISPLAY_STATE, Constants.DEVICE_NOTIFY_WINDOW_HANDLE);
                IntPtr registerLidSwitch = RegisterPowerSettingNotification(backgroundForm.Handle, ref Constants.GUID_LIDSWITCH_STATE_CHANGE, Constants.DEVICE_NOTIFY_WINDOW_HANDLE);

                LOG.Info("RegisterPowerSettingNotification succeeded");
            });
        }

        /// <summary>
        /// Raised from BackgroundForm.WndProc on the form thread.
        /// </summary>
        private async void OnConsoleDisplayStateChanged(byte data)
        {
            SessionSwitchReasonWrapper reason;
            // Only 0 and 1 are mapped; any other byte, for example 2, is logged and dropped
            // without sending a message.
            switch (data)
            {
                case 0:
                    reason = SessionSwitchReasonWrapper.ConsoleDisplayOff;
                    LOG.Debug($"Detected Console Display State Change: {reason}");
                    break;
                case 1:
                    reason = SessionSwitchReasonWrapper.ConsoleDisplayOn;
                    LOG.Debug($"Detected Console Display State Change: {reason}");
                    break;
                default:
                    LOG.Debug($"Detected Console Display State Change: {data}; ignoring");
                    return;
            }

            // The message text is the enum member name; for example, data 0 sends
            // "ConsoleDisplayOff".
            var message = new SystemEventMessage(reason.ToString());
            var response = await coreClient.SendAsync<SystemEventMessage, SystemEventMessageResponse>(message);
            // A null or unsuccessful response only produces a warning; there is no retry.
            if (response == null || !response.IsSuccessful)
                LOG.Warn($"App failed to handle Display State Change: {reason}");
        }

        /// <summary>
        /// Same pattern as the display handler, with 0 mapped to LidClose and 1 to LidOpen; it is
        /// reached only when BackgroundForm's lid checks pass.
        /// </summary>
        private async void OnLidSwitchStateChanged(byte data)
        {
            SessionSwitchReasonWrapper reason;
            switch (data)
            {
                case 0:
                    reason = SessionSwitchReasonWrapper.LidClose;
                    LOG.Debug($"Detected Lid Switch State Change: {reason}");
                    break;
                case 1:
                    reason = SessionSwitchReasonWrapper.LidOpen;
                    LOG.Debug($"Detected Lid Switch State Change: {reason}");
                    break;
                default:
                    LOG.Debug($"Detected Lid Switch State Change: {data}; ignoring");
                    return;
            }

            var message = new SystemEventMessage(reason.ToString());
            var response = await coreClient.SendAsync<SystemEventMessage, SystemEventMessageResponse>(message);
            if (response == null || !response.IsSuccessful)
                LOG.Warn($"App failed to handle Lid Switch State Change: {reason}");
        }

        [DllImport("user32", SetLastError = true)]
        static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);

        #endregion Methods
    }
}
