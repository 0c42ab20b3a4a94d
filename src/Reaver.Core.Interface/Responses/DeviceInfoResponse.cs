/*
 * Response holding six read-only device attributes, all set once by the constructor;
 * DeviceInfoProxy wraps an instance to expose them as IDeviceInfo.
 */
using Alexa.Device;

namespace Reaver.Core.Interface.Responses
{
    public class DeviceInfoResponse : CoreResponse
    {
        public Manufacturer Manufacturer { get; }

        public Model Model { get; }

        public  Sku Sku { get; }

        public SystemFamily SystemFamily { get; }

        public AoAcAvailability HasAoAcDeviceCapability { get; }

        public IntelHardwareWakeOnVoiceAvailability HasIntelHardwareWakeOnVoice { get; }

        /// <summary>
        /// No argument is checked, and IsSuccessful is left at its default false, so a receiver
        /// cannot use that flag to tell a filled response from a failed one.
        /// </summary>
        public DeviceInfoResponse(Manufacturer manufacturer, 
            Model model, 
            Sku sku, 
            SystemFamily systemFamily, 
            AoAcAvailability hasAoAcDeviceCapability, 
            IntelHardwareWakeOnVoiceAvailability hasIntelHardwareWakeOnVoice)
        {
            this.Manufacturer = manufacturer;
            this.Model = model;
            this.Sku = sku;
            this.SystemFamily = systemFamily;
            this.HasAoAcDeviceCapability = hasAoAcDeviceCapability;
            this.HasIntelHardwareWakeOnVoice = hasIntelHardwareWakeOnVoice;
        }
    }
}
