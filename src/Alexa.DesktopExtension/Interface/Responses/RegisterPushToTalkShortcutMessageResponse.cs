/*
 * Sealed empty response; IsSuccessful defaults to false until set.
 */
namespace Reaver.Core.Interface
{
    public sealed class RegisterPushToTalkShortcutMessageResponse : CoreResponse
    {
    }
}
