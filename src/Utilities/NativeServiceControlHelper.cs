/*
 * Declares the advapi32 service-control entry points, access masks and the QUERY_SERVICE_CONFIG
 * layout used by ServiceControlUtil. A caller opens a manager handle with OpenSCManager, opens a
 * service through it with OpenService, queries or changes the configuration, and then releases
 * both handles with CloseServiceHandle, the service handle first.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteTo.Agent.Utilities
{
    public class NativeServiceControlHelper
    {

        /// <summary>
        /// Manager and service rights share the value 1 but apply to different kinds of handle.
        /// OpenService rights can be OR-ed together, as SetStartType does with query and change.
        /// </summary>
        public const uint SERVICE_MANAGER_CONNECT = 0x00000001;
        public const uint SERVICE_QUERY_CONFIG = 0x00000001;
        public const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        /// <summary>
        /// When passed for a numeric field of ChangeServiceConfig, this value leaves that setting
        /// as it is.
        /// </summary>
        public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        /// <summary>
        /// This Win32 error comes back from a size-probing QueryServiceConfig call with a buffer
        /// that is too small. GetStartType treats it as the expected outcome.
        /// </summary>
        public const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;


        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenSCManager(
            string lpMachineName,
            string lpDatabaseName,
            uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenService(
            IntPtr hSCManager,
            string lpServiceName,
            uint dwDesiredAccess);


        /// <summary>
        /// Marshal.PtrToStructure fills an instance of this class from the buffer that
        /// QueryServiceConfig writes. The string fields are read through pointers stored inside
        /// that buffer, and GetStartType uses only dwStartType.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] // Required in order to have the fields displayed in the same order an in the underlying DLL
        public class QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryServiceConfig(
            IntPtr hService,
            IntPtr lpServiceConfig,
            int cbBufSize,
            out int pcbBytesNeeded);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ChangeServiceConfig(
            IntPtr hService, 
            uint dwServiceType, 
            uint dwStartType, 
            uint dwErrorControl, 
            string lpBinaryPathName,
            string lpLoadOrderGroup, 
            IntPtr lpdwTagId, 
            string lpDependencies, 
            string lpServiceStartName, 
            string lpPassword, 
            string lpDisplayName);

        [DllImport("advapi32.dll")]
        public static extern int CloseServiceHandle(IntPtr hSCObject);

    }
}
