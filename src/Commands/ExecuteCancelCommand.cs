using EvteTo.Agent.ViewModels;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Every Cancel button and the window's Closed event, which passes the window. During apply it
    /// turns the run to Cancelled, which the engine callbacks answer with Cancel so the engine
    /// rolls back; once the window is closed, no failure page is left to exit from, so the run
    /// ends when the rollback completes. Before apply it ends the run as a user cancel; after it,
    /// it only ends the run.
    /// </summary>
    public class ExecuteCancelCommand : AgentCommand
    {
        private const int ERROR_INSTALL_USEREXIT = 1602;

        public override void Execute(object parameter)
        {
            InstallViewModel viewModel = AgentBA.InstallViewModel;
            lock (viewModel)
            {
                switch (viewModel.State)
                {
                    case InstallViewModel.InstallState.Applying:
                    case InstallViewModel.InstallState.Cancelled:
                        viewModel.State = InstallViewModel.InstallState.Cancelled;
                        if (parameter != null)
                        {
                            AgentBA.Model.Bootstrapper.ApplyComplete += (sender, e) => EndRun();
                        }
                        return;

                    case InstallViewModel.InstallState.Finish:
                    case InstallViewModel.InstallState.FinishRestart:
                    case InstallViewModel.InstallState.Failed:
                        break;

                    default:
                        viewModel.State = InstallViewModel.InstallState.Cancelled;
                        AgentBA.Model.FinalResult = ERROR_INSTALL_USEREXIT;
                        break;
                }
            }
            EndRun();
        }
    }
}
