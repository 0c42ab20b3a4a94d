/*
 * Read-only view of a device's manufacturer, model, SKU and system family, plus its AoAc and Intel
 * hardware wake on voice availability.
 */
using Alexa.Device;

namespace Reaver.Core.Interface
{
    public interface IDeviceInfo
    {
        Manufacturer Manufacturer { get; }

        Model Model { get; }

        Sku Sku { get; }

        SystemFamily SystemFamily { get; }

        AoAcAvailability HasAoAcDeviceCapability { get; }

        IntelHardwareWakeOnVoiceAvailability HasIntelHardwareWakeOnVoice { get; }
    }
}
