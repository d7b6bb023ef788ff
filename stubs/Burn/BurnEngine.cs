// Stand-in for the WiX v3 Burn engine, the host program that loads a bootstrapper application. It
// is not Burn and installs nothing: it keeps the bundle's variables and log, creates the
// bootstrapper application through BootstrapperCore's factory and its config as Burn's managed
// host does, and raises the application's detect, plan and apply callbacks for the packages and
// features of BootstrapperApplicationData.xml, with the installed states, related bundles and
// package outcomes that its user sets. Members that nothing calls throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    public class RelatedBundle
    {
        public string Id;
        public Version Version;
        public RelationType Relation = RelationType.Upgrade;
    }

    public class BurnEngine : IBootstrapperEngine
    {
        private const int S_OK = 0;
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int ERROR_INSTALL_USEREXIT = 1602;

        private static readonly XNamespace DataNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly List<string> packages;
        private readonly Dictionary<string, List<string>> features;
        private LaunchAction plannedAction;

        /// <summary>String, long or Version values by name.</summary>
        public readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
        public readonly List<string> LogLines = new List<string>();

        // The machine as detection finds it.
        public bool Installed;
        public readonly Dictionary<string, PackageState> PackageStates;
        public readonly List<RelatedBundle> RelatedBundles = new List<RelatedBundle>();
        /// <summary>Win32 exit codes of packages that fail when they execute.</summary>
        public readonly Dictionary<string, int> PackageExitCodes = new Dictionary<string, int>();
        public readonly HashSet<string> RestartingPackages = new HashSet<string>();

        // What the application answered and what came of it.
        public readonly Dictionary<string, RequestState> PlannedPackages = new Dictionary<string, RequestState>();
        /// <summary>Keyed "package/feature".</summary>
        public readonly Dictionary<string, FeatureState> PlannedFeatures = new Dictionary<string, FeatureState>();
        public readonly Dictionary<string, RequestState> PlannedRelatedBundles = new Dictionary<string, RequestState>();
        public readonly List<string> ExecutedPackages = new List<string>();
        public int? PlanStatus;
        public int? ApplyStatus;
        public int? ExitCode;
        public Result? ShutdownResult;

        public BootstrapperApplication Application { get; private set; }

        private IBootstrapperApplication Callbacks
        {
            get { return Application; }
        }

        /// <summary>
        /// Reads the bundle's packages from BootstrapperApplicationData.xml beside this assembly,
        /// sets the variables and creates the application for the launch command.
        /// </summary>
        public BurnEngine(LaunchAction action, Display display, Restart restart, string commandLine, IDictionary<string, object> variables)
        {
            string dataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BootstrapperApplicationData.xml");
            XElement data = XDocument.Load(dataPath).Root;
            packages = data.Elements(DataNamespace + "WixPackageProperties").Select(p => (string)p.Attribute("Package")).ToList();
            features = packages.ToDictionary(p => p, p => data.Elements(DataNamespace + "WixPackageFeatureInfo")
                .Where(f => (string)f.Attribute("Package") == p).Select(f => (string)f.Attribute("Feature")).ToList());
            PackageStates = packages.ToDictionary(p => p, p => PackageState.Absent);

            foreach (KeyValuePair<string, object> variable in variables)
            {
                Variables[variable.Key] = variable.Value;
            }

            Command command = CreateCommand(action, display, restart, commandLine);
            Application = (BootstrapperApplication)new BootstrapperApplicationFactory().Create(this, ref command);
        }

        /// <summary>
        /// Command has only private fields, which Burn's native host fills by marshalling.
        /// </summary>
        private static Command CreateCommand(LaunchAction action, Display display, Restart restart, string commandLine)
        {
            object command = new Command();
            SetField(command, "action", action);
            SetField(command, "display", display);
            SetField(command, "restart", restart);
            SetField(command, "wzCommandLine", commandLine);
            return (Command)command;
        }

        private static void SetField(object target, string name, object value)
        {
            typeof(Command).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static int HResultFromWin32(int error)
        {
            return unchecked((int)0x80070000) | error;
        }

        /// <summary>
        /// Raises every detect callback and OnDetectComplete before it returns, on the caller's
        /// thread, whereas Burn queues the request and calls back later on its engine thread; it
        /// also raises no OnDetectMsiFeature, which Burn raises for the features of MSI packages.
        /// </summary>
        public void Detect(IntPtr hwndParent)
        {
            Callbacks.OnDetectComplete(DetectBundle());
        }

        private int DetectBundle()
        {
            if (Callbacks.OnDetectBegin(Installed, packages.Count) == Result.Cancel)
            {
                return HResultFromWin32(ERROR_INSTALL_USEREXIT);
            }

            Version bundleVersion = (Version)Variables["WixBundleVersion"];
            foreach (RelatedBundle bundle in RelatedBundles)
            {
                RelatedOperation operation = bundle.Version < bundleVersion ? RelatedOperation.MajorUpgrade
                    : bundle.Version > bundleVersion ? RelatedOperation.Downgrade : RelatedOperation.None;
                if (Callbacks.OnDetectRelatedBundle(bundle.Id, bundle.Relation, "", true, Engine.VersionToLong(bundle.Version), operation) == Result.Cancel)
                {
                    return HResultFromWin32(ERROR_INSTALL_USEREXIT);
                }
            }

            foreach (string package in packages)
            {
                if (Callbacks.OnDetectPackageBegin(package) == Result.Cancel)
                {
                    return HResultFromWin32(ERROR_INSTALL_USEREXIT);
                }
                Callbacks.OnDetectPackageComplete(package, S_OK, PackageStates[package]);
            }
            return S_OK;
        }

        /// <summary>
        /// Completes synchronously like Detect, whereas Burn returns at once and plans on its
        /// engine thread.
        /// </summary>
        public void Plan(LaunchAction action)
        {
            plannedAction = action;
            PlannedPackages.Clear();
            PlannedFeatures.Clear();
            PlannedRelatedBundles.Clear();
            PlanStatus = PlanBundle(action);
            Callbacks.OnPlanComplete(PlanStatus.Value);
        }

        private int PlanBundle(LaunchAction action)
        {
            if (Callbacks.OnPlanBegin(packages.Count) == Result.Cancel)
            {
                return HResultFromWin32(ERROR_INSTALL_USEREXIT);
            }

            foreach (RelatedBundle bundle in RelatedBundles)
            {
                RequestState bundleState = RequestState.None;
                if (Callbacks.OnPlanRelatedBundle(bundle.Id, ref bundleState) == Result.Cancel)
                {
                    return HResultFromWin32(ERROR_INSTALL_USEREXIT);
                }
                PlannedRelatedBundles[bundle.Id] = bundleState;
            }

            foreach (string package in packages)
            {
                RequestState request = action == LaunchAction.Uninstall ? RequestState.Absent
                    : action == LaunchAction.Repair ? RequestState.Repair
                    : action == LaunchAction.Install || action == LaunchAction.Modify ? RequestState.Present : RequestState.None;
                if (Callbacks.OnPlanPackageBegin(package, ref request) == Result.Cancel)
                {
                    return HResultFromWin32(ERROR_INSTALL_USEREXIT);
                }
                PlannedPackages[package] = request;

                foreach (string feature in features[package])
                {
                    FeatureState featureState = action == LaunchAction.Uninstall ? FeatureState.Absent : FeatureState.Local;
                    if (Callbacks.OnPlanMsiFeature(package, feature, ref featureState) == Result.Cancel)
                    {
                        return HResultFromWin32(ERROR_INSTALL_USEREXIT);
                    }
                    PlannedFeatures[package + "/" + feature] = featureState;
                }
                // Both the execute and the rollback action are passed as ActionState.None, whereas
                // Burn reports the actions it computed from the package's state and the request.
                Callbacks.OnPlanPackageComplete(package, S_OK, PackageStates[package], request, ActionState.None, ActionState.None);
            }
            return S_OK;
        }

        /// <summary>
        /// Whether the planned request changes the package: it is installed, removed or repaired.
        /// </summary>
        private bool IsExecuted(string package)
        {
            bool present = PackageStates[package] == PackageState.Present;
            switch (PlannedPackages[package])
            {
                case RequestState.Present:
                    return !present;
                case RequestState.Absent:
                case RequestState.ForceAbsent:
                case RequestState.Repair:
                    return present;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the whole apply before returning and ignores hwndParent, whereas Burn applies on
        /// its engine thread and uses the window as the owner of its elevation prompt.
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            ApplyRestart restart = ApplyRestart.None;
            ApplyStatus = ApplyPlan(ref restart);
            Callbacks.OnApplyComplete(ApplyStatus.Value, restart);
        }

        private int ApplyPlan(ref ApplyRestart restart)
        {
            ExecutedPackages.Clear();
            if (Callbacks.OnApplyBegin() == Result.Cancel)
            {
                return HResultFromWin32(ERROR_INSTALL_USEREXIT);
            }
            Callbacks.OnApplyPhaseCount(2);

            List<string> planned = packages.Where(IsExecuted).ToList();
            List<string> cached = planned.Where(p => PlannedPackages[p] != RequestState.Absent).ToList();
            for (int i = 0; i < cached.Count; i++)
            {
                // Each package gets a single cache progress call with a progress and total of 1,
                // instead of the byte counts Burn reports while acquiring payloads.
                if (Callbacks.OnCacheAcquireProgress(cached[i], cached[i], 1, 1, 100 * (i + 1) / cached.Count) == Result.Cancel)
                {
                    return HResultFromWin32(ERROR_INSTALL_USEREXIT);
                }
            }
            Callbacks.OnCacheComplete(S_OK);

            int status = Callbacks.OnExecuteBegin(planned.Count) == Result.Cancel ? HResultFromWin32(ERROR_INSTALL_USEREXIT) : S_OK;
            foreach (string package in planned)
            {
                if (status != S_OK || Callbacks.OnExecutePackageBegin(package, true) == Result.Cancel)
                {
                    status = HResultFromWin32(ERROR_INSTALL_USEREXIT);
                    break;
                }
                bool cancelled = Callbacks.OnExecuteProgress(package, 100, 100 * (ExecutedPackages.Count + 1) / planned.Count) == Result.Cancel;

                int exitCode;
                int packageStatus = PackageExitCodes.TryGetValue(package, out exitCode) ? HResultFromWin32(exitCode) : S_OK;
                ApplyRestart packageRestart = RestartingPackages.Contains(package) ? ApplyRestart.RestartRequired : ApplyRestart.None;
                cancelled |= Callbacks.OnExecutePackageComplete(package, packageStatus, packageRestart, 0) == Result.Cancel;
                ExecutedPackages.Add(package);
                if (packageStatus != S_OK)
                {
                    status = packageStatus;
                    break;
                }
                if (packageRestart == ApplyRestart.RestartRequired)
                {
                    restart = packageRestart;
                }
                if (cancelled)
                {
                    status = HResultFromWin32(ERROR_INSTALL_USEREXIT);
                }
            }

            if (status != S_OK)
            {
                // roll back what was begun, the failed package too, in reverse
                foreach (string package in Enumerable.Reverse(ExecutedPackages).ToList())
                {
                    Callbacks.OnExecutePackageBegin(package, false);
                    Callbacks.OnExecutePackageComplete(package, S_OK, ApplyRestart.None, 0);
                }
                ExecutedPackages.Clear();
                restart = ApplyRestart.None;
            }
            else
            {
                foreach (string package in ExecutedPackages)
                {
                    PackageStates[package] = PlannedPackages[package] == RequestState.Absent ? PackageState.Absent : PackageState.Present;
                }
                RelatedBundles.RemoveAll(b => PlannedRelatedBundles[b.Id] == RequestState.Absent);
                Installed = plannedAction != LaunchAction.Uninstall;
            }
            Callbacks.OnExecuteComplete(status);
            return status;
        }

        /// <summary>
        /// Calls OnShutdown at once and only records the exit code, whereas Burn queues the quit
        /// and then ends the process with this code.
        /// </summary>
        public void Quit(int dwExitCode)
        {
            ExitCode = dwExitCode;
            ShutdownResult = Callbacks.OnShutdown();
        }

        /// <summary>
        /// Keeps every message in LogLines whatever its level, whereas Burn writes messages to the
        /// bundle's log file.
        /// </summary>
        public void Log(LogLevel level, string wzMessage)
        {
            LogLines.Add(wzMessage);
        }

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = packages.Count;
        }

        /// <summary>
        /// Answers E_MOREDATA with the size needed, terminator included, when the buffer is short.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value;
            if (!Variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }

            string text = value.ToString();
            if (wzValue == IntPtr.Zero || pcchValue < text.Length + 1)
            {
                pcchValue = text.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((text + "\0").ToCharArray(), 0, wzValue, text.Length + 1);
            pcchValue = text.Length;
            return S_OK;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            if (wzValue == IntPtr.Zero)
            {
                Variables.Remove(wzVariable);
            }
            else
            {
                Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
            }
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            object value;
            pllValue = 0;
            if (!Variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            pllValue = Convert.ToInt64(value);
            return S_OK;
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            Variables[wzVariable] = llValue;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            object value;
            pqwValue = 0;
            if (!Variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            pqwValue = Engine.VersionToLong(value as Version ?? new Version(value.ToString()));
            return S_OK;
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            Variables[wzVariable] = Engine.LongToVersion(qwValue);
        }

        /// <summary>
        /// Answers Ok and sends nothing, unlike Burn, which passes the progress on to the parent
        /// bundle when it runs embedded.
        /// </summary>
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            pnResult = (int)Result.Ok;
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void CloseSplashScreen() { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }
    }
}
