/*
 * Sealed message with no fields beyond those inherited from CoreMessage.
 */
namespace Reaver.Core.Interface
{
    public sealed class PushToTalkMessage : CoreMessage
    {
    }
}
