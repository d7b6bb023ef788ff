using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Plans the removal of the bundle.
    /// </summary>
    public class ExecuteUninstallCommand : PlanActionCommand
    {
        public ExecuteUninstallCommand() : base(LaunchAction.Uninstall)
        {
        }
    }
}
