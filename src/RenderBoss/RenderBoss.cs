/*
 * Acts as the static hub of a render coordination program: it holds the settings, managers,
 * background worker, licensing, thread manager and UI in static fields, which the constructor
 * fills in order through initialize. Machine status is derived from Settings.watchWorkFolder in
 * autoSetMachineStatus and written through SetMachineStatus, which also refreshes the UI.
 * ToggleAutoStart will only turn on after a work-folder check and a license check pass.
 * Work-folder subfolders are resolved under Settings.workfolderInfo. Slow operations run on new
 * threads and report back through status labels or tray messages. Exit waits a bounded time for
 * rendering and cleanup to finish, runs the registered exit functions and then kills the process.
 */
using AppKit;
using Foundation;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using QuaviBex;
using static RenderBoss.RemoteActionsManager;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using RenderBoss.Renders;
using NSImage = AppKit.NSImage;

namespace RenderBoss
{
    public class RenderBoss : SelfLogging
    {
        /// <summary>
        /// Set to true by Exit. Once it is true, autoSetMachineStatus returns "offline" without
        /// writing any status.
        /// </summary>
        public static bool Exiting = false;
        
        /// <summary>
        /// Stays null until initialize runs. autoSetMachineStatus treats a null or not fully loaded
        /// Settings as "paused" and writes nothing.
        /// </summary>
        internal static Settings Settings = null;
        internal static Logger UserInput = new Logger("User Input");
        internal static VideoTelemetry VideoTelemetry = new VideoTelemetry();
        /// <summary>
        /// These managers are null until initialize constructs them. Accessors such as CurrentJob
        /// and thisMachine dereference them without checks, so calling those accessors earlier
        /// throws NullReferenceException.
        /// </summary>
        internal static JobManager Jobs = null;
        internal static MachineManager Machines = null;
        internal static RemoteActionsManager Remote = null;
        internal static BossBackgroundWorker BgWorker = null;
        internal static LicenseManager Licensing = null;
        internal static FolderDictionary folderDictionary = null;
        internal static AppDelegate AppDelegate = null;
        internal static LicenseView LicenseView = null;
        internal static string CLEAR_LIST_TXT = "Clear List";
        internal static string link_Help = "Help";
        internal static string link_Buy = "Buy";
        internal static string link_Troubleshooting = "Troubleshooting";
        internal static string link_YouTube = "YouTube";
        internal static string link_MoreSoftware = "MoreSoftware";
        internal static string link_QuickStart = "QuickStartGuide";
        internal static string fbErrorLog = null;

        /// <summary>
        /// These are the subfolder names under the work folder. GetActionsDir and GetMachinesDir
        /// pass them through IO.NormalizeCulture before resolving them.
        /// </summary>
        public static string SubfolderName_Actions { get; set; } = "Actions";
        public static string SubfolderName_Machines { get; set; } = "Nodes";

        /// <summary>
        /// File paths in the app folder. They are computed once, when the type is initialized.
        /// </summary>
        internal static string FileWithThreadNum = IO.GetFileInAppFolder("maxTh.in");
        internal static string FileVideosRqIndex = IO.GetFileInAppFolder("vidAgn.in");
        internal static string MissingFramesFile = IO.GetFileInAppFolder("missingFrames.in");
        internal static string AeScriptVersionCurrent = "1.1.45";
        internal static string AeScriptVersionRequired = "1.1.45";
        /// <summary>
        /// This is the default application info. runDeploymentChecks replaces it when the AppInfo
        /// read from the resources directory parses.
        /// </summary>
        internal static QuaviBex.AppInfo Info = new QuaviBex.AppInfo("Render Boss","1.2.0.85x",Environment.CurrentDirectory);

        internal static AppInfo AppLatestVersion = null;

        internal static RenderBossUI UI = null;
        internal static RenderThreadManager ThreadManager = null;
        public static string publicIP = string.Empty;
        internal static BossUpdater Updater = null;

        /// <summary>
        /// StopBecauseInvalidWorkFolderLocation sets this after its first stop, so later calls
        /// return false instead of pausing and alerting again. Nothing in this class sets it back
        /// to false.
        /// </summary>
        private static bool AlreadyNotifiedAboutWorkFolderError = false;
        private static string key = "12345678901234567890123456789012";
        private static string iv =  "12345678901234567890123456789012";


        // --------------------
        // internal functions
        // --------------------

        internal static void SetVideoPolicy(int newPolicy)
        {
            // Stores the new policy on both the live machine record and the settings, then
            // re-derives the machine status without setting UI text and without forcing a
            // local-network write.
            int before = thisMachine.VideoRenderPolicy;
            thisMachine.VideoRenderPolicy = newPolicy;
            Settings.videoRenderPolicy = newPolicy;
            autoSetMachineStatus(false,false);

            // Only a machine with running render threads asks the current job to renegotiate its
            // videos. When CurrentJob is null, the ?. operator skips the call.
            if (ThisMachineIsRendering())
            {
                Log($"NEG #4 - Changed VideoPolicy {before} -> {newPolicy}");
                CurrentJob?.sendActionRenegotiateVideos();
            }
        }

        internal static void CleanupOldStatusFiles()
        {
            // Runs on its own thread so the caller is not blocked by directory scans. Any .status
            // or .machinestatus file in the jobs folder that is not matched to an existing .jboss
            // job gets deleted.
            new Thread(() =>
            {
                Logger log = new Logger("File Cleanup");
                log.add("   Cleaning old status files...");

                try
                {
                    // This is checked before resolving the jobs folder. Without a work folder, no
                    // folder can be scanned.
                    if (Settings.workfolder == null)
                    {
                        log.add("Couldn't cleanup old status files because WorkFolder is null.");
                        return;
                    }

                    DirectoryInfo jobsDir = GetRenderJobsDir();

                    FileInfo[] bossFiles = jobsDir.GetFiles("*.jboss");
                    List<string> excludeFiles = new List<string>();
                    foreach (var file in bossFiles)
                    {
                        // Each job keeps every status file whose name begins with the job's base
                        // name. For example, "shot1.jboss" produces the pattern
                        // "shot1*.machinestatus", which keeps both "shot1.machinestatus" and
                        // "shot1_nodeA.machinestatus".
                        excludeFiles.AddRange(Directory.GetFiles(jobsDir.FullName, file.Name.Replace(".jboss", "*.machinestatus")));
                        excludeFiles.AddRange(Directory.GetFiles(jobsDir.FullName, file.Name.Replace(".jboss", "*.status")));
                    }

                    string[] oldFileExtensions = new string[2] { ".status", ".machinestatus" };

                    // excludeFiles.Count counts the status files that belong to existing jobs and
                    // are therefore kept.
                    if (excludeFiles.Count > 0) log.add(string.Format("   Cleaning old status files ({0} total)", excludeFiles.Count));

                    foreach (string extension in oldFileExtensions)
                    {
                        foreach (string statusFile in Directory.GetFiles(jobsDir.FullName, "*" + extension))
                        {
                            // Both lists come from Directory.GetFiles on the same folder path, so
                            // the full-path strings match exactly when a file is kept.
                            if (!excludeFiles.Contains(statusFile))
                            {
                                IO.TryDeleteFile(statusFile);
                                // The deletion is confirmed by checking afterwards that the file
                                // no longer exists.
                                if (!File.Exists(statusFile)) log.add("Automatically cleaned " + statusFile);
                            }
                        }
                    }
                }
                catch (System.IO.IOException OEx)
                {
                    log.add(OEx, "IO Error Cleaning up action files.", true);
                }
                catch (Exception E)
                {
                    log.add(E, "Cleaning up action files.", true);
                }
            }).Start();
        }

