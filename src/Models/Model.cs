using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using EvteTo.Agent.Utilities;
using Unbinder = Microsoft.Tools.WindowsInstallerXml.Unbinder;
using OutputType = Microsoft.Tools.WindowsInstallerXml.OutputType;
using WixErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.WixErrorEventArgs;

namespace EvteTo.Models
{
    /// <summary>
    /// The bundle as the bootstrapper application sees it: the engine's variables, the bundle's
    /// packages and the action under way. The MsiVariable_* properties are Burn variables that the
    /// bundle hands to its MSI packages; where the command line names the same setting, the
    /// variable carries that name.
    /// </summary>
    public class Model
    {
        /// <summary>
        /// LCID and the language code of its EULA.&lt;code&gt;.rtf, for each language shipped.
        /// </summary>
        public static readonly IEnumerable<Tuple<string, string>> SupportedLanguages = new[] { Tuple.Create("1033", "en") };

        private IntPtr windowHandle = IntPtr.Zero;

        public Model(BootstrapperApplication bootstrapper)
        {
            Bootstrapper = bootstrapper;
            UILanguage = GetBurnVariable("UserUILanguageID");
            BAData = new BootstrapperApplicationData(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BootstrapperApplicationData.xml"));
        }

        public BootstrapperApplication Bootstrapper { get; private set; }

        public Command Command { get { return Bootstrapper.Command; } }

        public BootstrapperApplicationData BAData { get; private set; }

        public LaunchAction RequestedAction { get; set; }

        public int FinalResult { get; set; }

        public string UILanguage { get; set; }

        public Version Version { get { return Bootstrapper.Engine.VersionVariables["WixBundleVersion"]; } }

        public string BuildNumber { get { return GetBurnVariable("BuildNumber"); } }

        public string WixBundleProviderKey { get { return GetBurnVariable("WixBundleProviderKey"); } }

        /// <summary>
        /// "x86" or "x64", the platform the bundle's packages are built for.
        /// </summary>
        public string HAIArchitecture { get { return GetBurnVariable("HAIArchitecture"); } }

        public string MsiVariable_VdmInstallerChecks { get { return GetBurnVariable("VDM_INSTALLER_CHECKS"); } set { SetBurnVariable("VDM_INSTALLER_CHECKS", value); } }
        public string MsiVariable_SkipBrokerRegistration { get { return GetBurnVariable("VDM_SKIP_BROKER_REGISTRATION"); } set { SetBurnVariable("VDM_SKIP_BROKER_REGISTRATION", value); } }
        public string MsiVariable_SkipAddLDAPMachineEntry { get { return GetBurnVariable("VDM_SKIP_ADD_LDAP_MACHINE_ENTRY"); } set { SetBurnVariable("VDM_SKIP_ADD_LDAP_MACHINE_ENTRY", value); } }
        public string MsiVariable_IgnorePendingReboots { get { return GetBurnVariable("IGNORE_PENDING_REBOOTS"); } set { SetBurnVariable("IGNORE_PENDING_REBOOTS", value); } }
        public string MsiVariable_IgnoreDotNetCheck { get { return GetBurnVariable("IGNORE_DOTNET_CHECK"); } set { SetBurnVariable("IGNORE_DOTNET_CHECK", value); } }
        public string MsiVariable_SuppressRunonceCheck { get { return GetBurnVariable("VDM_SUPPRESS_RUNONCE_CHECK"); } set { SetBurnVariable("VDM_SUPPRESS_RUNONCE_CHECK", value); } }
        public string MsiVariable_ForceDesktopAgent { get { return GetBurnVariable("VDM_FORCE_DESKTOP_AGENT"); } set { SetBurnVariable("VDM_FORCE_DESKTOP_AGENT", value); } }
        public string MsiVariable_UrlRedirectionEnabled { get { return GetBurnVariable("VDM_URL_FILTERING_ENABLED"); } set { SetBurnVariable("VDM_URL_FILTERING_ENABLED", value); } }
        public string MsiVariable_BlastUdpStartingPort { get { return GetBurnVariable("BLAST_UDP_STARTING_PORT"); } set { SetBurnVariable("BLAST_UDP_STARTING_PORT", value); } }
        public string MsiVariable_BlastUdpPortRange { get { return GetBurnVariable("BLAST_UDP_PORT_RANGE"); } set { SetBurnVariable("BLAST_UDP_PORT_RANGE", value); } }
        public string MsiVariable_VcManagedAgent { get { return GetBurnVariable("VDM_VC_MANAGED_AGENT"); } set { SetBurnVariable("VDM_VC_MANAGED_AGENT", value); } }
        public string MsiVariable_DEMNoADConfigFilePath { get { return GetBurnVariable("NOADCONFIGFILEPATH"); } set { SetBurnVariable("NOADCONFIGFILEPATH", value); } }
        public string MsiVariable_AV_MANAGER_IP { get { return GetBurnVariable("AV_MANAGER_IP"); } set { SetBurnVariable("AV_MANAGER_IP", value); } }
        public string MsiVariable_AV_MANAGER_PORT { get { return GetBurnVariable("AV_MANAGER_PORT"); } set { SetBurnVariable("AV_MANAGER_PORT", value); } }
        public string MsiVariable_HorizonMonitorEnabled { get { return GetBurnVariable("HORIZON_MONITOR_ENABLED"); } set { SetBurnVariable("HORIZON_MONITOR_ENABLED", value); } }
        public string MsiVariable_ServerName { get { return GetBurnVariable("VDM_SERVER_NAME"); } set { SetBurnVariable("VDM_SERVER_NAME", value); } }
        public string MsiVariable_ServerUsername { get { return GetBurnVariable("VDM_SERVER_USERNAME"); } set { SetBurnVariable("VDM_SERVER_USERNAME", value); } }
        public string MsiVariable_ServerPassword { get { return GetBurnVariable("VDM_SERVER_PASSWORD"); } set { SetBurnVariable("VDM_SERVER_PASSWORD", value); } }
        public string MsiVariable_FipsEnabled { get { return GetBurnVariable("VDM_FIPS_ENABLED"); } set { SetBurnVariable("VDM_FIPS_ENABLED", value); } }
        public string MsiVariable_IpProtocol { get { return GetBurnVariable("VDM_IP_PROTOCOL_USAGE"); } set { SetBurnVariable("VDM_IP_PROTOCOL_USAGE", value); } }
        public string MsiVariable_RdpChoice { get { return GetBurnVariable("RDP_CHOICE"); } set { SetBurnVariable("RDP_CHOICE", value); } }
        public string MsiVariable_HorizonCloudDeployment { get { return GetBurnVariable("HORIZON_CLOUD_DEPLOYMENT"); } set { SetBurnVariable("HORIZON_CLOUD_DEPLOYMENT", value); } }
        public string MsiVariable_SkipWindowsUpdateCheck { get { return GetBurnVariable("SKIP_WINDOWS_UPDATE_CHECK"); } set { SetBurnVariable("SKIP_WINDOWS_UPDATE_CHECK", value); } }
        public string MsiVariable_ViewInstalldir { get { return GetBurnVariable("VIEW_INSTALLDIR"); } set { SetBurnVariable("VIEW_INSTALLDIR", value); } }
        public string MsiVariable_DEMInstalldir { get { return GetBurnVariable("DEM_INSTALLDIR"); } set { SetBurnVariable("DEM_INSTALLDIR", value); } }
        public string MsiVariable_AvInstalldir { get { return GetBurnVariable("AV_INSTALLDIR"); } set { SetBurnVariable("AV_INSTALLDIR", value); } }
        public string MsiVariable_HAICoreInstalldir { get { return GetBurnVariable("HAI_CORE_INSTALLDIR"); } set { SetBurnVariable("HAI_CORE_INSTALLDIR", value); } }

        /// <summary>
        /// Null when the variable is not set.
        /// </summary>
        public string GetBurnVariable(string name)
        {
            return Bootstrapper.Engine.StringVariables.Contains(name) ? Bootstrapper.Engine.StringVariables[name] : null;
        }

        /// <summary>
        /// A null value is set empty: the packages read both alike, and not every runtime can
        /// marshal a null string to the engine.
        /// </summary>
        public void SetBurnVariable(string name, string value)
        {
            Bootstrapper.Engine.StringVariables[name] = value ?? String.Empty;
        }

        /// <summary>
        /// The same object for an id every time, so a State stored on it is read back later.
        /// </summary>
        public BootstrapperApplicationData.Package GetPackage(string id)
        {
            return BAData.Data.Packages.FirstOrDefault(p => p.Id == id);
        }

        public Version GetPackageVersion(string id)
        {
            Version version;
            return Version.TryParse(GetPackage(id)?.Version, out version) ? version : null;
        }

        /// <summary>
        /// The folder that holds each package's own install folder, for example
        /// "C:\Program Files\EvteTo\Horizon Agents" above "...\Horizon Agents\Horizon Agent". It is
        /// under Burn's ProgramFiles6432Folder (with its trailing backslash), the 64-bit Program
        /// Files on 64-bit Windows, which a 32-bit process doesn't get from Environment.
        /// </summary>
        public string GetDefaultInstallPath()
        {
            return GetBurnVariable("ProgramFiles6432Folder") + @"EvteTo\Horizon Agents";
        }

        public void SetWindowHandle(Window window)
        {
            windowHandle = new WindowInteropHelper(window).EnsureHandle();
        }

        public void PlanAction(LaunchAction action)
        {
            RequestedAction = action;
            Bootstrapper.Engine.Plan(action);
        }

        public void ApplyAction()
        {
            Bootstrapper.Engine.Apply(windowHandle);
        }

        /// <summary>
        /// Extracts the running bundle into a folder named after it, beside it, in the layout of
        /// WiX's Unbinder (UX and AttachedContainer). Returns that folder, or null on failure.
        /// </summary>
        public string ExtractAllFiles()
        {
            string bundlePath = GetBurnVariable("WixBundleOriginalSource");
            try
            {
                string folder = Path.Combine(Path.GetDirectoryName(bundlePath), Path.GetFileNameWithoutExtension(bundlePath));
                bool failed = false;
                Unbinder unbinder = new Unbinder();
                unbinder.Message += (sender, e) =>
                {
                    failed |= e is WixErrorEventArgs;
                    LogUtil.Log("Unbinder: " + String.Format(e.ResourceManager.GetString(e.ResourceName) ?? e.ResourceName, e.MessageArgs));
                };
                try
                {
                    unbinder.Unbind(bundlePath, OutputType.Bundle, folder);
                }
                finally
                {
                    unbinder.DeleteTempFiles();
                }

                if (failed)
                {
                    LogUtil.Log("ERROR: unable to extract " + bundlePath);
                    return null;
                }
                return folder;
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("ERROR: unable to extract {0}: {1}", bundlePath, e));
                return null;
            }
        }
    }
}
