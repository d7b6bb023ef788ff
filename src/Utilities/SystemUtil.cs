/*
 * Answers environment questions for the installer: what kind of machine it runs on, whether the OS
 * is a server, whether terminal services run in application mode, whether it is Windows 7 or in
 * FIPS mode, whether a client session is active, and whether a reboot is pending. The machine type
 * comes from WMI and is cached in a static field, where UNKNOWN means not yet known. The session
 * check first reads registry values and then falls back to enumerating sessions through WTSUtil.
 * The reboot check ORs together many registry probes made through RegistryUtil. Many checks catch
 * exceptions, log them and answer false.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace  EvteTo.Agent.Utilities
{
    class SystemUtil
    {
        /// <summary>
        /// Machine kinds that GetVMType can report. UNKNOWN also serves as the not-yet-determined
        /// value of the cache.
        /// </summary>
        private enum VM_TYPE
        {
            PHYSICAL,
            EVTETO,
            HYPER_V,
            UNKNOWN
        };

        private const string REGKEY_RUNONCE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string REGKEY_RUNONCEEX = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnceEx";
        /// <summary>
        /// Both RunOnce paths under HKEY_LOCAL_MACHINE whose values IsRebootRequiredForRunOnceKeys
        /// scans.
        /// </summary>
        public static readonly string[] RunOnceKeys = { REGKEY_RUNONCE, REGKEY_RUNONCEEX };

        private const string REGKEY_WINDOWS_UPDATE_REBOOTREQUIRED = @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        private const string REGKEY_WINDOWS_UPDATE_POSTREBOOTREPORTING = @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\PostRebootReporting";
        private const string REGKEY_COMPONENT_REBOOTPENDING = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
        private const string REGKEY_COMPONENT_REBOOTINPROGRESS = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootInProgress";
        private const string REGKEY_COMPONENT_PACKAGESPENDING = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\PackagesPending";
        /// <summary>
        /// Keys whose presence alone means servicing or Windows Update is waiting for a reboot.
        /// </summary>
        private static readonly string[] WindowsUpdateRebootRegKeys = {REGKEY_WINDOWS_UPDATE_REBOOTREQUIRED, REGKEY_WINDOWS_UPDATE_POSTREBOOTREPORTING,
            REGKEY_COMPONENT_REBOOTPENDING, REGKEY_COMPONENT_REBOOTINPROGRESS, REGKEY_COMPONENT_PACKAGESPENDING};

        private const string REGKEY_WINDOWS_UPDATES = @"SOFTWARE\Microsoft\Updates";

        /// <summary>
        /// Each subkey of this key is checked as a further pending-update marker.
        /// </summary>
        private const string REGKEY_WINDOWS_UPDATE_SERVICES_PENDING = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Services\Pending";

        /// <summary>
        /// The active and configured computer names differ until a rename takes effect at restart.
        /// </summary>
        private const string REGKEY_ACTIVECOMPUTERNAME = @"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName";
        private const string REGKEY_COMPUTERNAME = @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";

        private const string REGKEY_CURRENTREBOOTATTEMPTS = @"SOFTWARE\Microsoft\ServerManager\CurrentRebootAttempts";
        private const string REGKEY_EVTETO_NEEDREBOOT = @"SOFTWARE\EvteTo, Inc.\NeedReboot";

        /// <summary>
        /// Cached result of GetVMType. It stays UNKNOWN until a query returns a known kind or
        /// SetVMTypeToPhysicalMachine sets it.
        /// </summary>
        private static VM_TYPE _vmType = VM_TYPE.UNKNOWN;

        // for detecting FIPS-compliant mode
        [DllImport("bcrypt.dll")]
        public static extern int BCryptGetFipsAlgorithmMode(out bool Enabled);

        /// <summary>
        /// Queries Win32_ComputerSystem up to five times, sleeping one second after each failure.
        /// The first object whose manufacturer and model match a rule decides the result; if none
        /// match, the machine counts as PHYSICAL. A VirtualBox model maps to UNKNOWN, and so does
        /// failing all five attempts.
        /// </summary>
        private static VM_TYPE GetVMType()
        {
            for (int attempts = 0; attempts < 5; attempts++)
            {
                try
                {
                    using (ManagementObjectSearcher computerSystemInfoSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
                    {
                        using (ManagementObjectCollection moCollection = computerSystemInfoSearcher.Get())
                        {
                            foreach (ManagementObject compSysInfo in moCollection)
                            {
                                // Manufacturer is lower-cased so the comparisons below ignore
                                // case. A missing property throws here and counts as a failed
                                // attempt.
                                string manufacturer = compSysInfo["Manufacturer"].ToString().ToLower();

                                // Hyper-V requires both the Microsoft manufacturer and a model
                                // containing VIRTUAL in any case, e.g. "Virtual Machine".
                                if (manufacturer == "microsoft corporation" &&
                                    compSysInfo["Model"].ToString().ToUpperInvariant().Contains("VIRTUAL"))
                                {
                                        return VM_TYPE.HYPER_V;
                                }
                                else if (manufacturer.Contains("evteto"))
                                {
                                    return VM_TYPE.EVTETO;
                                }
                                else if ((compSysInfo["Model"].ToString() == "VirtualBox"))
                                {
                                    return VM_TYPE.UNKNOWN;
                                }
                            }
                        }
                    }
                    return VM_TYPE.PHYSICAL;
                }
                catch (Exception e)
                {
                    // WMI is flaky
                    LogUtil.Log(string.Format("WARNING: Unable to determine VM type: {0}", e));
                    // A one-second pause gives a transient WMI failure a chance to clear before
                    // the next attempt.
                    Thread.Sleep(1000);
                }
            }

            LogUtil.Log("ERROR: Failed to determine VM type");
            return VM_TYPE.UNKNOWN;
        }

        /// <summary>
        /// The WMI query runs only while the cache is UNKNOWN, so a VirtualBox or failed result is
        /// looked up again on every call.
        /// </summary>
        private static VM_TYPE GetVMTypeValue()
        {
            if (_vmType == VM_TYPE.UNKNOWN)
            {
                _vmType = GetVMType();
            }
            return _vmType;    
        }

        /// <summary>
        /// True only when the cached machine type is HYPER_V.
        /// </summary>
        public static bool IsAzure()
        {
            return GetVMTypeValue() == VM_TYPE.HYPER_V;
        }

        public static bool IsEvteTo()
        {
            return GetVMTypeValue() == VM_TYPE.EVTETO;
        }

        public static bool IsPhysicalMachine()
        {
            return GetVMTypeValue() == VM_TYPE.PHYSICAL;
        }

        /// <summary>
        /// Overrides the cache so that later type checks skip WMI and report a physical machine.
        /// </summary>
        public static void SetVMTypeToPhysicalMachine()
        {
            _vmType = VM_TYPE.PHYSICAL;
        }

        /// <summary>
        /// Return true if the OS is any of the server OS types
        /// </summary>
        /// <returns></returns>
        public static bool IsServerOS()
        {
            try
            {
                using (ManagementObjectSearcher wmi = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in wmi.Get())
                    {
                        // ProductType 1 is a workstation, while 2 and 3 (domain controller and
                        // server) count as server. Only the first instance returned is read.
                        return (((uint) os.GetPropertyValue("ProductType")) != 1);
                    }

                }
            }
            catch (Exception e)
            {
                LogUtil.Log(string.Format("ERROR: failure attempting to query Win32_OperatingSystem object: {0}", e));
            }
            // An empty result or a query error gives false.
            return false;
        }

        /// <summary>
        /// Determines wheter or not the current OS is running in the "Application" terminal server
        /// mode as opposed to the "Remote Administration" mode. Installer of RDSH requires to run 
        /// in the "Application" mode.
        /// </summary>
        /// <returns>True if the machine is running in Application mode. False otherwise.</returns>
        public static bool IsTerminalServerHost()
        {
            try
            {
                // Reads Win32_TerminalServiceSetting from the TerminalServices namespace of the
                // local machine, addressed by its machine name.
                ManagementClass service = new ManagementClass(new ManagementPath(@"\\" + Environment.MachineName + @"\root\cimv2\TerminalServices:Win32_TerminalServiceSetting"));
                // Returns true as soon as any instance reports mode 1. No instances, or an error,
                // give false.
                foreach (ManagementObject mgtObject in service.GetInstances())
                {
                    uint mode=(uint)mgtObject["TerminalServerMode"]; // TerminalServerMode is the flag 
                    LogUtil.Log(string.Format("TerminalServerMode = {0}", mode));

                    //  0:Remote Administration
                    //  1:Application Server Mode (= Windows Terminal Server mode)
                    if (1 == mode)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(string.Format("ERROR: failure attempting to query Win32_TerminalServiceSetting object: {0}", e));
            }

            return false;

        }


        /// <summary>
        /// Return true if the OS is Windows 7.
        /// </summary>
        /// <returns></returns>
        public static bool IsWindows7()
        {
            // Server releases are ruled out first, because a server OS can share version 6.1 with
            // Windows 7.
            if (IsServerOS())
            {
                return false;
            }

            return (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1);
        }

        /// <summary>
        /// Return true if FIPS mode is enabled
        /// </summary>
        /// <returns></returns>
        public static bool IsFIPSModeEnabled()
        {
            // BCryptGetFipsAlgorithmMode returns 0 on success. Any other status, or an exception
            // such as bcrypt.dll being unavailable, is logged and treated as FIPS off.
            int BCRYPT_SUCCESS = 0;
            try
            {
                // It is at least Vista
                int retVal;
                bool fipsAlgorithmModeEnabled;
                retVal = BCryptGetFipsAlgorithmMode(out fipsAlgorithmModeEnabled);
                if(retVal == BCRYPT_SUCCESS)
                    return fipsAlgorithmModeEnabled;
                else
                    LogUtil.Log(string.Format("WARNING: error detecting FIPS setting: {0}", retVal));
            }
            catch (Exception e)
            {
                LogUtil.Log(string.Format("WARNING: error detecting FIPS setting: {0}", e));
            }

            return false;
        }

        /// <summary>
        /// Verify that a HTV client session is active. We will look at both the registry and
        /// also any open user sessions with active sid updated recently.
        /// </summary>
        /// <returns></returns>
        public static bool IsClientSessionActive()
        {
            // A ViewClient_ value in the current user's volatile environment settles the question
            // without enumerating sessions.
            if (IsClientSessionReferencedUnderRegKey(Registry.CurrentUser, @"Volatile Environment"))
            {
                // Current user invokes installer, that means install can't be running under SYSTEM.
                return true;
            }
            else
            {
                // Current user is SYSTEM, try the other checking methods.
                IntPtr pSessionInfo;
                int sessionCount;
                // A server handle of zero means the local server, Reserved is 0 and Version is 1.
                // If the call fails, no buffer is owned, so nothing is freed.
                if (!WTSUtil.WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out pSessionInfo, out sessionCount))
                {
                    LogUtil.Log("WARNING: Unable to enumerate active sessions.");
                    return false;
                }
                try
                {
                    // Session records sit back to back in the returned buffer, so the pointer
                    // advances by the marshaled size of one record on each pass.
                    Int32 dataSize = Marshal.SizeOf(typeof(WTSUtil.WTS_SESSION_INFO));
                    IntPtr currentSession = pSessionInfo;
                    for (int i = 0; i < sessionCount; i++)
                    {
                        WTSUtil.WTS_SESSION_INFO info = (WTSUtil.WTS_SESSION_INFO)Marshal.PtrToStructure(currentSession, typeof(WTSUtil.WTS_SESSION_INFO));
                        currentSession += dataSize;

                        IntPtr pUserName = IntPtr.Zero;
                        IntPtr pDomainName = IntPtr.Zero;

                        int bytesReturned;
                        // Both name strings come back in WTS-allocated buffers, which are copied
                        // into managed strings and freed right away.
                        WTSUtil.WTSQuerySessionInformationW(IntPtr.Zero, info.SessionID, WTSUtil.WTS_INFO_CLASS.WTSUserName, out pUserName, out bytesReturned);
                        WTSUtil.WTSQuerySessionInformationW(IntPtr.Zero, info.SessionID, WTSUtil.WTS_INFO_CLASS.WTSDomainName, out pDomainName, out bytesReturned);
                        string userName = Marshal.PtrToStringUni(pUserName);
                        string domainName = Marshal.PtrToStringUni(pDomainName);
                        WTSUtil.WTSFreeMemory(pUserName);
                        WTSUtil.WTSFreeMemory(pDomainName);

                        // Sessions that report no user name or no domain name are skipped.
                        if (!string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(userName))
                        {  
                            // The account is mapped to its SID to reach its hive under HKEY_USERS,
                            // and both the per-session volatile key and the plain one are checked.
                            // An exception here, such as an account that cannot be translated,
                            // ends the scan and leads to false.
                            var ntAccount = new NTAccount(domainName, userName);
                            String sid = ntAccount.Translate(typeof(SecurityIdentifier)).ToString();
                            if (IsClientSessionReferencedUnderRegKey(Registry.Users, string.Format(@"{0}\Volatile Environment\{1}", sid, info.SessionID))
                                || IsClientSessionReferencedUnderRegKey(Registry.Users, string.Format(@"{0}\Volatile Environment", sid)))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(string.Format("WARNING: failed to query for active client session: {0}", e));
                }
                finally
                {
                    // The session array is freed whether the scan returns, finishes or fails.
                    WTSUtil.WTSFreeMemory(pSessionInfo);
                }
            }
            return false;
        }

        /// <summary>
        /// Given the full path to the registry path searching for a match of the HTV
        /// viewclient value prefix.
        /// </summary>
        /// <param name="root"> The registry base</param>
        /// <param name="key"> Full path to the registry node to query</param>
        /// <returns></returns>
        private static bool IsClientSessionReferencedUnderRegKey(RegistryKey root, string key)
        {
            try
            {
                // Returns false when the key is missing.
                using (RegistryKey volatileEnvKey = root.OpenSubKey(key))
                {
                    if (volatileEnvKey == null)
                    {
                        return false;
                    }

                    string[] names = volatileEnvKey.GetValueNames();

                    foreach (string name in names)
                    {
                        if (name.StartsWith("ViewClient_"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Log("WARNING: failure searching for client session in the registry: " + 
                    string.Format(@"[{0}\{1}]: {2}", root, key, e));
                return false;
            }
            return false;
        }

        /// <summary>
        /// Checks whether any of the 'RunonceKeys' contains value indicating a pending reboot
        /// </summary>
        /// <returns></returns>
        private static bool IsRebootRequiredForRunOnceKeys()
        {
            // Check for the skip flag
            if (string.Equals(AgentBA.Model.MsiVariable_SuppressRunonceCheck, "1"))
            {
                return false;
            }

            // Results are ORed over every value name of both keys, so a single non-null value is
            // enough. The skip flag set to 1 bypasses the whole check.
            bool rebootRequired = false;
            foreach (string regkey in RunOnceKeys)
            {
                if (RegistryUtil.RegistryKeyExists(regkey, RegistryHive.LocalMachine))
                {
                    try
                    {
                        RegistryKey runonceKey = RegistryUtil.GetRegistryKey(regkey, false, RegistryHive.LocalMachine);
                        string[] runonceValueNames = runonceKey.GetValueNames();
                        // Only the value names are needed from the opened key. Each value is then
                        // checked by path and name through RegistryUtil.
                        runonceKey.Close();
                        foreach (string runonceValueName in runonceValueNames)
                        {
                            rebootRequired |= RegistryUtil.IsRegistryValueNotNull(regkey, runonceValueName);
                        }
                    }
                    catch (Exception)
                    {
                        // A read error on one key is logged, and the other key is still scanned.
                        LogUtil.Log("WARNING: unexpected problem trying to read RunOnce registry");
                    }
                }
            }
            return rebootRequired;
        }

        /// <summary>
        /// Checks several windows updates registry settings indicating a reboot is required to finish updating
        /// </summary>
        /// <returns></returns>
        private static bool IsRebootRequiredForWindowsUpdate()
        {
            // Every marker is checked, without stopping at the first hit.
            bool rebootRequired = false;

            foreach (string windowsUpdateRebootRegKey in WindowsUpdateRebootRegKeys)
            {
                rebootRequired |= RegistryUtil.IsRegistryKeyPresent(windowsUpdateRebootRegKey);
            }

            // Several registry keys need to be checked - we are checking each of the subkeys
            RegistryKey windowsUpdateServicesPending = RegistryUtil.GetRegistryKey(REGKEY_WINDOWS_UPDATE_SERVICES_PENDING, false, RegistryHive.LocalMachine);
            // A missing Services\Pending key skips the per-subkey check. Each subkey's path is
            // built from the parent key's Name plus the subkey name.
            if (windowsUpdateServicesPending != null)
            {
                try
                {
                    foreach (string windowsUpdateServicePending in windowsUpdateServicesPending.GetSubKeyNames())
                    {
                        rebootRequired |=
                            RegistryUtil.IsRegistryKeyPresent(windowsUpdateServicesPending.Name
                                                              + @"\"
                                                              + windowsUpdateServicePending);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(string.Format("Exception attempting to read subKeys for {0}: {1}",
                                              windowsUpdateServicesPending.Name, e));
                }
            }
            return rebootRequired;
        }

        /// <summary>
        /// Checks several registry settings indicating that there are currently unapplied OS settings
        /// </summary>
        /// <returns></returns>
        public static bool IsSystemRebootRequired()
        {
            // All probes run even after one reports a reboot, so every related log line is
            // written.
            bool rebootRequired = false;

            rebootRequired |= IsRebootRequiredForRunOnceKeys();

            rebootRequired |= IsRebootRequiredForWindowsUpdate();

            // A non-null Components value under the product's NeedReboot key also counts as a
            // pending reboot.
            rebootRequired |= RegistryUtil.IsRegistryValueNotNull(REGKEY_EVTETO_NEEDREBOOT, "Components");

            // The existence of the CurrentRebootAttempts key counts as a pending reboot.
            rebootRequired |= RegistryUtil.RegistryKeyExists(REGKEY_CURRENTREBOOTATTEMPTS, RegistryHive.LocalMachine);

            string activeComputerName = RegistryUtil.ReadRegistryValue(REGKEY_ACTIVECOMPUTERNAME,
                                                                      "ComputerName", RegistryHive.LocalMachine);
            string computerName = RegistryUtil.ReadRegistryValue(REGKEY_COMPUTERNAME, "ComputerName",
                                                                    RegistryHive.LocalMachine);
            // Differing names signal a pending rename, so active HOSTA with configured HOSTB gives
            // true. The comparison is ordinal, so a difference only in case also counts.
            if (!String.Equals(activeComputerName, computerName))
            {
                LogUtil.Log("Pending computer name change: " + activeComputerName + " " + computerName);
                rebootRequired = true;
            }

            string updateExeVolatile = RegistryUtil.ReadRegistryValue(REGKEY_WINDOWS_UPDATES, "UpdateExeVolatile",
                                                                        RegistryHive.LocalMachine);
            // Any UpdateExeVolatile value other than empty or "0", such as "1", marks a reboot as
            // required.
            if (!string.IsNullOrEmpty(updateExeVolatile) && !string.Equals(updateExeVolatile, "0"))
            {
                LogUtil.Log(@"HKLM\SOFTWARE\Microsoft\Updates 'UpdateExeVolatile'=" + updateExeVolatile);
                rebootRequired = true;
            }
            return rebootRequired;
        }

    }

}
