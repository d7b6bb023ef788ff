using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using BurnStandIn;
using EvteTo.Agent.Utilities;
using EvteTo.Agent.ViewModels;
using EvteTo.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace EvteTo.Agent.Tests
{
    /// <summary>
    /// A bundle run: the Burn stand-in creates the BA through the factory, then Start does what
    /// AgentBA.Run does before its first window, in Run's order (Run itself needs WPF).
    /// </summary>
    internal class Harness
    {
        public static readonly Version BundleVersion = new Version(8, 12, 0, 2201);
        public static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "evteto-agent-tests-registry");

        static Harness()
        {
            // Mono keeps HKLM in files, here in a folder of the tests' own.
            if (Directory.Exists(RegistryFolder))
            {
                Directory.Delete(RegistryFolder, true);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
            // What VDM_VC_MANAGED_AGENT=0 does; otherwise each VM check waits on WMI, which Mono lacks.
            SystemUtil.SetVMTypeToPhysicalMachine();
        }

        public BurnEngine Engine;
        public AgentBA Ba;

        public Harness(LaunchAction action, Display display, string commandLine, Restart restart = Restart.Prompt)
        {
            AgentBA.InstalledPackages.Clear();
            Engine = new BurnEngine(action, display, restart, commandLine, new Dictionary<string, object>
            {
                { "WixBundleVersion", BundleVersion },
                { "WixBundleProviderKey", "{6B3F1D2E-7C4A-4E8B-9F10-2A3B4C5D6E7F}" },
                { "WixBundleOriginalSource", Path.Combine(Path.GetTempPath(), "EvteTo-Horizon-Agent-x64.exe") },
                { "WixBundleLog", Path.Combine(Path.GetTempPath(), "EvteTo_Horizon_Agent.log") },
                { "UserUILanguageID", 1033L },
                { "BuildNumber", "2201" },
                { "HAIArchitecture", "x64" },
                // as Burn sets it on 64-bit Windows, with its trailing backslash
                { "ProgramFiles6432Folder", @"C:\Program Files\" },
            });
            Ba = (AgentBA)Engine.Application;
        }

        public static Model Model { get { return AgentBA.Model; } }
        public static InstallViewModel ViewModel { get { return AgentBA.InstallViewModel; } }
        public static bool RunEnded { get { return AgentBA.BootstrapperDispatcher.HasShutdownStarted; } }

        /// <summary>
        /// Run's steps up to its first window: model, view model, culture, detect; then, past the
        /// checks, Windows Update paused and, without the full UI, the command's action planned.
        /// </summary>
        public Harness Start(bool plan = true)
        {
            AgentBA.engine = Ba.Engine;
            LogUtil.SetEngine(AgentBA.engine);
            SetStatic("BootstrapperDispatcher", NewDispatcher());
            SetStatic("Model", new Model(Ba));
            Assert(!(UpdatetoolUtil.IsInstallLaunchedByUpdatetool() && UpdatetoolUtil.IsNewerUpdatetoolNeeded()));
            SetStatic("InstallViewModel", new InstallViewModel(Model));
            SetStatic("Culture", new CultureInfo(Convert.ToInt32(Model.UILanguage)));
            Properties.Resources.Culture = AgentBA.Culture;

            Ba.Engine.Detect();
            Assert(ViewModel.DetectPhaseComplete);
            if (Invoke<bool>("IgnorePendingReboots"))
            {
                Model.MsiVariable_SkipWindowsUpdateCheck = "1";
            }
            new WindowsUpdateUtil().DisableWindowsUpdate();

            if (plan && Model.Command.Display != Display.Full)
            {
                Model.PlanAction(Model.Bootstrapper.Command.Action);
            }
            return this;
        }

        /// <summary>
        /// What WMI would answer for the machine's type (SystemUtil's VM_TYPE name); Mono has no WMI.
        /// </summary>
        public static void SetVMType(string vmType)
        {
            FieldInfo field = typeof(SystemUtil).GetField("_vmType", BindingFlags.Static | BindingFlags.NonPublic);
            field.SetValue(null, Enum.Parse(field.FieldType, vmType));
        }

        public static string ReadLocalMachine(string key, string name)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return registryKey?.GetValue(name)?.ToString();
            }
        }

        public static void WriteLocalMachine(string key, string name, object value)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value);
            }
        }

        /// <summary>A private method of AgentBA, such as GetExitCode.</summary>
        public T Invoke<T>(string method)
        {
            return (T)typeof(AgentBA).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Ba, null);
        }

        private static void Assert(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException("the run did not reach its first window");
            }
        }

        private static void SetStatic(string property, object value)
        {
            typeof(AgentBA).GetProperty(property).SetValue(null, value);
        }

        /// <summary>A dispatcher of its own for each run, since a shut-down one stays so.</summary>
        private static Dispatcher NewDispatcher()
        {
            Dispatcher dispatcher = null;
            Thread thread = new Thread(() => dispatcher = Dispatcher.CurrentDispatcher);
            thread.Start();
            thread.Join();
            return dispatcher;
        }
    }
}
