/*
 * Answers a lock-screen status query by asking the Windows Terminal Services API for extended
 * information about the current session. The nested enum and structs mirror the native layout, so
 * that Marshal.PtrToStructure can read the returned buffer directly. Handle reads the session
 * flags out of that buffer, frees it, and maps the flags to a locked or unlocked result. The
 * response carries both that result and whether the native query succeeded.
 */
using System;
using System.Runtime.InteropServices;

using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    class CheckLockScreenStatusMessageHandler : CoreMessageHandler<CheckLockScreenStatusMessage>
    {
        /// <summary>
        /// Passed as the session id so that the query targets the session of the calling process.
        /// </summary>
        private const int CURRENT_SESSION_ID = -1;

        /// <summary>
        /// SessionFlags value that Handle treats as locked; any other value counts as unlocked.
        /// </summary>
        private const int IS_LOCKED_FLAG = 0;

        /// <summary>
        /// Wrapper for the top level Windows RAW Datatype for a 64 bit signed integer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct LargeInteger
        {
            /// <summary>
            /// All fields overlay the same 8 bytes: the 64-bit value sits at offset 0, and its low
            /// and high 32-bit halves sit at offsets 0 and 4, each in a signed and an unsigned
            /// view.
            /// </summary>
            [FieldOffset(0)]
            public Int64 QuadPart;

            [FieldOffset(0)]
            public UInt32 LowPart;

            [FieldOffset(4)]
            public Int32 HighPart;

            [FieldOffset(0)]
            public Int32 LowPartAsInt;

            [FieldOffset(0)]
            public UInt32 LowPartAsUInt;

            [FieldOffset(4)]
            public Int32 HighPartAsInt;

            [FieldOffset(4)]
            public UInt32 HighPartAsUInt;
        }

        /// <summary>
        /// Represents the values of WTS_INFO_CLASS.
        /// </summary>
        public enum WTSInfoClass
        {
            /// <summary>
            /// Members are numbered from zero in declaration order, and that number is what gets
            /// passed to the native call, so reordering or inserting members would request a
            /// different information class.
            /// </summary>
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSSessionInfoEx
        }

        /// <summary>
        /// Represents the response data for a request made with WTS_INFO_CLASS.WTSSessionInfoEx.
        /// </summary>
        public struct WTSInfoExData
        {
            public WTSInfoExLevelOne WTSInfoExLevel1;
        }

        /// <summary>
        /// Represents the level one session data for a request made with WTS_INFO_CLASS.WTSSessionInfoEx.
        /// </summary>
        public struct WTSInfoExLevelOne
        {
            public uint SessionId;
            public int SessionState;
            public int SessionFlags;
            /// <summary>
            /// These by-value strings are stored inline with fixed lengths, so their sizes set the
            /// offsets of every field after them; SessionFlags, the only field read here, comes
            /// before them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string UserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
            public string DomainName;
            public LargeInteger LogonTime;
            public LargeInteger ConnectTime;
            public LargeInteger DisconnectTime;
            public LargeInteger LastInputTime;
            public LargeInteger CurrentTime;
            public int IncomingBytes;
            public int OutgoingBytes;
            public int IncomingFrames;
            public int OutgoingFrames;
            public int IncomingCompressedBytes;
            public int OutgoingCompressedBytes;
        }

        /// <summary>
        /// Layout of the buffer returned for WTSSessionInfoEx: a level number followed by the level
        /// data.
        /// </summary>
        public struct WTSInfoExResponse
        {
            public int Level;
            public WTSInfoExData Data;
        }

        /// <summary>
        /// Function prototype for WTSQuerySessionInformation.
        /// 
        /// msdn.microsoft.com/en-us/library/windows/desktop/aa383218.aspx
        /// 
        /// WINBOOL WTSQuerySessionInformation(
        ///   _In_  HANDLE hServer,
        ///   _In_  DWORD SessionId,
        ///   _In_  WTS_INFO_CLASS WTSInfoClass,
        ///   _Out_ LPTSTR *ppBuffer,
        ///   _Out_ DWORD *pBytesReturned
        /// );
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTSInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Function prototype for WTSFreeMemory.
        /// 
        /// msdn.microsoft.com/en-ca/library/windows/desktop/aa383224.aspx
        /// 
        /// void WTSFreeMemory(
        ///   _In_  PVOID pMemory
        /// );
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        static extern void WTSFreeMemory(IntPtr pointer);

        public override CoreResponse Handle(CheckLockScreenStatusMessage message)
        {
            bool isLocked = false;
            // IntPtr.Zero selects the local server; the byte count is discarded because the buffer
            // is read as a fixed-layout struct.
            bool isSuccessful = WTSQuerySessionInformation(IntPtr.Zero, CURRENT_SESSION_ID, WTSInfoClass.WTSSessionInfoEx,
                out IntPtr ppBuffer, out int _);
            if (isSuccessful)
            {
                // Only the flags value is copied out of the native buffer, so the buffer can be
                // released straight afterwards.
                int pFlags = Marshal.PtrToStructure<WTSInfoExResponse>(ppBuffer).Data.WTSInfoExLevel1.SessionFlags;

                // The buffer belongs to the Terminal Services API and is handed back through
                // WTSFreeMemory rather than a managed free.
                WTSFreeMemory(ppBuffer);

                // For example, flags of 0 give true and flags of 1 give false.
                isLocked = pFlags == IS_LOCKED_FLAG;
            }
            // On a failed query, isLocked stays false and IsSuccessful is false, so a caller can
            // tell an unknown state from an unlocked one.
            return new CheckLockScreenStatusResponse(isLocked) { IsSuccessful = isSuccessful };
        }
    }
}
