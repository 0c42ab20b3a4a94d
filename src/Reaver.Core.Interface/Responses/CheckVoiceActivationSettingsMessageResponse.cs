/*
 * Response holding two read-only flags, VoiceActivationOn and LockScreenAccessAllowed, set in the
 * constructor; IsSuccessful is never assigned here, so it stays false unless changed later.
 */
namespace Reaver.Core.Interface.Responses
{
    public class CheckVoiceActivationSettingsMessageResponse : CoreResponse
    {
        public bool VoiceActivationOn { get; }

        public bool LockScreenAccessAllowed { get; }

        public CheckVoiceActivationSettingsMessageResponse( bool voiceActivationOn, bool lockScreenAccessAllowed )
        {
            VoiceActivationOn = voiceActivationOn;

            LockScreenAccessAllowed = lockScreenAccessAllowed;
        }
    }
}
