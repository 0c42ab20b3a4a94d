/*
 * Reports whether the device uses Intel hardware wake-on-voice, by reading the IntelAudioService
 * Config key under HKEY_LOCAL_MACHINE. If the key is missing, or reading it throws, the answer is
 * false. If the key exists, the answer is true unless its ForceSwWov value is present and its text
 * contains the digit 1.
 */
using Alexa.ValueObjects;
using Microsoft.Win32;

namespace Alexa.Device
{
    /// <summary>
    /// Availability of Wake On Voice (WOV) capability on device
    /// </summary>
    public class IntelHardwareWakeOnVoiceAvailability: ValueObject<bool>
    {
        private static readonly Logging.IAlexaAppLogger LOG = Logging.AlexaAppLogger.GetInstance();

        /// <summary>
        /// Computed once, when the type is first initialized. Registry changes made later are not
        /// seen until the process restarts.
        /// </summary>
        public static bool HasIntelHwWovValue = HasIntelHwWov();

        private const string FORCE_SW_WOV_VALUE_NAME = @"ForceSwWov";
        private const string INTEL_AUDIO_SERVICE_CONFIG = @"SYSTEM\CurrentControlSet\Services\IntelAudioService\Config";

        /// <summary>
        /// Construction
        /// </summary>
        public IntelHardwareWakeOnVoiceAvailability(bool value): base(value)
        {
        }

        private static bool HasIntelHwWov()
        {
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey( INTEL_AUDIO_SERVICE_CONFIG ))
                {
                    if (regKey != null)
                    {
                        object forceSwWov = regKey.GetValue( FORCE_SW_WOV_VALUE_NAME );
                        if (forceSwWov != null)
                        {
                            // The check is a substring match on the value's text, so values 1, 10
                            // and 21 all yield false, while 0 or 2 yield true.
                            return !forceSwWov.ToString().Contains( @"1" );
                        }

                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LOG.Debug( e, "Failed to get Intel hardware wake on voice availability" );
            }
            return false;
        }
    }
}
