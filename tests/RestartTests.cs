/*
 * Tests of how an install needing a restart ends: ViewAgent is marked to ask for one, the run ends
 * by the answer to the prompt or by the command line's restart mode, and Quit then passes
 * AgentBA's exit code to the engine, whose ExitCode and ShutdownResult show whether the machine
 * would restart.
 */
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class RestartTests
    {
        private static Harness InstallNeedingRestart(Display display, Restart restart)
        {
            Harness run = new Harness(LaunchAction.Install, display, "ADDLOCAL=Core", restart);
            // The engine reports this package as needing a restart once it has run.
            run.Engine.RestartingPackages.Add("ViewAgent");
            run.Start();
            // The full UI waits on the install command; a silent run has already applied in Start.
            if (display == Display.Full)
            {
                Harness.ViewModel.InstallCommand.Execute(null);
            }
            return run;
        }

        /// <summary>What Run does once the dispatcher has shut down.</summary>
        private static void Quit(Harness run)
        {
            // Called only after the run has ended, when the exit code is final.
            run.Ba.Engine.Quit(run.Invoke<int>("GetExitCode"));
        }

        [Fact]
        public void RestartChosenAtThePromptRestartsThroughTheShutdownHandler()
        {
            // The reboot-pending entry under the same provider key the Harness sets as
            // WixBundleProviderKey.
            string rebootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + "{6B3F1D2E-7C4A-4E8B-9F10-2A3B4C5D6E7F}.RebootRequired";
            Harness.WriteLocalMachine(rebootKey, "Pending", 1);
            Harness run = InstallNeedingRestart(Display.Full, Restart.Prompt);
            Assert.Equal(InstallViewModel.InstallState.FinishRestart, Harness.ViewModel.State);
            Assert.True(Harness.ViewModel.RestartEnabled);

            // the finish page's restart link prompts (a window, not on Mono); restart answers this
            Harness.ViewModel.RebootPromptRebootCommand.Execute(null);
            Assert.True(Harness.RunEnded);
            Quit(run);

            // The restart goes through ShutdownResult, so the exit code stays 0 rather than 3010.
            Assert.Equal(0, run.Engine.ExitCode);
            Assert.Equal(Result.Restart, run.Engine.ShutdownResult);
            // Choosing restart deletes the entry.
            Assert.Null(Harness.ReadLocalMachine(rebootKey, "Pending"));
        }

        [Fact]
        public void DecliningTheRestartFinishesWithoutOne()
        {
            Harness run = InstallNeedingRestart(Display.Full, Restart.Prompt);

            Harness.ViewModel.RebootPromptCancelCommand.Execute(null);
            Quit(run);

            Assert.Equal(0, run.Engine.ExitCode);
            // Declining still exits 0 and asks the engine for no restart.
            Assert.Equal(Result.Ok, run.Engine.ShutdownResult);
        }

        [Fact]
        public void RestartModeOfTheCommandLineDecides()
        {
            Harness never = InstallNeedingRestart(Display.None, Restart.Never);
            Assert.True(Harness.RunEnded);
            Assert.False(Harness.ViewModel.IsRebootPlanned());
            Quit(never);
            // Restart.Never leaves the reboot to the caller: exit code 3010, the reboot-required
            // code, and no restart.
            Assert.Equal(3010, never.Engine.ExitCode);
            Assert.Equal(Result.Ok, never.Engine.ShutdownResult);

            Harness prompt = InstallNeedingRestart(Display.None, Restart.Prompt);
            // Silent with Prompt finishes without waiting, and the restart goes through the
            // shutdown result.
            Assert.Equal(InstallViewModel.InstallState.Finish, Harness.ViewModel.State);
            Quit(prompt);
            Assert.Equal(0, prompt.Engine.ExitCode);
            Assert.Equal(Result.Restart, prompt.Engine.ShutdownResult);

            Harness always = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core", Restart.Always).Start();
            // Restart.Always restarts even though no package asked for it.
            Assert.False(Harness.ViewModel.RestartRequired);
            Quit(always);
            Assert.Equal(0, always.Engine.ExitCode);
            Assert.Equal(Result.Restart, always.Engine.ShutdownResult);
        }
    }
}
