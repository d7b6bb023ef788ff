/*
 * Runs a custom WiX Burn bootstrapper front end. It publishes the engine, model and view model
 * through static members, runs detection, then walks an ordered chain of prerequisite checks in
 * which the first failing check picks the single error message. With a passive or full display it
 * shows a main window plus error or retry dialogs, while quiet runs plan the command-line action
 * at once. Control then stays in the dispatcher loop until something shuts it down. After that the
 * exit code is derived, installed products are logged, logs are copied and the engine is told to
 * quit. Every early return and the catch path also end with engine.Quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using EvteTo.Agent.Utilities;
using EvteTo.Agent.ViewModels;
using EvteTo.Agent.Views;
using EvteTo.Models;

[assembly: BootstrapperApplication(typeof(EvteTo.Agent.AgentBA))]

namespace EvteTo.Agent
{
    /// <summary>
    /// Statics here are assigned inside Run and read elsewhere, so each one is only usable after
    /// Run has reached its assignment.
    /// </summary>
    internal class AgentBA : BootstrapperApplication
    {
        /// <summary>
        /// Process name checked by the retry loop; while a process with this name runs, the install
        /// waits until the user ignores, cancels or the process ends.
        /// </summary>
        private const string ClientProcessName = "evteto-view";

        /// <summary>
        /// Holds the named single-instance mutex for the life of the process; it is created only
        /// after the help and layout exits, so those runs never take it.
        /// </summary>
        public static System.Threading.Mutex Mutex { get; private set; }
        public static Engine engine;
        /// <summary>
        /// Package ids gathered outside this class; LogInstalledProducts matches them against the
        /// bundle's package list.
        /// </summary>
        public static List<string> InstalledPackages = new List<string>();
        #region Properties
        public static Dispatcher BootstrapperDispatcher { get; private set; }
        
        public static Model Model { get; private set; }
        
        public static InstallViewModel InstallViewModel { get; private set; }

        /// <summary>
        /// Culture used for resource strings; it falls back to LCID 1033 when the configured
        /// language cannot be built.
        /// </summary>
        public static CultureInfo Culture { get; private set; }

        private readonly int ERROR_SUCCESS = 0;
        /// <summary>
        /// Reported instead of success when a restart is needed but not planned; see GetExitCode.
        /// </summary>
        private readonly int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;  

        #endregion
        
        /// <summary>
        /// True only when the bundle variable is exactly "1"; a null value or other text such as
        /// "true" gives false, because the static string.Equals is ordinal and accepts null.
        /// </summary>
        private bool IgnorePendingReboots()
        {
            return string.Equals(Model.GetBurnVariable("IGNORE_PENDING_REBOOTS"), "1");
        }

        /// <summary>
        /// Accepts a major version above 6, plus version 6.3 only on a server OS; for example 10.0
        /// passes, 6.3 on a client OS fails, and 6.1 fails either way.
        /// </summary>
        private bool IsSupportedOS()
        {
            bool returnValue = false; 

            SystemUtil.IsServerOS(); 
            
            if (Environment.OSVersion.Version.Major > 6)
            {
               returnValue = true; 
            }   

            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 3 && SystemUtil.IsServerOS())
            {
                returnValue = true; 
            }         

            return returnValue; 
        }              

        #region Methods
        /// <summary>
        /// Order matters here: the engine must be stored before logging starts, the model built
        /// before the view model, and the resource culture set before any error text is read.
        /// </summary>
        protected override void Run()
        {
            // Created outside the try so the catch can restore Windows Update settings even when a
            // failure happens after DisableWindowsUpdate.
            WindowsUpdateUtil windowsUpdateUtil = new WindowsUpdateUtil();
            try
            {
                // Make the engine and other bits available statically.
                engine = this.Engine;
                // Init the logging now that the engine is assigned.
                LogUtil.SetEngine(engine);
                LogUtil.Log("Launching custom EvteTo UX");

                // Captures this thread's dispatcher; every later InvokeShutdown call and the
                // Dispatcher.Run loop below refer to this one.
                BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

                Model = new Model(this);


                // When the update tool launched the bundle and a newer tool is needed, the
                // redistributables and tool are installed first, then the run fails with 1603 so
                // the tool reboots and retries; no detection, mutex or UI happens on this path.
                if (UpdatetoolUtil.IsInstallLaunchedByUpdatetool() && UpdatetoolUtil.IsNewerUpdatetoolNeeded())
                {
                    InstallUtil.InstallVCRedists();
                    UpdatetoolUtil.InstallUpdatetoolMSI();
                    LogUtil.Log("Exiting early with an error so the updatetool will reboot and retry");
                    this.CopyLogs();
                    engine.Quit(1603);
                    return;
                }

                InstallViewModel = new InstallViewModel(Model);

                try 
                {
                    // UILanguage holds a numeric LCID as text, e.g. "1033" becomes 1033 and the
                    // English (United States) culture; any conversion or culture failure falls
                    // back to 1033 and writes it back to the model so both agree.
                    Culture = new CultureInfo(Convert.ToInt32(Model.UILanguage));
                }
                catch (Exception ex)
                {
                    LogUtil.Log("WARNING: Unable to find language/culture: " + ex.ToString());
                    Model.UILanguage = "1033";
                    Culture = new CultureInfo(1033);
                }
                
                // Set before any error string is read below, so messages come out in the chosen
                // culture.
                Properties.Resources.Culture = Culture;
                
                

                // Starts detection; the loop below depends on InstallViewModel.DetectPhaseComplete
                // being set elsewhere and polls it every 500 ms with no timeout.
                this.Engine.Detect();

                // Wait for the detect phase to complete.  We do this to make sure the install state is correct.
                while (!InstallViewModel.DetectPhaseComplete)
                {
                    Thread.Sleep(500);
                }

                // IF help text requested, display help text UI, don't present other UI
                if (Model.Command.Action == LaunchAction.Help)
                {
                    // Help shows only the usage dialog modally, then stops the dispatcher and
                    // exits with 0 without running any checks.
                    UsageWindow usageWindow = new UsageWindow();
                    usageWindow.ShowDialog();
                    BootstrapperDispatcher.InvokeShutdown();
                    LogUtil.Log("Help text displayed, exiting...");
                    engine.Quit(0);
                    return;
                }
                
                // IF we are extracting the files with /layout then exit out - we've done our job
                if (InstallViewModel.Extracting)
                {
                    LogUtil.Log("Install mode 'extracting', exiting...");
                    // Layout runs exit before the mutex is created, so they neither block nor are
                    // blocked by another instance.
                    engine.Quit(0);
                    return;
                }

                // At this point we are not extracting, set up the mutex.                 
                bool isRunning;
                // Requests initial ownership of a named mutex; the out value is true only when
                // this call created it, so isRunning false means the name already existed.
                Mutex = new Mutex(true, "3D5FEB38-B5A8-49AC-A669-FAFA7E01A6B1", out isRunning);

                if (IgnorePendingReboots())
                {
                    // Passes the choice to ignore reboots on to the MSI packages through a model
                    // variable.
                    Model.MsiVariable_SkipWindowsUpdateCheck = "1";
                }

                // The else-if chain below sets at most one message, and the earlier branch wins;
                // for example an architecture mismatch hides a pending-reboot problem.
                string errorMessage = null;
                // Set only by the system-reboot branch; it is used later to choose exit code 1618
                // for unattended upgrades.
                bool rebootPending = false;

                // HAIArchitecture must match the OS bitness: x86 on a 64-bit OS and x64 on a
                // 32-bit OS are both refused, and any other value passes this check.
                if (Model.HAIArchitecture == "x86" && Environment.Is64BitOperatingSystem)
                {
                    // We are about to attempt to 32 bit install on 64 bit operating system.  Bail out.
                    errorMessage = Properties.Resources.Error_32bitOSRequired;
                }
                else if (Model.HAIArchitecture == "x64" && !Environment.Is64BitOperatingSystem)
                {
                    // We are about to attempt to 64 bit install on 32 bit operating system.  Bail out.
                    errorMessage = Properties.Resources.Error_64bitOSRequired;
                }
                else if (!IsSupportedOS())
                {
                    errorMessage = Properties.Resources.Error_UnsupportedOS;
                }
                else if (!isRunning)
                {
                    // An existing instance is tolerated only for Uninstall and Repair, which the
                    // log treats as an upgrade step or its rollback; every other action gets the
                    // multiple-instance error.
                    switch (Model.Command.Action)
                    {
                        case LaunchAction.Uninstall:
                            LogUtil.Log("Executing as a part of an upgrade");
                            break;

                        case LaunchAction.Repair:
                            LogUtil.Log("Executing as a part of an upgrade-rollback");
                            break;

                        default:
                            // this is an edge case where Burn isn't aware of other ways to tell that EvteTo view is installed.
                            errorMessage = Properties.Resources.MultipleInstancesRunning;
                            break;
                    }
                } 
                else if (InstallViewModel.bundleDowngrade)
                {
                    // A bundle-level downgrade uses the generic message; the package branch below
                    // picks a package-specific one.
                    errorMessage = Properties.Resources.DowngradeMessage;
                }
                else if (InstallViewModel.packageDowngrade)
                {
                    // Maps the downgraded package id to its own message; an unlisted id or a null
                    // id falls back to the generic downgrade text.
                    if (InstallViewModel.downgradedPackage != null)
                    {
                        switch (InstallViewModel.downgradedPackage)
                        {
                            case InstallViewModel.PACKAGE_ID.AV_AGENT:
                                {
                                    errorMessage = Properties.Resources.DowngradeMessage_AV;
                                    break;
                                }
                            case InstallViewModel.PACKAGE_ID.DEM_AGENT:
                                {
                                    errorMessage = Properties.Resources.DowngradeMessage_DEM;
                                    break;
                                }
                            case InstallViewModel.PACKAGE_ID.HAI_CORE:
                                {
                                    errorMessage = Properties.Resources.DowngradeMessage_HAI_Core;
                                    break;
                                }
                            case InstallViewModel.PACKAGE_ID.VIEW_AGENT:
                                {
                                    errorMessage = Properties.Resources.DowngradeMessage_View;
                                    break;
                                }
                            default:
                                errorMessage = Properties.Resources.DowngradeMessage;
                                break;
                        }
                    }
                    else
                    {
                        errorMessage = Properties.Resources.DowngradeMessage; // In case we can't determine which package was downgraded.
                    }
                }
                else if (InstallViewModel.ErrorDetectingVMType)
                {
                    errorMessage = Properties.Resources.Error_ExceptionDeterminingVMType;
                }
                else if (InstallViewModel.State == InstallViewModel.InstallState.Failed)
                {
                    // After a failed detection, the change actions Uninstall, Modify and Repair
                    // report an invalid change, while Install and any other action report an
                    // unknown error.
                    switch (Model.Command.Action)
                    {
                        case LaunchAction.Uninstall:
                        case LaunchAction.Modify:
                        case LaunchAction.Repair:
                            errorMessage = Properties.Resources.InvalidChange;
                            break;

                        default:
                            errorMessage = Properties.Resources.UnknownError;
                            break;
                    }
                }
                else if (SystemUtil.IsClientSessionActive())
                {
                    // Refuses while a client session is active; the next two branches also refuse
                    // when the legacy client or the connection server is installed.
                    errorMessage = Properties.Resources.ClientRunningMessage;
                }
                else if (InstallUtil.IsLegacyClientInstalled())
                {
                    errorMessage = Properties.Resources.WSWCInstalled;
                }
                else if (InstallUtil.IsConnectionServerInstalled())
                {
                    errorMessage = Properties.Resources.BrokerInstalled;
                }
                else if (WindowsUpdateUtil.IsWindowsUpdateAndRestartPending() && !IgnorePendingReboots())
                {
                    // A pending Windows Update restart blocks the install unless reboots are
                    // ignored.
                    errorMessage = Properties.Resources.UpdateAndRestartPendingMessage;
                }
                else if (SystemUtil.IsSystemRebootRequired() &&
                         InstallViewModel.State != InstallViewModel.InstallState.Present
                         && InstallViewModel.State != InstallViewModel.InstallState.Maintained && !IgnorePendingReboots())
                {
                    // A general pending reboot blocks only when State is neither Present nor
                    // Maintained and reboots are not ignored; this is the only branch that sets
                    // rebootPending.
                    errorMessage = Properties.Resources.CheckRebootMessage;
                    rebootPending = true;
                }
                else if(!SystemUtil.IsServerOS() && Environment.OSVersion.Version.Major == 6)
                {
                    errorMessage = Properties.Resources.Error_Windows7Unsupported;
                }
                else if (InstallViewModel.UHAFeatures[InstallViewModel.UHAFeatureEnum.PerfTracker].Selected && !InstallUtil.IsDotnetFrameworkVersionInstalled(InstallViewModel.DOTNETVERSION_462))
                {
                    // With PerfTracker selected and the checked .NET Framework version missing,
                    // only non-Full runs fail here, and only when MsiVariable_IgnoreDotNetCheck is
                    // not "1"; a Full display leaves errorMessage null at this point.
                    if (Model.Command.Display != Display.Full && Model.MsiVariable_IgnoreDotNetCheck != "1")
                    {
                        errorMessage = Properties.Resources.RequiredDotNetVersionNotInstalledMessage;
                    }
                }

                // create the UI only if we are not doing a quiet/silent install
                if (Model.Command.Display == Display.Passive || Model.Command.Display == Display.Full)
                {
                    // Passive and Full displays get a window; quiet runs go straight to the
                    // Windows Update check in the else branch.
                    LogUtil.Log("Creating the UI");
                    MainWindow theWindow = new MainWindow();
                    Model.SetWindowHandle(theWindow);
                    theWindow.Show();
                    // A value of "0" only raises a warning box; the install continues once it is
                    // dismissed.
                    if (Model.MsiVariable_VdmInstallerChecks == "0")
                    {
                        System.Windows.MessageBox.Show("You are installing EvteTo Horizon View Agent with some of the installer checks disabled. This is not recommended and will result in an unsupported installation, please cancel and re-run the installer with checks enabled.", "Warning");
                    }

                    // With an error, the dialog is shown modally and the retry checks are skipped;
                    // errorMessage stays set, so the run exits with 1603 after the dialog closes.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        var errorWindow = new ErrorWindow(errorMessage);
                        errorWindow.ShowDialog();
                    }
                    else
                    {
                        // Checks the client process again after each dialog: Cancel turns it into
                        // an error, Ignore continues despite it, and any other result loops and
                        // checks again.
                        while (Process.GetProcessesByName(ClientProcessName).Length > 0)
                        {
                            var clientRunningWindow = new RetryWindow(Properties.Resources.ClientProcessRunning);
                            clientRunningWindow.ShowDialog();
                            if (DialogResult.Cancel == clientRunningWindow.result)
                            {
                                errorMessage = Properties.Resources.ClientProcessRunning;
                                break;
                            }

                            if (DialogResult.Ignore == clientRunningWindow.result)
                            {
                                break;
                            }
                        }

                        bool windowsUpdateInProgress = WindowsUpdateUtil.IsWindowsUpdateInProgress();
                        // This loop has no Ignore path; it repeats until the update is no longer
                        // in progress or the user cancels, which becomes an error.
                        while (windowsUpdateInProgress)
                        {
                            var windowsUpdateWindow =
                                new RetryWindow(Properties.Resources.WindowsUpdateUnderProgress, true);
                            windowsUpdateWindow.ShowDialog();
                            if (DialogResult.Cancel == windowsUpdateWindow.result)
                            {
                                errorMessage = Properties.Resources.WindowsUpdateUnderProgress;
                                break;
                            }

                            windowsUpdateInProgress = WindowsUpdateUtil.IsWindowsUpdateInProgress();
                        }
                    }
                }
                else if (WindowsUpdateUtil.IsWindowsUpdateInProgress())
                {
                    // Quiet runs cannot ask the user, so an update in progress fails at once.
                    errorMessage = Properties.Resources.WindowsUpdateUnderProgress;
                }

                //Upgrades run with /qn, so if we exit early and they retry, the command line is the same and it won't retry. 
                // So, catch that upgrade case and return a unique error code.
                if (Model.Command.Display != Display.Full && InstallViewModel.Upgrade && rebootPending)
                {
                    // This check comes before the generic error exit, so a non-Full upgrade
                    // blocked only by a pending reboot exits with 1618 instead of 1603.
                    LogUtil.Log("ERROR: A reboot is pending before this installer can be executed. " +
                                "In order to allow retries for our auto update tools we're switching the return value " +
                                "to ERROR_INSTALL_ALREADY_RUNNING.");
                    BootstrapperDispatcher.InvokeShutdown();
                    engine.Quit(1618);
                    return;
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    // Any message from the checks or the retry dialogs ends the run with 1603
                    // after the dispatcher is shut down.
                    LogUtil.Log("ERROR: " + errorMessage);
                    // There's a problem with the user's system, so don't let them install.
                    BootstrapperDispatcher.InvokeShutdown();
                    engine.Quit(1603);
                    return;
                }
                              
                // Windows Update is turned off only after all checks pass, and is turned back on
                // after the dispatcher loop ends or in the catch.
                windowsUpdateUtil.DisableWindowsUpdate();

                if (Model.Command.Display != Display.Full)
                {   
                    // Get the action to execute
                    LaunchAction action = Model.Bootstrapper.Command.Action;
                    LogUtil.Log("Invoking plan in non-interactive mode for " + action);
                    // Non-Full displays plan the command-line action immediately; in Full display
                    // nothing is planned inside Run.
                    Model.PlanAction(action);
                }

                // Runs the message loop until the dispatcher is shut down
                Dispatcher.Run();
                
                windowsUpdateUtil.RestoreWindowsUpdate();

                // Computed only after the dispatcher loop ends; see GetExitCode.
                int returnCode = this.GetExitCode();
                LogUtil.Log(String.Format("Install finished. Return code {0}", returnCode));

                LogInstalledProducts();
                CopyLogs();
                engine.Quit(returnCode);
            }
            catch (Exception ex)
            {
                // Any exception in Run is logged, Windows Update settings are restored, logs are
                // copied, and the engine quits with 1603.
                LogUtil.Log(String.Format("ERROR: {0}", ex));
                windowsUpdateUtil.RestoreWindowsUpdate();
                CopyLogs();
                engine.Quit(1603);
            }
        }

        /// <summary>
        /// Turns a success into 3010 when a restart is required but no reboot was planned. For
        /// example, FinalResult 0 with RestartRequired true and no planned reboot gives 3010, while
        /// a nonzero FinalResult such as 1603 is returned unchanged.
        /// </summary>
        private int GetExitCode()
        {
            if (Model.FinalResult == ERROR_SUCCESS && InstallViewModel.RestartRequired && !InstallViewModel.IsRebootPlanned())
            {
                return ERROR_SUCCESS_REBOOT_REQUIRED;
            }
            return Model.FinalResult;
        }

        private void LogInstalledProducts()
        {
            // An empty list logs nothing, not even the header.
            if (InstalledPackages.Count == 0)
            {
                return;
            }

            LogUtil.Log("=== Installed Products Summary ===");
            // Walks the bundle's package metadata, so products are logged in bundle order and ids
            // absent from that data are never printed.
            foreach (var package in Model.BAData.Data.Packages)
            {
                if (InstalledPackages.Contains(package.Id))
                {
                    LogUtil.Log("Product installed: " + package.DisplayName + " (v" + package.Version + ")");
                }
            }
        }

        /// <summary>
        /// Copies the bundle logs and the installer log into a fixed ProgramData folder; each
        /// failure is caught and logged as a warning and does not propagate to the caller.
        /// </summary>
        private void CopyLogs()
        {
            // create folder if it doesn't exist
            var logFolder = @"C:\ProgramData\EvteTo\logs";
            LogUtil.Log("Copying log files to " + logFolder);
            if (!Directory.Exists(logFolder))
            {
                try 
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch (Exception ex) 
                {
                    LogUtil.Log(String.Format("WARNING: {0}", ex.ToString()));
                    // If the folder cannot be created, nothing is copied.
                    return;
                }                
             }

            // Get the logs from the bundle
            string burnLog = engine.StringVariables["WixBundleLog"];
            // If the bundle log file is missing, the installer log is skipped too, because its
            // copy sits inside this block.
            if (File.Exists(burnLog))
            {
                try
                {
                    // copy bundle logs to the log folder
                    string extensionlessName = Path.GetFileNameWithoutExtension(burnLog);
                    // Matches every top-level file starting with the bundle log's base name, so
                    // package logs sharing that prefix are included; for "Setup_01.log" the
                    // pattern "Setup_01*.log" also picks "Setup_01_000_Pkg.log".
                    foreach (string file in Directory.GetFiles(Path.GetDirectoryName(burnLog), String.Concat(extensionlessName, "*.log"), SearchOption.TopDirectoryOnly))
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        string targetLogFileName = Path.Combine(logFolder, fileInfo.Name);
                        // Existing copies are kept rather than overwritten.
                        if (File.Exists(targetLogFileName))
                        {
                            LogUtil.Log("File exists, not overwriting " + targetLogFileName);
                        }
                        else
                        {
                            fileInfo.CopyTo(targetLogFileName);
                        }                        
                    }

                    // copy installer logs to the log folder
                    string installerLogs = "vminst.log";
                    FileInfo installerLog = null;
                    string tempPath = Path.GetTempPath();
                    // Looks for the installer log in the temp folder first, then in its parent.
                    if (File.Exists(Path.Combine(tempPath, installerLogs)))
                    {
                        installerLog = new FileInfo(Path.Combine(tempPath, installerLogs));
                    }
                    else 
                    { 
                        // Windows 7 can have a trailing \ at times
                        if (tempPath.EndsWith("\\"))
                        {
                            // Trimmed first because Directory.GetParent on a path ending in a
                            // separator returns that same folder; e.g. "...\Local\Temp\" becomes
                            // "...\Local\Temp", whose parent is "...\Local".
                            tempPath = tempPath.Substring(0, tempPath.LastIndexOf('\\'));
                        }
                        tempPath = Directory.GetParent(tempPath).FullName;
                        if (File.Exists(Path.Combine(tempPath, installerLogs)))
                        {
                            installerLog = new FileInfo(Path.Combine(tempPath, installerLogs));
                        }
                    }
                    if (installerLog != null)
                    {
                        // Named after the bundle log, e.g. "Setup_01_vminst.log"; CopyTo does not
                        // overwrite, so an existing target throws and is logged as a warning.
                        installerLog.CopyTo(Path.Combine(logFolder, extensionlessName + "_" + installerLogs));
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Log(String.Format("WARNING: {0}", ex.ToString()));
                }
            }
        }
        #endregion
    }
}