        internal static void CleanupOldActionFiles()
        {
            // Runs on a background thread. It removes action_*.rba files in the Actions folder
            // whose last write time is more than 120 minutes ago.
            new Thread(() =>
            {
                Logger log = new Logger("File Cleanup");
                log.add("   Cleaning old actions files...");
                try
                {
                    DirectoryInfo actionsDir = GetActionsDir();
                    // GetActionsDir returns null when resolving the work folder throws, because
                    // its catch logs the error and returns null.
                    if (actionsDir == null)
                    {
                        log.add("Couldn't clean up action files because WorkFolder is null.");
                        return;
                    }

                    if (!actionsDir.Exists)
                    {
                        log.add("Couldn't clean up because Actions folder doesn't exist.");
                        return;
                    }
                    var fileList = actionsDir.GetFiles("action_*.rba").ToList();
                    if (fileList.Count > 0) log.add(string.Format("   Cleaning old action files ({0} files total)", fileList.Count));
                    foreach (var file in fileList)
                    {
                        double timeSinceActionSent = (DateTime.Now - file.LastWriteTime).TotalMinutes;
                        // The comparison is strictly greater than 120. A file written at 10:00 is
                        // kept at 12:00 (120 minutes) and deleted at 12:01 (121 minutes).
                        if (timeSinceActionSent > 120)
                        {
                            log.add(string.Format("Cleaning up action file {0}. Minutes Since Sent: {1} minutes.", file.Name, timeSinceActionSent));
                            IO.TryDeleteFile(file.FullName);
                        }
                    }
                }
                catch (System.IO.IOException OEx)
                {
                    log.add(OEx, "IO Error Cleaning up action files.", true);
                }
                catch (Exception E)
                {
                    log.add(E, "Cleaning up action files.", true);
                }
            }).Start();
        }

        internal string requestThreadShift(int change)
        {
            return null;
        }

        /// <summary>
        /// Delegates to the job manager, so this throws if it is read before initialize has created
        /// Jobs.
        /// </summary>
        public static RenderJob CurrentJob
        {
            get
            {
                return Jobs.currentJob;
            }
        }

        public static RenderMachine thisMachine
        {
            get
            {
                return Machines.thisMachine;
            }
        }

        /// <summary>
        /// Both this and GetActionsDir resolve through GetWorkFolderDir, so either can return null
        /// when the work folder cannot be resolved.
        /// </summary>
        public static DirectoryInfo GetMachinesDir()
        {
            return GetWorkFolderDir(IO.NormalizeCulture(SubfolderName_Machines));
        }

        public static DirectoryInfo GetActionsDir()
        {
            return GetWorkFolderDir(IO.NormalizeCulture(SubfolderName_Actions));
        }

        public static DirectoryInfo GetRenderJobsDir()
        {
            return JobManager.GetRenderJobsDir();
        }

        /// <summary>
        /// When the work folder does not exist on disk, this only builds the subfolder path without
        /// touching the disk. Otherwise IO.GetSubdir resolves it. Any exception is logged and
        /// turned into a null return, which callers such as CleanupOldActionFiles and
        /// ValidateFolder check for.
        /// </summary>
        public static DirectoryInfo GetWorkFolderDir(string subdir)
        {
            try
            {
                DirectoryInfo wf = Settings.workfolderInfo;
                if (!wf.Exists) 
                {
                    return new DirectoryInfo(IO.FileInFolder(wf.FullName, IO.NormalizeCulture(subdir)));
                } else {
                    return IO.GetSubdir(wf, IO.NormalizeCulture(subdir));
                }
            }
            catch (Exception E)
            {
                Logger.Add(E, "Getting Work Folder Subdir",true,false);
                return null;
            }
            
        }

        public static void SetMachineStatus(string newStatus, bool autoSetUiText = false, bool forceWriteLocalNet = false, bool updateUIMachineList = true)
        {
            // Reads the machine's current status before writing the new one.
            thisMachine.getMachineStatus();

            // With autoSetUiText, the new status is also passed as the UI text. Otherwise null is
            // passed for the UI text.
            if (autoSetUiText)
            {
                thisMachine.setStatus(newStatus, newStatus, "", forceWriteLocalNet);
            }
            else
            {
                thisMachine.setStatus(newStatus, null, "", forceWriteLocalNet);
            }

            // The status label changes only when both updateUIMachineList and autoSetUiText are
            // true. "rendering", for example, is shown as its capitalized form.
            if (updateUIMachineList)
            {
                if (autoSetUiText)
                {
                    UI.setStatusLabel(TextTools.Capitalize(newStatus), false,true);
                }
            }


            // The machine list refresh is requested on every call. updateUIMachineList is only
            // forwarded as its second argument.
            UI.updateMachineList(true, updateUIMachineList, false);
        }

        // --------------------
        // public functions
        // --------------------

        public static string Test1_Click(string[] testTexts = null)
        {
            try
            {
                // The update check runs on a new thread, so the method returns "" right away. An
                // error message is returned only if starting the thread itself throws.
                new Thread(() =>
                {
                    Updater.checkUpdates(false, false, false, false);
                }).Start();

                return "";
            }
            catch (Exception E)
            {
                RenderBoss.LogError(E, "Test 1", true);
                return E.Message;
            }
        }

        public static void Test2_Click(string[] testTexts = null)
        {
            try
            {
                RenderBossUI.PlayRenderFinishedSound();
            }
            catch (Exception E)
            {
                RenderBoss.LogError(E, "Test 2", true);
            }
        }

        /// <summary>
        /// Builds the name of an output file. Thread 0 or less gives "ae.out", and thread 3 gives
        /// "ae3.out"; both are resolved in the app folder. Thread -1 returns the bare pattern
        /// "ae*.out" without a folder, so it can be used as a search pattern.
        /// </summary>
        public static string FileAeOut(int thread = 0)
        {
            string suffix = "";

            if (thread > 0)
            {
                suffix = thread.ToString();
            }

            if (thread == -1)
            {
                suffix = "*";
            }

            string f = "ae" + suffix + ".out";
            return (thread == -1 ? f : IO.GetFileInAppFolder(f));
        }

        /// <summary>
        /// Holds the running effects-update thread. The thread sets it back to null when it
        /// finishes, so a new update can start after that.
        /// </summary>
        static Thread updateAEEffectsTh = null;
        public static void UpdateAEEffects(bool announceResult)
        {
            // A second request while an update is still alive is ignored, with no message shown.
            if (updateAEEffectsTh != null && updateAEEffectsTh.IsAlive)
            {
                return;
            }

            updateAEEffectsTh = new Thread(() => {
                try
                {
                    if (announceResult)
                        UI.trayMessage("Updating Effects definitions. This may take a minute or two, but feel free to keep doing what you were doing.", NSAlertStyle.Informational);

                    // The timestamp is recorded before the update runs, so an update that throws
                    // is still counted as the last update time.
                    Settings.lastUpdatedAEEffects = DateTime.Now;
                    var found = AdobeTools.UpdateEffectsListAE();
                    
                    if (announceResult)
                        UI.trayMessage("Definitions of Effects updated successfully (" + found + " found).", NSAlertStyle.Informational);
                }
                catch (Exception E)
                {
                    RenderBoss.LogError(E, "Trying to update After Effects Effects List",true);
                    if (announceResult)
                        UI.trayMessage("There was an error updating Effects definitions. If the problem persists, use the 'Contact Us' button to ask for help.", NSAlertStyle.Critical);
                }

                updateAEEffectsTh = null;
            });

            updateAEEffectsTh.Start();
        }

