/*
 * Sealed message with no payload and an empty explicit constructor.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class CheckVoiceActivationSettingsMessage : CoreMessage
    {
        public CheckVoiceActivationSettingsMessage()
        {
        }
    }
}
