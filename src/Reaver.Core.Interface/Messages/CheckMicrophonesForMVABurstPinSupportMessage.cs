/*
 * Unsealed message without payload; only its type distinguishes it from others.
 */
namespace Reaver.Core.Interface.Messages
{
    public class CheckMicrophonesForMVABurstPinSupportMessage : CoreMessage
    {
        public CheckMicrophonesForMVABurstPinSupportMessage()
        {
        }
    }
}
