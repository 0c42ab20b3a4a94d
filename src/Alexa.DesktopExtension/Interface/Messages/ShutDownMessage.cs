/*
 * Sealed message with no payload beyond the inherited CoreMessage members.
 */
namespace Reaver.Core.Interface
{
    public sealed class ShutDownMessage : CoreMessage
    {
    }
}
