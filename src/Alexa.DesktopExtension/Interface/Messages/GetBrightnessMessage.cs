/*
 * Payload-free message; only its type and inherited base members distinguish it.
 */
namespace Reaver.Core.Interface
{
    public sealed class GetBrightnessMessage : CoreMessage
    {
    }
}
