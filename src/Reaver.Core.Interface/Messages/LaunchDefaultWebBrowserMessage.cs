/*
 * Sealed message with no payload; the explicit constructor is empty.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class LaunchDefaultWebBrowserMessage : CoreMessage
    {
        public LaunchDefaultWebBrowserMessage()
        {
        }
    }
}
