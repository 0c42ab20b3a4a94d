/*
 * Response pairing a success flag with IsInstalled, which stays false when only the success flag
 * is passed.
 */
namespace Reaver.Core.Interface.Responses
{
    public sealed class CheckUWPAppInstalledResponse : CoreResponse
    {
        public bool IsInstalled { get; }

        public CheckUWPAppInstalledResponse( bool isSuccessful, bool isInstalled = false )
        {
            IsSuccessful = isSuccessful;

            IsInstalled = isInstalled;
        }
    }
}
