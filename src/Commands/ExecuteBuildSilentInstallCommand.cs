/*
 * Turns the wizard's current choices into one silent-install command line and stores it on the
 * view model. Features are first sorted into ADDLOCAL and REMOVE lists, then each property is
 * appended as NAME=value, quoted when it holds a space.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvteTo.Agent.ViewModels;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Sets SilentInstallCommand to a command line that repeats the wizard's choices in the
    /// arguments that ParseCommandLine reads, so that running it plans the same install. The
    /// broker password is left out.
    /// </summary>
    public class ExecuteBuildSilentInstallCommand : AgentCommand
    {
        public override void Execute(object parameter)
        {
            InstallViewModel viewModel = AgentBA.InstallViewModel;
            List<string> addLocal = new List<string>();
            List<string> remove = new List<string>();
            // Only supported features are listed, each by its enum name: selected ones go to
            // ADDLOCAL, the rest to REMOVE. Unsupported features appear in neither list.
            foreach (InstallViewModel.UHAFeature feature in viewModel.UHAFeatures.Values.Where(f => f.Supported))
            {
                (feature.Selected ? addLocal : remove).Add(feature.FeatureEnum.ToString());
            }
            (viewModel.InstallDEM ? addLocal : remove).Add(viewModel.demFeatureName);
            (viewModel.InstallAV ? addLocal : remove).Add(viewModel.avFeatureName);
            // The Horizon Cloud feature is only ever added, never put in REMOVE.
            if (viewModel.IsHorizonCloudDeployment)
            {
                addLocal.Add(viewModel.HorizonCloudFeatureName);
            }

            // Only the bundle's file name is used, without its folder.
            StringBuilder command = new StringBuilder(Quote(Path.GetFileName(AgentBA.Model.GetBurnVariable("WixBundleOriginalSource"))));
            command.Append(" /quiet");
            // ADDLOCAL is written even when empty. Example: supported A selected, B not, DEM off,
            // AV on gives ADDLOCAL=A,<av feature> and REMOVE=B,<dem feature>.
            AppendProperty(command, "ADDLOCAL", string.Join(",", addLocal));
            // REMOVE is empty only when every supported feature, DEM and AV are all selected.
            if (remove.Count > 0)
            {
                AppendProperty(command, "REMOVE", string.Join(",", remove));
            }
            // The protocol is written by its enum name.
            AppendProperty(command, "VDM_IP_PROTOCOL_USAGE", viewModel.IPProtocolSelected.ToString());
            if (viewModel.FIPSSelected)
            {
                AppendProperty(command, "VDM_FIPS_ENABLED", "1");
            }
            // The manager address is written only when AV is installed and an address was entered.
            if (viewModel.InstallAV && !string.IsNullOrEmpty(viewModel.AVAManagerIp))
            {
                AppendProperty(command, "AV_MANAGER_IP", viewModel.AVAManagerIp);
            }
            if (!WizardStepCommand.IsBrokerRegistrationSkipped())
            {
                AppendProperty(command, "VDM_SERVER_NAME", viewModel.BrokerServerName);
                // The username is left out when authenticating as the current user.
                if (!viewModel.AuthenticateAsUser)
                {
                    AppendProperty(command, "VDM_SERVER_USERNAME", viewModel.BrokerUserName);
                }
            }
            viewModel.SilentInstallCommand = command.ToString();
        }

        /// <summary>
        /// Each property starts with a space, so properties stay apart from the text before them.
        /// </summary>
        private static void AppendProperty(StringBuilder command, string name, string value)
        {
            command.Append(' ').Append(name).Append('=').Append(Quote(value));
        }

        private static string Quote(string value)
        {
            // Only a value containing a space is wrapped in double quotes, so "C:\My Dir" becomes
            // "\"C:\My Dir\"". A null value comes back null and is appended as nothing.
            return (value ?? "").Contains(" ") ? "\"" + value + "\"" : value;
        }
    }
}
