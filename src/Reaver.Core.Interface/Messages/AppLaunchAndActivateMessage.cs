/*
 * Message carrying a LaunchString, set by the constructor through a private setter.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class AppLaunchAndActivateMessage : CoreMessage
    {
        public AppLaunchAndActivateMessage( string launchString )
        {
            LaunchString = launchString;
        }

        public string LaunchString { get; private set; }
    }
}
