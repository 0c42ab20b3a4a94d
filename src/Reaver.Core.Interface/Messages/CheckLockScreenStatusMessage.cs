/*
 * Unsealed message with no payload and an empty explicit constructor.
 */
namespace Reaver.Core.Interface.Messages
{
    public class CheckLockScreenStatusMessage : CoreMessage
    {
        public CheckLockScreenStatusMessage()
        {
        }
    }
}
