using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Plans the install of the chosen features.
    /// </summary>
    public class ExecuteInstallCommand : PlanActionCommand
    {
        public ExecuteInstallCommand() : base(LaunchAction.Install)
        {
        }
    }
}
