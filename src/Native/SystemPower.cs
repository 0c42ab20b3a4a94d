/*
 * Checks whether the system supports Connected Standby by asking powrprof's CallNtPowerInformation
 * for the power capabilities record and reading its AoAc flag. The nested enum and structs mirror
 * native Windows power types so the marshaller can copy native memory into them field by field;
 * their field order and sizes must match the native layout.
 */
using System;
using System.Runtime.InteropServices;
using Alexa.Logging;

namespace Alexa.DesktopExtension.Native
{
    public static class SystemPower
    {
        /// <summary>
        /// Information level passed to CallNtPowerInformation to select the capabilities record
        /// that SYSTEM_POWER_CAPABILITIES receives.
        /// </summary>
        private const int SYSTEM_POWER_CAPABILITIES_LEVEL = 4;

        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// This level needs no input buffer, so the caller passes IntPtr.Zero and 0; the result
        /// arrives through the out struct.
        /// </summary>
        [DllImport("powrprof.dll", SetLastError = true)]
        private static extern uint CallNtPowerInformation(
            int InformationLevel,
            IntPtr lpInputBuffer,
            uint nInputBufferSize,
            out SYSTEM_POWER_CAPABILITIES lpOutputBuffer,
            uint nOutputBufferSize
        );

        public static bool GetAlwaysOnAlwaysConnectedCapability()
        {
            SYSTEM_POWER_CAPABILITIES sysPwrCap;
            // The output size comes from Marshal.SizeOf so it matches the marshalled layout; a
            // return of 0 is NTSTATUS success, and any other status skips the flag check.
            if (CallNtPowerInformation(SYSTEM_POWER_CAPABILITIES_LEVEL, IntPtr.Zero, 0, out sysPwrCap,
                                       (uint)Marshal.SizeOf(typeof(SYSTEM_POWER_CAPABILITIES))) == 0)
            {
                if (sysPwrCap.AoAc)
                {
                    LOG.Debug("This system supports Connected Standby.");
                    return true;
                }
                LOG.Debug("WARNING: This system does not support Connected Standby.");
            }
            // Reached both on a failed call and on a system without the capability, so false does
            // not distinguish the two.
            return false;
        }

        /// <summary>
        /// Values follow the native power-state order, from unspecified through shutdown to the
        /// maximum marker.
        /// </summary>
        internal enum SYSTEM_POWER_STATE
        {
            PowerSystemUnspecified = 0,
            PowerSystemWorking = 1,
            PowerSystemSleeping1 = 2,
            PowerSystemSleeping2 = 3,
            PowerSystemSleeping3 = 4,
            PowerSystemHibernate = 5,
            PowerSystemShutdown = 6,
            PowerSystemMaximum = 7
        }

        internal struct BATTERY_REPORTING_SCALE
        {
            public UInt64 Granularity;
            public UInt64 Capacity;
        }

        /// <summary>
        /// Pack = 4 aligns fields on 4-byte boundaries; Data holds only the first byte of a payload
        /// whose full length DataLength gives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        //
        // Please see the MSDN documentation for the SYSTEM_POWER_CAPABILITIES structure
        // for additional information on the semantic meaning of the fields in this structure.
        //
        internal struct SYSTEM_POWER_CAPABILITIES
        {
            /// <summary>
            /// UnmanagedType.U1 marshals each bool as one byte; without it the default four-byte
            /// Windows BOOL would shift every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool PowerButtonPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool SleepButtonPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool LidPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool SystemS1;

            [MarshalAs(UnmanagedType.U1)]
            public bool SystemS2;

            [MarshalAs(UnmanagedType.U1)]
            public bool SystemS3;

            [MarshalAs(UnmanagedType.U1)]
            public bool SystemS4;

            [MarshalAs(UnmanagedType.U1)]
            public bool SystemS5;

            [MarshalAs(UnmanagedType.U1)]
            public bool HiberFilePresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool FullWake;

            [MarshalAs(UnmanagedType.U1)]
            public bool VideoDimPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool ApmPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool UpsPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool ThermalControl;

            [MarshalAs(UnmanagedType.U1)]
            public bool ProcessorThrottle;

            public byte ProcessorMinThrottle;
            public byte ProcessorMaxThrottle;

            [MarshalAs(UnmanagedType.U1)]
            public bool FastSystemS4;

            [MarshalAs(UnmanagedType.U1)]
            public bool Hiberboot;

            [MarshalAs(UnmanagedType.U1)]
            public bool WakeAlarmPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool AoAc;

            [MarshalAs(UnmanagedType.U1)]
            public bool DiskSpinDown;

            public byte HiberFileType;

            [MarshalAs(UnmanagedType.U1)]
            public bool AoAcConnectivitySupported;

            /// <summary>
            /// Six reserved bytes that keep the following fields at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            private readonly byte[] spare3;

            [MarshalAs(UnmanagedType.U1)]
            public bool SystemBatteriesPresent;

            [MarshalAs(UnmanagedType.U1)]
            public bool BatteriesAreShortTerm;

            /// <summary>
            /// ByValArray with SizeConst = 3 embeds exactly three entries inline rather than a
            /// pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public BATTERY_REPORTING_SCALE[] BatteryScale;

            public SYSTEM_POWER_STATE AcOnLineWake;
            public SYSTEM_POWER_STATE SoftLidWake;
            public SYSTEM_POWER_STATE RtcWake;
            public SYSTEM_POWER_STATE MinDeviceWakeState;
            public SYSTEM_POWER_STATE DefaultLowLatencyWake;
        }
    }
}
