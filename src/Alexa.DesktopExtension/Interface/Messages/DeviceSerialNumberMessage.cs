/*
 * Empty message type; only its type and the inherited base members distinguish it.
 */
namespace Reaver.Core.Interface.Messages
{
    public class DeviceSerialNumberMessage : CoreMessage
    {   
    }
}
