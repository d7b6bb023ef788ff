/*
 * Reads and changes a Windows service's start type through the native service-control API, and
 * reads or drives its running state through ServiceController. The start-type methods open the
 * service control manager and then the named service, and close both handles before returning or
 * throwing their own exceptions. GetStartType sizes a buffer with a first QueryServiceConfig call
 * before reading the configuration with a second call. The status methods wrap a ServiceController
 * and close it when done. Native failures are logged with the Win32 message text from GetLastError
 * before an exception is thrown.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace EvteTo.Agent.Utilities
{
    public class ServiceControlUtil
    {
        /// <summary>
        /// Sixty seconds, in milliseconds, that SetStatus waits for each state change before
        /// logging a warning.
        /// </summary>
        private static readonly double SERVICE_STATUS_CHANGE_WAIT_TIME = 60000.0;

        /// <summary>
        /// Returns the configured start type. The native dwStartType values line up with
        /// ServiceStartMode, so 2 becomes Automatic and 4 becomes Disabled.
        /// </summary>
        public static ServiceStartMode GetStartType(string serviceName)
        {
            // Open the SC Manager
            IntPtr scm = NativeServiceControlHelper.OpenSCManager(null, null,
                NativeServiceControlHelper.SERVICE_MANAGER_CONNECT);
            if (IntPtr.Zero == scm)
            {
                // The message is built immediately after the failed call, before any other native
                // call can change the last error.
                LogUtil.Log("OpenSCManager failed - " + GetLastError());
                throw new Exception("Failed to obtain a handle to the service control manager database.");
            }

            // Only query rights are requested, which is all that reading the configuration needs.
            IntPtr hService = NativeServiceControlHelper.OpenService(scm, serviceName, NativeServiceControlHelper.SERVICE_QUERY_CONFIG);
            if (IntPtr.Zero == hService) 
            {
                LogUtil.Log("OpenService failed - " + GetLastError());
                NativeServiceControlHelper.CloseServiceHandle(scm);
                throw new Exception("Failed to obtain a handle to service \"" + serviceName +"\".");
            }

            // This is to get the size of the buffer required to invoke QueryServiceConfig
            int dwBytesNeeded;
            // This first call passes no buffer and a size of 0 only to learn the needed size in
            // dwBytesNeeded. A failure with ERROR_INSUFFICIENT_BUFFER is the expected result.
            bool queryStatus = NativeServiceControlHelper.QueryServiceConfig(hService, IntPtr.Zero, 0, out dwBytesNeeded);
            if (!queryStatus)
            {
                // Retrieve buffer size for structure
                Int32 err = Marshal.GetLastWin32Error();
                // Any other error means the size could not be learned, so both handles are closed
                // and the method throws.
                if (NativeServiceControlHelper.ERROR_INSUFFICIENT_BUFFER != err) 
                {
                    LogUtil.Log("QueryServiceConfig failed - " + GetLastError());
                    NativeServiceControlHelper.CloseServiceHandle(hService);
                    NativeServiceControlHelper.CloseServiceHandle(scm);
                    throw new Exception("Unable to query buffer size for QUERY_SERVICE_CONFIG.");
                }
            }
            else
            {
                // Success with a zero-size buffer gives no size to trust, so this path is treated
                // as a failure.
                NativeServiceControlHelper.CloseServiceHandle(hService);
                NativeServiceControlHelper.CloseServiceHandle(scm);
                throw new Exception("Unable to query buffer size for QUERY_SERVICE_CONFIG.");
            }

            // Allocate memory to get the structure of the service.
            IntPtr buffer = Marshal.AllocHGlobal(dwBytesNeeded);
            if (IntPtr.Zero == buffer) 
            {
                NativeServiceControlHelper.CloseServiceHandle(hService);
                NativeServiceControlHelper.CloseServiceHandle(scm);
                throw new Exception("Could not allocate buffer size for QUERY_SERVICE_CONFIG.");
            }

            // Get the structure
            queryStatus = NativeServiceControlHelper.QueryServiceConfig(hService, buffer, dwBytesNeeded, out dwBytesNeeded);
            // The second call writes the structure and its strings into a buffer of exactly the
            // reported size. On failure, the buffer is freed along with both handles.
            if (!queryStatus)
            {
                LogUtil.Log("QueryServiceConfig failed - " + GetLastError());
                Marshal.FreeHGlobal(buffer);
                NativeServiceControlHelper.CloseServiceHandle(hService);
                NativeServiceControlHelper.CloseServiceHandle(scm);
                throw new Exception("Unable to query startmode.");
            }

            // PtrToStructure copies the fields into this managed object, so the unmanaged buffer
            // can be freed as soon as dwStartType has been read.
            NativeServiceControlHelper.QUERY_SERVICE_CONFIG serviceConfig = new NativeServiceControlHelper.QUERY_SERVICE_CONFIG();
            Marshal.PtrToStructure(buffer, serviceConfig);
            uint state = serviceConfig.dwStartType;

            Marshal.FreeHGlobal(buffer);

            NativeServiceControlHelper.CloseServiceHandle(hService);
            NativeServiceControlHelper.CloseServiceHandle(scm);

            return (ServiceStartMode)state;
        }

        /// <summary>
        /// Changes only the start type. SERVICE_NO_CHANGE for service type and error control, null
        /// for every string, and IntPtr.Zero for the tag leave the rest of the configuration as it
        /// is. The enum value is passed straight through, so Manual is sent as 3.
        /// </summary>
        public static void SetStartType(string serviceName, ServiceStartMode startType)
        {
            // Open the SC Manager
            IntPtr scm = NativeServiceControlHelper.OpenSCManager(null, null,
                NativeServiceControlHelper.SERVICE_MANAGER_CONNECT);
            if (IntPtr.Zero == scm)
            {
                LogUtil.Log("OpenSCManager failed - " + GetLastError());
                throw new Exception("Failed to obtain a handle to the service control manager database.");
            }
            // Change rights are required for ChangeServiceConfig, and query rights are requested
            // along with them.
            IntPtr hService = NativeServiceControlHelper.OpenService(scm, serviceName,
            NativeServiceControlHelper.SERVICE_QUERY_CONFIG | NativeServiceControlHelper.SERVICE_CHANGE_CONFIG);
            if (IntPtr.Zero == hService)
            {
                LogUtil.Log("OpenService failed - " + GetLastError());
                NativeServiceControlHelper.CloseServiceHandle(scm);
                throw new Exception("Failed to obtain a handle to service \"" + serviceName + "\".");
            }

            bool change = NativeServiceControlHelper.ChangeServiceConfig(
                hService,
                NativeServiceControlHelper.SERVICE_NO_CHANGE,
                (uint)startType,
                NativeServiceControlHelper.SERVICE_NO_CHANGE,
                null,
                null,
                IntPtr.Zero,
                null,
                null,
                null,
                null);
            // The failure is logged while the error is still current, but the exception is held
            // back until both handles are closed.
            if(!change)
            { 
                LogUtil.Log("ChangeServiceConfig failed - " + GetLastError());
            }

            NativeServiceControlHelper.CloseServiceHandle(hService);
            NativeServiceControlHelper.CloseServiceHandle(scm);
            if (!change)
            {
                throw new Exception("Failed to update service StartType.");
            }
        }

        /// <summary>
        /// Reads the current status. The finally block closes the controller whether the status is
        /// returned or an exception escapes.
        /// </summary>
        public static ServiceControllerStatus GetStatus(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            try
            {
                // Reading ServiceHandle opens the service, so an invalid handle means the named
                // service could not be opened.
                if (sc.ServiceHandle.IsInvalid)
                {
                    throw new Exception("Failed to get valid service controller.");
                }

                return sc.Status;
            }
            finally
            {
                sc.Close();
            }
        }

        /// <summary>
        /// Moves the service toward the requested state, treating each target and its pending state
        /// alike. For example, asking for Stopped or StopPending stops the service and waits for
        /// Stopped. A service already in the target state or its pending state is left alone, so a
        /// running service asked for StartPending gets no command.
        /// </summary>
        public static void SetStatus(string serviceName, ServiceControllerStatus serviceRunningStatus)
        {
            ServiceController sc = new ServiceController(serviceName);

            if (sc.ServiceHandle.IsInvalid)
            {
                sc.Close();
                throw new Exception("Failed to get valid service controller.");
            }

            switch (serviceRunningStatus)
            {
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.StopPending:
                    // Stop is sent only to a service that is neither stopped nor stopping. A
                    // timeout is logged as a warning rather than thrown, and the method returns
                    // normally.
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(SERVICE_STATUS_CHANGE_WAIT_TIME));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                            LogUtil.Log("WARNING: Could not stop the service - " + serviceName + ".");
                        }
                    }
                    break;
                case ServiceControllerStatus.Running:
                case ServiceControllerStatus.StartPending:
                    // Start is sent only when the service is neither running nor starting, and the
                    // wait is then for Running.
                    if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                    {
                        sc.Start();
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(SERVICE_STATUS_CHANGE_WAIT_TIME));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {      
                        LogUtil.Log("WARNING: Could not start the service - " + serviceName + ".");
                        }
                    }
                    break;
                case ServiceControllerStatus.Paused:
                case ServiceControllerStatus.PausePending:
                    // Pause follows the same pattern and waits for Paused.
                    if (sc.Status != ServiceControllerStatus.Paused && sc.Status != ServiceControllerStatus.PausePending)
                    {
                        sc.Pause();
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromMilliseconds(SERVICE_STATUS_CHANGE_WAIT_TIME));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {      
                        LogUtil.Log("WARNING: Could not pause the service - " + serviceName + ".");
                        }
                    }
                    break;

                default:
                        // Any other value, such as ContinuePending, only logs a warning, and the
                        // controller is still closed below.
                        LogUtil.Log(string.Format("WARNING: Invalid Service status - {0}.", serviceRunningStatus));
                    break;
            }
            sc.Close();
        }
       
        /// <summary>
        /// Turns the last Win32 error recorded for a SetLastError import into its system message
        /// text through Win32Exception. The result is only meaningful right after such a call
        /// fails.
        /// </summary>
        private static string GetLastError()
        {
            var lastError = Marshal.GetLastWin32Error();
            var exception = new Win32Exception(lastError);
            return exception.Message;
        }
    }
}
