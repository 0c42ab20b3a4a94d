/*
 * Answers a voice activation settings query by reading two values from one key in the current
 * user's registry hive and reporting whether each equals 1. An absent key still gives a successful
 * answer with both settings off, because IsSettingOn treats a null key as off; only an exception
 * gives an unsuccessful answer, also with both off.
 */
using System;

using Microsoft.Win32;

using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the CheckVoiceActivationSettingsMessage process message: reads the Windows voice activation privacy settings.
    /// </summary>
    internal class CheckVoiceActivationSettingsMessageHandler : CoreMessageHandler<CheckVoiceActivationSettingsMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the answer reflects the user the process runs as.
        /// </summary>
        private const string VOICE_ACTIVATION_KEY = @"Software\Microsoft\Speech_OneCore\Settings\VoiceActivation\UserPreferenceForAllApps";

        private const string VOICE_ACTIVATION_VALUE_NAME = "AgentActivationEnabled";

        private const string LOCK_SCREEN_ACCESS_VALUE_NAME = "AgentActivationOnLockScreenEnabled";

        private const int SETTING_ON = 1;

        /// <summary>
        /// Handles a CheckVoiceActivationSettingsMessage
        /// </summary>
        public override CoreResponse Handle(CheckVoiceActivationSettingsMessage message)
        {
            try
            {
                // OpenSubKey opens the key read-only and returns null when it does not exist; the
                // using disposes the key after both values are read.
                using (var settings = Registry.CurrentUser.OpenSubKey(VOICE_ACTIVATION_KEY))
                {
                    return new CheckVoiceActivationSettingsMessageResponse(
                        IsSettingOn(settings, VOICE_ACTIVATION_VALUE_NAME),
                        IsSettingOn(settings, LOCK_SCREEN_ACCESS_VALUE_NAME))
                    {
                        IsSuccessful = true
                    };
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to read the voice activation settings.");
                return new CheckVoiceActivationSettingsMessageResponse(false, false) { IsSuccessful = false };
            }
        }

        /// <summary>
        /// A setting is on when its DWORD is 1; a missing setting is off.
        /// </summary>
        private static bool IsSettingOn(RegistryKey settings, string name)
        {
            // A value stored as another type, such as the string "1", is not an int and so counts
            // as off.
            return settings?.GetValue(name) is int value && value == SETTING_ON;
        }
    }
}
