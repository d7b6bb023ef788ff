/*
 * Checks that constructing a Harness has the engine build an AgentBA through its factory, carrying
 * the launch action, the command-line arguments and the bundle version variable.
 */
using BurnStandIn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class StartTests
    {
        [Fact]
        public void FactoryCreatesTheBAFromItsConfigWithTheEngineAndCommandHandedIn()
        {
            Harness run = new Harness(LaunchAction.Install, Display.None, "ADDLOCAL=Core");

            Assert.IsType<AgentBA>(run.Engine.Application);
            Assert.Equal(LaunchAction.Install, run.Ba.Command.Action);
            Assert.Equal(new[] { "ADDLOCAL=Core" }, run.Ba.Command.GetCommandLineArgs());
            Assert.Equal(Harness.BundleVersion, run.Ba.Engine.VersionVariables["WixBundleVersion"]);
        }
    }
}
