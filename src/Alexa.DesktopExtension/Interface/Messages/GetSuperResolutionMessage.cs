/*
 * Sealed message with no fields of its own beyond the CoreMessage base.
 */
namespace Reaver.Core.Interface
{
    public sealed class GetSuperResolutionMessage : CoreMessage
    {
    }
}
