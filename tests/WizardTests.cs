/*
 * Walks the full-UI wizard page by page through its view model commands. Each test checks the page
 * reached after every step, the features the wizard plans and the silent-install command line it
 * builds. The first test replays that command line in a silent Harness run and requires identical
 * planned packages and features, so the wizard and its silent text must stay in step. Other tests
 * cover the broker page for on-premises deployment modes and the AV manager page, which depends on
 * the VM type set through the static Harness.SetVMType.
 */
using System.Collections.Generic;
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;
using Page = EvteTo.Agent.ViewModels.InstallViewModel.UIInstallState;

namespace EvteTo.Agent.Tests
{
    public class WizardTests
    {
        [Fact]
        public void WizardInstallsAndItsSilentInstallTextPlansTheSame()
        {
            Harness wizard = new Harness(LaunchAction.Install, Display.Full, "").Start();
            InstallViewModel viewModel = Harness.ViewModel;
            // A full-UI install opens on the deployment-mode page, and choosing a mode moves on to
            // feature selection.
            Assert.Equal(Page.DEPLOYMENT_MODE, viewModel.AgentUIInstallState);

            viewModel.SetupDeploymentOptionsCommand.Execute("HorizonCloudDesktop");
            Assert.Equal(Page.FEATURE_SELECTION, viewModel.AgentUIInstallState);
            // These choices are checked later as ViewAgent/USB Local and ViewAgent/PrintRedir
            // Absent in the planned features.
            viewModel.UHAFeatures[InstallViewModel.UHAFeatureEnum.USB].Selected = true;
            viewModel.UHAFeatures[InstallViewModel.UHAFeatureEnum.PrintRedir].Selected = false;
            // Must reach the silent command line, where the replayed run is expected to set
            // VDM_FIPS_ENABLED to 1.
            viewModel.FIPSSelected = true;

            // no AV to install, and a cloud deployment registers with no broker
            viewModel.NextDialogCommand.Execute(null);
            Assert.Equal(Page.CONFIGURATION_DONE, viewModel.AgentUIInstallState);
            // Going back from the summary lands on feature selection again, so the pages skipped
            // going forward are skipped going back too.
            viewModel.PreviousDialogCommand.Execute(null);
            Assert.Equal(Page.FEATURE_SELECTION, viewModel.AgentUIInstallState);
            viewModel.NextDialogCommand.Execute(null);
            // The text after its first space, the arguments without the executable name, is
            // replayed later as a silent run's command line.
            string silentInstall = viewModel.SilentInstallCommand;
            Assert.StartsWith("EvteTo-Horizon-Agent-x64.exe /quiet ADDLOCAL=", silentInstall);

            viewModel.InstallCommand.Execute(null);
            Assert.Equal(Page.FINISH, viewModel.AgentUIInstallState);
            // Install reaches the Finish page without ending the run; only FinishCommand ends it,
            // after which GetExitCode returns 0.
            Assert.False(Harness.RunEnded);
            viewModel.FinishCommand.Execute(null);
            Assert.True(Harness.RunEnded);
            Assert.Equal(0, wizard.Invoke<int>("GetExitCode"));
            // Snapshots of the wizard's planned packages and features, taken before the silent
            // run, so the comparison uses the plan as it stood.
            var wizardPackages = new Dictionary<string, RequestState>(wizard.Engine.PlannedPackages);
            var wizardFeatures = new Dictionary<string, FeatureState>(wizard.Engine.PlannedFeatures);
            Assert.Equal(FeatureState.Local, wizardFeatures["ViewAgent/USB"]);
            Assert.Equal(FeatureState.Absent, wizardFeatures["ViewAgent/PrintRedir"]);

            // IndexOf(' ') + 1 skips the executable name, so the silent run gets "/quiet
            // ADDLOCAL=..." and everything after it.
            Harness silent = new Harness(LaunchAction.Install, Display.None, silentInstall.Substring(silentInstall.IndexOf(' ') + 1)).Start();

            Assert.Equal(wizardPackages, silent.Engine.PlannedPackages);
            Assert.Equal(wizardFeatures, silent.Engine.PlannedFeatures);
            Assert.Equal("1", silent.Engine.Variables["VDM_FIPS_ENABLED"]);
            Assert.Equal(InstallViewModel.InstallState.Finish, Harness.ViewModel.State);
        }

        [Theory]
        [InlineData("Horizon7Desktop")]
        [InlineData("Horizon7RDSH")]
        public void BrokerPageIsShownForAnOnPremisesDeploymentAndItsTextLeavesThePasswordOut(string deploymentMode)
        {
            new Harness(LaunchAction.Install, Display.Full, "").Start();
            InstallViewModel viewModel = Harness.ViewModel;

            viewModel.SetupDeploymentOptionsCommand.Execute(deploymentMode);
            viewModel.NextDialogCommand.Execute(null);
            Assert.Equal(Page.BROKER_REGISTRATION, viewModel.AgentUIInstallState);
            // The server and user name must appear in the command text in that order, while the
            // password must not appear at all.
            viewModel.BrokerServerName = "broker.example.test";
            viewModel.BrokerUserName = "admin";
            viewModel.BrokerPassword = "secret";
            viewModel.NextDialogCommand.Execute(null);
            Assert.Equal(Page.CONFIGURATION_DONE, viewModel.AgentUIInstallState);
            Assert.Contains("VDM_SERVER_NAME=broker.example.test VDM_SERVER_USERNAME=admin", viewModel.SilentInstallCommand);
            Assert.DoesNotContain("secret", viewModel.SilentInstallCommand);

            // Three steps back pass through broker registration and feature selection to
            // deployment mode; a fourth leaves the wizard on that first page.
            viewModel.PreviousDialogCommand.Execute(null);
            viewModel.PreviousDialogCommand.Execute(null);
            viewModel.PreviousDialogCommand.Execute(null);
            Assert.Equal(Page.DEPLOYMENT_MODE, viewModel.AgentUIInstallState);
            viewModel.PreviousDialogCommand.Execute(null);
            Assert.Equal(Page.DEPLOYMENT_MODE, viewModel.AgentUIInstallState);
        }

        [Fact]
        public void AVManagerPageIsShownWhenAVIsToBeInstalled()
        {
            // The VM type is static, so it is reset to PHYSICAL in finally to keep it from
            // carrying into other tests.
            Harness.SetVMType("HYPER_V");
            try
            {
                new Harness(LaunchAction.Install, Display.Full, "").Start();
                InstallViewModel viewModel = Harness.ViewModel;
                viewModel.SetupDeploymentOptionsCommand.Execute("HorizonCloudRDSH");
                // With InstallAV set, Next from feature selection opens AV configuration, and the
                // manager address entered there must appear as AV_MANAGER_IP.
                viewModel.InstallAV = true;

                viewModel.NextDialogCommand.Execute(null);
                Assert.Equal(Page.AVA_CONFIGURATION, viewModel.AgentUIInstallState);
                viewModel.AVAManagerIp = "avmanager.example.test";
                viewModel.NextDialogCommand.Execute(null);

                Assert.Equal(Page.CONFIGURATION_DONE, viewModel.AgentUIInstallState);
                Assert.Contains("AV_MANAGER_IP=avmanager.example.test", viewModel.SilentInstallCommand);
            }
            finally
            {
                Harness.SetVMType("PHYSICAL");
            }
        }
    }
}
