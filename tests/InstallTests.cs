using System;
using System.Linq;
using BurnStandIn;
using EvteTo.Agent.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class InstallTests
    {
        [Fact]
        public void SilentInstall()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None,
                "/quiet ADDLOCAL=Core,USB,DEM REMOVE=RTAV VDM_SERVER_NAME=broker.example.test BLAST_UDP_STARTING_PORT=22443 CUSTOM_PROP=abc").Start();

            foreach (var line in run.Engine.LogLines) Console.WriteLine(line);
            Assert.Equal(InstallViewModel.InstallState.Finish, Harness.ViewModel.State);
        }
    }
}
