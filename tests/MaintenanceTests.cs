/*
 * Tests of runs against an installed bundle: the Installed helper marks the engine installed and
 * sets each package present or absent before Start, then uninstall or repair runs silently or
 * through the page commands, and the engine's requests, executed packages and package states are
 * checked.
 */
using System.Linq;
using BurnStandIn;
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class MaintenanceTests
    {
        private static Harness Installed(LaunchAction action, Display display, params string[] absentPackages)
        {
            Harness run = new Harness(action, display, "");
            run.Engine.Installed = true;
            // ToList copies the keys so the loop can write the dictionary while walking them.
            foreach (string package in run.Engine.PackageStates.Keys.ToList())
            {
                run.Engine.PackageStates[package] = absentPackages.Contains(package) ? PackageState.Absent : PackageState.Present;
            }
            return run;
        }

        [Fact]
        public void SilentUninstallRemovesEveryPackage()
        {
            // Silent, so Start plans the uninstall and the run applies it.
            Harness run = Installed(LaunchAction.Uninstall, Display.None).Start();

            Assert.Equal(LaunchAction.Uninstall, Harness.Model.RequestedAction);
            Assert.All(run.Engine.PlannedPackages.Values, request => Assert.Equal(RequestState.Absent, request));
            Assert.All(run.Engine.PlannedFeatures.Values, feature => Assert.Equal(FeatureState.Absent, feature));
            // Seven packages run for the removal, and the bundle ends uninstalled.
            Assert.Equal(7, run.Engine.ExecutedPackages.Count);
            Assert.False(run.Engine.Installed);
            Assert.Equal(InstallViewModel.InstallState.Finish, Harness.ViewModel.State);
            Assert.True(Harness.RunEnded);
        }

        [Fact]
        public void UninstallFromTheUninstallPage()
        {
            Harness run = Installed(LaunchAction.Uninstall, Display.Full).Start();
            // With the full UI an installed bundle opens in the Present state and waits for a
            // command.
            Assert.Equal(InstallViewModel.InstallState.Present, Harness.ViewModel.State);

            Harness.ViewModel.UninstallCommand.Execute(null);

            Assert.Equal(InstallViewModel.UIInstallState.FINISH, Harness.ViewModel.AgentUIInstallState);
            Assert.False(run.Engine.Installed);
            Assert.All(run.Engine.PackageStates.Values, state => Assert.Equal(PackageState.Absent, state));
        }

        [Fact]
        public void UninstallOfAProductThatIsNotInstalledFails()
        {
            // The engine is left uninstalled, so the uninstall fails, without a plan from Start.
            new Harness(LaunchAction.Uninstall, Display.None, "").Start(plan: false);

            Assert.Equal(InstallViewModel.InstallState.Failed, Harness.ViewModel.State);
            Assert.Equal(InstallViewModel.UIInstallState.FAILURE, Harness.ViewModel.AgentUIInstallState);
            Assert.True(Harness.RunEnded);
        }

        [Fact]
        public void RepairKeepsFeaturesAsInstalledAndLeavesAbsentPackagesOut()
        {
            Harness run = Installed(LaunchAction.Repair, Display.Full, "AV_AGENT", "DEMAgent").Start();
            // A repair launch opens in the Maintained state.
            Assert.Equal(InstallViewModel.InstallState.Maintained, Harness.ViewModel.State);

            Harness.ViewModel.RepairCommand.Execute(null);

            Assert.Equal(RequestState.Repair, run.Engine.PlannedPackages["ViewAgent"]);
            Assert.Equal(RequestState.Repair, run.Engine.PlannedPackages["HAI_Core"]);
            // Packages absent before the repair stay absent rather than being installed by it.
            Assert.Equal(RequestState.Absent, run.Engine.PlannedPackages["AV_AGENT"]);
            Assert.Equal(RequestState.Absent, run.Engine.PlannedPackages["DEMAgent"]);
            // as Windows Installer has them: the stand-in has no product installed
            Assert.All(run.Engine.PlannedFeatures.Values, feature => Assert.Equal(FeatureState.Absent, feature));
            Assert.DoesNotContain("AV_AGENT", run.Engine.ExecutedPackages);
            // The message left on screen is the repair one.
            Assert.Equal(Properties.Resources.Repairing, Harness.ViewModel.Message);
            Assert.Equal(InstallViewModel.UIInstallState.FINISH, Harness.ViewModel.AgentUIInstallState);
        }
    }
}
