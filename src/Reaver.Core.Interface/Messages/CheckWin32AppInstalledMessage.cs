/*
 * Message carrying a Win32AppExeName string, set in the constructor via a private setter,
 * unvalidated.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class CheckWin32AppInstalledMessage : CoreMessage
    {
        public CheckWin32AppInstalledMessage( string win32AppExeName )
        {
            Win32AppExeName = win32AppExeName;
        }

        public string Win32AppExeName { get; private set; }
    }
}
