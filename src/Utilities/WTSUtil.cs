/*
 * Declares the wtsapi32 calls and layouts that SystemUtil uses to list terminal sessions and read
 * each session's user and domain names. Buffers returned by the enumerate and query calls are
 * released with WTSFreeMemory.
 */
using Microsoft.Win32; 
using System; 
using System.Management; 
using System.Runtime.InteropServices; 

namespace EvteTo.Agent.Utilities {
	public class WTSUtil { 

		[DllImport("wtsapi32.dll")] 
		public static extern bool WTSEnumerateSessionsW( IntPtr hServer, 
            [MarshalAs(UnmanagedType.U4)] int Reserved,  
            [MarshalAs(UnmanagedType.U4)] int Version,  
            out IntPtr ppSessionInfo, 
            [MarshalAs(UnmanagedType.U4)] out int pCount);

        [DllImport("wtsapi32.dll")] 
        public static extern void WTSFreeMemory(IntPtr pMemory);

		/// <summary>
		/// Marshal.PtrToStructure reads one record at a time from the array that
		/// WTSEnumerateSessionsW returns. The station name is a pointer to a wide string inside
		/// that buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] 
		public struct WTS_SESSION_INFO { 
			[MarshalAs(UnmanagedType.U4)] 
			  public int      SessionID; 
			[MarshalAs(UnmanagedType.LPWStr)] 
			  public string   pWinStationName; 
		  public WTS_CONNECTSTATE_CLASS State;
		} 

		/// <summary>
		/// Values are implicit from 0 in declaration order, so the order must match the native
		/// enumeration.
		/// </summary>
		public enum WTS_CONNECTSTATE_CLASS
		{ 
			WTSActive, 
			WTSConnected, 
			WTSConnectQuery, 
			WTSShadow, 
			WTSDisconnected, 
			WTSIdle, 
			WTSListen, 
			WTSReset, 
			WTSDown, 
			WTSInit 
		} 

		[DllImport("Wtsapi32.dll")] 
		public static extern bool WTSQuerySessionInformationW( 
			IntPtr hServer,int sessionId, WTS_INFO_CLASS wtsInfoClass,out IntPtr ppBuffer,out int pBytesReturned); 

		/// <summary>
		/// Each member is passed as its integer position, so WTSUserName is 5 and WTSDomainName is
		/// 7, and the entries must not be reordered.
		/// </summary>
		public enum WTS_INFO_CLASS 
		{ 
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
			WTSClientProtocolType 
		} 
	} 
}
