using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using EvteTo.Agent.ViewModels;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Shows the progress page and plans the action; the view model applies when planning is
    /// complete.
    /// </summary>
    public abstract class PlanActionCommand : AgentCommand
    {
        private readonly LaunchAction action;

        protected PlanActionCommand(LaunchAction action)
        {
            this.action = action;
        }

        public override void Execute(object parameter)
        {
            AgentBA.InstallViewModel.AgentUIInstallState = InstallViewModel.UIInstallState.PROGRESS;
            AgentBA.Model.PlanAction(action);
        }
    }
}