        /// <summary>
        /// Before ThreadManager exists, the machine counts as not rendering.
        /// </summary>
        internal static bool ThisMachineIsRendering()
        {
            if (ThreadManager == null) return false;
            return ThreadManager.getRunningThreadCount() > 0;
        }

        internal static void setBusy(bool busy = true)
        {
            toggleBusy = busy;
        }

        /// <summary>
        /// Flips auto-start to the opposite of the current watchWorkFolder value, using the default
        /// message and UI handling.
        /// </summary>
        internal static void ToggleAutoStart()
        {
            ToggleAutoStart(!Settings.watchWorkFolder);
        }

        internal static Result ToggleAutoStart(bool turnOn, string msg = null, bool affectUI = true, int msgTimeout = 10)
        {
            // Asking for the current state does nothing else and returns a failed result with num
            // = 1.
            if (turnOn == Settings.watchWorkFolder)
            {
                return new Result(false, "New state is the same as the current.") { num= 1 };
            }

            setBusy(true);

            ValidationResult vr = null;
            // The license is revalidated here only when no earlier validation result exists.
            // Otherwise vr stays null until the turn-on path needs it.
            if (Licensing.lastValidationResult == null)
            {
                UI.setWorkFolderCheckStatus();
                vr = Licensing.revalidateAll(null, null, false);
            }
                

            if (turnOn)
            {
                // The work folder is checked first. If that check fails, the issue is reported and
                // vwfResult stays as the folder failure, so the license is not checked.
                Result vwfResult = ValidateWorkFolder();
                if (!vwfResult.result)
                {
                    AutoReporting.ReportWorkFolderIssue("Invalid Work Folder - canTurnOn() | wf: " + Settings?.workfolder);
                }
                else
                {
                    // With a valid folder, the license decides the result: it succeeds only when
                    // the result can render and the license is valid, and it carries the license
                    // reason.
                    if (vr == null)
                    {
                        vr = Licensing.revalidateAll(null, null, false);
                    }

                    if (vr != null)
                        vwfResult = new Result(vr.canRender && vr.validLicense, vr.reason);
                }

                // On failure, auto-start stays off: the label reads "Can't Turn On: " plus the
                // capitalized reason (when affectUI is set), the server is told -1, busy is
                // cleared, and the failed result is returned.
                if (!vwfResult.result)
                {
                    if (affectUI)
                    {
                        UI.setWorkFolderCheckStatus();
                        string PausedMessage = "Can't Turn On: " + TextTools.Capitalize(vwfResult.reason);
                        UI.setStatusLabel(PausedMessage, true, true, msgTimeout);
                    }

                    RevalidateLicenseOnlineAndTakeAction(-1);

                    setBusy(false);
                    return vwfResult;
                }
            }

            BgWorker.renderLoopsLeft = 3;

            // The new state is stored before any status is written, so autoSetMachineStatus below
            // derives ready or paused from it.
            Settings.watchWorkFolder = turnOn;

            // Rendering takes precedence over the on/off state for this forced local-network
            // status write.
            if (ThisMachineIsRendering())
            {
                SetMachineStatus("rendering", forceWriteLocalNet: true, updateUIMachineList : true);
            }
            else if (turnOn)
            {
                SetMachineStatus("ready", forceWriteLocalNet: true, updateUIMachineList: true);
            }
            else
            {
                SetMachineStatus("paused", forceWriteLocalNet: true, updateUIMachineList: true);
            }

            // Turning on records the work folder in the recent list. Turning off without a message
            // writes "paused" with autoSetUiText, so the label shows "Paused"; a given message
            // replaces that label text instead.
            if (turnOn)
            {
                AddToRecentWorkFolders();
                SetMachineStatus("ready");
                if (msg != null)
                    UI.setStatusLabel(msg, true, true, msgTimeout);
            }
            else
            {
                if (msg == null)
                {
                    SetMachineStatus("paused", true);
                }
                else
                {
                    SetMachineStatus("paused");
                    UI.setStatusLabel(msg, true, true, msgTimeout);
                }
            }

            // The online license check is told 1 when turning on and -1 when turning off.
            RevalidateLicenseOnlineAndTakeAction(turnOn ? 1 : -1);

            UI.setWorkFolderCheckStatus(turnOn);


            autoSetMachineStatus();
            setBusy(false);
            UI.setMachineListToUpdate();

            return new Result(true);
        }

        static bool toggleBusy = false;
        public static string autoSetMachineStatus( bool autoSetUIText = false, bool forceToWriteInLocalNet = false)
        {
            // While settings are missing or not fully loaded, the method reports "paused" and
            // writes nothing.
            if (Settings == null) return "paused";

            if (!Settings.allLoaded)
            {
                return "paused";
            }

            string staticStatus = null;
            string status = null;
            // status is derived only from watchWorkFolder: "ready" when watching and "paused"
            // otherwise.
            if (status == null) {
                status = "paused";
                if (Settings.watchWorkFolder) {
                    status = "ready";
                }
            }

            // During exit, "offline" is returned without writing a status. Exit writes its own
            // final status later.
            if (Exiting)
            {
                status = "offline";
                staticStatus = thisMachine.getStatusForUI();
                return status;
            }

            // ------------------------------------


            try
            {
                SetMachineStatus(status,
                    autoSetUIText,
                    forceToWriteInLocalNet,
                    true
                );
            }
            catch (Exception E)
            {
                Logger.Add(E, "Setting machine status to " + status, true);
                // A null return tells callers that writing the status failed. The error has
                // already been logged.
                return null;
            }


            // The label is replaced by the machine's UI status text only when it is not rendering
            // and that text is not null.
            if (autoSetUIText) {
                staticStatus = thisMachine.getStatusForUI();
                if (thisMachine.Status != "rendering" && staticStatus != null)
                    UI.setStatusLabel(TextTools.Capitalize(staticStatus), false,true);
            }


            // Every successful status write also flags the job queue for a UI refresh.
            UI.setJobQueueToUpdate();

            return status;
        }

