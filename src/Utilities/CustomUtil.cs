using Microsoft.Win32;

namespace EvteTo.Agent.Utilities
{
    class CustomUtil
    {
        /// <summary>
        /// The RunOnce value that the agent's packages leave for the next logon.
        /// </summary>
        private const string HAI_RUNONCE_VALUE = "HorizonAgentInstaller";

        /// <summary>
        /// Removes the agent's own pending RunOnce entry, so that the RunOnce check does not read
        /// this install's entry as a reboot pending from elsewhere.
        /// </summary>
        public static void ClearHAIRunOnceKey()
        {
            using (RegistryKey runOnce = RegistryUtil.GetRegistryKey(SystemUtil.RunOnceKeys[0], true, RegistryHive.LocalMachine))
            {
                if (runOnce != null && runOnce.GetValue(HAI_RUNONCE_VALUE) != null)
                {
                    runOnce.DeleteValue(HAI_RUNONCE_VALUE, false);
                    LogUtil.Log("Cleared the RunOnce value " + HAI_RUNONCE_VALUE);
                }
            }
        }
    }
}
