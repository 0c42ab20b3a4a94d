/*
 * Message carrying a bool Result, set in the constructor; its setter is private.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class LockScreenResultMessage : CoreMessage
    {
        public bool Result { get; private set; }

        public LockScreenResultMessage(bool result)
        {
            Result = result;
        }
    }
}
