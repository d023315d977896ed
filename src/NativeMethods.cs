/*
 * Platform-invoke declarations for the Windows service control manager in advapi32.dll, together
 * with the native struct layouts those calls fill. SafeServiceHandle wraps each manager or service
 * handle that these calls return, so the handle is closed through CloseServiceHandle when it is
 * disposed or finalized. The enums hold only the Win32 constant values this code passes or reads.
 */
using System;
using System.Runtime.InteropServices;

namespace Spartacus.Utility
{
    /// <summary>
    /// 服务控制管理器（advapi32.dll）的平台调用声明。
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Every import below binds to this one library name.
        /// </summary>
        private const string Advapi32 = "advapi32.dll";

        /// <summary>
        /// Sequential layout keeps the fields in native order, so QueryServiceStatus and
        /// ControlService can write into it directly through their out parameter; a state outside
        /// the four named enum members still arrives as its raw number.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public SERVICE_STATUS_STATE dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        /// <summary>
        /// Shares the leading fields of SERVICE_STATUS and adds the process id and flags; it is not
        /// an out parameter here but is read from the byte buffer given to QueryServiceStatusEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SERVICE_STATUS_PROCESS
        {
            public uint dwServiceType;
            public SERVICE_STATUS_STATE dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
            public uint dwProcessId;
            public uint dwServiceFlags;
        }

        /// <summary>
        /// The string members are IntPtr because they point into the same caller buffer that
        /// QueryServiceConfig filled, so they stay readable only while that buffer is alive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            public IntPtr lpBinaryPathName;
            public IntPtr lpLoadOrderGroup;
            public uint dwTagId;
            public IntPtr lpDependencies;
            public IntPtr lpServiceStartName;
            public IntPtr lpDisplayName;
        }

        /// <summary>
        /// With SetLastError, a failed call returns a zero handle (IsInvalid is true) and
        /// Marshal.GetLastWin32Error gives the cause; CharSet.Auto binds to the wide-character
        /// export on Windows.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeServiceHandle OpenSCManager(string? lpMachineName, string? lpDatabaseName, int dwDesiredAccess);

        [DllImport(Advapi32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeServiceHandle OpenService(SafeHandle hSCManager, string lpServiceName, int dwDesiredAccess);

        /// <summary>
        /// lpdwTagId is a raw pointer so a caller can pass null; the class is unsafe to allow that.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeServiceHandle CreateService(SafeHandle hSCManager, string lpServiceName, string? lpDisplayName, int dwDesiredAccess, CONFIG_SERVICE_TYPE dwServiceType, CONFIG_START_TYPE dwStartType, CONFIG_ERROR_CONTROL dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup, uint* lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword);

        /// <summary>
        /// The argument array may be null when dwNumServiceArgs is 0.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool StartService(SafeHandle hService, int dwNumServiceArgs, string[]? lpServiceArgVectors);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool QueryServiceStatus(SafeHandle hService, out SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// With InfoLevel SC_STATUS_PROCESS_INFO the buffer must hold at least one
        /// SERVICE_STATUS_PROCESS; when it is too small the call fails and pcbBytesNeeded reports
        /// the size required.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool QueryServiceStatusEx(SafeHandle hService, SERVICE_STATUS_QUERY InfoLevel, byte* lpBuffer, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// Like QueryServiceStatusEx, it fails on a short buffer and reports the required size in
        /// pcbBytesNeeded, which also counts room for the strings the struct points to.
        /// </summary>
        [DllImport(Advapi32, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool QueryServiceConfig(SafeHandle hService, byte* lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// dwControl is a plain int code because no control enum is declared.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool ControlService(SafeHandle hService, int dwControl, out SERVICE_STATUS lpServiceStatus);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool DeleteService(SafeHandle hService);

        /// <summary>
        /// Takes a raw IntPtr rather than a SafeHandle so ReleaseHandle can pass its own handle
        /// field.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool CloseServiceHandle(IntPtr hSCObject);
    }

    /// <summary>
    /// 服务控制管理器或服务的句柄，空句柄无效，以 CloseServiceHandle 释放。
    /// </summary>
    internal sealed class SafeServiceHandle : SafeHandle
    {
        /// <summary>
        /// ownsHandle is true, so ReleaseHandle runs on dispose or finalization; the handle stays
        /// zero, and so invalid, until the marshaller stores the returned value.
        /// </summary>
        public SafeServiceHandle() : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// Zero is the only invalid value, so a failed open returns a handle that is never
        /// released.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => NativeMethods.CloseServiceHandle(handle);
    }

    internal enum CONFIG_SERVICE_TYPE : uint
    {
        SERVICE_WIN32_OWN_PROCESS = 0x10,
    }

    internal enum CONFIG_START_TYPE : uint
    {
        SERVICE_AUTO_START = 2,
    }

    internal enum CONFIG_ERROR_CONTROL : uint
    {
        SERVICE_ERROR_NORMAL = 1,
    }

    /// <summary>
    /// Only four states are named; paused and the pending states around a pause would come back as
    /// unnamed values.
    /// </summary>
    internal enum SERVICE_STATUS_STATE : uint
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
    }

    internal enum SERVICE_STATUS_QUERY : uint
    {
        /// <summary>
        /// Level 0 selects the SERVICE_STATUS_PROCESS layout for QueryServiceStatusEx.
        /// </summary>
        SC_STATUS_PROCESS_INFO = 0,
    }
}
