/*
 * Sealed message with no payload; its explicit constructor does nothing.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class LockScreenMessage : CoreMessage
    {
        public LockScreenMessage()
        {
        }
    }
}
