/*
 * Tests of the pending-reboot and .NET checks against the registry Mono keeps in a folder: each
 * test writes keys under HKLM and calls the check directly, and Dispose, run after each test,
 * deletes the keys so the next one starts without them.
 */
using System;
using EvteTo.Agent.Utilities;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

namespace EvteTo.Agent.Tests
{
    /// <summary>
    /// The checks of AgentBA.Run that read the registry, on Mono's registry in a folder of the tests.
    /// </summary>
    public class PreInstallCheckTests : IDisposable
    {
        private const string RunOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string PendingServices = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Services\Pending";
        private const string NetFramework = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        public void Dispose()
        {
            foreach (string key in new[] { RunOnce, PendingServices, NetFramework, @"SYSTEM\CurrentControlSet\Control\ComputerName" })
            {
                // With false, a key that was never written is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void RunOnceEntryIsAPendingRebootUnlessSuppressedOrTheAgentsOwn()
        {
            // Start sets up the model the checks read, its command line included.
            new Harness(LaunchAction.Install, Display.None, "").Start(plan: false);
            Assert.False(SystemUtil.IsSystemRebootRequired());

            // An entry under the agent's own name still counts until ClearHAIRunOnceKey removes
            // it.
            Harness.WriteLocalMachine(RunOnce, "HorizonAgentInstaller", "cleanup.exe");
            Assert.True(SystemUtil.IsSystemRebootRequired());
            CustomUtil.ClearHAIRunOnceKey();
            Assert.False(SystemUtil.IsSystemRebootRequired());

            Harness.WriteLocalMachine(RunOnce, "OtherSetup", "setup.exe");
            Assert.True(SystemUtil.IsSystemRebootRequired());
            // A new run with this property makes the same RunOnce entry no longer count.
            new Harness(LaunchAction.Install, Display.None, "VDM_SUPPRESS_RUNONCE_CHECK=1").Start(plan: false);
            Assert.False(SystemUtil.IsSystemRebootRequired());
        }

        [Fact]
        public void PendingUpdateServicesAndComputerRenameArePendingReboots()
        {
            new Harness(LaunchAction.Install, Display.None, "").Start(plan: false);

            // read back through the key's full name, HKEY_LOCAL_MACHINE\ included
            Harness.WriteLocalMachine(PendingServices + @"\117cab2d-82b1-4b5a-a08c-4d62dbee7782", "Id", 1);
            Assert.True(SystemUtil.IsSystemRebootRequired());
            // Removed so the next check can only be due to the computer name.
            Registry.LocalMachine.DeleteSubKeyTree(PendingServices);

            // Active and pending names differ, which counts as a rename waiting on a reboot.
            Harness.WriteLocalMachine(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName", "ComputerName", "OLDNAME");
            Harness.WriteLocalMachine(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName", "ComputerName", "NEWNAME");
            Assert.True(SystemUtil.IsSystemRebootRequired());
        }

        [Fact]
        public void DotNetReleaseMustReachTheOneAsked()
        {
            new Harness(LaunchAction.Install, Display.None, "").Start(plan: false);
            // No Release value at all reads as not installed.
            Assert.False(InstallUtil.IsDotnetFrameworkVersionInstalled(394802));

            // One below the release asked for is not enough; a value at or above it is.
            Harness.WriteLocalMachine(NetFramework, "Release", 394801);
            Assert.False(InstallUtil.IsDotnetFrameworkVersionInstalled(394802));

            Harness.WriteLocalMachine(NetFramework, "Release", 528040);
            Assert.True(InstallUtil.IsDotnetFrameworkVersionInstalled(394802));
        }
    }
}