        internal static Result ValidateWorkFolder()
        {
            Log("Validating Work Folder");

            // The root work folder and its Actions, Nodes and jobs subfolders are each checked for
            // existence and write access.
            List<DirectoryInfo> allWorkFolders = new List<DirectoryInfo>();

            allWorkFolders.Add(Settings.workfolderInfo);
            allWorkFolders.Add(GetActionsDir());
            allWorkFolders.Add(GetMachinesDir());
            allWorkFolders.Add(GetRenderJobsDir());

            Result r = new Result(true);
            List<string> data = new List<string>();
            foreach(DirectoryInfo di in allWorkFolders)
            {
                // folderPath keeps "invalid path" only when reading FullName itself throws, for example
                // when a folder is null. ValidateFolder would report that case as "Folder is not
                // set".
                string folderPath = "invalid path";
                try
                {
                    folderPath = di.FullName;
                    var cur = ValidateFolder(di);
                    if (!cur.result)
                    {
                        r.result = false;
                        // Only the first failure's reason is kept, wrapped as "Work Folder (...)".
                        // The data lines from every failing folder are collected.
                        if (string.IsNullOrEmpty(r.reason)) r.reason = "Work Folder (" + cur.reason + ")";
                        data.AddRange(cur.data);
                    }
                }
                catch (UnauthorizedAccessException UAEx)
                {
                    LogError(UAEx, "No access to " + folderPath,true);
                    r.reason = "No read and write permissions in Work Folder.";
                    r.result = false;
                    data.Add("Error '" + folderPath + "' - " + UAEx.Message);
                    // A permission error stops the loop, so any folders after it are not checked.
                    break;
                }
                catch (Exception e)
                {
                    LogError(e, "Validating " + folderPath,true);
                    r.result = false;
                    data.Add("Error '" + folderPath + "' - " + e.Message);
                }
            }

            if (!r.result)
            {
                string extra = string.Empty;
                string why = string.Empty;
                r.data = data.ToArray();
                // Each collected data line is logged on its own tab-indented line.
                if (r.data != null) extra = "\n\t" + string.Join("\n\t", r.data);
                if (r.reason != null) why = r.reason;
                Log("Failed Work Folder validation. Reason:" + why + " Data:" + extra);
            }

            // A passing validation clears the access-error flag, so NotifyAboutAccessError will
            // log the next error again.
            if (r.result && Machines.AlreadyNotifiedAboutReadWriteAccessError)
            {
                Log("Read/Write Errors seem to have been fixed.");
                Machines.AlreadyNotifiedAboutReadWriteAccessError = false;
            }

            return r;
        }
        
        internal static Result ValidateFolder(DirectoryInfo di)
        {
            // A null folder fails with "Folder is not set" instead of throwing.
            if (di == null)
            {
                return new Result(false, "Folder is not set", new string[] { "Folder is null" });
            }

            try
            {
                // Creating the folder is attempted first. A creation failure is only logged, and
                // the write-access test below then decides the result.
                IO.CreateDir(di);
            }
            catch (Exception E)
            {
                LogError(E, "Creating Folder '" + di.FullName + "'", true);
            }

            return IO.HasWriteAccessToFolder(di);
        }

