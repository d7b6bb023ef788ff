/*
 * Tests of actions that reach outside the model: extract mode from the command line, the help
 * buttons declared in MainWindow.xaml, and the View Logs command, checked through the model, the
 * resources or the engine's log lines.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace EvteTo.Agent.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ExtractOfABundleThatCantBeReadReturnsNoFolder()
        {
            // /x puts the view model in extract mode, and plan: false stops Start before planning;
            // the bundle at the harness's WixBundleOriginalSource can't be read, so extraction
            // returns null and logs an error.
            Harness run = new Harness(LaunchAction.Install, Display.Full, "/x").Start(plan: false);

            Assert.True(Harness.ViewModel.Extracting);
            Assert.Null(Harness.Model.ExtractAllFiles());
            Assert.Contains(run.Engine.LogLines, line => line.StartsWith("ERROR: unable to extract"));
        }

        [Fact]
        public void EveryHelpButtonHasItsHeaderAndBody()
        {
            XNamespace presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            // Reads the XAML copied beside the test assembly and collects the Tag of each button
            // whose Click handler is PopupHelpWindow.
            var tags = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(CommandLineTests).Assembly.Location), "MainWindow.xaml"))
                .Descendants(presentation + "Button").Where(b => (string)b.Attribute("Click") == "PopupHelpWindow")
                .Select(b => (string)b.Attribute("Tag")).ToList();
            // Pinning the count makes an added or removed help button fail here, not only a
            // missing resource.
            Assert.Equal(3, tags.Count);

            // as MainWindow.PopupHelpWindow looks them up
            Properties.Resources resources = new Properties.Resources();
            foreach (string tag in tags)
            {
                // Each tag needs non-empty Tag_Header and Tag_Body resource properties; a missing
                // one makes GetProperty return null and the test throw.
                Assert.False(string.IsNullOrEmpty((string)resources.GetType().GetProperty(tag + "_Header").GetValue(resources, null)));
                Assert.False(string.IsNullOrEmpty((string)resources.GetType().GetProperty(tag + "_Body").GetValue(resources, null)));
            }
        }

        [Fact]
        public void ViewLogsOpensTheFolderOfTheBundleLog()
        {
            Harness run = new Harness(LaunchAction.Install, Display.Full, "").Start();

            Harness.ViewModel.OpenLogFileFolderCommand.Execute(null);

            // Mono opens no folder; the warning names the one asked for
            Assert.Contains(run.Engine.LogLines, line => line.StartsWith("WARNING: unable to open " + Path.GetDirectoryName((string)run.Engine.Variables["WixBundleLog"]) + ":"));
        }
    }
}
