/*
 * Tests of the apply phase: each builds a Harness run, lets a package fail or a Cancel fire at a
 * chosen point, then checks the view model's states, the model's final result, AgentBA's exit
 * code, which packages ran and whether the bootstrapper dispatcher has shut down. Cancels are
 * driven from a handler on the BA's ExecutePackageBegin event, so Cancel runs while a package is
 * starting.
 */
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class ApplyTests
    {
        /// <summary>
        /// HRESULTs whose low word holds a Windows Installer code: 0x643 is 1603 and 0x642 is 1602,
        /// so a package exiting with 1603 shows up as the first.
        /// </summary>
        private const int ERROR_INSTALL_FAILURE = unchecked((int)0x80070643);
        private const int ERROR_INSTALL_USEREXIT = unchecked((int)0x80070642);

        [Fact]
        public void FailedPackageCancelsTheRunAndEndsInFailure()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core");
            // The engine reports the fatal-error code 1603 for this package; since the display
            // isn't full, Start plans the install and the run applies it with no command.
            run.Engine.PackageExitCodes["ViewAgent"] = 1603;

            run.Start();

            Assert.Equal(InstallViewModel.InstallState.Failed, Harness.ViewModel.State);
            Assert.Equal(InstallViewModel.UIInstallState.FAILURE, Harness.ViewModel.AgentUIInstallState);
            Assert.Equal(ERROR_INSTALL_FAILURE, Harness.Model.FinalResult);
            Assert.Equal(ERROR_INSTALL_FAILURE, run.Invoke<int>("GetExitCode"));
            Assert.Empty(AgentBA.InstalledPackages);
            Assert.True(Harness.RunEnded);
        }

        /// <summary>
        /// A wizard run whose Cancel command runs, with this parameter, as the core package begins.
        /// </summary>
        private static Harness CancelledAsTheCoreBegins(object parameter)
        {
            Harness run = new Harness(LaunchAction.Install, Display.Full, "").Start();
            run.Ba.ExecutePackageBegin += (sender, e) =>
            {
                // ShouldExecute is false when a package is begun for rollback, so Cancel runs
                // once, on the forward pass over the core package.
                if (e.PackageId == "HAI_Core" && e.ShouldExecute)
                {
                    Harness.ViewModel.CancelCommand.Execute(parameter);
                }
            };
            return run;
        }

        [Fact]
        public void CancelDuringApplyRollsBack()
        {
            Harness run = CancelledAsTheCoreBegins(null);

            // With the full UI Start only detects; InstallCommand plans and applies, and the
            // handler cancels part-way through.
            Harness.ViewModel.InstallCommand.Execute(null);

            // The cancel rolls back, so no package counts as executed.
            Assert.Empty(run.Engine.ExecutedPackages);
            Assert.Equal(ERROR_INSTALL_USEREXIT, Harness.Model.FinalResult);
            Assert.Equal(InstallViewModel.UIInstallState.FAILURE, Harness.ViewModel.AgentUIInstallState);
            Assert.Empty(AgentBA.InstalledPackages);
            // With no window handed in, a cancelled run stays open on the failure page; only the
            // second Cancel ends it.
            Assert.False(Harness.RunEnded);
            Harness.ViewModel.CancelCommand.Execute(null);
            Assert.True(Harness.RunEnded);
        }

        [Fact]
        public void ClosingTheWindowDuringApplyEndsTheRunOnceRolledBack()
        {
            // MainWindow_Closed hands in the closed window, which Mono can't create
            Harness run = CancelledAsTheCoreBegins(new object());
            // Starts true so the check fails if ExecuteComplete never fires; the handler records
            // whether the dispatcher had shut down when the rollback finished.
            bool endedBeforeRollbackCompleted = true;
            run.Ba.ExecuteComplete += (sender, e) => endedBeforeRollbackCompleted = Harness.RunEnded;

            Harness.ViewModel.InstallCommand.Execute(null);

            Assert.Empty(run.Engine.ExecutedPackages);
            // With a window handed in, Cancel ends the run by itself, but only after the rollback
            // has completed.
            Assert.False(endedBeforeRollbackCompleted);
            Assert.True(Harness.RunEnded);
            Assert.Equal(ERROR_INSTALL_USEREXIT, run.Invoke<int>("GetExitCode"));
        }

        [Fact]
        public void CancelBeforeApplyEndsTheRunAsAUserCancel()
        {
            Harness run = new Harness(LaunchAction.Install, Display.Full, "").Start();

            Harness.ViewModel.CancelCommand.Execute(null);

            Assert.True(Harness.RunEnded);
            // Cancelling before apply gives the plain user-exit code 1602, not the HRESULT seen
            // after a rollback, and nothing is planned.
            Assert.Equal(1602, run.Invoke<int>("GetExitCode"));
            Assert.Empty(run.Engine.PlannedPackages);
        }
    }
}
