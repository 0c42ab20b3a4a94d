/*
 * Empty response; IsSuccessful stays false unless a caller sets it.
 */
namespace Reaver.Core.Interface
{
    public class PushToTalkShortcutPressedMessageResponse : CoreResponse
    {
    }
}
