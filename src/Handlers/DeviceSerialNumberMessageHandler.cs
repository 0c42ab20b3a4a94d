/*
 * Answers a device serial number request with four identifiers of this machine. The hardware UUID
 * and the serial number of disk 0 are read through WMI from root\CIMV2, then the MachineGuid
 * registry value and the current user name. Each read goes through TryRead, which logs a thrown
 * exception and leaves that field null, so one failing read does not stop the others and the
 * response is marked successful even when every field is null.
 */
using System;
using System.Management;

using Microsoft.Win32;

using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    /// <summary>
    /// Handler for the DeviceSerialNumberMessage process message: reads the identifiers of this machine.
    /// </summary>
    internal class DeviceSerialNumberMessageHandler : CoreMessageHandler<DeviceSerialNumberMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private const string WMI_SCOPE = @"root\CIMV2";

        private const string CRYPTOGRAPHY_KEY = @"SOFTWARE\Microsoft\Cryptography";

        private const string MACHINE_GUID_VALUE_NAME = "MachineGuid";

        /// <summary>
        /// Handles a DeviceSerialNumberMessage. A value that cannot be read stays null.
        /// </summary>
        public override CoreResponse Handle(DeviceSerialNumberMessage message)
        {
            return new DeviceSerialNumberResponse
            {
                HardwareUuid = TryRead(GetHardwareUuid, "hardware UUID"),
                MainDiskSerialNumber = TryRead(GetMainDiskSerialNumber, "main disk serial number"),
                MachineGuid = TryRead(GetMachineGuid, "machine GUID"),
                UserName = TryRead(() => Environment.UserName, "user name"),
                IsSuccessful = true
            };
        }

        private static string TryRead(Func<string> read, string name)
        {
            try
            {
                return read();
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to read the {0}.", AlexaLogger.Args(name));
                // A read also gives null when the value simply does not exist, so only the log
                // tells a failure apart from an absent value.
                return null;
            }
        }

        private static string GetHardwareUuid()
        {
            using (var searcher = new ManagementObjectSearcher(WMI_SCOPE, "SELECT UUID FROM Win32_ComputerSystemProduct"))
            using (ManagementObjectCollection products = searcher.Get())
            {
                // Returns the UUID of the first row the query yields, disposing the searcher and
                // the collection on the way out; a query with no rows gives null.
                foreach (ManagementObject product in products)
                {
                    return product["UUID"]?.ToString();
                }
            }
            return null;
        }

        private static string GetMainDiskSerialNumber()
        {
            using (var searcher = new ManagementObjectSearcher(WMI_SCOPE, "SELECT Index, SerialNumber FROM Win32_DiskDrive"))
            using (ManagementObjectCollection drives = searcher.Get())
            {
                foreach (ManagementObject drive in drives)
                {
                    // Convert.ToInt32 accepts the boxed unsigned integer WMI uses for Index, where
                    // a plain int cast would throw. Drives with no Index are skipped, and if none
                    // has Index 0 the result is null.
                    if (drive["Index"] != null && Convert.ToInt32(drive["Index"]) == 0)
                    {
                        return drive["SerialNumber"]?.ToString();
                    }
                }
            }
            return null;
        }

        private static string GetMachineGuid()
        {
            // The 64-bit view: a 32-bit process would otherwise read WOW6432Node, which has no MachineGuid.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var cryptography = localMachine.OpenSubKey(CRYPTOGRAPHY_KEY))
            {
                // A missing key or a missing value gives null rather than an exception.
                return cryptography?.GetValue(MACHINE_GUID_VALUE_NAME)?.ToString();
            }
        }
    }
}
