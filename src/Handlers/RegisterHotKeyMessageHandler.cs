using System;

using Alexa.DesktopExtension.Forms;
using Alexa.Logging;

using Reaver.Core.Interface;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the RegisterPushToTalkShortcutMessage process message: registers Ctrl+Shift+Key as the push to talk shortcut.
    /// </summary>
    internal class RegisterHotKeyMessageHandler : CoreMessageHandler<RegisterPushToTalkShortcutMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private readonly IHotKeyManager hotKeyManager;

        public RegisterHotKeyMessageHandler(IHotKeyManager hotKeyManager)
        {
            this.hotKeyManager = hotKeyManager;
        }

        /// <summary>
        /// Handles a RegisterPushToTalkShortcutMessage
        /// </summary>
        public override CoreResponse Handle(RegisterPushToTalkShortcutMessage message)
        {
            try
            {
                hotKeyManager.UnregisterHotKey();

                // The virtual key code of a letter or digit is its upper-case character.
                bool registered = hotKeyManager.RegisterHotKey((uint)char.ToUpperInvariant(message.Key));
                return new RegisterPushToTalkShortcutMessageResponse { IsSuccessful = registered };
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to register the push to talk shortcut [{0}].", AlexaLogger.Args(message.Key));
                return new RegisterPushToTalkShortcutMessageResponse { IsSuccessful = false };
            }
        }
    }
}
