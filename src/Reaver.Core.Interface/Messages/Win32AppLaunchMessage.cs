/*
 * Message carrying a Win32AppExeName string, set in the constructor through a private setter.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class Win32AppLaunchMessage : CoreMessage
    {
        public Win32AppLaunchMessage( string win32AppExeName )
        {
            Win32AppExeName = win32AppExeName;
        }

        public string Win32AppExeName { get; private set; }
    }
}
