using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace EvteTo.Agent.Utilities
{
    class UpdatetoolUtil
    {
        /// <summary>
        /// Gets the updatetool path, if any.
        /// </summary>
        /// <returns>Path to updatetool or empty string if not found.</returns>
        public static string GetUpdateToolpath()
        {
            string updateToolPath = RegistryUtil.ReadRegistryValue(@"Software\EvteTo, Inc.\EvteTo VDM\Agent\Update", "UpdateToolPath", RegistryHive.LocalMachine);
            if (!string.IsNullOrEmpty(updateToolPath))
            {
                return updateToolPath;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets whether the install was started by the updatetool (as part of an auto-update)
        /// </summary>
        /// <returns>True if part of an updatetool</returns>
        public static bool IsInstallLaunchedByUpdatetool()
        {
            Process childProcess = Process.GetCurrentProcess();

            // Search up the process tree at max 3 times for the updatetool process
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    childProcess = ProcessUtil.GetParentProcess(childProcess.Handle);
                }
                catch (Exception e)
                {
                    LogUtil.Log(string.Format("ERROR: failed to get parent process: {0}", e));
                    return false;
                }

                if (childProcess != null)
                {
                    string parentProcessFilePath = ProcessUtil.GetProcessFilePath(childProcess);

                    // Exact, case-sensitive path match. If no updatetool is registered, an empty
                    // path will not match, provided the file path returned is never empty.
                    if (GetUpdateToolpath().Equals(parentProcessFilePath))
                    {
                        LogUtil.Log("Install running as a part of an Agent-AutoUpdate");
                        return true;
                    }
                }
            }

            LogUtil.Log("Install not running as a part of an Agent-AutoUpdate");
           return false;
        }

        /// <summary>
        /// Installs the updatetool MSI found in the installation directory after uninstalling the previous version, if any.
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        public static bool InstallUpdatetoolMSI()
        {
            string msiPath = AppDomain.CurrentDomain.BaseDirectory + "evteto-horizon-updatetool.msi";
            string productName = "Updatetool";
            string options = "ADDLOCAL=ALL";
            string logName = productName;

            return InstallUtil.InstallMsi(msiPath, productName, options, logName);
        }

        /// <summary>
        /// Determines whether or not installation of the updatetool should be performed.
        /// </summary>
        /// <returns></returns>
        public static bool IsNewerUpdatetoolNeeded()
        {
            try
            {
                // Current updatetool version installed.
                var oldUpdatetoolVersion = new Version(
                    FileVersionInfo.GetVersionInfo(UpdatetoolUtil.GetUpdateToolpath()).FileVersion);

                var newUpdatetoolVersion = new Version(AgentBA.engine.StringVariables["HorizonUpdatetoolVersion"]);

                LogUtil.Log(string.Format("Installed horizon-updatetool.exe version: {0}", oldUpdatetoolVersion));
                LogUtil.Log(string.Format("Packaged  horizon-updatetool.exe version: {0}", newUpdatetoolVersion));

                var supportedVersion = new Version("2.0.0.706");
                if (oldUpdatetoolVersion < supportedVersion)
                {
                    LogUtil.Log(string.Format("The updatetool is older than {0},", supportedVersion) +
                                      " we won't update it first.");
                    return false;
                }
                else
                {
                    if (oldUpdatetoolVersion < newUpdatetoolVersion)
                    {
                        LogUtil.Log("The updatetool needs to be updated first.");
                        return true;
                    }
                    else
                    {
                        LogUtil.Log("The horizon-updatetool.exe does not need to be updated.");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(string.Format("WARNING: failure reading or comparing updatetool versions: {0}", e));
            }
            return false;
        }
    }
}