        internal static void NotifyAboutAccessError(Exception E,  [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
        {
            // If this call pauses auto-start because of an invalid work folder, the label and log
            // below are skipped.
            if (StopBecauseInvalidWorkFolderLocation()) return;

            // The label is shown on every call. The error is written to the log only once, until a
            // passing ValidateWorkFolder clears the flag.
            UI.setStatusLabel("Work Folder Access Error. Check that you have read and write permissions to Work Folder and all its subfolders.", true, true, 15);
            if (Machines.AlreadyNotifiedAboutReadWriteAccessError) return;

            // The compiler fills caller and callerLine with the calling member's name and line, so
            // the log shows where the access error came from.
            LogError(E, string.Format("{0}(...):{1} | Nodes Folder access error (Repeated errors will be suppressed)", caller, callerLine));
            Machines.AlreadyNotifiedAboutReadWriteAccessError = true;

        }

        internal static bool StopBecauseInvalidWorkFolderLocation()
        {
            Logger log = new Logger("StopBecauseInvalidWorkFolderLocation(...)");

            // It returns true only when auto-start is on and no earlier stop has been reported. In
            // every other case the caller is told not to stop.
            if (!Settings.watchWorkFolder) return false;
            if (AlreadyNotifiedAboutWorkFolderError) return false;

            string message = "Work Folder is invalid.";
            try
            {
                // A path that begins with two backslashes is treated as a network share. A null
                // work folder throws here, which leaves the message as "Work Folder is invalid."
                // with no hint added.
                if ( Settings.workfolder.StartsWith(@"\\")) // Is Network ?
                {
                    message += " Make sure you have network access.";
                }
                else
                {
                    message += " Check Folder Permissions.";
                }
                
            } catch(NullReferenceException NRE) { log.add("Work Folder is null"); }

            // Turning auto-start off skips the validation and license checks, so this pause always
            // goes through unless auto-start is already off.
            ToggleAutoStart(false, ("Paused. " + message).Trim());
            UI.trayMessage(message, Info.Name + " stopped", NSAlertStyle.Critical, 15000);
            AlreadyNotifiedAboutWorkFolderError = true;
            
            AutoReporting.ReportWorkFolderIssue("Invalid Work Folder - StopBecauseInvalidWorkFolderLocation()");

            UI.updateMachineList(updateFromFiles:false);

            return true;
        }

        internal static void AddToRecentWorkFolders(string add = null)
        {
            // With no argument, the current work folder is added. The path is trimmed, normalized
            // and capitalized. An exact duplicate or an empty result is not added.
            if (add == null) add = Settings.workfolder;
            add = TextTools.Capitalize(IO.NormalizeDir(add.Trim(), '|'));
            if (!Settings.recentWorkFolders.Contains(add))
            {
                if (add.Length > 0) Settings.recentWorkFolders.Add(add);
            }
        }

        private string assemblyVersion_DEBUG = string.Empty;

        public RenderBoss(RenderBossUI ui)
        {
            // UI is assigned before initialize because initialize calls into the UI.
            UI = ui;

            initialize();
        }

        private void createRequiredFolders()
        {
            string userWorkFolder = IO.GetAppDirInUserFolder().FullName;
            // Creates the default work folder before any settings are loaded.
            IO.CreateAllDirs(Settings.DefaultWorkFolder);
        }

        private void announceInitialization()
        {

            log("---------- " + Info.Name + " " + Info.Version + " started ----------");
            if (Info.isFirstRun) log("--- First Run");
            log("--- Machine: " + Tools.ThisMachineName());
            log(string.Format("--- CPU: {0} Cores / {1} Threads", PerformanceData.CpuCoreCount, Environment.ProcessorCount.ToString()));
            log("--- RAM: " + Tools.MegabytesToHumanReadable(PerformanceData.TotalRam));
            log("--- " + DateTimeTools.NowZulu() + "\n");

            if (Info.parsed) log("Info Parsed");

            
        }

        public void runDeploymentChecks()
        {
            // When an AppInfo can be parsed from the resources directory, it replaces the built-in
            // Info before initialization is announced.
            var i = new AppInfo(IO.GetResourcesDirectory());
            if (i.parsed)
                Info = i;


            announceInitialization();

            // Push Updates
            if (!Info.isClickOnce)
            {
                // Sets how many hours must pass between updates. An empty track gets a random
                // value from 48 to 167 hours (the upper bound of Next is exclusive), "beta" gets
                // 24, and any other track gets 0. These hours are set only when Info.isClickOnce
                // is false.
                if (String.IsNullOrEmpty(Info.ReleaseTrack))
                {
                    Info.MinHoursBetweenUpdates = new Random().Next(48,168);//2 to 7 days
                }else if ("beta".Equals(Info?.ReleaseTrack,StringComparison.InvariantCultureIgnoreCase))
                {
                    Info.MinHoursBetweenUpdates = 24;//1 day
                }else if (Info.ReleaseTrack.Length > 0)
                {
                    Info.MinHoursBetweenUpdates = 0;//NOW
                }

                log(string.Format("Installed via KP Installer. Track: {0} ({1} Hours)", Info.ReleaseTrack,Info.MinHoursBetweenUpdates));
            }
        }

        public void initialize()
        {
            // The order matters. Folders are created first, then Settings, then the managers, then
            // this machine. Settings.load runs after all of these exist. Licensing is set up
            // before the first status write, so a license-driven pause is already in place when
            // that status is written.
            createRequiredFolders();

            Settings = new Settings();

            PerformanceData.UpdateSystemSpecs();
            
            runDeploymentChecks();            
            
            Jobs = new JobManager(this);
            Machines = new MachineManager(this);
            Remote = new RemoteActionsManager(this);
            BgWorker = new BossBackgroundWorker(this);

            ThreadManager = new RenderThreadManager(this);
            Updater = new BossUpdater();
            folderDictionary = new FolderDictionary();
            Licensing = new LicenseManager(this);

            try
            {
                Machines.thisMachine = new RenderMachine(this);
            }
            catch (Exception E)
            {
                reportException(E, "Initializing This Machine");
                ShowUserCriticalError(E);
            }

            Settings.load();

            // The update check runs on a background thread, and any exception from it is
            // swallowed.
            if (Settings.autoUpdate) new Thread(() => {
                try
                {
                    Log("Checking for updates...");
                    Updater.checkUpdates(false, false, false, false);
                }
                catch (Exception) { }
            }).Start();
            
            // runDeploymentChecks has already replaced Info when a resource AppInfo could be parsed;
            // its ReleaseTrack may be null.
            UI.showHideDevOptions(Settings.devOptionsVisible || "Developer".Equals(Info.ReleaseTrack, StringComparison.InvariantCultureIgnoreCase));
            UI.ShowFirstTimeNotice(Settings.isFirstRun);

            initLicensing();

            autoSetMachineStatus(); // This is enough to write machine status and name to file Boss API style.

            BgWorker.startMasterLoop();

            AdobeTools.AutoInstallAEScriptsInUserFolder();

            // On a first run, engine files are uncompressed after a 2-second delay on a background
            // thread, so startup is not held up.
            new Thread(() => {
                Thread.Sleep(2000);
                if (Info.isFirstRun)
                {
                    var result = AdobeTools.UncompressRenderEngineAppFiles();
                    log("Uncompressing Render Engine Files (first run)\n" + result);
                }
            }).Start();
        }

        private void initLicensing()
        {
            // A legacy license stored in settings takes precedence. Otherwise a license is loaded
            // from file, if one exists.
            if (Settings.license_legacy == null)
            {
                License l = Licensing.loadFromFile();
                if (l != null)
                {
                    Licensing.setSavedLicense(l);
                }
            }
            else
            {
                Licensing.setSavedLicense(Settings.license_legacy);
            }

            ValidationResult vr = Licensing.revalidateAll(null, null, true);

            // vrResult is true when auto-start must stay off: there is no validation result, or
            // the result cannot render, or the license is invalid. Auto-start is then turned off
            // without touching the UI.
            bool vrResult = vr == null;
            if (vr != null) vrResult = !vr.canRender || !vr.validLicense;

            if (vrResult)
            {
                ToggleAutoStart(false, vr?.reason, false);
            }

            Licensing.recheckSavedLicense(null, false);
        }

        internal void reportException(Exception E, string category)
        {
            LogError(E, category,true);
        }

        internal void ShowUserCriticalError(Exception E, string message=null)
        {
        }

        internal static void ChangeWorkFolder(string newWorkFolder)
        {
            // Switching runs in a fixed order: null check, same-path check, validate the new
            // folder, write offline status to the old folder, switch, then re-derive status and
            // refresh watchers and lists.
            if (newWorkFolder == null)
            {
                RenderBoss.Log("ERROR. Can't change work folder. New work folder is null");
                return;
            }

            // Falls back to the default folder when none is set, so the comparison below has a
            // folder to compare against.
            if (Settings.workfolder == null) Settings.workfolderInfo = Settings.DefaultWorkFolder;

            DirectoryInfo lastWorkFolder = Settings.workfolderInfo;
            DirectoryInfo newWf = new DirectoryInfo(newWorkFolder);

            // Paths are compared by FullName ignoring case, so "/Work" and "/work" count as the
            // same folder.
            if (lastWorkFolder.FullName.Equals(newWf.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                Log("Work Folder not changed (new work folder was the same)");
                return;
            }

            // ValidateFolder also creates the new folder. A folder that cannot be written to
            // leaves the old work folder in place.
            Result validationResult = ValidateFolder(newWf);
            if (!validationResult.result)
            {
                UI.setStatusLabel("Was not able to change the Work Folder: " + validationResult.reason, true, true, 5);
                return;
            }

            // Remove us from last work folder if we can
            try
            {
                // The offline status is written while Settings.workfolder still points at the old
                // folder.
                if (lastWorkFolder.Exists)
                {
                    SetMachineStatus("offline", forceWriteLocalNet:true,updateUIMachineList : true);
                }
            } catch(Exception E) { LogError(E, "Attempting to set Offline status in old work folder"); }

            // The shared license is saved once before the switch and once after it, with true
            // passed on the second call.
            Licensing.saveSharedLicense();

            Settings.workfolder = newWorkFolder;
            UI.setWorkFolderLabel(Settings.workfolder);

            Licensing.saveSharedLicense(true);

            // The status is re-derived with UI text and a forced local-network write, now under
            // the new folder.
            autoSetMachineStatus(true, true);
            Settings.updateAeWorkFolderFile();

            BgWorker.updateDirChangeDetectors();
            UI.updateJobQueueListView(true, true, true);
            UI.updateMachineList(true,true,true);
        }

        public static void RevalidateLicenseOnlineAndTakeAction(int action = 0, int attempt = 0, bool showUI = true,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
        {
            Logger log = new Logger("RevalidateLicOnlineAndStop(...)");
            // Without an active license, no online check is made.
            if (Licensing.getActiveLicense() == null)
            {
                log.add("Can't validate online. Licenses are null");
                return;
            }
            // testedOnline stays false until an online call returns a result.
            Licensing.testedOnline = false;
            new Thread(() =>
            {
                // An action of 0 is resolved on the worker thread from the current auto-start
                // state: 1 when watching, -1 when not.
                if (action == 0 && Settings != null)
                {
                    action = (Settings.watchWorkFolder) ? 1 : -1;
                }

                LicenseServer.ConnectionResult result = Licensing.onlineAction(action, caller, callerLine, 10000);
                int maxAttempts = 3;
                // A null result, meaning no server answer, is retried after 1 second on a new
                // thread. Attempts 0 to 3 allow up to four calls in total. A null at attempt 3
                // ends the retries with testedOnline still false.
                if (result == null)
                {
                    if (attempt < maxAttempts)
                    { 
                        // Test again
                        Thread.Sleep(1000);
                        RevalidateLicenseOnlineAndTakeAction(action, attempt + 1, showUI);
                    }
                    return;
                }

                Licensing.testedOnline = true;

                // Only a non-negative action can pause auto-start, and only when auto-start is
                // currently on and the server refuses. A -1 action never pauses here.
                if (action >= 0 && Settings.watchWorkFolder && !result.allowed)
                {
                    ToggleAutoStart(false, "Can't turn on Auto-Start: " + result.reason, showUI);
                }
            }).Start();
        }

        internal static Tuple<FileStream,  bool> GetWritableStream(string filepath)
        {
            FileStream fs = null;
            try
            {
                // The dictionary indexer throws for a missing path, and that exception is caught.
                // The stream registered for the path comes back with false.
                fs = OpenedFileStreams[filepath];
                return new Tuple<FileStream, bool>(fs, false);
            }
            catch (Exception) { }

            try
            {
                // Without a registered stream, the first writable orphan stream is returned with
                // true. An orphan is not tied to filepath. If nothing is found, null is returned.
                if (fs == null)
                {
                    foreach(FileStream orphan in OrphanFileStreams)
                    {
                        if (orphan != null && orphan.CanWrite)
                        {
                            return new Tuple<FileStream, bool>(orphan, true);
                        }
                    }
                }
            }
            catch(Exception E) { Logger.Add(E, "Looking through OrphanFileStreams", true, true); }

            return null;
        }

        internal static Dictionary<string, FileStream> OpenedFileStreams = new Dictionary<string, FileStream>(); 
        internal static List<FileStream> OrphanFileStreams = new List<FileStream>();

        internal static void AddOpenedFileStream(FileStream newFs, string filepath)
        {
            FileStream mainPathFS = null;

            try
            {
                // The current stream for the path is looked up first. A missing path throws, which
                // leaves mainPathFS null.
                mainPathFS = OpenedFileStreams[filepath];

            } catch(Exception) {
            }

            try
            {
                // Add throws for a path that is already registered. The previous stream for that
                // path is then moved to OrphanFileStreams, and the new one takes its place.
                OpenedFileStreams.Add(filepath, newFs);
            }
            catch(Exception) {
                OrphanFileStreams.Add(mainPathFS);
                OpenedFileStreams[filepath] = newFs;
            }
        }

        /// <summary>
        /// The cache file lives in the app folder and is set up once, when the type is initialized.
        /// </summary>
        public static FolderCache FolderCache { get; set; } = new FolderCache(IO.GetFileInAppFolder("folder.cache"));

        internal static Tuple<bool,bool> CheckIfRendering(RenderJob[] renderList = null)
        {
            // With no list given, a snapshot of the whole job queue is checked.
            if (renderList == null) renderList = Jobs.renderJobQueue.renderJobs.ToArray();
            bool isLocalRendering = false;
            bool isNetRendering = false;

            foreach (var job in renderList)
            {
                // Item1 becomes true at the first job this machine is rendering, and the loop
                // stops there. Item2 is true when any known machine's RenderName equals a job
                // name, ignoring case.
                if (job.isRendering())
                {
                    isLocalRendering = true;
                    break;
                }

                if (!isNetRendering)
                {
                    foreach (var machine in Machines.machineList.machines)
                    {
                        if (machine?.RenderName != null && machine.RenderName.Equals(job.getName(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            isNetRendering = true;
                            break;
                        }
                    }
                }
            }

            return new Tuple<bool, bool>(isLocalRendering, isNetRendering);
        }

        internal static bool CanDeleteFiles_withTrayMessage(RenderJob[] renderList)
        {
            var r = CheckIfRendering(renderList);
            // A render on this machine is reported ahead of a render on another machine. Either
            // one blocks deletion and shows a dialog.
            if (r.Item1)
            {
                MessageBox.Show("Some files are being used by an ongoing render, so they can't be deleted right now.\n\nTry again after rendering is finished.", "", MessageBox.Buttons.OK, MessageBox.Icons.Information);
                return false;
            }
            else if (r.Item2)
            {
                MessageBox.Show("Some files are being used by an ongoing render in a different machine, so they can't be deleted right now.\n\nTry again after all machines are finished rendering.", "", MessageBox.Buttons.OK, MessageBox.Icons.Information);
                return false;
            }
            return true;
        }

        internal static List<RenderJob> OpenJobInfoViews = new List<RenderJob>();

        /// <summary>
        /// Every exit function is invoked on the main thread near the end of Exit. Their returned
        /// strings are not used.
        /// </summary>
        internal static Dictionary<string, Func<string>> ExitFunctions = new Dictionary<string, Func<string>>();
        internal static RenderJob lastJob = null;
        private static bool exitProcedureInProgress = false;

        public static void Exit(string exitStatus = "offline", bool waitForFramesToRender = true, bool startAgain = false, bool cleanupFiles = true, Process ProcesstoRunBeforeExit = null)
        {
            // Repeated calls do nothing once an exit is under way.
            if (exitProcedureInProgress) return;
            exitProcedureInProgress = true;

            Exiting = true;
            Logger log = new Logger("Exit Procedures");
            log.add("Exiting...");
            // The master loop is stopped first, so it does not start new work while the exit runs.
            BgWorker.stopMasterLoop();


            try
            {
                if (RenderBoss.ThisMachineIsRendering())
                {
                    Jobs.stopRender(false, true, waitForFramesToRender);
                }
            }
            catch (Exception) { }

            // License and settings are saved on the calling thread. The waiting afterwards happens
            // on a background thread.
            Licensing.saveAndExit();
            Settings.save();

            new Thread(() =>
            {
                int waitTime = 60;

                // Waits for rendering to stop by checking once per second, up to 60 checks. The
                // last check does not sleep, so the wait is at most about 59 seconds before a
                // timeout is logged.
                for (int i = 0; i < waitTime; i++)
                {
                    if (!ThisMachineIsRendering())
                    {
                        if (i > 0) log.add(string.Format("Finished waiting for render to finish ({0} seconds)", i));
                        break;
                    }
                    else
                    {
                        if (i == waitTime - 1)
                        {
                            log.add(string.Format("TIMED OUT: Waiting for render to finish ({0} seconds)", i));
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }

                UI.setStatusLabel("Closing...", false, true);
                try
                {
                    Jobs.cleaner.clean();
                    Jobs.cleaner.cleanOrphanFiles();
                    Jobs.cleaner.tryDeleteUndeletables();
                }
                catch (Exception) { }

                // The same bounded wait is used for the license close, the job cleaner and the
                // settings save.
                for (int i = 0; i < waitTime; i++)
                {
                    if (!Licensing.isClosing && !Jobs.cleaner.isBusy && !Settings.busySaving)
                    {
                        if (i > 0) log.add(string.Format("Finished waiting for License to save, Jobs to clean and Settings to finish saving ({0} seconds)", i));
                        break;
                    }
                    else
                    {
                        if (i == waitTime - 1)
                        {
                            log.add(string.Format("TIMED OUT: Waiting for Settings:{1} License:{0} Cleaner:{2} (Job Cleaner:{3}, Orphan Files:{4}, Undeletables:{5}) - ({6} seconds)",
                                Licensing.isClosing, Settings.busySaving, Jobs.cleaner.isBusy, Jobs.cleaner.busyCleaning, Jobs.cleaner.busyWithOrphanFiles, Jobs.cleaner.busyWithUndeletables,i));
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }

                // The final status is written with UI text and a forced local-network write,
                // without refreshing the machine list.
                SetMachineStatus(exitStatus,true,true,false);

                foreach (KeyValuePair<string, Func<string>> func in ExitFunctions)
                {
                    try
                    {
                        UI.view.InvokeOnMainThread(new Action(() => { func.Value?.Invoke(); }));
                    }
                    catch (Exception E) { LogError(E, "Invoking Exit Function '" + func.Key + "'", true); }
                }

                if (startAgain)
                {
                    // A restart starts the program again as it was started, with its arguments.
                    string[] args = Environment.GetCommandLineArgs();
                    // args[0] is the program path. Every other argument is wrapped in double
                    // quotes and joined with spaces.
                    Process.Start(new ProcessStartInfo(args[0], string.Join(" ", args.Skip(1).Select(a => "\"" + a + "\""))) { UseShellExecute = false });
                }

                // The process is killed rather than shut down normally, once every step above has
                // finished or timed out.
                Process.GetCurrentProcess().Kill();
            }).Start();
        }

        public static List<RenderJob> GetSelectedJobs()
        {
            return UI.getSelectedJobs();
        }

        public static List<RenderMachine> GetSelectedMachines()
        {
            return UI.getSelectedMachines();
        }

        internal static void StopSelectedJobsInAllMachines()
        {
            SendStopActionToSelectedRenders(false);
        }

        internal static void ForceStopSelectedJobsInAllMachines()
        {
            SendStopActionToSelectedRenders(true);
        }

        internal static void SetSelectedJobsToRenderInThisMachine()
        {
            SetSelectedJobsToStatus("Pending",false);
        }

        internal static void SetSelectedJobsToRenderInAllMachines()
        {
            SetSelectedJobsToStatus("Pending", true);
        }

        internal static void SetSelectedJobsToSkipInThisMachine()
        {
            SetSelectedJobsToStatus("Skipped",false);
        }

        internal static void SetSelectedJobsToSkipInAllMachines()
        {
            SetSelectedJobsToStatus("Skipped", true);
        }

        internal static void SendStopActionToSelectedRenders(bool forceStop)
        {
            foreach (RenderJob job in GetSelectedJobs())
            {
                string jobName = job.getName();
                // The action text is "<StopFile command>:<job name>:True" or ":False", because a
                // bool formats as True or False. Jobs with a blank name send nothing.
                string action = string.Format("{0}:{1}:{2}", Comm(Command.StopFile), jobName, forceStop);
                if (!String.IsNullOrWhiteSpace(jobName)) Remote.sendAction(action);

            }
            BgWorker.updateNeeded_RenderJobQueue = true;
            UI.setJobQueueToUpdate();
        }

        internal static void SetSelectedJobsToStatus(string newStatus, bool allMachines = false)
        {
            foreach (RenderJob job in GetSelectedJobs())
            {
                job.setStatus(newStatus,appliesToAllMachines:allMachines);
                // The status-change time is set 10 milliseconds after now.
                job.timeLastStatusChanged = DateTime.Now.AddMilliseconds(10);
            }
            // The queue is flagged for both the background worker and the UI after every selected
            // job has been updated.
            BgWorker.updateNeeded_RenderJobQueue = true;
            UI.setJobQueueToUpdate();
        }

        internal static void ClearTempImagesFromAllJobs()
        {
            RenderJob[] jobList = Jobs.renderJobQueue.renderJobs.ToArray();

            // An empty queue or any running render stops this before the status label changes. The
            // deletion itself runs on a background thread.
            if (jobList.Length == 0) return;
            if (!CanDeleteFiles_withTrayMessage(jobList)) return;

            UI.setStatusLabel("Clearing temp frames...", true, true);

            new System.Threading.Thread(() =>
            {
                ClearTempImagesFromJobs(jobList);
            }).Start();
        }

        internal static void ClearUnfinishedTempImagesFromSelectedJobs()
        {
            // Same checks as clearing all jobs, but only unfinished frames are deleted from the
            // selected jobs.
            RenderJob[] jobList = GetSelectedJobs().ToArray();

            if (jobList.Length == 0) return;
            if (!CanDeleteFiles_withTrayMessage(jobList)) return;

            UI.setStatusLabel("Removing unfinished frames...", true, true);

            new System.Threading.Thread(() =>
            {
                ClearTempImagesFromJobs(jobList, true);
            }).Start();
        }

        internal static void ClearTempImagesFromSelectedJobs()
        {
            RenderJob[] jobList = GetSelectedJobs().ToArray();

            if (jobList.Length == 0) return;
            if (!CanDeleteFiles_withTrayMessage(jobList)) return;

            UI.setStatusLabel("Clearing temp frames...", true, true);
            
            new System.Threading.Thread(() =>
            {
                ClearTempImagesFromJobs(jobList);
            }).Start();
        }

        internal static void ClearTempImagesFromJobs(RenderJob[] jobList, bool unfinishedOnly = false)
        {

            // The counts from every job are added into one result.
            OutputFileCountResult fcr = new OutputFileCountResult();
            
            foreach (RenderJob job in jobList)
            {
                if (unfinishedOnly)
                {
                    fcr.Add(job.deleteUnfinishedMMFrames());
                }
                else
                {
                    fcr.Add(job.deleteAllMMFrames());
                }
            }

            // When nothing was found and nothing was deleted, only a short label is shown and no
            // tray message.
            if (fcr.framesFound == 0  && fcr.framesDeleted.Count == 0)
            {
                UI.setStatusLabel("No temporary frames found", true, true, 3);
            }
            else
            {
                string trayText = string.Empty;
                string msg = string.Empty;
                
                msg = string.Format("Deleted {0} frames", fcr.framesDeleted.Count);

                // A single job is named in the text. For example, 2 jobs with 30 frames deleted
                // give "Deleted 30 frames from 2 jobs.", and the tray text then says "renders".
                if (jobList.Length == 1)
                {
                    trayText = msg + " from '" + jobList[0].getName() + "'";
                }
                else
                {
                    msg = string.Format("{0} from {1} jobs.",msg, jobList.Length);
                    trayText = msg;
                }

                trayText += string.Format("\nTotal Frames in render{0}: {1}\nTotal Frames Found: {2}\nUnfinished Frames Found: {3}\nTotal Frames Deleted: {4}",
                   jobList.Length != 1 ? "s" : "",
                    fcr.totalFrames, fcr.framesFound, fcr.framesUnfinished.Count, fcr.framesDeleted.Count);
                
                UI.setStatusLabel(msg, false, true, 5);
                UI.trayMessage(trayText, Info.Name, NSAlertStyle.Informational);
            }
        }

        internal static void ClearSuccessfulJobs()
        {
            // Unlike the other clear operations, the render check and its dialog run on the
            // background thread.
            new System.Threading.Thread(() =>
            {
                RenderJob[] jobList = Jobs.renderJobQueue.getAllRendersByStatus("Success").ToArray();

                if (!CanDeleteFiles_withTrayMessage(jobList)) return;

                UI.setStatusLabel("Clearing successful jobs...", true, true, 5);

                Jobs.renderJobQueue.clearRenders(jobList);
            }).Start();
        }

        internal static void ClearAllJobs()
        {
            RenderJob[] jobList = Jobs.renderJobQueue.renderJobs.ToArray();

            // The check for running renders comes before the confirmation dialog. Answering
            // anything but Yes leaves the queue unchanged.
            if (!CanDeleteFiles_withTrayMessage(jobList)) return;

            if (MessageBox.Show("Are you sure you want to clear all the jobs?", "", MessageBox.Buttons.YesNo, MessageBox.Icons.Information) != MessageBox.Result.Yes)
            {
                return;
            }

            new System.Threading.Thread(() =>
            {
                UI.setStatusLabel("Clearing all jobs...", true, true, 5);

                Jobs.renderJobQueue.clearRenders(jobList);
            }).Start();
        }

        internal static void RemoveSelectedJobs(bool sendCommandsToOtherMachines = true)
        {

            // The selection is copied on the calling thread before the background removal starts.
            RenderJob[] jobList = GetSelectedJobs().ToArray();
            if (jobList.Length == 0) return;
            if (!CanDeleteFiles_withTrayMessage(jobList)) return;

            UI.setStatusLabel("Removing Selected Jobs...", true, true, 5);


            new System.Threading.Thread(() =>
            {
                foreach (RenderJob job in jobList)
                {
                    if (job != null)
                    {
                        // Each job first gets a CleanupNow action inside RemoveJob and then a
                        // RemoveJob action. One UpdateFileQueue action follows after the loop.
                        RemoveJob(job, sendCommandsToOtherMachines);
                        if (sendCommandsToOtherMachines)
                            Remote.sendAction(RemoteActionsManager.Comm(RemoteActionsManager.Command.RemoveJob) + ":" + job.getName());
                    }
                }
                UI.updateJobQueueListView(true, true);
                if (sendCommandsToOtherMachines) Remote.sendAction(Command.UpdateFileQueue);
            }).Start();
        }

        internal static void RemoveJob(RenderJob currentJob, bool sendCommandsToOtherMachines)
        {
            // Other machines are told to clean up before this machine force-cleans the job's files
            // and removes it from the queue.
            if (sendCommandsToOtherMachines) Remote.sendAction(RemoteActionsManager.Comm(Command.CleanupNow) + ":" + currentJob.getName());
            Jobs.cleaner.ForceCleanup(currentJob);
            Jobs.renderJobQueue.Remove(currentJob);
        }

        internal static string RequestThreadShift(int threadShift)
        {
            // A current job that was not set up for multiple machines or threads refuses the shift
            // and shows a notice.
            if (CurrentJob != null && !CurrentJob.bossInfoLocal.multimachinifyOnRender)
            {
                UI.showThreadNotice("Not a multi-thread job.\nMake 'Multiple Machines/Threads' was checked before sending render.");
                return null;
            }

            // While rendering, the live thread target is shifted. Otherwise the starting thread
            // count for the next render is shifted. Either way the result is at least 1: a target
            // of 2 shifted by -3 becomes 1.
            if (ThisMachineIsRendering())
            {
                int newThCount = Jobs.currentTargetThreads + threadShift;
                if (newThCount < 1) newThCount = 1;
                Jobs.setNewCurrentTargetThreads(newThCount);

                UI.updateTargetThreadsView();

                UI.showThreadNotice();
            }
            else
            {
                int newThreadCount = Settings.startingThreads + threadShift;
                if (newThreadCount < 1) newThreadCount = 1;

                Settings.startingThreads = newThreadCount;

                UI.updateTargetThreadsView();

                UI.showThreadNotice(null, false);
            }
            return null;
        }

        public static void removeLastThread()
        {
            // After the last thread is removed, the notice shows the manager's updated thread
            // text.
            ThreadManager.removeLastThread();
            UI.showThreadNotice(ThreadManager.getThreadNotice(), false);
        }

        // --------------------
        // Functions for the UI
        // --------------------

        internal static RenderJob GetNextSelectedJob()
        {
            // Cycles through the selection on each call. The index after lastJob wraps to 0, and a
            // lastJob missing from the list gives IndexOf -1 plus 1, which is 0. With [A, B, C]
            // and lastJob C, the index is 3, which wraps to 0, so A is returned.
            var list = GetSelectedJobs();
            if (list == null) return null;
            
            if (list.Count == 0) return null;

            int index = 0;
            if (lastJob != null)
            {
                index = list.IndexOf(lastJob) + 1;
                if (index >= list.Count || index < 0)
                {
                    index = 0;
                }
            }

            return lastJob = list[index];
        }

        internal static void PopulateInfoWindow(RenderJob job, bool alwaysShow = false, bool showLoading = true)
        {
            JobInfoView jiw = UI.GetInfoViewFromJob(job);
            // Jobs without an open info view are skipped.
            if ( jiw == null) return;
            PopulateInfoWindow(jiw, alwaysShow, showLoading);
        }

        internal static void PopulateInfoWindow(JobInfoView infoView, bool alwaysShow, bool showLoading = true)
        {
            RenderJob job = infoView.job;
            if (job == null) return;
            string info = RenderHtmlInfo.GetLoadingHtml();
            if (showLoading)
            {
                // The loading page is shown right away on the calling thread. The real HTML is
                // built on a background thread.
                infoView.setHtml(info);
            }
            new Thread(() =>
            {

                // The loading page stays up for at least 500 ms. HTML built in 120 ms waits
                // another 380 ms before it is shown.
                long millisecondsShowingLoading = 500;
                Stopwatch sw = Stopwatch.StartNew();

                RenderHtmlInfo h = new RenderHtmlInfo(job);
                info = h.GetHtmlForInfoWindow();
                // An empty result is replaced by an error page unless alwaysShow is set, in which
                // case the empty HTML is shown as it is.
                if (string.IsNullOrWhiteSpace(info) && !alwaysShow) info = RenderHtmlInfo.GetHtml("<h3>Error</h3>");
                long millisecondsElapsed = sw.ElapsedMilliseconds;
                Log("Got HTML Info in " + millisecondsElapsed + " millis");

                if (millisecondsElapsed < millisecondsShowingLoading)
                {
                    Thread.Sleep((int)(millisecondsShowingLoading - millisecondsElapsed));
                }
                infoView.setHtml(info);
            }).Start();
        }

        internal static void ManageThreadCount_BossAI()
        {
            // Thread management is skipped when there is no current job, when the job is finished
            // or stopped, when rendered frames exceed FramesMM, when the policy is 0, or when
            // local progress has yielded.
            if (CurrentJob == null) return;

            if (CurrentJob.isFinished() || CurrentJob.stopped)
            {
                return;
            }

            if (CurrentJob.RenderedFrames > CurrentJob.FramesMM)
            {
                return;
            }
            
            if (Settings.threadManagementPolicy == 0)
            {
                return;
            }

            if (CurrentJob.localProgress.HasYielded == true)
            {
                return;
            }

            var r = CurrentJob.bossAI.recalculateAll();

            // A null recalculation means no change.
            if (r == null)
            {
                return;
            }

            int prevThreadCount = ThreadManager.getRunningThreadCount();
            // A thread count of 0 also means no change. Otherwise the target text is updated and
            // the new count is requested from the thread manager.
            if (r.threadCount != 0)
            {
                UI.setTargetThreadsText(r.threadCount.ToString());
                Log(string.Format("AI changing threads: {0} -> {1}", prevThreadCount, r.threadCount));
                ThreadManager.requestSetThreadCount(r.threadCount);
            }
        }
    }
}
