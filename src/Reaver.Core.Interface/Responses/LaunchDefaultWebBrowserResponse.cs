/*
 * Sealed response whose only content is the success flag from its constructor.
 */
namespace Reaver.Core.Interface.Responses
{
    public sealed class LaunchDefaultWebBrowserResponse : CoreResponse
    {
        public LaunchDefaultWebBrowserResponse(bool isSuccessful)
        {
            IsSuccessful = isSuccessful;
        }
    }
}
