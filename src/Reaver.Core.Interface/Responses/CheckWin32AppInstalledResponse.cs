/*
 * Response pairing a success flag with IsInstalled, which is false whenever only the success flag
 * is passed.
 */
namespace Reaver.Core.Interface.Responses
{
    public sealed class CheckWin32AppInstalledResponse : CoreResponse
    {
        public bool IsInstalled { get; }

        public CheckWin32AppInstalledResponse( bool isSuccessful, bool isInstalled = false )
        {
            IsSuccessful = isSuccessful;

            IsInstalled = isInstalled;
        }
    }
}
