/*
 * Opens the folder that holds the bundle's log, and only logs a warning when it can't.
 */
using System;
using System.Diagnostics;
using System.IO;
using EvteTo.Agent.Utilities;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Opens the folder of the bundle's log.
    /// </summary>
    public class ExecuteOpenLogFileFolderCommand : AgentCommand
    {
        public override void Execute(object parameter)
        {
            // The folder is the directory part of the WixBundleLog path.
            string logFolder = Path.GetDirectoryName(AgentBA.Model.GetBurnVariable("WixBundleLog"));
            try
            {
                Process.Start(logFolder);
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the wizard carries on.
                LogUtil.Log(String.Format("WARNING: unable to open {0}: {1}", logFolder, e.Message));
            }
        }
    }
}
