/*
 * Tests of fresh installs run without the full UI, so Start plans and the run applies and ends by
 * itself. They check the package and feature requests the engine records, the variables the BA
 * hands to the packages, the summary of installed products it logs, and its clean-up of legacy
 * services and folders in the registry that Mono keeps in files.
 */
using System.IO;
using System.Linq;
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class InstallTests
    {
        [Fact]
        public void SilentInstallPlansTheCommandLinesChoicesAndHandsThePackagesTheirVariables()
        {
            // Makes the machine read as a Hyper-V VM; the finally block sets PHYSICAL back, since
            // the value sits in a static field every later test sees.
            Harness.SetVMType("HYPER_V");
            try
            {
                // ADDLOCAL picks features, REMOVE drops RTAV again, and the other NAME=value pairs
                // become engine variables, the quoted CUSTOM_PROP keeping its space.
                Harness run = new Harness(LaunchAction.Install, Display.None,
                    "/quiet ADDLOCAL=Core,USB,DEM,AV REMOVE=RTAV AV_MANAGER_IP=avmanager.example.test VDM_SERVER_NAME=broker.example.test " +
                    "VDM_SERVER_USERNAME=admin VDM_SERVER_PASSWORD=secret VDM_IP_PROTOCOL_USAGE=Dual6 VDM_FIPS_ENABLED=1 " +
                    "IGNORE_PENDING_REBOOTS=1 BLAST_UDP_STARTING_PORT=22443 CUSTOM_PROP=\"a b\"").Start();

                // Every planned package is requested present.
                Assert.All(run.Engine.PlannedPackages.Values, request => Assert.Equal(RequestState.Present, request));
                Assert.Equal(FeatureState.Local, run.Engine.PlannedFeatures["ViewAgent/Core"]);
                Assert.Equal(FeatureState.Local, run.Engine.PlannedFeatures["ViewAgent/USB"]);
                // Features come out absent when removed or when ADDLOCAL doesn't name them.
                Assert.Equal(FeatureState.Absent, run.Engine.PlannedFeatures["ViewAgent/RTAV"]);
                Assert.Equal(FeatureState.Absent, run.Engine.PlannedFeatures["ViewAgent/SmartCard"]);
                Assert.Equal(FeatureState.Absent, run.Engine.PlannedFeatures["DEMAgent/FlexManagementConsole"]);

                var variables = run.Engine.Variables;
                Assert.Equal("avmanager.example.test", variables["AV_MANAGER_IP"]);
                // AV_MANAGER_PORT is not on the command line; 3443 is the value the BA fills in.
                Assert.Equal("3443", variables["AV_MANAGER_PORT"]);
                Assert.Equal("broker.example.test", variables["VDM_SERVER_NAME"]);
                Assert.Equal("admin", variables["VDM_SERVER_USERNAME"]);
                Assert.Equal("secret", variables["VDM_SERVER_PASSWORD"]);
                Assert.Equal("Dual6", variables["VDM_IP_PROTOCOL_USAGE"]);
                Assert.Equal("1", variables["VDM_FIPS_ENABLED"]);
                // Neither of these is passed in; the BA sets them, here with the machine reading
                // as Hyper-V.
                Assert.Equal("1", variables["HORIZON_CLOUD_DEPLOYMENT"]);
                Assert.Equal("1", variables["VDM_SKIP_BROKER_REGISTRATION"]);
                Assert.Equal("22443", variables["BLAST_UDP_STARTING_PORT"]);
                Assert.Equal("a b", variables["CUSTOM_PROP"]);
                // Install folders are built on ProgramFiles6432Folder, whose trailing backslash
                // the Harness keeps, and the result has no doubled separator.
                Assert.Equal(@"C:\Program Files\EvteTo\Horizon Agents", variables["HAI_CORE_INSTALLDIR"]);
                Assert.Equal(@"C:\Program Files\EvteTo\Horizon Agents\Horizon Agent", variables["VIEW_INSTALLDIR"]);
                Assert.Equal(@"C:\Program Files\EvteTo\Horizon Agents\App Volumes Agent", variables["AV_INSTALLDIR"]);
                // joined by Path.Combine, with the separator of the platform it runs on
                Assert.Equal(Path.Combine(@"C:\Program Files\EvteTo\Horizon Agents", "User Environment Manager"), variables["DEM_INSTALLDIR"]);

                // IGNORE_PENDING_REBOOTS, set as an MSI variable, is what AgentBA reads back
                Assert.True(run.Invoke<bool>("IgnorePendingReboots"));
                // Start sets this because IgnorePendingReboots returned true.
                Assert.Equal("1", Harness.Model.MsiVariable_SkipWindowsUpdateCheck);

                Assert.Equal(InstallViewModel.InstallState.Finish, Harness.ViewModel.State);
                Assert.Equal(InstallViewModel.UIInstallState.FINISH, Harness.ViewModel.AgentUIInstallState);
                // A silent run ends by itself once apply finishes, with exit code 0.
                Assert.True(Harness.RunEnded);
                Assert.Equal(0, run.Invoke<int>("GetExitCode"));
            }
            finally
            {
                Harness.SetVMType("PHYSICAL");
            }
        }

        [Fact]
        public void AVIsLeftOutWhereItsKillSwitchIsOn()
        {
            // ADDLOCAL=ALL asks for everything, yet the AV package is requested absent because its
            // kill switch reads on; the other packages and every ViewAgent feature stay in.
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=ALL").Start();

            Assert.True(Harness.ViewModel.Killswitch_AV);
            Assert.Equal(RequestState.Absent, run.Engine.PlannedPackages["AV_AGENT"]);
            Assert.Equal(RequestState.Present, run.Engine.PlannedPackages["DEMAgent"]);
            Assert.All(run.Engine.PlannedFeatures.Where(f => f.Key.StartsWith("ViewAgent/")), f => Assert.Equal(FeatureState.Local, f.Value));
        }

        [Fact]
        public void InstalledProductsAreSummedUpInBundleOrder()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core REMOVE=DEM").Start();
            // Clears what Start logged so only the summary is compared.
            run.Engine.LogLines.Clear();

            // LogInstalledProducts returns nothing, so Invoke<object> just gets null back.
            run.Invoke<object>("LogInstalledProducts");

            // Prerequisites come first, then the core and the agent; packages not installed are
            // left out, and the agent versions come from WixBundleVersion.
            Assert.Equal(new[]
            {
                "=== Installed Products Summary ===",
                "Product installed: Microsoft .NET Framework 4.8 (v4.8.3761.0)",
                "Product installed: Microsoft Visual C++ 2015-2022 Redistributable (x86) (v14.38.33135.0)",
                "Product installed: Microsoft Visual C++ 2015-2022 Redistributable (x64) (v14.38.33135.0)",
                "Product installed: EvteTo Horizon Agent Core (v8.12.0.2201)",
                "Product installed: EvteTo Horizon Agent (v8.12.0.2201)",
            }, run.Engine.LogLines);
        }

        [Fact]
        public void ASuccessfulInstallCleansUpAfterTheLegacyAgent()
        {
            const string logonMonitor = @"SYSTEM\CurrentControlSet\Services\vmlm";
            const string daasService = @"SYSTEM\CurrentControlSet\Services\DaaS Agent";
            // Created before the run so the test can see the BA delete it.
            string daasFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evteto-daas-agent")).FullName;
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core");
            // Written before Start, since Start runs the whole silent install and the clean-up
            // with it.
            Harness.WriteLocalMachine(logonMonitor, "Start", 2);
            Harness.WriteLocalMachine(daasService, "Start", 2);
            Harness.WriteLocalMachine(@"Software\EvteTo, Inc.\EvteTo DaaS Agent", "InstallPath", daasFolder);

            run.Start();

            // A service Start value of 4 means disabled; the DaaS service loses its Start value
            // and its install folder is removed.
            Assert.Equal("4", Harness.ReadLocalMachine(logonMonitor, "Start"));
            Assert.Null(Harness.ReadLocalMachine(daasService, "Start"));
            Assert.False(Directory.Exists(daasFolder));
            // The bundle's uninstall entry, under its provider key, carries the version from
            // WixBundleVersion.
            Assert.Equal("8.12.0.2201", Harness.ReadLocalMachine(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Harness.Model.WixBundleProviderKey, "DisplayVersion"));
        }
    }
}
