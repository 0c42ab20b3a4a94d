/*
 * Message carrying an AppName string, set at construction with a private setter.
 */
namespace Reaver.Core.Interface.Messages
{
    public sealed class AppLaunchMessage : CoreMessage
    {
        public AppLaunchMessage( string appName )
        {
            AppName = appName;
        }

        public string AppName { get; private set; }
    }
}
