using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using EvteTo.Agent.ViewModels;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Plans a repair, which keeps each package and feature as it is installed.
    /// </summary>
    public class ExecuteRepairCommand : PlanActionCommand
    {
        public ExecuteRepairCommand() : base(LaunchAction.Repair)
        {
        }

        public override void Execute(object parameter)
        {
            AgentBA.InstallViewModel.State = InstallViewModel.InstallState.Repair;
            base.Execute(parameter);
        }
    }
}
