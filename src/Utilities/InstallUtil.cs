using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace EvteTo.Agent.Utilities
{
    class InstallUtil
    {
        private const string NET_FRAMEWORK_4_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private const string LEGACY_CLIENT_KEY = @"Software\EvteTo, Inc.\EvteTo VDM\Client";
        private const string CONNECTION_SERVER_KEY = @"Software\EvteTo, Inc.\EvteTo VDM\Connection Server";
        private static readonly string[] VCRedists = { "vc_redist.x86.exe", "vc_redist.x64.exe" };

        /// <summary>
        /// The installed product with this upgrade code, or null when there is none.
        /// </summary>
        public static ProductInstallation GetInstalledProduct(string upgradeCode)
        {
            try
            {
                return ProductInstallation.GetRelatedProducts(upgradeCode).FirstOrDefault();
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to query products with upgrade code {0}: {1}", upgradeCode, e.Message));
                return null;
            }
        }

        public static bool IsProductInstalled(string upgradeCode)
        {
            return GetInstalledProduct(upgradeCode) != null;
        }

        /// <summary>
        /// The installed product's MSI as Windows Installer cached it.
        /// </summary>
        public static string GetInstalledMsiPath(string upgradeCode)
        {
            return GetInstalledProduct(upgradeCode)?.LocalPackage;
        }

        /// <summary>
        /// The state a bundle package's feature is installed in, so that a repair keeps it. A
        /// feature of a product that isn't installed is Absent.
        /// </summary>
        public static FeatureState GetInstalledFeatureState(string packageId, string featureId)
        {
            string productCode = AgentBA.Model.GetPackage(packageId)?.ProductCode;
            try
            {
                switch (new FeatureInstallation(featureId, productCode).State)
                {
                    case InstallState.Local:
                        return FeatureState.Local;
                    case InstallState.Source:
                        return FeatureState.Source;
                    case InstallState.Advertised:
                        return FeatureState.Advertised;
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to query feature {0} of {1}: {2}", featureId, packageId, e.Message));
            }
            return FeatureState.Absent;
        }

        /// <summary>
        /// Installs the MSI silently with the given properties, logging to logName.log in the
        /// temporary folder. True when Windows Installer reports success.
        /// </summary>
        public static bool InstallMsi(string msiPath, string productName, string options, string logName)
        {
            string logPath = Path.Combine(Path.GetTempPath(), logName + ".log");
            LogUtil.Log(String.Format("Installing {0} from {1} with '{2}', log {3}", productName, msiPath, options, logPath));
            InstallUIOptions previousUI = Installer.SetInternalUI(InstallUIOptions.Silent);
            try
            {
                Installer.EnableLog(InstallLogModes.Verbose, logPath);
                Installer.InstallProduct(msiPath, options);
                LogUtil.Log(productName + " installed");
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("ERROR: failed to install {0}: {1}", productName, e.Message));
                return false;
            }
            finally
            {
                Installer.SetInternalUI(previousUI);
            }
        }

        /// <summary>
        /// Runs the VC++ redistributables that ship beside the bootstrapper application.
        /// </summary>
        public static void InstallVCRedists()
        {
            foreach (string redist in VCRedists)
            {
                string redistPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, redist);
                try
                {
                    using (Process process = Process.Start(redistPath, "/install /quiet /norestart"))
                    {
                        process.WaitForExit();
                        LogUtil.Log(String.Format("{0} exited with {1}", redist, process.ExitCode));
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(String.Format("WARNING: unable to run {0}: {1}", redistPath, e.Message));
                }
            }
        }

        /// <summary>
        /// True when the installed .NET Framework 4.x has at least this release number.
        /// </summary>
        public static bool IsDotnetFrameworkVersionInstalled(int release)
        {
            int installedRelease;
            return int.TryParse(RegistryUtil.ReadRegistryValue(NET_FRAMEWORK_4_KEY, "Release", RegistryHive.LocalMachine), out installedRelease)
                   && installedRelease >= release;
        }

        /// <summary>
        /// A legacy client on this machine blocks the agent's install.
        /// </summary>
        public static bool IsLegacyClientInstalled()
        {
            return RegistryUtil.RegistryKeyExists(LEGACY_CLIENT_KEY, RegistryHive.LocalMachine);
        }

        /// <summary>
        /// The agent can't be installed on a connection server.
        /// </summary>
        public static bool IsConnectionServerInstalled()
        {
            return RegistryUtil.RegistryKeyExists(CONNECTION_SERVER_KEY, RegistryHive.LocalMachine);
        }
    }
}
