/*
 * Response holding four settable identity strings; IsSuccessful stays false unless the sender sets
 * it.
 */
namespace Reaver.Core.Interface.Responses
{
    public class DeviceSerialNumberResponse : CoreResponse
    {
        public string HardwareUuid { get; set; }
        public string MainDiskSerialNumber { get; set; }
        public string MachineGuid { get; set; }
        public string UserName { get; set; }
    }
}
