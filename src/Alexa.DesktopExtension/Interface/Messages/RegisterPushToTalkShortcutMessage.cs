/*
 * Message carrying one char Key, set in the constructor and get-only afterwards.
 */
namespace Reaver.Core.Interface
{
    public sealed class RegisterPushToTalkShortcutMessage : CoreMessage
    {
        public char Key { get; }

        public RegisterPushToTalkShortcutMessage(char key)
        {
            Key = key;
        }
    }
}
