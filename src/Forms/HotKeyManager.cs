/*
 * Registers a system-wide Ctrl+Shift shortcut on the background form's window and forwards each
 * press to the core as a push-to-talk message. The constructor subscribes to the form's
 * OnHotKeyPressed event, so presses are forwarded for the lifetime of the manager. Registration
 * and removal run through the form's Run so that the Win32 calls act on its window handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Alexa.Logging;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Forms
{
    class HotKeyManager : IHotKeyManager
    {
        /// <summary>
        /// The same id must be passed to UnregisterHotKey to remove the registration made with it.
        /// </summary>
        internal const int HOTKEY_ID = 9000;
        private const uint MOD_CONTROL = 0x0002; //CTRL
        private const uint MOD_SHIFT = 0x0004; //SHIFT
        /// <summary>
        /// Suppresses repeated notifications while the key combination is held down.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;
        private const uint DEFAULT_MODIFIER = MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT;

        private readonly IBackgroundForm backgroundForm;

        private readonly ICoreClient coreClient;

        [DllImport("user32", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public HotKeyManager(IBackgroundForm backgroundForm, ICoreClient coreClient)
        {
            this.backgroundForm = backgroundForm;
            this.backgroundForm.OnHotKeyPressed += async () =>
            {
                await this.SendPushToTalkShortcutPressed();
            };
            this.coreClient = coreClient;
        }

        /// <summary>
        /// key is a virtual-key code combined with Ctrl+Shift. The flag is read right after Run
        /// returns, so this relies on Run having executed the delegate by then. A false result from
        /// the Win32 call is logged as a conflict with another program.
        /// </summary>
        public bool RegisterHotKey(uint key)
        {
            bool hotKeyRegistered = false;
            this.backgroundForm.Run(delegate
            {
                hotKeyRegistered = RegisterHotKey(this.backgroundForm.Handle, HOTKEY_ID, DEFAULT_MODIFIER, key);
            });

            if (hotKeyRegistered)
            {
                LOG.Trace("Hotkey registered");
                return true;
            }
            else
            {
                LOG.Error("Hotkey is already registered by another program");
                return false;
            }
        }

        public void UnregisterHotKey()
        {
            this.backgroundForm.Run(delegate { UnregisterHotKey(this.backgroundForm.Handle, HOTKEY_ID); });
        }

        private async Task SendPushToTalkShortcutPressed()
        {
            PushToTalkShortcutPressedMessage pushToTalkShortcutPressedMessage = new PushToTalkShortcutPressedMessage();
            PushToTalkShortcutPressedMessageResponse response = await this.coreClient.SendAsync<PushToTalkShortcutPressedMessage, PushToTalkShortcutPressedMessageResponse>(pushToTalkShortcutPressedMessage);
            // A null response is not logged; only an explicit unsuccessful response is.
            if (response != null && !response.IsSuccessful)
            {
                LOG.Error("Failed to send PTT hot key pressed message");
            }
        }

        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();
    }
}
