/*
 * Answers a device info query with BIOS identity strings read from the local machine registry,
 * plus two capability values from a native power query and the Intel hardware wake on voice check.
 * Any exception yields a SimpleFailureResponse instead of a DeviceInfoResponse, so callers must
 * handle either response type.
 */
using System;

using Microsoft.Win32;

using Alexa.DesktopExtension.Native;
using Alexa.Device;
using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the DeviceInfoMessage process message: reports the device's BIOS identity and capabilities.
    /// </summary>
    internal class DeviceInfoHandler : CoreMessageHandler<DeviceInfoMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private const string BIOS_KEY = @"HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>
        /// Handles a DeviceInfoMessage
        /// </summary>
        public override CoreResponse Handle(DeviceInfoMessage message)
        {
            try
            {
                // A missing BIOS key gives null here, which ReadBiosValue turns into empty strings
                // rather than a failure.
                using (var bios = Registry.LocalMachine.OpenSubKey(BIOS_KEY))
                {
                    return new DeviceInfoResponse(
                        new Manufacturer(ReadBiosValue(bios, "SystemManufacturer")),
                        new Model(ReadBiosValue(bios, "SystemProductName")),
                        new Sku(ReadBiosValue(bios, "SystemSKU")),
                        new SystemFamily(ReadBiosValue(bios, "SystemFamily")),
                        new AoAcAvailability(SystemPower.GetAlwaysOnAlwaysConnectedCapability()),
                        new IntelHardwareWakeOnVoiceAvailability(IntelHardwareWakeOnVoiceAvailability.HasIntelHwWovValue))
                    {
                        IsSuccessful = true
                    };
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to get the device info.");
                return new SimpleFailureResponse();
            }
        }

        /// <summary>
        /// Reads a BIOS registry value; a missing value is an empty string.
        /// </summary>
        private static string ReadBiosValue(RegistryKey bios, string name)
        {
            // Any value is turned into text with ToString, so a binary value becomes its type
            // name, such as System.Byte[], rather than its content.
            return bios?.GetValue(name)?.ToString() ?? string.Empty;
        }
    }
}
