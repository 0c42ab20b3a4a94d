/*
 * Unsealed message type with no members of its own beyond CoreMessage.
 */
namespace Reaver.Core.Interface
{
    public class PushToTalkShortcutPressedMessage : CoreMessage
    {
    }
}
