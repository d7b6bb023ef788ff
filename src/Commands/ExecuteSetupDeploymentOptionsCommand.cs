/*
 * Maps the mode name passed by a deployment-mode button to the view model's feature setup for that
 * mode, then moves the wizard to feature selection.
 */
using EvteTo.Agent.Utilities;
using EvteTo.Agent.ViewModels;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// The deployment-mode buttons: the parameter names the mode, whose features are set up
    /// before the wizard moves to feature selection.
    /// </summary>
    public class ExecuteSetupDeploymentOptionsCommand : AgentCommand
    {
        public override void Execute(object parameter)
        {
            InstallViewModel viewModel = AgentBA.InstallViewModel;
            // A parameter that isn't a string becomes null here and falls to the default case.
            switch (parameter as string)
            {
                case "Horizon7Desktop":
                    viewModel.SetupHorizon7DesktopFeatures();
                    break;
                case "HorizonCloudDesktop":
                    viewModel.SetupHorizonCloudFeatures();
                    break;
                case "Horizon7RDSH":
                    viewModel.SetupRDSHDesktopFeatures();
                    break;
                case "HorizonCloudRDSH":
                    viewModel.SetupRDSHCloudFeatures();
                    break;
                default:
                    // An unknown mode returns before the page change, so the wizard stays on its
                    // current page.
                    LogUtil.Log("WARNING: unknown deployment mode " + parameter);
                    return;
            }
            // Reached only after one of the four setups has run.
            viewModel.AgentUIInstallState = InstallViewModel.UIInstallState.FEATURE_SELECTION;
        }
    }
}
