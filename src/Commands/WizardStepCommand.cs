/*
 * Steps a signed number of places through a fixed, ordered list of wizard pages, starting from the
 * page the view model shows now. Subclasses fix the step, +1 for next and -1 for previous. One
 * loop both moves and passes over conditional pages. A move that would leave the list, or that
 * starts from a page not in it, leaves the page unchanged.
 */
using System;
using EvteTo.Agent.ViewModels;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Moves through the wizard's pages, passing over the AV manager page when AV isn't to be
    /// installed and the broker page when broker registration is skipped. Reaching the
    /// configuration-done page builds the silent install text.
    /// </summary>
    public abstract class WizardStepCommand : AgentCommand
    {
        /// <summary>
        /// This order is the wizard's page order. A new page goes in here, and a conditional page
        /// also needs a case in IsSkipped.
        /// </summary>
        private static readonly InstallViewModel.UIInstallState[] WizardPages =
        {
            InstallViewModel.UIInstallState.DEPLOYMENT_MODE,
            InstallViewModel.UIInstallState.FEATURE_SELECTION,
            InstallViewModel.UIInstallState.AVA_CONFIGURATION,
            InstallViewModel.UIInstallState.BROKER_REGISTRATION,
            InstallViewModel.UIInstallState.CONFIGURATION_DONE
        };

        private readonly int step;

        protected WizardStepCommand(int step)
        {
            this.step = step;
        }

        /// <summary>
        /// A cloud deployment always skips broker registration (see
        /// PopulateViewAgentMsiPropertyValues).
        /// </summary>
        public static bool IsBrokerRegistrationSkipped()
        {
            return AgentBA.InstallViewModel.IsHorizonCloudDeployment || AgentBA.Model.MsiVariable_SkipBrokerRegistration == "1";
        }

        public override void Execute(object parameter)
        {
            InstallViewModel viewModel = AgentBA.InstallViewModel;
            // Pages outside this list, such as the progress page, give -1, so the command does
            // nothing there.
            int page = Array.IndexOf(WizardPages, viewModel.AgentUIInstallState);
            if (page < 0)
            {
                return;
            }

            // This moves at least once, then keeps going while the page reached is skipped. For
            // example, with step +1 from FEATURE_SELECTION (index 1), no AV and broker
            // registration skipped, index 2 and index 3 are passed over and the wizard lands on
            // index 4.
            do
            {
                page += step;
            }
            while (page >= 0 && page < WizardPages.Length && IsSkipped(WizardPages[page]));

            // Going back from DEPLOYMENT_MODE, or forward from CONFIGURATION_DONE, ends here with
            // the page unchanged.
            if (page < 0 || page >= WizardPages.Length)
            {
                return;
            }

            viewModel.AgentUIInstallState = WizardPages[page];
            // The text is built on arrival, from the settings as they stand after the earlier
            // pages.
            if (viewModel.AgentUIInstallState == InstallViewModel.UIInstallState.CONFIGURATION_DONE)
            {
                viewModel.BuildSilentInstallCommand.Execute(null);
            }
        }

        private static bool IsSkipped(InstallViewModel.UIInstallState page)
        {
            switch (page)
            {
                case InstallViewModel.UIInstallState.AVA_CONFIGURATION:
                    return !AgentBA.InstallViewModel.InstallAV;
                case InstallViewModel.UIInstallState.BROKER_REGISTRATION:
                    return IsBrokerRegistrationSkipped();
                default:
                    return false;
            }
        }
    }
}
