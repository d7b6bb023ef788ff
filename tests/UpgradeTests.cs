/*
 * Runs the agent bootstrapper through whole install runs built by Harness and checks how it
 * handles related bundles and package states. Each test seeds the harness Engine with a related
 * bundle, package exit codes or package states, then calls Start, passing plan: false where only
 * detection should run. It then checks what the engine planned, logged and kept, reading results
 * from the static Harness.ViewModel and Harness.Model.
 */
using System;
using BurnStandIn;
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Key used both when adding the related bundle and when looking up its planned request
        /// state in PlannedRelatedBundles.
        /// </summary>
        private const string OlderBundle = "{0A4B6C8D-1E2F-4A5B-8C9D-0E1F2A3B4C5D}";

        [Fact]
        public void UpgradeRemovesTheOlderBundle()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core");
            run.Engine.RelatedBundles.Add(new RelatedBundle { Id = OlderBundle, Version = new Version(8, 10, 0, 100) });

            run.Start();

            Assert.True(Harness.ViewModel.Upgrade);
            Assert.Equal(RequestState.Absent, run.Engine.PlannedRelatedBundles[OlderBundle]);
            Assert.Empty(run.Engine.RelatedBundles);
            Assert.Equal(Properties.Resources.Upgrading, Harness.ViewModel.Message);
            Assert.Equal(InstallViewModel.InstallState.Finish, Harness.ViewModel.State);
        }

        [Fact]
        public void FailedUpgradeReinstallsThePreviousCore()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core");
            run.Engine.RelatedBundles.Add(new RelatedBundle { Id = OlderBundle, Version = new Version(8, 10, 0, 100) });
            // Exit code 1603 for HAI_Core makes its install fail, which should log a reinstall of
            // Core with ADDLOCAL=ALL and leave the older bundle listed.
            run.Engine.PackageExitCodes["HAI_Core"] = 1603;

            run.Start();

            Assert.Contains(run.Engine.LogLines, line => line.StartsWith("Installing HAI_Core from ") && line.Contains("ADDLOCAL=ALL ARPSYSTEMCOMPONENT=1"));
            // Windows Installer, here the stand-in with nothing installed, has no cached MSI to reinstall
            Assert.Contains(run.Engine.LogLines, line => line.StartsWith("ERROR: failed to install HAI_Core"));
            Assert.Equal(InstallViewModel.InstallState.Failed, Harness.ViewModel.State);
            Assert.Equal(RequestState.Absent, run.Engine.PlannedRelatedBundles[OlderBundle]);
            Assert.Single(run.Engine.RelatedBundles);
        }

        [Fact]
        public void NewerBundleIsRefusedAndSilentRunsCancelDetection()
        {
            foreach (Display display in new[] { Display.None, Display.Full })
            {
                Harness run = new Harness(LaunchAction.Install, display, "");
                run.Engine.RelatedBundles.Add(new RelatedBundle { Id = OlderBundle, Version = new Version(9, 0, 0, 0) });

                // With plan: false only detection runs, so the assertions cover what detection
                // alone decides for version 9.0.0.0.
                run.Start(plan: false);

                Assert.True(Harness.ViewModel.bundleDowngrade);
                Assert.Equal(1603, Harness.Model.FinalResult);
                // Both display modes flag the downgrade and give 1603, but a silent run ends
                // Cancelled while a full-UI run stays Absent.
                Assert.Equal(display == Display.None ? InstallViewModel.InstallState.Cancelled : InstallViewModel.InstallState.Absent, Harness.ViewModel.State);
            }
        }

        [Fact]
        public void PackageDowngradeNamesItsPackage()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None, "");
            // An Obsolete DEMAgent package state should set the package-downgrade flag and record
            // DEM_AGENT as the downgraded package.
            run.Engine.PackageStates["DEMAgent"] = PackageState.Obsolete;

            run.Start(plan: false);

            Assert.True(Harness.ViewModel.packageDowngrade);
            Assert.Equal(InstallViewModel.PACKAGE_ID.DEM_AGENT, Harness.ViewModel.downgradedPackage);
        }
    }
}
