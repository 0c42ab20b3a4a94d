/*
 * Exposes a DeviceInfoResponse through the IDeviceInfo interface by forwarding each of its six
 * properties to the wrapped response, with no logic or caching of its own.
 */
using Reaver.Core.Interface.Responses;

using Alexa.Device;

namespace Reaver.Core.Interface
{
    public class DeviceInfoProxy : IDeviceInfo
    {
        /// <summary>
        /// Set once in the constructor without a null check; every getter reads through it, so a
        /// null response makes each getter throw NullReferenceException.
        /// </summary>
        private readonly DeviceInfoResponse deviceInfo;

        public Manufacturer Manufacturer
        {
            get { return deviceInfo.Manufacturer; }
        }

        public Model Model
        {
            get { return deviceInfo.Model; }
        }

        public Sku Sku
        {
            get { return deviceInfo.Sku; }
        }

        public SystemFamily SystemFamily
        {
            get { return deviceInfo.SystemFamily; }
        }

        public AoAcAvailability HasAoAcDeviceCapability
        {
            get { return deviceInfo.HasAoAcDeviceCapability; }
        }

        public IntelHardwareWakeOnVoiceAvailability HasIntelHardwareWakeOnVoice
        {
            get { return deviceInfo.HasIntelHardwareWakeOnVoice; }
        }

        public DeviceInfoProxy(DeviceInfoResponse deviceInfo)
        {
            this.deviceInfo = deviceInfo;
        }
    }
}
