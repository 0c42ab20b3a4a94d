/*
 * Unsealed message with no payload; its explicit constructor is empty.
 */
namespace Reaver.Core.Interface.Messages
{
    public class ShowModeIdleMessage : CoreMessage
    {
        public ShowModeIdleMessage()
        {
        }
    }
}
