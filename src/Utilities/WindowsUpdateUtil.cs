using System;
using System.Reflection;
using System.ServiceProcess;

namespace EvteTo.Agent.Utilities
{
    /// <summary>
    /// Keeps Windows Update from running during the install, and asks the Windows Update Agent
    /// what it is doing.
    /// </summary>
    class WindowsUpdateUtil
    {
        private const string WINDOWS_UPDATE_SERVICE = "wuauserv";

        private ServiceStartMode? savedStartType;
        private ServiceControllerStatus savedStatus;

        /// <summary>
        /// Disables and stops the Windows Update service, remembering how it was.
        /// </summary>
        public void DisableWindowsUpdate()
        {
            try
            {
                savedStatus = ServiceControlUtil.GetStatus(WINDOWS_UPDATE_SERVICE);
                savedStartType = ServiceControlUtil.GetStartType(WINDOWS_UPDATE_SERVICE);
                ServiceControlUtil.SetStartType(WINDOWS_UPDATE_SERVICE, ServiceStartMode.Disabled);
                ServiceControlUtil.SetStatus(WINDOWS_UPDATE_SERVICE, ServiceControllerStatus.Stopped);
                LogUtil.Log(String.Format("Windows Update disabled (was {0}, {1})", savedStartType, savedStatus));
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to disable Windows Update: {0}", e.Message));
            }
        }

        /// <summary>
        /// Puts back the start type and status that DisableWindowsUpdate found. Does nothing when
        /// it found none.
        /// </summary>
        public void RestoreWindowsUpdate()
        {
            if (savedStartType == null)
            {
                return;
            }

            try
            {
                ServiceControlUtil.SetStartType(WINDOWS_UPDATE_SERVICE, savedStartType.Value);
                ServiceControlUtil.SetStatus(WINDOWS_UPDATE_SERVICE, savedStatus);
                LogUtil.Log(String.Format("Windows Update restored ({0}, {1})", savedStartType, savedStatus));
                savedStartType = null;
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to restore Windows Update: {0}", e.Message));
            }
        }

        /// <summary>
        /// True while the Windows Update Agent is installing updates.
        /// </summary>
        public static bool IsWindowsUpdateInProgress()
        {
            return QueryUpdateAgent("Microsoft.Update.Installer", "IsBusy");
        }

        /// <summary>
        /// True when installed updates wait for a restart, unless the bundle skips the Windows
        /// Update check.
        /// </summary>
        public static bool IsWindowsUpdateAndRestartPending()
        {
            if (AgentBA.Model.MsiVariable_SkipWindowsUpdateCheck == "1")
            {
                return false;
            }
            return QueryUpdateAgent("Microsoft.Update.SystemInfo", "RebootRequired");
        }

        /// <summary>
        /// Reads a boolean property of a Windows Update Agent object; false when the agent can't
        /// be asked.
        /// </summary>
        private static bool QueryUpdateAgent(string progId, string property)
        {
            try
            {
                Type agentType = Type.GetTypeFromProgID(progId);
                if (agentType == null)
                {
                    LogUtil.Log("WARNING: Windows Update Agent " + progId + " not available");
                    return false;
                }
                return (bool)agentType.InvokeMember(property, BindingFlags.GetProperty, null, Activator.CreateInstance(agentType), null);
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to query {0}.{1}: {2}", progId, property, e.Message));
                return false;
            }
        }
    }
}
