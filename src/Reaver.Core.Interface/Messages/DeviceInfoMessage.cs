/*
 * Unsealed message with no payload; its explicit constructor does nothing.
 */
namespace Reaver.Core.Interface.Messages
{
    public class DeviceInfoMessage : CoreMessage
    {
        public DeviceInfoMessage()
        {

        }
    }
}
