using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace EvteTo.Agent.Utilities
{
    class ProcessUtil
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        /// <summary>
        /// The parent of the process whose handle is given, or null when the parent has exited.
        /// Throws when the process can't be queried.
        /// </summary>
        public static Process GetParentProcess(IntPtr processHandle)
        {
            PROCESS_BASIC_INFORMATION info = new PROCESS_BASIC_INFORMATION();
            int returnLength;
            int status = NtQueryInformationProcess(processHandle, 0, ref info, Marshal.SizeOf(info), out returnLength);
            if (status != 0)
            {
                throw new Win32Exception(status);
            }

            try
            {
                return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                // the parent is no longer running
                return null;
            }
        }

        /// <summary>
        /// The full path of the process's executable, also across 32 and 64 bit processes, or
        /// null when the process can't be opened, as a protected system process can't.
        /// </summary>
        public static string GetProcessFilePath(Process process)
        {
            try
            {
                StringBuilder path = new StringBuilder(1024);
                int size = path.Capacity;
                if (QueryFullProcessImageName(process.Handle, 0, path, ref size))
                {
                    return path.ToString();
                }
                LogUtil.Log("WARNING: unable to get the path of process " + process.Id + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            catch (Exception e)
            {
                LogUtil.Log("WARNING: unable to get the path of process " + process.Id + ": " + e.Message);
            }
            return null;
        }
    }
}
