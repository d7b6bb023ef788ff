/*
 * Drives a WiX Burn bootstrapper through install, upgrade, repair or uninstall of a bundle of MSI
 * packages, and exposes feature choices and progress to a bound UI. The constructor subscribes to
 * the engine's detect, plan, apply and shutdown events. It then seeds defaults from the registry,
 * the environment and installed products, and lets command-line arguments override them. Detect
 * handlers record what is installed and flag upgrades or downgrades. Plan handlers turn the
 * UHAFeatures dictionary and the InstallDEM and InstallAV flags into package and MSI feature
 * request states, and fill the model's MSI variables; apply handlers report progress, reinstall
 * previously installed MSIs when an upgrade package fails, and do registry and folder cleanup
 * after success. The State property is the shared hub: a cancel set in one handler is read by
 * every later callback, and its setter toggles buttons and messages and, outside the full UI,
 * shuts down the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.DirectoryServices;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

using EvteTo.Agent.Properties;
using EvteTo.Agent.Utilities;
using EvteTo.Models;
using EvteTo.Agent.Commands;

namespace EvteTo.Agent.ViewModels
{
   public class InstallViewModel : ObservableObject
   {
      /// <summary>
      /// Defaults to true. Unless a non-cloud Setup method runs, PopulateViewAgentMsiPropertyValues
      /// therefore marks the install as a HorizonCloud deployment and forces broker registration to
      /// be skipped.
      /// </summary>
      private bool _IsHorizonCloudDeployment = true;

      /// <summary>
      /// Keyword matched case-insensitively in an ADDLOCAL list. It only flips
      /// IsHorizonCloudDeployment and is never treated as an MSI feature name.
      /// </summary>
      public string HorizonCloudFeatureName = "HorizonCloud";

      /// <summary>
      /// Current and legacy keywords that ADDLOCAL and REMOVE both treat as the on/off switch for
      /// the whole DEM package, not as an MSI feature.
      /// </summary>
      public string demFeatureName = "DEM";
      public string demFeatureNameLegacy = "UEM";

      /// <summary>
      /// ADDLOCAL/REMOVE keyword that toggles the whole AV package through InstallAV rather than
      /// selecting an MSI feature.
      /// </summary>
      public string avFeatureName = "AV";

      private const int ENABLE_FEATURE = 1;
      private const int DISABLE_FEATURE = 0;

      public int DOTNETVERSION_462 = 394802;

      private bool _Killswitch_DEM = false;      // if DEM is not allowed to ever get installed
      /// <summary>
      /// Holds the raw request. The public getter masks it with the kill switch, so a request made
      /// while the switch is on takes effect as soon as the switch is cleared.
      /// </summary>
      private bool _InstallDem = false;
      /// <summary>
      /// Read when the ViewAgent MSI variables are filled in. The Setup methods, EnableAllFeatures
      /// and the HorizonCloud ADDLOCAL keyword write it.
      /// </summary>
      public bool IsHorizonCloudDeployment
      {
         get
         {
            return _IsHorizonCloudDeployment;
         }
         set
         {
            _IsHorizonCloudDeployment = value;
            RaisePropertyChanged(() => IsHorizonCloudDeployment);
         }
      }

      /// <summary>
      /// This class only ever assigns false to it, when an installed DEM product is found during
      /// startup.
      /// </summary>
      public bool Killswitch_DEM
      {
         get
         {
            return _Killswitch_DEM;
         }
         set
         {
            _Killswitch_DEM = value;
            RaisePropertyChanged(() => Killswitch_DEM);
         }
      }

      /// <summary>
      /// The getter returns true only when DEM is requested and not blocked; the setter stores the
      /// request unconditionally. Example: InstallDEM = true with Killswitch_DEM true reads false,
      /// and reads true once Killswitch_DEM is cleared. PlanPackageBegin uses this value to keep
      /// the DEM package or request it Absent.
      /// </summary>
      public bool InstallDEM
      {
         get
         {
            return (!Killswitch_DEM) && _InstallDem;
         }
         set
         {
            _InstallDem = value;
            RaisePropertyChanged(() => InstallDEM);
         }
      }

      private bool _Killswitch_AV = false;      // if AV is not allowed to ever get installed
      private bool _InstallAV = false;
      public bool Killswitch_AV
      {
         get
         {
            return _Killswitch_AV;
         }
         set
         {
            _Killswitch_AV = value;
            RaisePropertyChanged(() => Killswitch_AV);
         }
      }

      /// <summary>
      /// Same masking as InstallDEM. On a non-Azure host InitializeDefaultValues sets
      /// Killswitch_AV, so a stored true stays hidden until an installed AV product, or a reported
      /// AV package, clears the switch.
      /// </summary>
      public bool InstallAV
      {
         get
         {
            return (!Killswitch_AV) && _InstallAV;
         }
         set
         {
            _InstallAV = value;
            RaisePropertyChanged(() => InstallAV);
         }
      }

      /// <summary>
      /// Page shown by the wizard. In this class only the detect, plan and apply handlers change
      /// it, to FAILURE or FINISH.
      /// </summary>
      private UIInstallState _AgentUIInstallState = UIInstallState.DEPLOYMENT_MODE;
      /// <summary>
      /// Set by the DetectComplete handler; nothing in this class resets it.
      /// </summary>
      public bool DetectPhaseComplete = false;

      public UIInstallState AgentUIInstallState
      {
         get
         {
            return _AgentUIInstallState;
         }
         set
         {
            _AgentUIInstallState = value;
            RaisePropertyChanged(() => AgentUIInstallState);
         }
      }

      /// <summary>
      /// Each command is created once in SetupCustomCommands, and the private setters keep bindings
      /// pointing at that single instance.
      /// </summary>
      public ICommand InstallCommand { get; private set; }
      public ICommand UninstallCommand { get; private set; }
      public ICommand CancelCommand { get; private set; }
      public ICommand FinishCommand { get; private set; }
      public ICommand CustomizeInstallCommand { get; private set; }
      public ICommand PromptForRestartCommand { get; private set; }
      public ICommand RepairCommand { get; private set; }
      public ICommand RebootPromptRebootCommand { get; private set; }
      public ICommand RebootPromptCancelCommand { get; private set; }
      public ICommand PreviousDialogCommand { get; private set; }
      public ICommand NextDialogCommand { get; private set; }
      public ICommand BuildSilentInstallCommand { get; private set; }
      public ICommand SetupDeploymentOptionsCommand { get; private set; }
      public ICommand OpenLogFileFolderCommand { get; private set; }

      /// <summary>
      /// One entry per feature of the ViewAgent MSI. Member names must match the MSI feature IDs
      /// exactly, because PlanMsiFeature and PersistExistingFeatureStates map feature IDs to
      /// members with case-sensitive parsing. A new member gets an entry in UHAFeatures at startup,
      /// but each Setup method sends it to its default branch, which only logs, until a case is
      /// added.
      /// </summary>
      public enum UHAFeatureEnum
      {
         Core,
         ClientDriveRedirection,
         SdoSensor,
         GEOREDIR,
         HelpDesk,
         NGVC,
         PerfTracker,
         PrintRedir,
         RDP,
         RDSH3D,
         RTAV,
         ScannerRedirection,
         SerialPortRedirection,
         SmartCard,
         TSMMR,
         URLRedirection,
         USB,
         V4V,
         VMWMediaProviderProxy,
         VmwVaudio
      }

      /// <summary>
      /// Wizard pages. This class itself assigns only FAILURE and FINISH; DEPLOYMENT_MODE is the
      /// starting value.
      /// </summary>
      public enum UIInstallState
      {
         DEPLOYMENT_MODE,
         FEATURE_SELECTION,
         BROKER_REGISTRATION,
         CONFIGURATION_DONE,
         PROGRESS,
         FINISH,
         FAILURE,
         MAINTENANCE,
         UNINSTALL,
         AVA_CONFIGURATION
      }

      /// <summary>
      /// Ties each package kind to its package ID string in the bundle. IsMatchingPackageId and
      /// GetPACKAGE_ID compare against these strings exactly, so they must match the bundle's IDs
      /// character for character. The rollback reinstall also builds its last argument from them,
      /// e.g. "DEMAgent" + "Reinstall".
      /// </summary>
      private Dictionary<PACKAGE_ID, string> PackageIDs = new Dictionary<PACKAGE_ID, string>
      {
         { PACKAGE_ID.NETFX4FULL, "Netfx4Full" },
         { PACKAGE_ID.VC_REDIST_32, "VC14Redist32" },
         { PACKAGE_ID.VC_REDIST_64, "VC14Redist64" },
         { PACKAGE_ID.HAI_CORE, "HAI_Core" },
         { PACKAGE_ID.DEM_AGENT, "DEMAgent" },
         { PACKAGE_ID.AV_AGENT, "AV_AGENT" },
         { PACKAGE_ID.VIEW_AGENT, "ViewAgent" }
      };

      /// <summary>
      /// Registry locations for the AV manager endpoint. The first key takes separate address and
      /// port values in the 32-bit view. The second key takes a single value with address and port
      /// joined, in the 64-bit view; see UpdateAVManagerAddress.
      /// </summary>
      private readonly string avManagerKey = "Software\\CloudVolumes\\Agent";
      private readonly string avManagerAddress = "Manager_Address";
      private readonly string avManagerPort = "Manager_Port";
      private readonly string avManager1Key = "System\\CurrentControlSet\\Services\\svservice\\Parameters";
      private readonly string avManager1Name = "Manager1";
      /// <summary>
      /// Port written with every manager address this class sets, whether the address came from
      /// AV_MANAGER_IP or from AVAManagerIp.
      /// </summary>
      public string AVM_DEFAULT_PORT = "3443";

      /// <summary>
      /// Upgrade codes find installed products regardless of version. They drive detection of
      /// existing installs, the capture of rollback paths and the carry-over of installed features.
      /// DEM has one code per OS bitness, chosen by GetDEMUpgradeCode.
      /// </summary>
      private const String VIEW_AGENT_UPGRADE_CODE = "{F85AD017-4794-4D0A-ADD2-0906AEC9B19D}";
      private const String HAI_CORE_UPGRADE_CODE = "{83D53F9F-94BB-4E30-8A2B-BAA59A600F6E}";
      private const String DEM_UPGRADE_CODE_32 = "{4729F49C-9A24-48D8-808C-544BC6BF5DEA}";
      private const String DEM_UPGRADE_CODE_64 = "{205A19F0-B194-43A2-A3DE-B635379738EB}";
      private const String AV_AGENT_UPGRADE_CODE = "{330C151B-2E51-4A6D-8521-EB4F0E6026AB}";
      /// <summary>
      /// Base folder for the default ViewAgent, DEM and AV install folders, and the exact folder
      /// given to the HAI_Core package. HAI_INSTALLPATH on the command line replaces it.
      /// </summary>
      private string HAIInstalldir = AgentBA.Model.GetDefaultInstallPath();
      /// <summary>
      /// Bundle ID of an older or same-version related bundle found in DetectRelatedBundle.
      /// PlanRelatedBundle requests its removal when Upgrade is set; it stays empty when no such
      /// bundle exists.
      /// </summary>
      private string relatedBundleId = "";

      /// <summary>
      /// Install folders of products already on the machine. The first three are read at startup
      /// and daasAgentInstallPath at detect begin. Null or empty means not installed, and the
      /// Populate methods then fall back to subfolders of HAIInstalldir.
      /// </summary>
      string viewAgentInstallPath, demAgentInstallPath, avAgentInstallPath, daasAgentInstallPath;

      // UI controls
      private string _BrokerServerName;
      private bool _AuthenticateAsUser;
      private string _BrokerUserName;
      private string _BrokerPassword;
      private bool _DisplayIPProtocolOption;
      private bool _DisplayFIPSOption;
      private string _SilentInstallCommand;
      /// <summary>
      /// cacheProgress and executeProgress each run 0..100, and progressPhases is the engine's
      /// phase count. Progress is their sum divided by the phase count.
      /// </summary>
      private int cacheProgress;
      private int executeProgress;
      private int progressPhases;
      private int progress;

      private string _InstallingPackage;

      /// <summary>
      /// Per-package flags for the progress page, set from detect and execute results through
      /// UpdateProgressDialogPackageStates.
      /// </summary>
      private bool _VC14Redist32_Installed;
      private bool _VC14Redist64_Installed;
      private bool _ViewAgentInstalled;
      private bool _DEMAgentInstalled;
      private bool _AVAgentInstalled;

      /// <summary>
      /// Manager address entered in the UI. When non-empty, PopulateAVAgentMsiPropertyValues
      /// prefers it over the AV_MANAGER_IP argument.
      /// </summary>
      private string _AVAManagerIp;
      private string _AVAManagerPort;

      private bool _RDSHHost;
      private IPProtocol _IPProtocolSelected;
      private bool _FIPSSelected;
      private bool _RDPSelected;
      /// <summary>
      /// Reflects whether remote connections are allowed in the registry right now. It is separate
      /// from RDPSelected, which is the choice sent to the MSI.
      /// </summary>
      public bool RDPEnabled { get; private set; }

      private bool _InstallEnabled;
      private bool _CancelEnabled;
      private bool _ExitEnabled;
      private bool _RestartEnabled;

      private string _Message;
      /// <summary>
      /// Set when detection reports this bundle as already installed. IsModifyInstall then treats a
      /// new install over it as a modify.
      /// </summary>
      private bool IsHAIAlreadyInstalled = false;
      /// <summary>
      /// The backing field starts at Initializing, so the constructor's assignment of Initializing
      /// does not run the setter's side effects.
      /// </summary>
      private InstallState state = InstallState.Initializing;
      /// <summary>
      /// Set when any package completes with a required restart, and never cleared here. Read by
      /// IsRebootPlanned, the RestartRequired event, ApplyComplete and LaunchApprovedExeComplete.
      /// </summary>
      public bool RestartRequired = false;
      public bool URLRedirectionAlreadyInstalledByViewAgent = false;
      public bool SecureBootEnabled = false;
      /// <summary>
      /// Set during startup when the host is none of Azure, the IsEvteTo type or a physical
      /// machine; this class only sets it.
      /// </summary>
      public bool ErrorDetectingVMType = false;
      private bool _Upgrade = false;
      /// <summary>
      /// Set when the ViewAgent package is detected as Present during an upgrade, meaning this
      /// exact version is already installed.
      /// </summary>
      private bool _HorizonAgentSameVersionUpgrade = false;

      /// <summary>
      /// Downgrade markers. bundleDowngrade comes from the related-bundle check, and
      /// packageDowngrade and downgradedPackage from the per-package check. downgradedPackage is
      /// null when the package ID is not in PackageIDs.
      /// </summary>
      public bool bundleDowngrade = false;
      public bool packageDowngrade = false;
      public PACKAGE_ID? downgradedPackage = null;

      /// <summary>
      /// Set by /X or /EXTRACT; the extraction itself has already run during command-line parsing.
      /// </summary>
      public bool Extracting = false;

      /// <summary>
      /// Snapshot of products installed before an upgrade, taken when the ViewAgent package is
      /// detected. ExecutePackageComplete uses it to reinstall the old AV, DEM or HAI core MSI if
      /// the new package fails.
      /// </summary>
      private String installedAvAgentMsiPath, installedAvAgentInstallPath, installedAvManagerIP;
      private String installedDEMMsiPath, installedDEMInstallPath;
      private String installedHAICoreMsiPath, installedHAICoreInstallPath;

      /// <summary>
      /// Public constructor.
      /// </summary>
      /// <param name="model"></param>
      public InstallViewModel(Model model)
      {
         // set the initial view state for all modes
         State = InstallState.Initializing;
         // Handlers are attached before any defaults are computed, and they read the engine from
         // AgentBA.Model, so the model's bootstrapper must exist first.
         SetupBootstrapperApplicationEventHandlers();
         SetupCustomCommands();

         // Order matters: defaults from the registry, environment and installed products come
         // first so ParseCommandLine can override them. Example: FipsMode=1 in the registry turns
         // FIPS on, and VDM_FIPS_ENABLED can only turn it on, never off.
         this.InitializeDefaultValues();
         this.ParseCommandLine();
      }

      /// <summary>
      /// Routes every engine callback this bundle reacts to into the handlers below. The handlers
      /// share state through this instance's fields and the State property.
      /// </summary>
      public void SetupBootstrapperApplicationEventHandlers()
      {
         BootstrapperApplication bootstrapper = AgentBA.Model.Bootstrapper;

         // wire up events
         bootstrapper.DetectBegin += Bootstrapper_DetectBegin;
         bootstrapper.DetectRelatedBundle += Bootstrapper_DetectRelatedBundle;
         bootstrapper.DetectPackageComplete += Bootstrapper_DetectPackageComplete;
         bootstrapper.DetectComplete += Bootstrapper_DetectComplete;
         bootstrapper.PlanRelatedBundle += Bootstrapper_PlanRelatedBundle;
         bootstrapper.PlanPackageBegin += Bootstrapper_PlanPackageBegin;
         bootstrapper.PlanMsiFeature += Bootstrapper_PlanMsiFeature;
         bootstrapper.PlanComplete += Bootstrapper_PlanComplete;
         bootstrapper.ApplyBegin += Bootstrapper_ApplyBegin;
         bootstrapper.ExecutePackageBegin += Bootstrapper_ExecutePackageBegin;
         bootstrapper.ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;
         bootstrapper.LaunchApprovedExeComplete += Bootstrapper_LaunchApprovedExeComplete;
         bootstrapper.Progress += Bootstrapper_Progress;
         bootstrapper.ExecuteProgress += Bootstrapper_ExecuteProgress;
         bootstrapper.CacheAcquireProgress += Bootstrapper_CacheAcquireProgress;
         bootstrapper.CacheComplete += Bootstrapper_CacheComplete;
         bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
         bootstrapper.ExecuteMsiMessage += Bootstrapper_ExecuteMsiMessage;
         bootstrapper.RestartRequired += Bootstrapper_RestartRequired;
         bootstrapper.Shutdown += Bootstrapper_Shutdown;
         bootstrapper.ResolveSource += Bootstrapper_ResolveSource;
         bootstrapper.ApplyPhaseCount += Bootstrapper_ApplyPhaseCount;
      }

      private void SetupCustomCommands()
      {
         // Initialize commands
         this.CancelCommand = new ExecuteCancelCommand();
         this.FinishCommand = new ExecuteFinishCommand();
         this.InstallCommand = new ExecuteInstallCommand();
         this.PromptForRestartCommand = new ExecutePromptForRestartCommand();
         this.RebootPromptCancelCommand = new ExecuteRebootPromptCancelCommand();
         this.RebootPromptRebootCommand = new ExecuteRebootPromptRebootCommand();
         this.RepairCommand = new ExecuteRepairCommand();
         this.UninstallCommand = new ExecuteUninstallCommand();
         this.PreviousDialogCommand = new ExecutePreviousDialogCommand();
         this.NextDialogCommand = new ExecuteNextDialogCommand();
         this.BuildSilentInstallCommand = new ExecuteBuildSilentInstallCommand();
         this.SetupDeploymentOptionsCommand = new ExecuteSetupDeploymentOptionsCommand();
         this.OpenLogFileFolderCommand = new ExecuteOpenLogFileFolderCommand();
      }

      /// <summary>
      /// Look for predefined values and resolve them.
      /// </summary>
      private void InitializeDefaultValues()
      {
         // hide and/or disable UI as needed
         this.IPProtocolSelected = IPProtocol.IPv4;
         this.FIPSSelected = false;
         // The FIPS option is shown only when the OS already runs in FIPS mode.
         // PersistExistingFeatureStates hides it again during an upgrade.
         this.DisplayFIPSOption = SystemUtil.IsFIPSModeEnabled();
         this.RDPSelected = true;

         // pass along the environment variable, if present
         if (String.IsNullOrEmpty(AgentBA.Model.MsiVariable_VdmInstallerChecks))
         {
            // Environment values fill only variables that are still empty, so a value already in
            // the model wins. ParseCommandLine runs later and can overwrite any of them.
            AgentBA.Model.MsiVariable_VdmInstallerChecks = Environment.GetEnvironmentVariable("VDM_INSTALLER_CHECKS");
         }

         // pass along the environment variable, if present
         if (String.IsNullOrEmpty(AgentBA.Model.MsiVariable_SkipBrokerRegistration))
         {
            AgentBA.Model.MsiVariable_SkipBrokerRegistration = Environment.GetEnvironmentVariable("VDM_SKIP_BROKER_REGISTRATION");
         }

         // pass along the environment variable, if present
         if (String.IsNullOrEmpty(AgentBA.Model.MsiVariable_SkipAddLDAPMachineEntry))
         {
            AgentBA.Model.MsiVariable_SkipAddLDAPMachineEntry = Environment.GetEnvironmentVariable("VDM_SKIP_ADD_LDAP_MACHINE_ENTRY");
         }

         // Default off; the HORIZON_MONITOR_ENABLED argument replaces it.
         AgentBA.Model.MsiVariable_HorizonMonitorEnabled = "0";

         // RDP connections checkbox
         String value = RegistryUtil.ReadRegistryValue(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", RegistryHive.LocalMachine);
         // Only the exact string "0" counts as connections allowed. A missing value (null) or
         // anything else leaves RDPEnabled false.
         if ("0" == value)
         {
            this.RDPEnabled = true;
         }
         else
         {
            this.RDPEnabled = false;
         }

         // IP Protocol selection
         string regValueAsString = RegistryUtil.ReadRegistryValue(@"Software\EvteTo, Inc.\EvteTo VDM", "IpProtocolUsage", RegistryHive.LocalMachine);
         // Enum.TryParse matches member names case-sensitively, e.g. "Dual4". A missing or
         // unmatched value keeps the IPv4 default set above.
         try
         {
            IPProtocol protocolFromRegistryValue;
            if (Enum.TryParse(regValueAsString, out protocolFromRegistryValue))
            {
               this.IPProtocolSelected = protocolFromRegistryValue;
            }
         }
         catch
         {
            LogUtil.Log("WARNING: The '" + regValueAsString + "' registry value could not be parsed into a supported protocol value.");
         }

         // FIPS selection
         value = RegistryUtil.ReadRegistryValue(@"Software\EvteTo, Inc.\EvteTo VDM", "FipsMode", RegistryHive.LocalMachine);
         // Only "1" turns FIPS on; any other value, or none, leaves it off.
         if ("1" == value)
         {
            FIPSSelected = true;
            LogUtil.Log("FIPS Compliant Cryptography: " + FIPSSelected.ToString());
         }

         // for the upgrade reg branch below
         viewAgentInstallPath = InstallUtil.GetInstalledProduct(VIEW_AGENT_UPGRADE_CODE)?.InstallLocation;
         demAgentInstallPath = InstallUtil.GetInstalledProduct(GetDEMUpgradeCode())?.InstallLocation;
         avAgentInstallPath = GetAVAgentInstallPath();

         bool isAzure = SystemUtil.IsAzure();
         // When the host is neither Azure, a EvteTo VM nor a physical machine, it is flagged,
         // because later feature choices depend on the machine type.
         if ((!isAzure) && (!SystemUtil.IsEvteTo()) && (!SystemUtil.IsPhysicalMachine()))
         {
            LogUtil.Log("ERROR: Failed to determine what kind of host the installer is running on. The installation can not continue without this information. You may need to perform windows updates and/or reboot the machine before retrying the installation.");
            this.ErrorDetectingVMType = true;
         }

         // AV is offered only on Azure and is switched off elsewhere.
         // PersistExistingFeatureStates, called at the end of this method, clears the switch again
         // if an AV product is already installed.
         if (isAzure)
         {
            LogUtil.Log("Enabling AV as machine is Azure VM");
            Killswitch_AV = false; // enable AV button
         }
         else
         {
            LogUtil.Log("Disabling AV as machine is not Azure VM");
            Killswitch_AV = true; // disable AV button
         }

         // Stored before the kill switch is final. On a non-Azure host with AV installed,
         // InstallAV reads false here and true after PersistExistingFeatureStates clears
         // Killswitch_AV, so an existing AV install is carried into the upgrade.
         InstallAV = IsAVInstalled();

         // check to see if DEM is installed. If it is, then automatically check the "Install DEM" checkbox, to prompt for silent upgrade
         try
         {
            // Any installed product under the DEM upgrade code for this OS bitness preselects DEM;
            // only the first one is logged. If the Windows Installer query throws, the error is
            // logged and DEM stays unselected.
            var demProducts = ProductInstallation.GetRelatedProducts(GetDEMUpgradeCode());
            if (demProducts.Any())
            {
               LogUtil.Log(demProducts.First().ProductName + " " + String.Format("v{0} detected.", demProducts.First().ProductVersion));
               Killswitch_DEM = false; // enable DEM button
               InstallDEM = true;
            }
         }
         catch (Exception e)
         {
            LogUtil.Log(String.Format("ERROR: exception while querying for installed DEM products: {0}", e));
         }

         // Read later by SetupFeature_SerialPortRedirection; VDM_FORCE_DESKTOP_AGENT=1 clears it.
         this.RDSHHost = SystemUtil.IsTerminalServerHost();

         // Start with all features enabled by default
         UHAFeatures = new Dictionary<UHAFeatureEnum, UHAFeature>();
         // Every UHAFeatureEnum member gets an entry with all flags false, so lookups by any
         // defined member find an entry from here on. The Setup methods only change flags; they
         // never add or remove entries.
         foreach (UHAFeatureEnum uhaFeatureEnum in Enum.GetValues(typeof(UHAFeatureEnum)))
         {
            UHAFeatures.Add(uhaFeatureEnum, new UHAFeature(uhaFeatureEnum));
         }

         // Overlays the features of an installed ViewAgent product, so the first page already
         // reflects what is on the machine.
         PersistExistingFeatureStates();
      }

      /// <summary>
      /// On a client OS the feature is offered unselected. On a server OS it is offered only on
      /// version 6.1 or on 6.3 and later (6.0 and 6.2 are skipped), and only when a service named
      /// stisvc is registered. When neither holds, the flags are left as they were, so a value set
      /// earlier by PersistExistingFeatureStates or a previous Setup call survives.
      /// </summary>
      private void SetupFeature_ScannerRedirection(UHAFeature feature)
      {
         if (!SystemUtil.IsServerOS())
         {
            feature.Supported = true;
            feature.Visible = true;
            feature.Selected = false;
         }
         else
         {
            bool stiServiceExists = false;
            if ((Environment.OSVersion.Version.Major > 6) || ((Environment.OSVersion.Version.Major == 6) && ((Environment.OSVersion.Version.Minor == 1) || (Environment.OSVersion.Version.Minor >= 3))))
            {
               stiServiceExists = ServiceController.GetServices().Any(s => s.ServiceName == "stisvc");
            }

            if (stiServiceExists)
            {
               feature.Supported = true;
               feature.Visible = true;
               feature.Selected = false;
            }
         }
      }

      /// <summary>
      /// Same OS version rule as scanner redirection, but on a server the host must also not be an
      /// RDSH host. Otherwise the flags are left untouched.
      /// </summary>
      private void SetupFeature_SerialPortRedirection(UHAFeature feature)
      {
         if (!SystemUtil.IsServerOS())
         {
            feature.Supported = true;
            feature.Visible = true;
            feature.Selected = false;
         }
         else if ((Environment.OSVersion.Version.Major > 6) || ((Environment.OSVersion.Version.Major == 6) && ((Environment.OSVersion.Version.Minor == 1) || (Environment.OSVersion.Version.Minor >= 3))))
         {
            if (!RDSHHost)
            {
               feature.Supported = true;
               feature.Visible = true;
               feature.Selected = false;
            }
         }
      }

      /// <summary>
      /// Applies the non-cloud desktop defaults. Supported lets the MSI install a feature, Visible
      /// shows it to the user and Selected is the default choice; PlanMsiFeature installs only
      /// features that are both Supported and Selected. Unlike the other Setup methods, this one
      /// keeps IPProtocolSelected as read from the registry or command line. Features whose
      /// conditions fail keep their previous flags, and PersistExistingFeatureStates runs last so
      /// installed features override these defaults.
      /// </summary>
      public void SetupHorizon7DesktopFeatures()
      {
         IsHorizonCloudDeployment = false;
         DisplayIPProtocolOption = true;

         foreach (UHAFeatureEnum uhaEnum in Enum.GetValues(typeof(UHAFeatureEnum)))
         {
            UHAFeature uhaFeature = UHAFeatures[uhaEnum];
            switch (uhaEnum)
            {
               // Always installed and never shown to the user.
               case UHAFeatureEnum.Core:
               case UHAFeatureEnum.RDP:
               case UHAFeatureEnum.VmwVaudio:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = false;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.RDSH3D:
                  {
                     // Only Supported is cleared, so PlanMsiFeature plans it Absent. The exception
                     // is when PersistExistingFeatureStates then finds it installed locally and
                     // marks it supported again.
                     uhaFeature.Supported = false;
                     break;
                  }
               case UHAFeatureEnum.ClientDriveRedirection:
               case UHAFeatureEnum.HelpDesk:
               case UHAFeatureEnum.PrintRedir:
               case UHAFeatureEnum.RTAV:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.GEOREDIR:
               case UHAFeatureEnum.PerfTracker:
               case UHAFeatureEnum.SmartCard:
               case UHAFeatureEnum.USB:
               case UHAFeatureEnum.VMWMediaProviderProxy:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = false;
                     break;
                  }
               case UHAFeatureEnum.NGVC:
                  {
                     // Offered only when SystemUtil.IsEvteTo() returns true; otherwise the earlier
                     // flags stay.
                     if (SystemUtil.IsEvteTo())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = false;
                     }
                     break;
                  }
               case UHAFeatureEnum.TSMMR:
                  {
                     // On a client OS it is installed without being shown; on a server it keeps
                     // its earlier flags.
                     if (!SystemUtil.IsServerOS())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = false;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               case UHAFeatureEnum.ScannerRedirection:
                  {
                     SetupFeature_ScannerRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.SerialPortRedirection:
                  {
                     SetupFeature_SerialPortRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.URLRedirection:
                  {
                     // Offered and preselected only when the URL filtering variable is exactly
                     // "1", as set by VDM_URL_FILTERING_ENABLED. The variable has to be set before
                     // this method runs to have any effect.
                     if (AgentBA.Model.MsiVariable_UrlRedirectionEnabled == "1")
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               case UHAFeatureEnum.V4V:
                  {
                     // Offered and preselected only when SystemUtil does not report a physical
                     // machine.
                     if (!SystemUtil.IsPhysicalMachine())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               case UHAFeatureEnum.SdoSensor:
                  {
                     // Requires a client OS that reports major version exactly 10.
                     if (!SystemUtil.IsServerOS() && Environment.OSVersion.Version.Major == 10)
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = false;
                     }
                     break;
                  }
               default:
                  {
                     // Reached only by an enum member without a case here; its flags stay as they
                     // were.
                     LogUtil.Log("ERROR: Unknown UHAFeatureEnum: " + uhaEnum.ToString());
                     break;
                  }
            }
         }

         PersistExistingFeatureStates();
      }

      /// <summary>
      /// Cloud defaults: forces IPv4 and hides the protocol choice. On Windows 7 under Azure only
      /// Core, USB and HelpDesk are set, and the method returns before the carry-over of installed
      /// features, so all other entries keep their previous flags. Otherwise it mirrors the desktop
      /// table, except that V4V is always offered and preselected and RDSH3D is cleared completely.
      /// </summary>
      public void SetupHorizonCloudFeatures()
      {
         IsHorizonCloudDeployment = true;
         IPProtocolSelected = IPProtocol.IPv4;
         DisplayIPProtocolOption = false;

         //After Coladoguard OS upgrade, new installer will Install Cloud Agent with default MSI features
         //instead of topology deprecated features. Only Win7 Needs this. For 10 and 11, default features are fine
         if (SystemUtil.IsWindows7() && SystemUtil.IsAzure())
         {
            UHAFeatures[UHAFeatureEnum.Core].Supported = true;
            UHAFeatures[UHAFeatureEnum.Core].Visible = false;
            UHAFeatures[UHAFeatureEnum.Core].Selected = true;
            UHAFeatures[UHAFeatureEnum.USB].Supported = true;
            UHAFeatures[UHAFeatureEnum.USB].Visible = true;
            UHAFeatures[UHAFeatureEnum.USB].Selected = false;
            UHAFeatures[UHAFeatureEnum.HelpDesk].Supported = true;
            UHAFeatures[UHAFeatureEnum.HelpDesk].Visible = true;
            UHAFeatures[UHAFeatureEnum.HelpDesk].Selected = true;
            return;
         }

         foreach (UHAFeatureEnum uhaEnum in Enum.GetValues(typeof(UHAFeatureEnum)))
         {
            UHAFeature uhaFeature = UHAFeatures[uhaEnum];
            switch (uhaEnum)
            {
               case UHAFeatureEnum.Core:
               case UHAFeatureEnum.RDP:
               case UHAFeatureEnum.VmwVaudio:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = false;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.RDSH3D:
                  {
                     // Visible and Selected are cleared too, so a selection from an earlier Setup
                     // call does not carry over. Only a local install found by
                     // PersistExistingFeatureStates brings it back.
                     uhaFeature.Supported = false;
                     uhaFeature.Visible = false;
                     uhaFeature.Selected = false;
                     break;
                  }
               case UHAFeatureEnum.ClientDriveRedirection:
               case UHAFeatureEnum.HelpDesk:
               case UHAFeatureEnum.PrintRedir:
               case UHAFeatureEnum.RTAV:
               case UHAFeatureEnum.V4V:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.GEOREDIR:
               case UHAFeatureEnum.PerfTracker:
               case UHAFeatureEnum.SmartCard:
               case UHAFeatureEnum.USB:
               case UHAFeatureEnum.VMWMediaProviderProxy:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = false;
                     break;
                  }
               case UHAFeatureEnum.NGVC:
                  {
                     if (SystemUtil.IsEvteTo())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = false;
                     }
                     break;
                  }
               case UHAFeatureEnum.TSMMR:
                  {
                     if (!SystemUtil.IsServerOS())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = false;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               case UHAFeatureEnum.ScannerRedirection:
                  {
                     SetupFeature_ScannerRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.SerialPortRedirection:
                  {
                     SetupFeature_SerialPortRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.URLRedirection:
                  {
                     if (AgentBA.Model.MsiVariable_UrlRedirectionEnabled == "1")
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               case UHAFeatureEnum.SdoSensor:
                  {
                     if (!SystemUtil.IsServerOS() && Environment.OSVersion.Version.Major == 10)
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = false;
                     }
                     break;
                  }
               default:
                  {
                     LogUtil.Log("ERROR: Unknown UHAFeatureEnum: " + uhaEnum.ToString());
                     break;
                  }
            }
         }

         PersistExistingFeatureStates();
      }

      /// <summary>
      /// RDSH host defaults for a non-cloud deployment. Compared with the desktop table, TSMMR is
      /// always installed hidden and RDSH3D is offered unselected. SdoSensor, SmartCard and
      /// VmwVaudio only lose Supported, which makes PlanMsiFeature plan them Absent unless
      /// PersistExistingFeatureStates finds them installed.
      /// </summary>
      public void SetupRDSHDesktopFeatures()
      {
         IsHorizonCloudDeployment = false;
         IPProtocolSelected = IPProtocol.IPv4;
         DisplayIPProtocolOption = true;

         foreach (UHAFeatureEnum uhaEnum in Enum.GetValues(typeof(UHAFeatureEnum)))
         {
            UHAFeature uhaFeature = UHAFeatures[uhaEnum];
            switch (uhaEnum)
            {
               case UHAFeatureEnum.Core:
               case UHAFeatureEnum.RDP:
               case UHAFeatureEnum.TSMMR:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = false;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.SdoSensor:
               case UHAFeatureEnum.SmartCard:
               case UHAFeatureEnum.VmwVaudio:
                  {
                     uhaFeature.Supported = false;
                     break;
                  }
               case UHAFeatureEnum.ClientDriveRedirection:
               case UHAFeatureEnum.HelpDesk:
               case UHAFeatureEnum.PrintRedir:
               case UHAFeatureEnum.RTAV:
               case UHAFeatureEnum.V4V:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.GEOREDIR:
               case UHAFeatureEnum.PerfTracker:
               case UHAFeatureEnum.RDSH3D:
               case UHAFeatureEnum.USB:
               case UHAFeatureEnum.VMWMediaProviderProxy:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = false;
                     break;
                  }
               case UHAFeatureEnum.NGVC:
                  {
                     if (SystemUtil.IsEvteTo())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = false;
                     }
                     break;
                  }
               case UHAFeatureEnum.ScannerRedirection:
                  {
                     SetupFeature_ScannerRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.SerialPortRedirection:
                  {
                     SetupFeature_SerialPortRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.URLRedirection:
                  {
                     if (AgentBA.Model.MsiVariable_UrlRedirectionEnabled == "1")
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               default:
                  {
                     LogUtil.Log("ERROR: Unknown UHAFeatureEnum: " + uhaEnum.ToString());
                     break;
                  }
            }
         }

         PersistExistingFeatureStates();
      }

      /// <summary>
      /// Same feature table as SetupRDSHDesktopFeatures. The only differences are that the
      /// deployment is marked as cloud and the IP protocol choice is hidden.
      /// </summary>
      public void SetupRDSHCloudFeatures()
      {
         IsHorizonCloudDeployment = true;
         IPProtocolSelected = IPProtocol.IPv4;
         DisplayIPProtocolOption = false;

         foreach (UHAFeatureEnum uhaEnum in Enum.GetValues(typeof(UHAFeatureEnum)))
         {
            UHAFeature uhaFeature = UHAFeatures[uhaEnum];
            switch (uhaEnum)
            {
               case UHAFeatureEnum.Core:
               case UHAFeatureEnum.RDP:
               case UHAFeatureEnum.TSMMR:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = false;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.SdoSensor:
               case UHAFeatureEnum.SmartCard:
               case UHAFeatureEnum.VmwVaudio:
                  {
                     uhaFeature.Supported = false;
                     break;
                  }
               case UHAFeatureEnum.ClientDriveRedirection:
               case UHAFeatureEnum.HelpDesk:
               case UHAFeatureEnum.PrintRedir:
               case UHAFeatureEnum.RTAV:
               case UHAFeatureEnum.V4V:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = true;
                     break;
                  }
               case UHAFeatureEnum.GEOREDIR:
               case UHAFeatureEnum.PerfTracker:
               case UHAFeatureEnum.RDSH3D:
               case UHAFeatureEnum.USB:
               case UHAFeatureEnum.VMWMediaProviderProxy:
                  {
                     uhaFeature.Supported = true;
                     uhaFeature.Visible = true;
                     uhaFeature.Selected = false;
                     break;
                  }
               case UHAFeatureEnum.ScannerRedirection:
                  {
                     SetupFeature_ScannerRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.SerialPortRedirection:
                  {
                     SetupFeature_SerialPortRedirection(uhaFeature);
                     break;
                  }
               case UHAFeatureEnum.URLRedirection:
                  {
                     if (AgentBA.Model.MsiVariable_UrlRedirectionEnabled == "1")
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = true;
                     }
                     break;
                  }
               case UHAFeatureEnum.NGVC:
                  {
                     if (SystemUtil.IsEvteTo())
                     {
                        uhaFeature.Supported = true;
                        uhaFeature.Visible = true;
                        uhaFeature.Selected = false;
                     }
                     break;
                  }
               default:
                  {
                     LogUtil.Log("ERROR: Unknown UHAFeatureEnum: " + uhaEnum.ToString());
                     break;
                  }
            }
         }

         PersistExistingFeatureStates();
      }

      /// <summary>
      /// Reads what is already installed and overlays it on UHAFeatures and the AV kill switch.
      /// InitializeDefaultValues and every Setup method except the Windows 7 Azure branch call it
      /// last, so installed state wins over the defaults.
      /// </summary>
      private void PersistExistingFeatureStates()
      {
         // Any installed product under the AV upgrade code re-enables the AV choice, even off
         // Azure.
         foreach (ProductInstallation productInstallation in ProductInstallation.GetRelatedProducts(AV_AGENT_UPGRADE_CODE))
         {
            LogUtil.Log("Av-Agent product " + productInstallation.ProductName + " is available");
            Killswitch_AV = false;
         }

         foreach (ProductInstallation productInstallation in ProductInstallation.GetRelatedProducts(VIEW_AGENT_UPGRADE_CODE))
         {
            // Only products with one of these three exact names are read; other products under the
            // same upgrade code are skipped.
            if ((productInstallation.ProductName == "EvteTo Horizon Agent") || (productInstallation.ProductName == "EvteTo Horizon View Agent") || (productInstallation.ProductName == "EvteTo View Agent"))
            {
               bool isPrintInstalled = false;

               foreach (FeatureInstallation featureInstallation in productInstallation.Features)
               {
                  try
                  {
                     // A local ThinPrint is noted and skipped. A ThinPrint in any other state
                     // falls through to Enum.Parse, throws and is logged as an old feature.
                     if ((featureInstallation.FeatureName == "ThinPrint") && (featureInstallation.State == Microsoft.Deployment.WindowsInstaller.InstallState.Local))
                     {
                        isPrintInstalled = true;
                        continue;
                     }

                     // Enum.Parse is case-sensitive and throws for names not in UHAFeatureEnum.
                     // The catch below turns that into a log line, so one unknown feature does not
                     // stop the loop.
                     UHAFeatureEnum currentFeature = (UHAFeatureEnum)Enum.Parse(typeof(UHAFeatureEnum), featureInstallation.FeatureName);
                     if (featureInstallation.State == Microsoft.Deployment.WindowsInstaller.InstallState.Local)
                     {
                        // Local features become both selected and supported, so PlanMsiFeature
                        // keeps them even where the current Setup table marked them unsupported.
                        UHAFeatures[currentFeature].Selected = true;
                        UHAFeatures[currentFeature].Supported = true;
                        LogUtil.Log("Feature " + currentFeature.ToString() + " set to Local");
                     }
                     else
                     {
                        // A non-local state only unselects the feature; Supported and Visible stay
                        // as the Setup table left them.
                        UHAFeatures[currentFeature].Selected = false;
                        LogUtil.Log("Feature " + currentFeature.ToString() + " set to Absent");
                     }
                  }
                  catch (Exception)
                  {
                     // This is an old feature that does not exist in current UHAFeatureEnum type
                     LogUtil.Log("Old feature \"" + featureInstallation.FeatureName + "\" no longer exists in the current installer");
                  }
               }

               // Print feature was renamed and does not have the same name in registry as
               // in installer, so special-cased here
               if (isPrintInstalled)
               {
                  UHAFeatures[UHAFeatureEnum.PrintRedir].Selected = true;
                  UHAFeatures[UHAFeatureEnum.PrintRedir].Supported = true;
                  LogUtil.Log("Feature " + UHAFeatureEnum.PrintRedir.ToString() + " set to Local");
               }
            }
         }

         // Takes effect only if Upgrade is already true when this runs; detection is what sets it.
         if (Upgrade)
         {
            DisplayFIPSOption = false;
         }
      }

      /// <summary>
      /// Used for ADDLOCAL=ALL: marks the deployment as cloud, requests both DEM and AV, and makes
      /// every feature supported and selected. Visible is untouched, and the kill switches can
      /// still keep DEM or AV from being installed.
      /// </summary>
      private void EnableAllFeatures()
      {
         IsHorizonCloudDeployment = true;
         this.InstallDEM = true;
         this.InstallAV = true;

         foreach (var uhaFeature in UHAFeatures)
         {
            LogUtil.Log("Setting " + uhaFeature.Key.ToString() + " to 'install'");
            uhaFeature.Value.Supported = true;
            uhaFeature.Value.Selected = true;
         }
      }

      /// <summary>
      /// Handles a comma-separated ADDLOCAL list, matched case-insensitively. Example:
      /// "Core,usb,DEM" makes Core and USB supported and selected and sets InstallDEM. Items that
      /// match no keyword or enum member are ignored without a log. Nothing is ever unselected, so
      /// the list only adds to the current choices.
      /// </summary>
      private void CommandLineHelper_ADDLOCAL(string parameter)
      {
         foreach (string featureFromUser in parameter.Split(','))
         {
            // Always enable core, because without it, everything else is broken
            UHAFeatures[UHAFeatureEnum.Core].Supported = true;
            UHAFeatures[UHAFeatureEnum.Core].Selected = true;
            LogUtil.Log("Feature " + UHAFeatureEnum.Core.ToString() + " set to Local");

            UHAFeatureEnum adaptedEnum;

            // "ALL" in any case expands to EnableAllFeatures, and any later items in the same list
            // are still processed.
            if (string.Compare(featureFromUser, "ALL", true) == 0)
            {
               EnableAllFeatures();
            }
            else if (string.Compare(featureFromUser, HorizonCloudFeatureName, true) == 0)
            {
               LogUtil.Log("Setting deployment type to " + HorizonCloudFeatureName + ".");
               IsHorizonCloudDeployment = true;
            }
            else if (string.Compare(featureFromUser, demFeatureName, true) == 0 || string.Compare(featureFromUser, demFeatureNameLegacy, true) == 0)
            {
               LogUtil.Log("Setting the DEM Agent msi to 'install'");
               // Still subject to Killswitch_DEM through the InstallDEM getter.
               InstallDEM = true;
            }
            else if (string.Compare(featureFromUser, avFeatureName, true) == 0)
            {
               LogUtil.Log("Setting the AV Agent msi to 'install'");
               // On a non-Azure host with no installed AV product, the kill switch keeps this from
               // taking effect.
               InstallAV = true;
            }
            else if (Enum.TryParse(featureFromUser, true, out adaptedEnum))
            {
               LogUtil.Log("Setting " + adaptedEnum.ToString() + " to 'install'");
               // Forcing Supported lets a command-line choice install a feature that the current
               // Setup table marked unsupported, such as RDSH3D on a desktop, as long as no later
               // Setup call resets it.
               UHAFeatures[adaptedEnum].Supported = true;
               UHAFeatures[adaptedEnum].Selected = true;
            }
         }
      }

      /// <summary>
      /// REMOVE=ALL must be uppercase; it turns off DEM and AV and clears every feature's Selected
      /// flag, leaving Supported and Visible alone. Any other value is split on commas and matched
      /// case-insensitively, so lowercase "all" matches nothing and changes nothing. Core can be
      /// unselected here. Example: "USB,AV" unselects USB and sets InstallAV false.
      /// </summary>
      private void CommandLineHelper_REMOVE(string parameter)
      {
         if (parameter == "ALL")
         {
            this.InstallDEM = false;
            this.InstallAV = false;

            foreach (var uhaFeature in UHAFeatures)
            {
               LogUtil.Log("Setting " + uhaFeature.Key.ToString() + " to 'uninstall'");
               uhaFeature.Value.Selected = false;
            }

            return;
         }

         foreach (string featureToRemove in parameter.Split(','))
         {
            UHAFeatureEnum adaptedEnum;
            if (string.Compare(featureToRemove, demFeatureName, true) == 0 || string.Compare(featureToRemove, demFeatureNameLegacy, true) == 0)
            {
               LogUtil.Log("Setting the DEM Agent msi to 'uninstall'");
               this.InstallDEM = false;
            }
            else if (string.Compare(featureToRemove, avFeatureName, true) == 0)
            {
               LogUtil.Log("Setting the AV Agent msi to 'uninstall'");
               this.InstallAV = false;
            }
            else if (Enum.TryParse(featureToRemove, true, out adaptedEnum))
            {
               LogUtil.Log("Setting " + adaptedEnum.ToString() + " to 'uninstall'");
               UHAFeatures[adaptedEnum].Selected = false;
            }
         }
      }

      /// <summary>
      /// Walks the engine's arguments in order, so later ones overwrite earlier ones. "REMOVE=USB
      /// ADDLOCAL=ALL" ends with USB selected, while "ADDLOCAL=ALL REMOVE=USB" ends with it
      /// unselected. Known keys set fields here or MSI variables on the model; any other KEY=VALUE
      /// becomes a Burn variable.
      /// </summary>
      private void ParseCommandLine()
      {
         Command cmd = AgentBA.Model.Command;
         foreach (string arg in cmd.GetCommandLineArgs())
         {
            // the /X syntax is special
            String[] workingArgs = arg.Split(new[] { '=' }, 2);
            if ((1 == workingArgs.Length) && (false == workingArgs[0].StartsWith("/")))
            {
               LogUtil.Log("WARNING: parameter '" + workingArgs[0] + "' has no value assigned, ignoring.");
               continue;
            }

            // Keys are upper-cased before matching, so vdm_server_name also works; values keep
            // their case.
            switch (workingArgs[0].ToUpper())
            {
               case "/X":
               case "/EXTRACT":
                  {
                     LogUtil.Log("Extracting bundle contents");
                     // Extraction runs right away, inside the constructor. The AttachedContainer
                     // subfolder is opened with the shell only when a path comes back.
                     string extractedPath = AgentBA.Model.ExtractAllFiles();
                     if (extractedPath != null)
                     {
                        Process.Start(extractedPath + "\\AttachedContainer");
                     }
                     Extracting = true;
                     break;
                  }

               case "VDM_IP_PROTOCOL_USAGE":
                  {
                     try
                     {
                        IPProtocol protocolFromParameter;
                        // Member names are matched case-sensitively, and an unmatched value keeps
                        // the current protocol. The cloud and RDSH Setup methods reset it to IPv4
                        // whenever they run.
                        if (Enum.TryParse(workingArgs[1], out protocolFromParameter))
                        {
                           this.IPProtocolSelected = protocolFromParameter;
                        }
                     }
                     catch
                     {
                        LogUtil.Log("WARNING: The '" + workingArgs[1] + "' parameter could not be parsed into a supported protocol value.");
                     }

                     break;
                  }

               case "VDM_SERVER_NAME":
                  {
                     this.BrokerServerName = workingArgs[1];
                     break;
                  }

               case "VDM_SERVER_USERNAME":
                  {
                     this.BrokerUserName = workingArgs[1];
                     break;
                  }

               case "VDM_SERVER_PASSWORD":
                  {
                     this.BrokerPassword = workingArgs[1];
                     break;
                  }

               case "VDM_SKIP_BROKER_REGISTRATION":
                  {
                     // Overrides the value taken from the environment in InitializeDefaultValues.
                     // A cloud deployment still forces it to "1" when the ViewAgent variables are
                     // filled.
                     AgentBA.Model.MsiVariable_SkipBrokerRegistration = workingArgs[1];
                     break;
                  }

               case "VDM_SKIP_ADD_LDAP_MACHINE_ENTRY":
                  {
                     AgentBA.Model.MsiVariable_SkipAddLDAPMachineEntry = workingArgs[1];
                     break;
                  }

               case "IGNORE_PENDING_REBOOTS":
                  {
                     AgentBA.Model.MsiVariable_IgnorePendingReboots = workingArgs[1];
                     break;
                  }

               case "IGNORE_DOTNET_CHECK":
                  {
                     AgentBA.Model.MsiVariable_IgnoreDotNetCheck = workingArgs[1];
                     break;
                  }

               case "VDM_SUPPRESS_RUNONCE_CHECK":
                  {
                     AgentBA.Model.MsiVariable_SuppressRunonceCheck = workingArgs[1];
                     break;
                  }

               case "VDM_FORCE_DESKTOP_AGENT":
                  {
                     // Only "1" is acted on. This continue moves to the next argument, which has
                     // the same effect as break because nothing follows the switch in the loop.
                     if (workingArgs[1] != "1")
                     {
                        continue;
                     }

                     AgentBA.Model.MsiVariable_ForceDesktopAgent = workingArgs[1];
                     // Clearing RDSHHost lets SetupFeature_SerialPortRedirection offer serial
                     // ports on a server.
                     this.RDSHHost = false;
                     break;
                  }

               case "VDM_FIPS_ENABLED":
                  {
                     // Only "1" turns FIPS on; "0" cannot turn off a FipsMode already read from
                     // the registry.
                     if (workingArgs[1] != "1")
                     {
                        continue;
                     }

                     this.FIPSSelected = true;
                     break;
                  }

               case "VDM_ADDLOCAL":
                  {
                     LogUtil.Log("WARNING: the VDM_ADDLOCAL parameter is deprecated. Pass ADDLOCAL instead.");
                     CommandLineHelper_ADDLOCAL(workingArgs[1]);
                     break;
                  }

               case "VDM_REMOVE":
                  {
                     LogUtil.Log("WARNING: the VDM_REMOVE parameter is deprecated. Pass REMOVE instead.");
                     CommandLineHelper_REMOVE(workingArgs[1]);
                     break;
                  }

               case "VDM_URL_FILTERING_ENABLED":
                  {
                     AgentBA.Model.MsiVariable_UrlRedirectionEnabled = workingArgs[1];
                     break;
                  }

               case "BLAST_UDP_STARTING_PORT":
                  {
                     AgentBA.Model.MsiVariable_BlastUdpStartingPort = workingArgs[1];
                     break;
                  }

               case "BLAST_UDP_PORT_RANGE":
                  {
                     AgentBA.Model.MsiVariable_BlastUdpPortRange = workingArgs[1];
                     break;
                  }

               case "VDM_VC_MANAGED_AGENT":
                  {
                     AgentBA.Model.MsiVariable_VcManagedAgent = workingArgs[1];
                     // A value of "0" also has SystemUtil treat the machine as physical.
                     if (AgentBA.Model.MsiVariable_VcManagedAgent == "0")
                     {
                        SystemUtil.SetVMTypeToPhysicalMachine();
                     }
                     break;
                  }

               case "VDM_INSTALLER_CHECKS":
                  {
                     AgentBA.Model.MsiVariable_VdmInstallerChecks = workingArgs[1];
                     break;
                  }

               case "NOADCONFIGFILEPATH":
                  {
                     AgentBA.Model.MsiVariable_DEMNoADConfigFilePath = workingArgs[1];
                     break;
                  }

               case "AV_MANAGER_IP":
                  {
                     LogUtil.Log("AV_MANAGER_IP: " + workingArgs[1]);
                     AgentBA.Model.MsiVariable_AV_MANAGER_IP = workingArgs[1];
                     // The port is reset to AVM_DEFAULT_PORT with every address; no argument here
                     // sets a custom port.
                     AgentBA.Model.MsiVariable_AV_MANAGER_PORT = AVM_DEFAULT_PORT;
                     break;
                  }

               case "LANGUAGE":
                  {
                     // Only languages listed in Model.SupportedLanguages are accepted, by exact
                     // case-sensitive match on the first item. An unknown value leaves the UI
                     // language unchanged.
                     foreach (Tuple<string, string> tuple in Model.SupportedLanguages)
                     {
                        if (tuple.Item1.Equals(workingArgs[1]))
                        {
                           LogUtil.Log("Changing display language to: " + workingArgs[1]);
                           AgentBA.Model.UILanguage = workingArgs[1];
                        }
                     }

                     break;
                  }

               case "ADDLOCAL":
                  {
                     CommandLineHelper_ADDLOCAL(workingArgs[1]);
                     break;
                  }

               case "REMOVE":
                  {
                     CommandLineHelper_REMOVE(workingArgs[1]);
                     break;
                  }

               case "HAI_INSTALLPATH":
                  {
                     // Changes the base folder for default install paths and the folder given to
                     // HAI core. Products already installed keep their own folders, because the
                     // Populate methods prefer existing install locations.
                     this.HAIInstalldir = workingArgs[1];
                     break;
                  }

               case "HORIZON_MONITOR_ENABLED":
                  {
                     AgentBA.Model.MsiVariable_HorizonMonitorEnabled = workingArgs[1];
                     break;
                  }

               default:
                  {
                     // A '/' switch without a value is logged and dropped. A KEY=VALUE pair goes
                     // to the engine as a Burn variable, e.g. "FOO=bar" sets FOO to "bar".
                     if (1 == workingArgs.Length)
                     {
                        LogUtil.Log("Unrecognized argument, ignoring: " + workingArgs[0]);
                     }
                     else
                     {
                        LogUtil.Log("Creating burn variable " + workingArgs[0] + "=" + workingArgs[1]);
                        AgentBA.Model.SetBurnVariable(workingArgs[0], workingArgs[1]);
                     }
                     break;
                  }
            }
         }
      }

      /// <summary>
      /// Compare two product version strings.
      /// </summary>
      /// <param name="v1">The first string.</param>
      /// <param name="v2">The second string.</param>
      /// <returns>
      /// 1: v1 < v2
      /// 0: v1 = v2
      /// -1: v1 > v2
      /// </returns>
      private static int CompareProductVersions(Version v1, Version v2)
      {
         if ((v1.Major < v2.Major) ||
             ((v1.Major == v2.Major) && (v1.Minor < v2.Minor)) ||
             ((v1.Major == v2.Major) && (v1.Minor == v2.Minor) && (v1.Build < v2.Build)))
         {
            return 1;
         }

         if ((v1.Major == v2.Major) && (v1.Minor == v2.Minor) && (v1.Build == v2.Build))
         {
            return 0;
         }

         return -1;
      }

      /// <summary>
      /// Maps a package ID string to its progress-page flag. NETFX4FULL and HAI_Core have no flag
      /// and are ignored. Reporting the AV package, with either value, also clears Killswitch_AV,
      /// so InstallAV starts returning its stored request.
      /// </summary>
      private void UpdateProgressDialogPackageStates(String package, bool value)
      {
         if (IsMatchingPackageId(package, PACKAGE_ID.VC_REDIST_32))
         {
            VC14Redist32_Installed = value;
         }
         else if (IsMatchingPackageId(package, PACKAGE_ID.VC_REDIST_64))
         {
            VC14Redist64_Installed = value;
         }
         else if (IsMatchingPackageId(package, PACKAGE_ID.VIEW_AGENT))
         {
            ViewAgentInstalled = value;
         }
         else if (IsMatchingPackageId(package, PACKAGE_ID.DEM_AGENT))
         {
            DEMAgentInstalled = value;
         }
         else if (IsMatchingPackageId(package, PACKAGE_ID.AV_AGENT))
         {
            LogUtil.Log("AV_AGENT is installed");
            Killswitch_AV = false;
            AVAgentInstalled = value;
         }
      }

      /// <summary>
      /// First detect callback; e.Installed refers to this bundle, not to its packages. It picks
      /// RequestedAction: Uninstall when asked for, Unknown for a maintenance run, and Install when
      /// the bundle is absent. Asking to uninstall, modify or repair an absent bundle fails at
      /// once, and the Failed state shuts down the dispatcher outside the full UI.
      /// </summary>
      private void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
      {
         // Read on every detect so ApplyComplete can delete that folder after a successful install
         // or repair.
         daasAgentInstallPath = RegistryUtil.ReadRegistryValue32("Software\\EvteTo, Inc.\\EvteTo DaaS Agent", "InstallPath", RegistryHive.LocalMachine);

         if (e.Installed) // Agent is already installed
         {
            this.IsHAIAlreadyInstalled = true;
            if (AgentBA.Model.Command.Action == LaunchAction.Uninstall)
            {
               AgentBA.Model.RequestedAction = LaunchAction.Uninstall;
               this.State = InstallState.Present;
            }
            else
            {
               AgentBA.Model.RequestedAction = LaunchAction.Unknown;
               this.State = InstallState.Maintained;
            }
         }
         else // not installed
         {
            if (AgentBA.Model.Command.Action == LaunchAction.Uninstall || AgentBA.Model.Command.Action == LaunchAction.Modify || AgentBA.Model.Command.Action == LaunchAction.Repair)
            {
               LogUtil.Log("ERROR: Can't uninstall or change the product if it isn't already installed.");
               this.State = InstallState.Failed;
               AgentUIInstallState = UIInstallState.FAILURE;
            }
            else
            {
               AgentBA.Model.RequestedAction = LaunchAction.Install;
               this.State = InstallState.Absent;
            }
         }
      }

      private void Bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
      {
         // Related-bundle checks matter only for installs; uninstall and maintenance runs skip
         // them.
         if (AgentBA.Model.RequestedAction != LaunchAction.Install)
         {
            LogUtil.Log("Not attempting an install or upgrade, skipping.");
            return;
         }

         if (e.RelationType == RelationType.Upgrade)
         {
            // A result above -1 means the related bundle is older or the same by
            // Major.Minor.Build. For example, installed 7.12.0 with this bundle at 7.13.0 gives 1.
            // Its ID is kept so PlanRelatedBundle can remove it.
            if (CompareProductVersions(e.Version, AgentBA.Model.Version) > -1)
            {
               Upgrade = true;
               this.relatedBundleId = e.ProductCode;
            }
            else
            {
               // A newer related bundle records exit code 1603. Without the full UI, detection is
               // cancelled and State becomes Cancelled; with the full UI, only bundleDowngrade
               // records the case.
               this.bundleDowngrade = true;
               LogUtil.Log("ERROR: Downgrade detected, exiting the install.");
               AgentBA.Model.FinalResult = 1603;
               if (AgentBA.Model.Command.Display != Display.Full)
               {
                  this.State = InstallState.Cancelled;
                  e.Result = Result.Cancel;
               }
            }
         }
      }

      /// <summary>
      /// Returns true only when the package has an upgrade code, a product with that code is
      /// installed, the bundle knows the package's version, and the installed version is newer by
      /// Major.Minor.Build. Example: installed 7.13.1 against incoming 7.13.0 gives -1, so true.
      /// Any missing piece returns false.
      /// </summary>
      private bool DowngradeDetected(string packageId)
      {
         string upgradeCode = AgentBA.Model.GetPackage(packageId)?.UpgradeCode;
         if (String.IsNullOrEmpty(upgradeCode))
         {
            return false;
         }

         ProductInstallation product = InstallUtil.GetInstalledProduct(upgradeCode);
         if (product == null)
         {
            return false;
         }

         var incomingVersion = AgentBA.Model.GetPackageVersion(packageId);
         if (incomingVersion == null)
         {
            return false;
         }

         return CompareProductVersions(product.ProductVersion, incomingVersion) == -1;
      }

      private void Bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
      {
         // An unknown package ID is logged and takes no further part in detection here.
         BootstrapperApplicationData.Package p = AgentBA.Model.GetPackage(e.PackageId);
         if (p == null)
         {
            LogUtil.Log("WARNING: unable to identify package.");
            return;
         }

         if (AgentBA.Model.RequestedAction == LaunchAction.Install)
         {
            // During an install, an obsolete package or a newer installed product ends processing
            // for this package. p.State is not updated, and the downgrade is only recorded in
            // packageDowngrade and downgradedPackage.
            if (e.State == PackageState.Obsolete || DowngradeDetected(p.Id))
            {
               this.packageDowngrade = true;
               this.downgradedPackage = GetPACKAGE_ID(p.Id);
               LogUtil.Log($"ERROR: Downgrade detected for package: {p.Id}");
               return;
            }
         }

         // The ViewAgent package doubles as the upgrade trigger. If its product is already
         // installed, the current AV, DEM and HAI core MSI paths and install folders are captured
         // before anything changes them, for the reinstall in ExecutePackageComplete.
         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.VIEW_AGENT) && (AgentBA.Model.RequestedAction == LaunchAction.Install) && InstallUtil.IsProductInstalled(VIEW_AGENT_UPGRADE_CODE))
         {
            this.Upgrade = true;
            this.installedAvAgentMsiPath = InstallUtil.GetInstalledMsiPath(AV_AGENT_UPGRADE_CODE);
            this.installedAvAgentInstallPath = GetAVAgentInstallPath();
            this.installedAvManagerIP = RegistryUtil.ReadRegistryValue32(avManagerKey, avManagerAddress, RegistryHive.LocalMachine);

            this.installedDEMMsiPath = InstallUtil.GetInstalledMsiPath(GetDEMUpgradeCode());
            this.installedDEMInstallPath = InstallUtil.GetInstalledProduct(GetDEMUpgradeCode())?.InstallLocation;

            this.installedHAICoreMsiPath = InstallUtil.GetInstalledMsiPath(HAI_CORE_UPGRADE_CODE);
            this.installedHAICoreInstallPath = InstallUtil.GetInstalledProduct(HAI_CORE_UPGRADE_CODE)?.InstallLocation;
            if (String.IsNullOrEmpty(installedHAICoreInstallPath))
            {
               // Fallback when the HAI core product reports no install location: the folder above
               // viewAgentInstallPath is used. For example, "C:\A\B\" is trimmed to "C:\A\B" and
               // its parent is "C:\A".
               installedHAICoreInstallPath = viewAgentInstallPath.TrimEnd(new[] { '\\' });
               // remove the last directory name from the path, because viewAgentInstalledPath has an extra "folder" name
               installedHAICoreInstallPath = Directory.GetParent(installedHAICoreInstallPath).ToString();
            }
         }

         // Present during an upgrade means this exact ViewAgent version is already installed.
         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.VIEW_AGENT) && this.Upgrade && (e.State == PackageState.Present))
         {
            this.HorizonAgentSameVersionUpgrade = true;
         }

         // Stores the detected state on the model's package object. PlanPackageBegin relies on it
         // during repair, and PlanMsiFeature reads whatever planning leaves there.
         p.State = e.State;

         // Only Present sets a progress flag; other states leave the flags as they were.
         if (e.State == PackageState.Present)
         {
            UpdateProgressDialogPackageStates(e.PackageId, true);
         }
      }

      private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
      {
         // Raised when detection ends, whatever its status; the status is not inspected here.
         this.DetectPhaseComplete = true;
      }

      /// <summary>
      /// Runs once per package during planning. A State of Cancelled, including one set during
      /// detection, cancels planning here. Each package gets its MSI variables filled just before
      /// it is planned, and DEM or AV are requested Absent when not wanted.
      /// </summary>
      private void Bootstrapper_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
      {
         if (this.State == InstallState.Cancelled)
         {
            LogUtil.Log("installation canceled");
            e.Result = Result.Cancel;
            AgentUIInstallState = UIInstallState.FAILURE;
            return;
         }

         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.VIEW_AGENT))
         {
            LogUtil.Log("Setting up View Agent MSI parameters");
            PopulateViewAgentMsiPropertyValues();
         }

         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.DEM_AGENT))
         {
            if (this.InstallDEM)
            {
               LogUtil.Log("Setting up DEM Agent MSI parameters");
               PopulateDEMAgentMsiPropertyValues();
            }
            else
            {
               e.State = RequestState.Absent;
            }
         }

         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.AV_AGENT))
         {
            if (this.InstallAV)
            {
               LogUtil.Log("Setting up AV Agent MSI parameters");
               PopulateAVAgentMsiPropertyValues();

               // On a modify over an existing bundle with AV already installed, the manager
               // address from the current MSI variables is also written to the registry now, at
               // planning time. UpdateAVManagerAddress writes nothing if either value is empty.
               if (IsModifyInstall() && IsAVInstalled())
               {
                  UpdateAVManagerAddress(AgentBA.Model.MsiVariable_AV_MANAGER_IP, AgentBA.Model.MsiVariable_AV_MANAGER_PORT);
               }
            }
            else
            {
               e.State = RequestState.Absent;
            }
         }

         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.HAI_CORE))
         {
            LogUtil.Log("Setting up HAI Core MSI parameters");
            PopulateHAICoreMsiPropertyValues();
         }

         var package = AgentBA.Model.GetPackage(e.PackageId);
         // A repair keeps absent packages absent and leaves package.State as detected. Every other
         // action records the planned request on the model package (Absent, Present, or Unknown
         // for anything else). PlanMsiFeature reads this to force a dropped package's features
         // Absent.
         if (AgentBA.Model.RequestedAction == LaunchAction.Repair)
         {
            // when repairing, don't attempt to install packages that aren't already installed
            if (package.State == PackageState.Absent)
            {
               e.State = RequestState.Absent;
            }
         }
         else
         {
            switch (e.State)
            {
               case RequestState.Absent:
                  {
                     package.State = PackageState.Absent;
                     break;
                  }

               case RequestState.Present:
                  {
                     package.State = PackageState.Present;
                     break;
                  }

               default:
                  {
                     package.State = PackageState.Unknown;
                     break;
                  }
            }
         }
      }

      /// <summary>
      /// Decides each MSI feature's state. A repair reinstates the currently installed state.
      /// Otherwise a package planned Absent gets every feature Absent. ViewAgent features follow
      /// UHAFeatures, except during an upgrade with the ViewAgent already present, where the
      /// engine's default is kept. DEM's FlexManagementConsole is always Absent.
      /// </summary>
      private void Bootstrapper_PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
      {
         // Checking both the requested action and the launch action sends a repair from either
         // source down this path.
         if ((AgentBA.Model.RequestedAction == LaunchAction.Repair) || (AgentBA.Model.Command.Action == LaunchAction.Repair))
         {
            e.State = InstallUtil.GetInstalledFeatureState(e.PackageId, e.FeatureId);
            return;
         }

         // if the package is set to not be installed, set the feature to not be installed, regardless of any feature setting
         if (AgentBA.Model.GetPackage(e.PackageId).State == PackageState.Absent)
         {
            e.State = FeatureState.Absent;
            return;
         }

         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.VIEW_AGENT))
         {
            if (Upgrade && this.ViewAgentInstalled)
            {
               return;
            }

            UHAFeatureEnum featureEnum;
            // TryParse without ignoreCase: the MSI feature ID must match the member's case
            // exactly, and unmatched IDs are planned Absent.
            if (!Enum.TryParse(e.FeatureId, out featureEnum))
            {
               LogUtil.Log("WARNING: no match found for feature: " + e.FeatureId);
               e.State = FeatureState.Absent;
               return;
            }

            if ((UHAFeatures[featureEnum].Supported) && (UHAFeatures[featureEnum].Selected))
            {
               e.State = FeatureState.Local;
            }
            else
            {
               e.State = FeatureState.Absent;
            }
         }

         if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.DEM_AGENT) && e.FeatureId == "FlexManagementConsole")
         {
            e.State = FeatureState.Absent;
         }
      }

      /// <summary>
      /// Fills the ViewAgent MSI variables from the current UI state just before that package is
      /// planned. The install folder prefers the existing install, else HAIInstalldir plus a
      /// subfolder. Booleans become "1" or "0", and the IP protocol is passed as its member name,
      /// e.g. Dual4 becomes "Dual4".
      /// </summary>
      private void PopulateViewAgentMsiPropertyValues()
      {
         // Set the INSTALLDIR to the upgrade location, if we have one, else use a calculated default path
         if (!String.IsNullOrEmpty(viewAgentInstallPath))
         {
            AgentBA.Model.MsiVariable_ViewInstalldir = viewAgentInstallPath;
         }
         else
         {
            AgentBA.Model.MsiVariable_ViewInstalldir = HAIInstalldir + "\\Horizon Agent";
         }

         if (this.FIPSSelected)
         {
            AgentBA.Model.MsiVariable_FipsEnabled = "1";
         }
         else
         {
            AgentBA.Model.MsiVariable_FipsEnabled = "0";
         }

         AgentBA.Model.MsiVariable_IpProtocol = this.IPProtocolSelected.ToString();

         if (this.RDPSelected)
         {
            AgentBA.Model.MsiVariable_RdpChoice = "1";
         }
         else
         {
            AgentBA.Model.MsiVariable_RdpChoice = "0";
         }

         // A cloud deployment always skips broker registration, overriding
         // VDM_SKIP_BROKER_REGISTRATION; on an upgrade it also skips adding the LDAP machine
         // entry.
         if (IsHorizonCloudDeployment)
         {
            AgentBA.Model.MsiVariable_HorizonCloudDeployment = "1";
            AgentBA.Model.MsiVariable_SkipBrokerRegistration = "1";

            if (Upgrade)
            {
               AgentBA.Model.MsiVariable_SkipAddLDAPMachineEntry = "1";
            }
         }

         AgentBA.Model.MsiVariable_ServerName = this.BrokerServerName;

         // When authenticating as the current user, the explicit credentials are replaced with
         // empty strings, so no typed or command-line values reach the MSI.
         if (this.AuthenticateAsUser)
         {
            AgentBA.Model.MsiVariable_ServerUsername = "";
            AgentBA.Model.MsiVariable_ServerPassword = "";
         }
         else
         {
            AgentBA.Model.MsiVariable_ServerUsername = this.BrokerUserName;
            AgentBA.Model.MsiVariable_ServerPassword = this.BrokerPassword;
         }
      }

      private void PopulateDEMAgentMsiPropertyValues()
      {
         try
         {
            // The existing DEM folder wins; otherwise a subfolder of HAIInstalldir is used. If
            // Path.Combine throws, for example on invalid path characters, the variable keeps its
            // previous value and a warning is logged.
            AgentBA.Model.MsiVariable_DEMInstalldir = String.IsNullOrEmpty(demAgentInstallPath) ? Path.Combine(HAIInstalldir, "User Environment Manager") : demAgentInstallPath;
         }
         catch (Exception e)
         {
            LogUtil.Log(String.Format("WARNING: failed to set INSTALLDIR for DEM: {0}", e));
         }
      }

      /// <summary>
      /// Same folder rule as for ViewAgent. A non-empty AVAManagerIp overrides AV_MANAGER_IP, and
      /// the port is then always AVM_DEFAULT_PORT. With an empty field, the values from the command
      /// line stay.
      /// </summary>
      private void PopulateAVAgentMsiPropertyValues()
      {
         // Set the INSTALLDIR to the upgrade location, if we have one, else use a calculated default path
         if (!String.IsNullOrEmpty(avAgentInstallPath))
         {
            AgentBA.Model.MsiVariable_AvInstalldir = avAgentInstallPath;
         }
         else
         {
            AgentBA.Model.MsiVariable_AvInstalldir = HAIInstalldir + "\\App Volumes Agent";
         }

         if (!String.IsNullOrEmpty(this.AVAManagerIp))
         {
            AgentBA.Model.MsiVariable_AV_MANAGER_IP = this.AVAManagerIp;
            AgentBA.Model.MsiVariable_AV_MANAGER_PORT = AVM_DEFAULT_PORT;
         }
      }

      private void PopulateHAICoreMsiPropertyValues()
      {
         // HAI core receives the base folder itself rather than a subfolder.
         AgentBA.Model.MsiVariable_HAICoreInstalldir = HAIInstalldir;
      }

      /// <summary>
      /// A cancelled plan shuts down the UI dispatcher instead of applying; otherwise the model
      /// starts the apply phase.
      /// </summary>
      private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
      {
         if (this.State == InstallState.Cancelled)
         {
            AgentUIInstallState = UIInstallState.FAILURE;
            AgentBA.BootstrapperDispatcher.InvokeShutdown();
            return;
         }

         AgentBA.Model.ApplyAction();
      }

      private void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
      {
         // The State setter switches the page to Applying, which leaves only cancel enabled.
         this.State = InstallState.Applying;
      }

      private void Bootstrapper_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
      {
         // Runs before every package, not just the first.
         CustomUtil.ClearHAIRunOnceKey();

         // Taking lock(this) orders this check against the other handlers that lock the same
         // instance. Once cancelled, every later package start is refused.
         lock (this)
         {
            if ((this.State == InstallState.Cancelled) || (e.Result == Result.Error))
            {
               e.Result = Result.Cancel;
            }
         }

         // Message priority is cancelling, then a Repair state, then Upgrade, then the requested
         // action. A requested action outside the three listed cases leaves Message unchanged.
         if (this.State == InstallState.Cancelled)
         {
            Message = Resources.Cancelling;
         }
         else if (this.State == InstallState.Repair)
         {
            Message = Resources.Repairing;
         }
         else if (Upgrade)
         {
            Message = Resources.Upgrading;
         }
         else
         {

            switch (AgentBA.Model.RequestedAction)
            {
               case LaunchAction.Install:
                  {
                     Message = Resources.Installing;
                     break;
                  }

               case LaunchAction.Repair:
                  {
                     Message = Resources.Repairing;
                     break;
                  }

               case LaunchAction.Uninstall:
                  {
                     Message = Resources.Uninstalling;
                     break;
                  }
            }
         }

         // Null when the package is not known to the model.
         this.InstallingPackage = AgentBA.Model.GetPackage(e.PackageId)?.DisplayName;

         // Keeps AgentBA.InstalledPackages in step with what this install actually executes;
         // packages the plan skips are removed.
         if (LaunchAction.Install == AgentBA.Model.RequestedAction)
         {
            if (e.ShouldExecute)
            {
               AgentBA.InstalledPackages.Add(e.PackageId);
            }
            else
            {
               AgentBA.InstalledPackages.Remove(e.PackageId);
            }
         }
      }

      /// <summary>
      /// A non-zero status, an error result or an earlier cancel marks the whole run Cancelled and
      /// cancels further work. During an upgrade, a failing AV, DEM or HAI core package triggers a
      /// direct reinstall of the MSI that was there before. That reinstall uses the paths captured
      /// at detection, ARPSYSTEMCOMPONENT=1 and REBOOT=ReallySuppress. Example: a failed DEMAgent
      /// package runs the old DEM MSI with its old INSTALLDIR and "DEMAgentReinstall" as the last
      /// argument.
      /// </summary>
      private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
      {
         lock (this)
         {
            if ((this.State == InstallState.Cancelled) || (e.Result == Result.Error) || (e.Status != 0))
            {
               this.State = InstallState.Cancelled;
               e.Result = Result.Cancel;

               UpdateProgressDialogPackageStates(e.PackageId, false);
               if (Upgrade)
               {
                  if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.AV_AGENT))
                  {
                     String installer = "INSTALLDIR=\"" + this.installedAvAgentInstallPath + "\"" +
                                       " ADDLOCAL=ALL ARPSYSTEMCOMPONENT=1 REBOOT=ReallySuppress" +
                                       " MANAGER_ADDR=\"" + this.installedAvManagerIP + "\"" +
                                       " MANAGER_PORT=\"" + AVM_DEFAULT_PORT + "\"" +
                                       " REBOOT=ReallySuppress ";
                     InstallUtil.InstallMsi(this.installedAvAgentMsiPath, PackageIDs[PACKAGE_ID.AV_AGENT], installer, PackageIDs[PACKAGE_ID.AV_AGENT] + "Reinstall");
                  }
                  if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.DEM_AGENT))
                  {
                     String installer = "INSTALLDIR=\"" + this.installedDEMInstallPath + "\"" +
                                       " ARPSYSTEMCOMPONENT=1 REBOOT=ReallySuppress ";
                     InstallUtil.InstallMsi(this.installedDEMMsiPath, PackageIDs[PACKAGE_ID.DEM_AGENT], installer, PackageIDs[PACKAGE_ID.DEM_AGENT] + "Reinstall");
                  }
                  if (IsMatchingPackageId(e.PackageId, PACKAGE_ID.HAI_CORE))
                  {
                     String installer = "INSTALLDIR=\"" + this.installedHAICoreInstallPath + "\"" +
                                       " ADDLOCAL=ALL ARPSYSTEMCOMPONENT=1 REBOOT=ReallySuppress ";
                     InstallUtil.InstallMsi(this.installedHAICoreMsiPath, PackageIDs[PACKAGE_ID.HAI_CORE], installer, PackageIDs[PACKAGE_ID.HAI_CORE] + "Reinstall");
                  }
               }
            }
            else
            {
               // A restart request from any package holds for the rest of the run.
               if (e.Restart == ApplyRestart.RestartRequired)
               {
                  this.RestartRequired = true;
               }

               // now that the package install was successful, update the UI if needed
               if (e.Result == Result.None || e.Result == Result.Ok || e.Result == Result.Restart)
               {
                  if (AgentBA.Model.RequestedAction == LaunchAction.Install)
                  {
                     UpdateProgressDialogPackageStates(e.PackageId, true);
                  }
                  else if (AgentBA.Model.RequestedAction == LaunchAction.Uninstall)
                  {
                     UpdateProgressDialogPackageStates(e.PackageId, false);
                  }
               }
            }
         }
      }

      /// <summary>
      /// The engine's final status becomes the exit result, and any non-zero value fails the run.
      /// On success the page moves to FINISH. State becomes FinishRestart only with the full UI and
      /// a pending restart, otherwise Finish, which shuts down the dispatcher outside the full UI.
      /// </summary>
      private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
      {
         AgentBA.Model.FinalResult = e.Status;
         if (e.Status != 0)
         {
            this.State = InstallState.Failed;
            AgentUIInstallState = UIInstallState.FAILURE;
            return;
         }

         AgentUIInstallState = UIInstallState.FINISH;

         if (this.RestartRequired && (AgentBA.Model.Command.Display == Display.Full))
         {
            this.State = InstallState.FinishRestart;
         }
         else
         {
            this.State = InstallState.Finish;
         }

         // The follow-up registry and folder work runs only after an install or repair, never
         // after an uninstall.
         if (AgentBA.Model.RequestedAction == LaunchAction.Install || AgentBA.Model.RequestedAction == LaunchAction.Repair)
         {
            // Update DisplayVersion with the product addendum ("Product.Mm.p")
            RegistryUtil.WriteRegistryValue32("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AgentBA.Model.WixBundleProviderKey, "DisplayVersion", Version + "." + AgentBA.Model.BuildNumber, RegistryHive.LocalMachine);

            //disable vmlogon monitor service
            String logonMonitorStart = RegistryUtil.ReadRegistryValue(@"SYSTEM\CurrentControlSet\Services\vmlm", "Start", RegistryHive.LocalMachine);
            // The service is disabled only when its Start value exists.
            if (!String.IsNullOrEmpty(logonMonitorStart) && RegistryUtil.WriteRegistryValue(@"SYSTEM\CurrentControlSet\Services\vmlm", "Start", (int)ServiceStartMode.Disabled, RegistryHive.LocalMachine))
            {
               LogUtil.Log("EvteTo Horizon View Logon Monitor (VMLM) service disabled.");
            }

            // Deleting existing DaaSAgentInstallPath
            FileUtil.DeleteDirectory(daasAgentInstallPath);

            if (AgentBA.Model.RequestedAction == LaunchAction.Install && !Upgrade)
            {
               // delete the legacy install path under DaaS before moving to Horizon Agents
               // This scenario happens only when customers do fresh install when Legacy DaaS was not installed
               String programFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
               String legacyDaasAgentInstallPathOld = "\\EvteTo\\EvteTo DaaS Agent\\";
               String legacyDaasAgentInstallPathNew = "\\EvteTo\\Horizon Agents\\Horizon DaaS Agent\\";

               // Both folders are resolved under the Program Files folder that matches this
               // process's bitness.
               FileUtil.DeleteDirectory(programFilePath + legacyDaasAgentInstallPathOld);
               FileUtil.DeleteDirectory(programFilePath + legacyDaasAgentInstallPathNew);
            }

            //Deleting legacy RegKey location for DaaSAgent "SYSTEM\\CurrentControlSet\\Services\\DaaS Agent"
            RegistryUtil.DeleteRegistryKey("SYSTEM\\CurrentControlSet\\Services\\DaaS Agent", RegistryHive.LocalMachine);
         }
      }

      /// <summary>
      /// Accepts every MSI message unless the run is cancelled, in which case it answers Cancel.
      /// </summary>
      private void Bootstrapper_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
      {
         lock (this)
         {
            if (this.State == InstallState.Cancelled)
            {
               e.Result = Result.Cancel;
            }
            else
            {
               e.Result = Result.Ok;
            }
         }
      }

      /// <summary>
      /// Number of apply phases reported by the engine; the cache and execute handlers divide by
      /// it.
      /// </summary>
      private void Bootstrapper_ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
      {
         progressPhases = e.PhaseCount;
      }

      /// <summary>
      /// Progress combines both phases. With 2 phases, cache at 100 and execute at 50 give (100 +
      /// 50) / 2 = 75, and integer division rounds down.
      /// </summary>
      private void Bootstrapper_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
      {
         lock (this)
         {
            Message = Resources.Caching;

            cacheProgress = e.OverallPercentage;
            Progress = (cacheProgress + executeProgress) / progressPhases;

            if (this.State == InstallState.Cancelled)
            {
               e.Result = Result.Cancel;
            }
            else
            {
               e.Result = Result.Ok;
            }
         }
      }

      private void Bootstrapper_CacheComplete(object sender, CacheCompleteEventArgs e)
      {
         lock (this)
         {
            // Forces cache to 100, so the combined value does not lag when the last cache report
            // was below 100.
            cacheProgress = 100;
            Progress = (cacheProgress + executeProgress) / progressPhases;

         }
      }

      /// <summary>
      /// executeProgress only moves forward, so the combined value does not drop from a smaller
      /// report. While cancelled, the raw overall percentage is shown instead. Embedded runs also
      /// forward progress to the parent engine.
      /// </summary>
      private void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
      {
         lock (this)
         {
            if (this.State == InstallState.Cancelled)
            {
               Progress = e.OverallPercentage;
            }
            else if (executeProgress < e.OverallPercentage)
            {
               executeProgress = e.OverallPercentage;
               Progress = (cacheProgress + executeProgress) / progressPhases;
            }

            if (AgentBA.Model.Command.Display == Display.Embedded)
            {
               AgentBA.Model.Bootstrapper.Engine.SendEmbeddedProgress(e.ProgressPercentage, Progress);
            }

            if (this.State == InstallState.Cancelled)
            {
               e.Result = Result.Cancel;
            }
            else
            {
               e.Result = Result.Ok;
            }
         }
      }

      /// <summary>
      /// Overall progress tick, used only to pass on a cancel.
      /// </summary>
      private void Bootstrapper_Progress(object sender, ProgressEventArgs e)
      {
         lock (this)
         {
            if (this.State == InstallState.Cancelled)
            {
               e.Result = Result.Cancel;
            }
            else
            {
               e.Result = Result.Ok;
            }
         }
      }

      /// <summary>
      /// During an upgrade, removes the older bundle found by DetectRelatedBundle; an earlier
      /// cancel also cancels planning here.
      /// </summary>
      private void Bootstrapper_PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
      {
         if ((e.BundleId == this.relatedBundleId) && this.Upgrade)
         {
            //Branch taken during a regular Horizon Agent Upgrade
            e.State = RequestState.Absent;
         }

         if (this.State == InstallState.Cancelled)
         {
            LogUtil.Log("install canceled");
            e.Result = Result.Cancel;
         }
      }

      /// <summary>
      /// Blocks the engine's callback until the launched process exits, then finishes. With the
      /// full UI and a pending restart it goes to FinishRestart and the FINISH page instead.
      /// </summary>
      private void Bootstrapper_LaunchApprovedExeComplete(object sender, LaunchApprovedExeCompleteArgs e)
      {
         Process process = Process.GetProcessById(e.ProcessId);
         process.WaitForExit();

         if (this.RestartRequired)
         {
            if (AgentBA.Model.Command.Display == Display.Full)
            {
               State = InstallState.FinishRestart;
               AgentUIInstallState = UIInstallState.FINISH;
               return;
            }
         }

         State = InstallState.Finish;
      }

      /// <summary>
      /// Asks the engine to download a payload only when the local copy is missing and a download
      /// source exists; otherwise the engine's default result stands.
      /// </summary>
      private void Bootstrapper_ResolveSource(object sender, ResolveSourceEventArgs e)
      {
         if (!File.Exists(e.LocalSource) && !string.IsNullOrEmpty(e.DownloadSource))
         {
            e.Result = Result.Download;
         }
      }

      /// <summary>
      /// The command line's restart policy wins: Never gives false and Always gives true. Any other
      /// setting follows RestartRequired.
      /// </summary>
      public bool IsRebootPlanned()
      {
         if (AgentBA.Model.Bootstrapper.Command.Restart == Restart.Never)
         {
            return false;
         }
         if (AgentBA.Model.Bootstrapper.Command.Restart == Restart.Always)
         {
            return true;
         }

         return this.RestartRequired;
      }

      /// <summary>
      /// Asks the engine to restart on exit when a reboot is planned, then deletes the bundle's
      /// ".RebootRequired" uninstall key in the 32-bit view.
      /// </summary>
      private void Bootstrapper_Shutdown(object sender, ShutdownEventArgs e)
      {
         e.Result = IsRebootPlanned() ? Result.Restart : Result.Ok;

         // if we pass a corrupted bundle-name, the cleanup weill fail
         RegistryUtil.DeleteRegistryKey32("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AgentBA.Model.WixBundleProviderKey + ".RebootRequired", RegistryHive.LocalMachine);
      }

      private void Bootstrapper_RestartRequired(object sender, RestartRequiredEventArgs e)
      {
         LogUtil.Log("executing...");
         // Reports the restart flag gathered from package results.
         e.Restart = this.RestartRequired;
      }

      /// <summary>
      /// True for an explicit modify, or for an install launched over an already installed bundle.
      /// </summary>
      private bool IsModifyInstall()
      {
         return ((AgentBA.Model.RequestedAction == LaunchAction.Modify)
                || ((AgentBA.Model.RequestedAction == LaunchAction.Install) && this.IsHAIAlreadyInstalled));
      }
      
      private bool IsAVInstalled()
      {
         return InstallUtil.IsProductInstalled(AV_AGENT_UPGRADE_CODE);
      }
      
      /// <summary>
      /// Uses the Windows Installer install location first. Failing that, it takes the registry
      /// InstallDir cut before its last "Agent", e.g. "C:\Tools\Agent\" becomes "C:\Tools\".
      /// </summary>
      private static String GetAVAgentInstallPath()
      {
         String installPath = InstallUtil.GetInstalledProduct(AV_AGENT_UPGRADE_CODE)?.InstallLocation;
         if (String.IsNullOrEmpty(installPath))
         {
            installPath = RegistryUtil.ReadRegistryValue32("SOFTWARE\\CloudVolumes\\Agent", "InstallDir", RegistryHive.LocalMachine);
            if (!String.IsNullOrEmpty(installPath))
            {
               installPath = installPath.Substring(0, installPath.LastIndexOf("Agent"));
            }
         }

         return installPath;
      }

      /// <summary>
      /// Writes nothing unless both values are non-empty. Example: ip "host" and port "3443" write
      /// Manager_Address "host" and Manager_Port "3443" in the 32-bit view, and Manager1
      /// "host:3443" in the 64-bit view.
      /// </summary>
      private void UpdateAVManagerAddress(String ip, String port)
      {
         if (String.IsNullOrEmpty(ip) || String.IsNullOrEmpty(port))
         {
            return;
         }

         // Set 32bit HKLM.  Manager Address
         RegistryUtil.WriteRegistryValue32(avManagerKey, avManagerAddress, ip, RegistryHive.LocalMachine);
         LogUtil.Log("Setting (32bit)HKLM\\" + avManagerKey + " " + avManagerAddress + "=" + ip);

         // Set 32bit HKLM. Manager Port
         RegistryUtil.WriteRegistryValue32(avManagerKey, avManagerPort, port, RegistryHive.LocalMachine);
         LogUtil.Log("Setting (32bit)HKLM\\" + avManagerKey + " " + avManagerPort + "=" + port);

         // Set 64bit HKLM. Manager Info
         RegistryUtil.WriteRegistryValue64(avManager1Key, avManager1Name, ip + ":" + port, RegistryHive.LocalMachine);
         LogUtil.Log("Setting (64bit)HKLM\\" + avManager1Key + " " + avManager1Name + "=" + ip + ":" + port);
      }

      /// <summary>
      /// Reverse lookup over PackageIDs by exact string; returns null when no entry matches.
      /// </summary>
      private PACKAGE_ID? GetPACKAGE_ID(string packageId)
      {
         foreach (KeyValuePair<PACKAGE_ID, string> entry in this.PackageIDs)
         {
            if (entry.Value == packageId)
            {
               return entry.Key;
            }
         }

         return null;
      }

      /// <summary>
      /// Exact, case-sensitive comparison. The indexer always finds an entry because every
      /// PACKAGE_ID member is in PackageIDs; a null package string throws.
      /// </summary>
      private bool IsMatchingPackageId(string package, PACKAGE_ID packageId)
      {
         return package.Equals(this.PackageIDs[packageId]);
      }

      /// <summary>
      /// Chooses by OS bitness rather than process bitness, so a 32-bit installer on 64-bit Windows
      /// still looks up the 64-bit DEM product.
      /// </summary>
      private String GetDEMUpgradeCode()
      {
         if (Environment.Is64BitOperatingSystem)
         {
            return DEM_UPGRADE_CODE_64;
         }
         else
         {
            return DEM_UPGRADE_CODE_32;
         }
      }

      //--------------------------------------------------
      // UI bound controls
      //--------------------------------------------------
      public Dictionary<UHAFeatureEnum, UHAFeature> UHAFeatures
      {
         // Filled with every UHAFeatureEnum member by InitializeDefaultValues. The Setup,
         // command-line and planning code index it directly and rely on that; replacing it through
         // the setter raises no change notification.
         get;
         set;
      }

      /// <summary>
      /// Per-feature state bound to the UI. PlanMsiFeature installs a feature only when Supported
      /// and Selected are both true, while Visible only affects display. Each setter raises a
      /// notification even when the value does not change.
      /// </summary>
      public class UHAFeature : ObservableObject
      {
         private bool _Supported = false;
         private bool _Visible = false;
         private bool _Selected = false;

         public UHAFeatureEnum FeatureEnum
         {
            get;
            set;
         }

         public bool Supported
         {
            get
            {
               return _Supported;
            }
            set
            {
               _Supported = value;
               RaisePropertyChanged(() => Supported);
            }
         }

         public bool Visible
         {
            get
            {
               return _Visible;
            }
            set
            {
               _Visible = value;
               RaisePropertyChanged(() => Visible);
            }
         }

         public bool Selected
         {
            get
            {
               return _Selected;
            }
            set
            {
               _Selected = value;
               RaisePropertyChanged(() => Selected);
            }
         }

         /// <summary>
         /// Starts unsupported, hidden and unselected; the Setup methods and
         /// PersistExistingFeatureStates decide the rest.
         /// </summary>
         public UHAFeature(UHAFeatureEnum featureEnum)
         {
            this._Supported = false;
            this._Visible = false;
            this._Selected = false;

            this.FeatureEnum = featureEnum;
         }
      }

      public bool InstallEnabled
      {
         get
         {
            return _InstallEnabled;
         }
         set
         {
            _InstallEnabled = value;
            RaisePropertyChanged(() => InstallEnabled);
         }
      }

      public bool CancelEnabled
      {
         get
         {
            return _CancelEnabled;
         }
         set
         {
            _CancelEnabled = value;
            RaisePropertyChanged(() => CancelEnabled);
         }
      }

      public bool ExitEnabled
      {
         get
         {
            return _ExitEnabled;
         }
         set
         {
            _ExitEnabled = value;
            RaisePropertyChanged(() => ExitEnabled);
         }
      }

      /// <summary>
      /// Raises a change only when the text differs, unlike most setters in this class.
      /// </summary>
      public string Message
      {
         get
         {
            return _Message;
         }
         set
         {
            if (this._Message != value)
            {
               _Message = value;
               RaisePropertyChanged(() => Message);
            }
         }
      }

      public bool RDSHHost
      {
         get
         {
            return _RDSHHost;
         }
         set
         {
            _RDSHHost = value;
            RaisePropertyChanged(() => RDSHHost);
         }
      }

      /// <summary>
      /// The member name is sent verbatim to the MSI as the IP protocol variable.
      /// </summary>
      public IPProtocol IPProtocolSelected
      {
         get
         {
            return _IPProtocolSelected;
         }
         set
         {
            _IPProtocolSelected = value;
            RaisePropertyChanged(() => IPProtocolSelected);
         }
      }

      public bool FIPSSelected
      {
         get
         {
            return _FIPSSelected;
         }
         set
         {
            _FIPSSelected = value;
            RaisePropertyChanged(() => FIPSSelected);
         }
      }

      public bool RDPSelected
      {
         get
         {
            return _RDPSelected;
         }
         set
         {
            _RDPSelected = value;
            RaisePropertyChanged(() => RDPSelected);
         }
      }

      public string BrokerServerName
      {
         get
         {
            return _BrokerServerName;
         }
         set
         {
            _BrokerServerName = value;
            RaisePropertyChanged(() => BrokerServerName);
         }
      }

      public bool AuthenticateAsUser
      {
         get
         {
            return _AuthenticateAsUser;
         }
         set
         {
            _AuthenticateAsUser = value;
            RaisePropertyChanged(() => AuthenticateAsUser);
         }
      }

      public string BrokerUserName
      {
         get
         {
            return _BrokerUserName;
         }
         set
         {
            _BrokerUserName = value;
            RaisePropertyChanged(() => BrokerUserName);
         }
      }

      /// <summary>
      /// Copied unchanged into the MSI variable unless AuthenticateAsUser is set.
      /// </summary>
      public string BrokerPassword
      {
         get
         {
            return _BrokerPassword;
         }
         set
         {
            _BrokerPassword = value;
            RaisePropertyChanged(() => BrokerPassword);
         }
      }

      public bool DisplayIPProtocolOption
      {
         get
         {
            return _DisplayIPProtocolOption;
         }
         set
         {
            _DisplayIPProtocolOption = value;
            RaisePropertyChanged(() => DisplayIPProtocolOption);
         }
      }

      /// <summary>
      /// Hidden during upgrades by PersistExistingFeatureStates.
      /// </summary>
      public bool DisplayFIPSOption
      {
         get
         {
            return _DisplayFIPSOption;
         }
         set
         {
            _DisplayFIPSOption = value;
            RaisePropertyChanged(() => DisplayFIPSOption);
         }
      }

      /// <summary>
      /// Raises a change only when the text differs.
      /// </summary>
      public string SilentInstallCommand
      {
         get
         {
            return _SilentInstallCommand;
         }
         set
         {
            if (this._SilentInstallCommand != value)
            {
               _SilentInstallCommand = value;
               RaisePropertyChanged(() => SilentInstallCommand);
            }
         }
      }

      /// <summary>
      /// Returns the version number in "Product.Mm.up" format (example 3.2.2).
      /// </summary>
      public String Version
      {
         get
         {
            // Three parts only; an engine version of 7.13.0.1234 shows as "7.13.0". ApplyComplete
            // appends BuildNumber to this for the registry DisplayVersion.
            return AgentBA.Model.Version.Major + "." + AgentBA.Model.Version.Minor + "." + AgentBA.Model.Version.Build;
         }
      }

      public String BuildNumber
      {
         get
         {
            return AgentBA.Model.BuildNumber;
         }
      }

      public String UILanguage
      {
         get
         {
            return AgentBA.Model.UILanguage;
         }
      }

      /// <summary>
      /// Set by the progress handlers under lock(this), and notifies on every set.
      /// </summary>
      public int Progress
      {
         get
         {
            return progress;
         }
         set
         {
            progress = value;

            RaisePropertyChanged(() => Progress);
         }
      }

      public string InstallingPackage
      {
         get
         {
            return _InstallingPackage;
         }
         set
         {
            _InstallingPackage = value;

            RaisePropertyChanged(() => InstallingPackage);
         }
      }

      public bool VC14Redist32_Installed
      {
         get
         {
            return _VC14Redist32_Installed;
         }
         set
         {
            _VC14Redist32_Installed = value;

            RaisePropertyChanged(() => VC14Redist32_Installed);
         }
      }

      public bool VC14Redist64_Installed
      {
         get
         {
            return _VC14Redist64_Installed;
         }
         set
         {
            _VC14Redist64_Installed = value;

            RaisePropertyChanged(() => VC14Redist64_Installed);
         }
      }

      public bool ViewAgentInstalled
      {
         get
         {
            return _ViewAgentInstalled;
         }
         set
         {
            _ViewAgentInstalled = value;

            RaisePropertyChanged(() => ViewAgentInstalled);
         }
      }

      public bool DEMAgentInstalled
      {
         get
         {
            return _DEMAgentInstalled;
         }
         set
         {
            _DEMAgentInstalled = value;

            RaisePropertyChanged(() => DEMAgentInstalled);
         }
      }

      public bool AVAgentInstalled
      {
         get
         {
            return _AVAgentInstalled;
         }
         set
         {
            _AVAgentInstalled = value;

            RaisePropertyChanged(() => AVAgentInstalled);
         }
      }

      public String AVAManagerIp
      {
         get
         {
            return _AVAManagerIp;
         }
         set
         {
            _AVAManagerIp = value;

            RaisePropertyChanged(() => AVAManagerIp);
         }
      }

      public String AVAManagerPort
      {
         get
         {
            return _AVAManagerPort;
         }
         set
         {
            _AVAManagerPort = value;

            RaisePropertyChanged(() => AVAManagerPort);
         }
      }

      public bool RestartEnabled
      {
         get
         {
            return _RestartEnabled;
         }
         set
         {
            _RestartEnabled = value;

            RaisePropertyChanged(() => RestartEnabled);
         }
      }

      /// <summary>
      /// Central state machine. The setter acts only when the value changes, then adjusts buttons
      /// and Message. Failed and Finish end the dispatcher outside the full UI, FinishRestart
      /// enables only restart, and Maintained disables install only; Initializing and Repair change
      /// nothing but the notification.
      /// </summary>
      public InstallState State
      {
         get
         {
            return state;
         }

         set
         {
            if (this.State != value)
            {
               state = value;

               switch (state)
               {
                  case InstallState.Present:
                     {
                        this.CancelEnabled = true;
                        this.InstallEnabled = false;
                        Message = Resources.Uninstalling;
                        break;
                     }

                  case InstallState.Absent:
                     {
                        this.InstallEnabled = true;
                        this.CancelEnabled = true;
                        Message = Resources.Installing;
                        break;
                     }

                  case InstallState.Applying:
                     {
                        this.CancelEnabled = true;
                        this.InstallEnabled = false;
                        Message = Resources.Applying;
                        break;
                     }

                  case InstallState.Cancelled:
                     {
                        Message = Resources.Cancelling;
                        break;
                     }

                  case InstallState.Failed:
                     {
                        // Outside the full UI, failure ends the dispatcher right away.
                        if (AgentBA.Model.Command.Display != Display.Full)
                        {
                           AgentBA.BootstrapperDispatcher.InvokeShutdown();
                        }
                        break;
                     }

                  case InstallState.Finish:
                     {
                        if (AgentBA.Model.Command.Display != Display.Full)
                        {
                           AgentBA.BootstrapperDispatcher.InvokeShutdown();
                        }
                        else
                        {
                           this.InstallEnabled = false;
                           this.CancelEnabled = false;
                           this.ExitEnabled = true;
                        }
                        break;
                     }

                  case InstallState.FinishRestart:
                     {
                        this.RestartEnabled = true;
                        this.InstallEnabled = false;
                        this.CancelEnabled = false;
                        this.ExitEnabled = false;
                        break;
                     }

                  case InstallState.Maintained:
                     {
                        this.InstallEnabled = false;
                        break;
                     }
               }

               RaisePropertyChanged(() => State);
            }
         }
      }

      /// <summary>
      /// Set during detection when an older or same-version bundle, or an installed ViewAgent
      /// product, is found. Nothing in this class sets it back to false.
      /// </summary>
      public bool Upgrade
      {
         get
         {
            return _Upgrade;
         }
         set
         {
            _Upgrade = value;
            RaisePropertyChanged(() => Upgrade);
         }
      }

      public bool HorizonAgentSameVersionUpgrade
      {
         get
         {
            return _HorizonAgentSameVersionUpgrade;
         }
         set
         {
            _HorizonAgentSameVersionUpgrade = value;
            RaisePropertyChanged(() => HorizonAgentSameVersionUpgrade);
         }
      }

      /// <summary>
      /// Four levels of wire format different IP protocol setting
      /// </summary>
      public enum IPProtocol
      {
         /// <summary>
         /// Parsed by member name from the registry and the command line, and sent by name to the
         /// MSI, so renaming a member changes both accepted input and MSI output.
         /// </summary>
         IPv4,
         IPv6,
         Dual4,
         Dual6
      }

      /// <summary>
      /// Change the State property to raise PropertyChange events on the UI.
      /// </summary>
      public enum InstallState
      {
         Initializing, Present, Absent, Applying, Cancelled, Repair, Finish, FinishRestart, Failed, Maintained
      }
      
      /// <summary>
      /// Each member is tied to the bundle's package ID string through PackageIDs; its numeric
      /// value is not used here.
      /// </summary>
      public enum PACKAGE_ID
      {
         NETFX4FULL,
         VC_REDIST_32,
         VC_REDIST_64,
         HAI_CORE,
         DEM_AGENT,
         AV_AGENT,
         VIEW_AGENT
      }
   }
}
