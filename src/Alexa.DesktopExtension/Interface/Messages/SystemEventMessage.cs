/*
 * Message carrying a SessionSwitchReason string, fixed by the constructor and get-only afterwards.
 */
namespace Reaver.Core.Interface.Messages
{
    public class SystemEventMessage : CoreMessage
    {
        public string SessionSwitchReason { get; }

        public SystemEventMessage(string sessionSwitchReason)
        {
            SessionSwitchReason = sessionSwitchReason;
        }
    }
}
