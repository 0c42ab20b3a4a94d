using System.Diagnostics;
using System.Text;
using Alexa.DesktopExtension.AppLaunch;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the AppLaunchMessage process message
    /// </summary>
    internal class AppLaunchAndActivateMessageHandler : CoreMessageHandler<AppLaunchAndActivateMessage>
    {
        /// <summary>
        /// Characters that cmd.exe would otherwise interpret.
        /// </summary>
        private const string CMD_SPECIAL_CHARACTERS = "^&|<>()\"%";

        /// <summary>
        /// Handles an AppLaunchMessage
        /// </summary>
        public override CoreResponse Handle(AppLaunchAndActivateMessage appLaunchMessage)
        {
            // The launch string is passed through "cmd /C start". Spaces become '+' and cmd
            // metacharacters get a caret, so cmd reads the string literally; for example "a&b c"
            // becomes "a^&b+c".
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C start " + EscapeForCmd(appLaunchMessage.LaunchString.Replace(' ', '+')),
                WindowStyle = ProcessWindowStyle.Normal
            });
            // Only the cmd.exe handle is released here. A true response means cmd started, not
            // that the launched target did.
            process?.Dispose();

            return new AppLaunchResponse(process != null);
        }

        /// <summary>
        /// Escapes the cmd.exe special characters so the value is passed on as plain text.
        /// </summary>
        private static string EscapeForCmd(string value)
        {
            // Capacity is twice the input length, the worst case where every character gets a
            // caret.
            var escaped = new StringBuilder(value.Length * 2);
            foreach (var character in value)
            {
                if (CMD_SPECIAL_CHARACTERS.IndexOf(character) >= 0)
                {
                    escaped.Append('^');
                }
                escaped.Append(character);
            }
            return escaped.ToString();
        }
    }
}
