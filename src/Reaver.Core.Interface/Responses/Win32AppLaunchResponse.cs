/*
 * Response carrying a success flag and an IsInstalled flag, both required by the constructor.
 */
namespace Reaver.Core.Interface.Responses
{
    public class Win32AppLaunchResponse : CoreResponse
    {
        public bool IsInstalled { get; }

        public Win32AppLaunchResponse( bool isSuccessful, bool isInstalled )
        {
            IsSuccessful = isSuccessful;

            IsInstalled = isInstalled;
        }
    }
}
