/*
 * Wraps a macOS ViewController so the rest of the program can drive the window through one object.
 * Most members pass straight to the held view, and a few add logic of their own. Status-label
 * messages can revert to the machine's status once a deadline passes: a background thread polls a
 * shared deadline field. Thread notices clear themselves after about 20 seconds unless a newer
 * notice replaces them. The largest method builds the rendered-file, output-folder and
 * project-file menus for the selected jobs and returns a map from each clickable item to its path,
 * with ';' marking folder-style keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AppKit;
using CoreGraphics;
using Foundation;
using QuaviBex;

namespace RenderBoss
{
    /// <summary>
    /// The macOS UI layer, passing UI requests on to the view controller.
    /// </summary>
    public class RenderBossUI : SelfLogging
    {
        /// <summary>
        /// Every forwarding member dereferences view, so a controller must be stored here or
        /// through setViewController before any of them runs.
        /// </summary>
        public RenderBossUI(ViewController view)
        {
            this.view = view;
        }
        internal ViewController view { get; private set;}
        internal void setViewController(ViewController view){ this.view = view; }

        /// <summary>
        /// While this is true, setThreadButtonsEnabled passes only enable requests to the view and
        /// drops disable requests.
        /// </summary>
        static public readonly bool SingleTargetThreadBox = true;
        internal nint viewHandle = 0;

        /// <summary>
        /// Filled through AddJobInfoView, whose Dictionary.Add throws ArgumentException if the job
        /// already has a view, so an old view must be removed before a new one is registered for
        /// the same job.
        /// </summary>
        internal System.Collections.Generic.Dictionary<global::RenderBoss.Renders.RenderJob, JobInfoView> JobInfoViews = new Dictionary<global::RenderBoss.Renders.RenderJob, JobInfoView>();

        internal int ProgressBarValue { set { view.ProgressBar = value; } }
        /// <summary>
        /// Deadline polled by the status timeout thread; MaxValue means no deadline. Each
        /// setStatusLabel call with a positive timeout moves it, so a thread that is already
        /// waiting picks up the new time and no second thread is started.
        /// </summary>
        DateTime statusLabelTimeout = DateTime.MaxValue;
        internal string StatusLabelText {
            get { return view.StatusLabelText; }
            set { view.StatusLabelText = value; }
        }

        /// <summary>
        /// None and Info map to the same Informational style, so the four names cover only three
        /// distinct alert styles.
        /// </summary>
        public const NSAlertStyle TRAYICON_None= NSAlertStyle.Informational;
        public const NSAlertStyle TRAYICON_Info = NSAlertStyle.Informational;
        public const NSAlertStyle TRAYICON_Warning = NSAlertStyle.Warning;
        public const NSAlertStyle TRAYICON_Error = NSAlertStyle.Critical;
        /// <summary>
        /// Same mapping keyed by integer; the indexer throws KeyNotFoundException for any key
        /// outside 0 to 3.
        /// </summary>
        public static readonly Dictionary<int, NSAlertStyle> Icons = new Dictionary<int, NSAlertStyle>() {
            { 0,        NSAlertStyle.Informational },
            { 1,        NSAlertStyle.Informational },
            { 2,        NSAlertStyle.Warning },
            { 3,        NSAlertStyle.Critical },
        };


        /// <summary>
        /// The caller name and line are filled in at the call site by the Caller attributes and go
        /// only into the log line. Any exception from logging is swallowed, so a logging problem
        /// never stops the box from showing, and the button the user pressed is returned.
        /// </summary>
        static public MessageBox.Result MsgBox(string text, string caption = "Render Boss", MessageBox.Buttons buttons = MessageBox.Buttons.OK, MessageBox.Icons icon = MessageBox.Icons.Information, [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                Logger.Add($"MessageBox: {text} | {caption} | Called by {caller}(...):{callerLine}");
            }
            catch (Exception)
            {
                
            }
            return MessageBox.Show(text, caption, buttons, icon);
        }


        #region Sound

        /// <summary>
        /// Each of these wrappers only picks a file name, which PlaySound looks up in the resources
        /// directory.
        /// </summary>
        public static void PlayRenderFinishedSound()
        {
            PlaySound("Render Finished.wav");
        }

        public static void PlayRenderErrorSound()
        {
            PlaySound("Render Error.wav");
        }

        public static void PlayRenderWarningSound()
        {
            PlaySound("Render Warning.wav");
        }

        /// <summary>
        /// Static and shared by every call, so starting a new sound replaces the reference to the
        /// previous player.
        /// </summary>
        static AVFoundation.AVAudioPlayer player;

        /// <summary>
        /// Returns at once when sounds are turned off in the settings; otherwise each call starts
        /// its own thread. A missing file returns quietly. Any other failure is logged, and fi can
        /// still be null there if resolving the resource path threw, hence the null-conditional.
        /// </summary>
        public static void PlaySound(string filename)
        {
            if (!RenderBoss.Settings.playSounds)
                return;

            new Thread(() =>
            {
                FileInfo fi = null;
                try
                {
                    fi = new FileInfo(IO.GetPathInResourcesDirectory(filename));
                    if (!fi.Exists)
                        return;
                    
                    // Builds a file URL with the localhost host and the absolute path. The NSUrl
                    // is disposed once playback has been started.
                    using (var url = new NSUrl("file", "localhost", fi.FullName))
                    {
                        // Kept in a field, so the player is not collected while it plays.
                        player = new AVFoundation.AVAudioPlayer(url, "wav", out var error);
                        player.Play();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, $"Playing sound '{fi?.FullName}'");
                }
            }).Start();
        }

        #endregion Sound

        /// <summary>
        /// Set the first time updatePerformanceData reports that GPU data is unavailable, so that
        /// notice appears once per instance.
        /// </summary>
        internal bool gpuNoticeGiven = false;

        /// <summary>
        /// Both overloads hand only the text to the view's notification; this one passes a null
        /// title. setStatusLabel uses this overload and setWorkFolderCheckStatus uses the titled
        /// one.
        /// </summary>
        internal void trayMessage(string message, NSAlertStyle trayIcon = (NSAlertStyle)TRAYICON_Info)
        {
            view.ShowNotification(message, null);
        }
        public void trayMessage(string message, string title, NSAlertStyle trayIcon = (NSAlertStyle)TRAYICON_Info, int timeout = 15000, string onClickLink = null)
        {
            view.ShowNotification(message, title);
        }
        /// <summary>
        /// Converts the System.Drawing colour to an NSColor through MacTools before the view
        /// flashes the target-thread text.
        /// </summary>
        internal void flashRenderTargetThreadText(System.Drawing.Color flashColor) { view.flashTargetThreadText(MacTools.NSColorFromColor(flashColor)); }
        internal void flashThreadCountText(System.Drawing.Color flashColor) { }

        /// <summary>
        /// Clears the running-thread text and zeroes the progress bar. It passes
        /// SingleTargetThreadBox, which is true, so the thread buttons end up enabled.
        /// </summary>
        internal void resetProgressMarkers()
        {
            this.setCurrentThreadsText("");
            this.ProgressBarValue = 0;
            this.setThreadButtonsEnabled(SingleTargetThreadBox);
        }

        /// <summary>
        /// Used to hide/show any of the panels (file, machine, job tables)
        /// </summary>
        /// <param name="tab">The tab to show</param>
        internal void selectTab(int tab) => view.selectTab(tab);

        /// <summary>
        /// Shows/hides the information in the bottom panel, opposite to its current state.
        /// </summary>
        internal void ToggleBottomPanel() => view.ToggleBottomPanel();

        /// <summary>
        /// Shows/hides the bottom panel
        /// </summary>
        internal void ShowHideBottomPanel(bool show) => view.ShowHideBottomPanel(show);

        /// <summary>
        /// Shows/hides the job queue's first time information panel
        /// </summary>
        internal void ShowFirstTimeNotice(bool show) => view.ShowFirstTimeNotice(show);

        #region Job Info Views

        /// <summary>
        /// Does nothing for a null view or a view with no job.
        /// </summary>
        internal void AddJobInfoView(JobInfoView view)
        {
            if (view?.job == null)
                return;
            JobInfoViews.Add(view.job, view);
        }
        /// <summary>
        /// The entry is removed only when the registered view for that job is this very instance,
        /// so disposing a stale view can't drop a newer one registered for the same job.
        /// </summary>
        internal void RemoveJobInfoView(JobInfoView view)
        {
            if (view == null)
                return;
            if (GetInfoViewFromJob(view.job) == view)
            {
                JobInfoViews.Remove(view.job);
            }
        }
        /// <summary>
        /// Returns null both for an unknown job (KeyNotFoundException) and for a null job
        /// (ArgumentNullException), since every exception is caught.
        /// </summary>
        internal JobInfoView GetInfoViewFromJob(global::RenderBoss.Renders.RenderJob job)
        {
            try
            {
                return JobInfoViews[job];
            }
            catch (Exception) { return null; }
        }

        #endregion Job Info Views

        /// <summary>
        /// Last text shown by setStatusLabel, kept only so that a log line is written when the text
        /// actually changes.
        /// </summary>
        string _oldStatusText = string.Empty;

        /// <summary>
        /// Clearing happens before printing, so with the flag set the console ends up holding only
        /// txt.
        /// </summary>
        internal void PrintToAEConsole(string txt, bool clearBeforePrinting = false)
        {
            if (clearBeforePrinting)
                ClearAEConsole();
            view.PrintToAEConsole(txt);
        }

        internal void ClearAEConsole()
        {
            view.ClearAEConsole();
        }

        internal void showHideDevOptions(bool show)
        {
            view.showHideDevOptions(show);
        }

        /// <summary>
        /// Maps each selected row index from the view to the RenderJob behind that row of the
        /// cached job table. A row that getRow can't find adds null, so the list always has one
        /// entry per selected index and may contain nulls.
        /// </summary>
        internal List<global::RenderBoss.Renders.RenderJob> getSelectedJobs()
        {
            var inds = view.GetSelectedJobsIndices();
            var selJobs = new List<global::RenderBoss.Renders.RenderJob>();
            var jobTable = RenderBoss.Jobs.cachedTable;
            foreach (nuint ind in inds)
            {
                var job = (global::RenderBoss.Renders.RenderJob) jobTable.getRow((int)ind)?.dataSource;
                selJobs.Add( job );
            }

            return selJobs;
        }

        internal void clearPerformanceCharts() => view.resetPerformanceCharts();

        /// <summary>
        /// Appends the stats point to the history, records the average seconds per thread for the
        /// current thread count, then redraws every chart.
        /// </summary>
        internal void addPerformanceChartPoint(global::RenderBoss.Renders.StatsPanelInfo info, FrameTelemetry telemetry, bool addToThreadPerformanceChart = true, bool addToMachinePerformanceChart = true)
        {
            view.addPerformanceHistoryPoint(info);

            view.setSpeedForThreadCount(info.threadCount, info.averageSecsPerThread);
            
            view.drawAllCharts();
        }

        /// <summary>
        /// Works like getSelectedJobs against the cached machine table, and can likewise hold nulls
        /// for rows that aren't found.
        /// </summary>
        internal List<RenderMachine> getSelectedMachines()
        {
            var inds = view.GetSelectedMachinesIndices();
            var selMachines = new List<RenderMachine>();
            var machineTable = RenderBoss.Machines.cachedTable;
            foreach (nuint ind in inds)
            {
                var machine = (RenderMachine)machineTable.getRow((int)ind)?.dataSource;
                selMachines.Add(machine);
            }

            return selMachines;
        }

        /// <summary>
        /// Runs a modal save panel. The name and file types are applied only when given. Cancel or
        /// a blank filename returns null; otherwise the chosen path is returned.
        /// </summary>
        internal static string SelectSaveFile(string defaultName = null, string[] filetypes = null)
        {
            NSSavePanel sp = new NSSavePanel();
            sp.CanCreateDirectories = true;
            if (defaultName != null)
                sp.NameFieldStringValue = defaultName;
            if (filetypes != null)
                sp.AllowedFileTypes = filetypes;

            var result = sp.RunModal();
            if (result == (int)NSModalResponse.Cancel || String.IsNullOrWhiteSpace(sp.Filename)){
                return null;
            }

            return sp.Filename;
        }

        /// <summary>
        /// Modal open panel limited to files, not folders; returns null on cancel or a blank
        /// filename.
        /// </summary>
        internal static string GetUserSelectedFile(string defaultName = null, string[] filetypes = null)
        {
            NSOpenPanel sp = new NSOpenPanel();
            sp.CanChooseDirectories = false;
            sp.CanChooseFiles = true;
            if (defaultName != null)
                sp.NameFieldStringValue = defaultName;
            if (filetypes != null)
                sp.AllowedFileTypes = filetypes;

            var result = sp.RunModal();
            if (result == (int)NSModalResponse.Cancel || String.IsNullOrWhiteSpace(sp.Filename))
            {
                return null;
            }

            return sp.Filename;
        }

        /// <summary>
        /// Modal open panel for exactly one folder; returns null on cancel or a blank filename.
        /// </summary>
        internal static string GetUserSelectedFolder()
        {
            NSOpenPanel sp = new NSOpenPanel();
            sp.CanChooseDirectories = true;
            sp.CanChooseFiles = false;
            sp.AllowsMultipleSelection = false;

            var result = sp.RunModal();
            if (result == (int)NSModalResponse.Cancel || String.IsNullOrWhiteSpace(sp.Filename))
            {
                return null;
            }

            return sp.Filename;
        }

        internal void setWorkFolderLabel(string workFolderPath)
        {
            view.workFolderText = workFolderPath;
        }
        
        /// <summary>
        /// Asks RenderBoss to raise the target thread count by one, then redraws the target label
        /// so the change shows at once.
        /// </summary>
        internal void requestAddThread()
        {
            RenderBoss.RequestThreadShift(1);
            updateTargetThreadsView();
        }

        internal void requestRemoveThread()
        {
            RenderBoss.RequestThreadShift(-1);
            updateTargetThreadsView();
        }

        /// <summary>
        /// While this machine renders, the label shows the live target from the job queue;
        /// otherwise it shows the starting-threads setting. For example, when not rendering with
        /// startingThreads 4, the label reads "4"; a value of 0 or less blanks it.
        /// </summary>
        internal void updateTargetThreadsView()
        {
            int targetThreads = 0;
            if (RenderBoss.ThisMachineIsRendering()) {
                targetThreads = RenderBoss.Jobs.currentTargetThreads;
            } else {
                targetThreads = RenderBoss.Settings.startingThreads;
            }
            if (targetThreads > 0)     
                view.setCurrentRenderTargetText(targetThreads.ToString());
            else
                view.setCurrentRenderTargetText("");
        }

        /// <summary>
        /// Reopening or closing the window is marshalled to the main thread, since AppKit window
        /// calls belong there.
        /// </summary>
        public void showHideMainWindow(bool show)
        {
            view.InvokeOnMainThread(new Action(() => {
                if (show)
                {
                    view.reopen();
                }
                else
                {
                    view.close();
                }
            }));
        }
        /// <summary>
        /// A null text is replaced by the ThreadManager's current notice, and by an empty string if
        /// that is null too. On the main thread the text turns red when it contains "WARNING:".
        /// Unless the text is empty or autoOff is false, a background timer later clears it.
        /// InvalidOperationException from the main-thread dispatch is swallowed.
        /// </summary>
        public void showThreadNotice(string text = null, bool autoOff = true)
        {
            if (text == null)
            {
                text = RenderBoss.ThreadManager?.getThreadNotice();
            }
            try
            {
                view.InvokeOnMainThread(new Action(() =>
                {
                    if (text == null)
                        text = string.Empty;
                    view.ThreadNoticeText = text;
                    if (text.Contains("WARNING:"))
                    {
                        view.ThreadNoticeColor = NSColor.SystemRedColor;
                    }
                    else
                    {
                        view.ThreadNoticeColor = NSColor.LabelColor;
                    }

                    if (text == string.Empty || !autoOff)
                        return;
                    new Thread(new ThreadStart(() => {
                        // 40 checks at 500 ms each give a notice about 20 seconds on screen.
                        for (int i = 0; i < 40; i++)
                        {
                            try
                            {
                                Thread.Sleep(500);
                                // Compares against the captured text, so a newer notice shown in
                                // the meantime ends this timer without clearing the newer one.
                                if (view.ThreadNoticeText != text)
                                    return;
                                if (RenderBoss.Exiting)
                                    return;
                            }
                            catch (Exception) { }
                        }
                        if (RenderBoss.Exiting)
                            return;
                        // Clears with autoOff false, and since the text is empty no further timer
                        // starts.
                        showThreadNotice(string.Empty, false);
                    })).Start();
                }));
            }
            catch (InvalidOperationException) { }
        }


        internal void fillStatsPanel(UIStatsInfo info)
        {
            view.fillStatsPanel(info);
        }

        /// <summary>
        /// Sets the auto-start check. msg goes to the status label without a tray copy, and trayMsg
        /// is sent separately with trayTitle.
        /// </summary>
        internal void setWorkFolderCheckStatus(bool on = false, string msg = null, string trayMsg = null, string trayTitle = null)
        {
            view.setAutoStartCheck(on);
            if (msg != null)
                setStatusLabel(msg, false);
            if (trayMsg != null)
                this.trayMessage(trayMsg, trayTitle);
        }

        /// <summary>
        /// Only raises a flag on the background worker, which does the queue refresh later, so this
        /// is cheap to call from anywhere.
        /// </summary>
        public void setJobQueueToUpdate()
        {
            RenderBoss.BgWorker.updateNeeded_RenderJobQueue = true;
        }

        public void setMachineListToUpdate()
        {
            RenderBoss.BgWorker.updateNeeded_MachineQueue = true;
        }

        /// <summary>
        /// Reloads machines from their files. If none are found, this machine is added and written
        /// to disk, so the list is never empty after a reload. The refresh flag is then cleared,
        /// and the view gets a freshly built table if updateUI is set.
        /// </summary>
        public void updateMachineList(bool updateFromFiles = true, bool updateUI = true, bool clearBeforeUpdating = false)
        {
            if (updateFromFiles)
            {
                RenderBoss.Machines.machineList.updateFromFiles(clearBeforeUpdating);
                if (RenderBoss.Machines.machineList.machines.Count == 0)
                {
                    RenderBoss.Machines.machineList.machines.Add(RenderBoss.thisMachine);
                    RenderBoss.thisMachine.write();
                }

                RenderBoss.Machines.machineList.refreshMachineFiles = false;
            }

            if (updateUI)
            {
                var tableForUI = RenderBoss.Machines.getTableForUI(0, true);
                view.UpdateMachinesTable(tableForUI);
            }
        }

        /// <summary>
        /// Optionally reloads the job queue from disk, then optionally pushes a fresh table built
        /// from the queue to the view.
        /// </summary>
        public void updateJobQueueListView(bool updateFromFiles = true, bool updateUI = true, bool clearBeforeUpdating = false, List<FileInfo> filesToUpdate = null)
        {
            if (updateFromFiles)
            {
                RenderBoss.Jobs.updateJobQueue(clearBeforeUpdating);
            }

            if (updateUI)
            {
                var tableForUI = RenderBoss.Jobs.getTableForUI();
                view.UpdateRenderJobsTable(tableForUI, false);
            }
        }

        internal void setAeLogTo(string text)
        {
            view.SetAEConsoleText(text, false);
        }

        internal void setStopButtonsEnabled(bool enabled)
        {
            view.setStopButtonsEnabled(enabled);
        }

        internal void setCurrentThreadsText(string text)
        {
            view.setCurrentThreadsText(text);
        }

        internal void setTargetThreadsText(string text)
        {
            view.setCurrentRenderTargetText(text);
        }

        internal void showThreadCrashNotice(string text)
        {
            view.setThreadCrashLabelText(text);
        }

        internal void setOutputLabel(string txt)
        {
            view.setOutputLabel(txt);
        }

        /// <summary>
        /// The thread that restores the status label after a timeout; null when none has been
        /// started.
        /// </summary>
        Thread statusTimeoutThread = null;
        /// <summary>
        /// True only while a timeout thread exists and is still running; setStatusLabel checks it
        /// so that at most one waiter is started.
        /// </summary>
        internal bool statusLabelMessageIsAwaitingTimeout{
            get{
                if(statusTimeoutThread == null)
                    return false;
                return statusTimeoutThread.IsAlive;
            }
        }

        /// <summary>
        /// A null text is replaced by this machine's status for the UI. A change is logged together
        /// with the caller's name and line. With a positive timeout the deadline moves to now plus
        /// that many seconds, and a single thread waits for it and then restores the machine
        /// status. For example, timeout 5 reverts the label about 5 to 6 seconds later; a second
        /// call with 10 made 3 seconds in pushes the deadline out for the same thread.
        /// </summary>
        internal void setStatusLabel(string text = null,
                                    bool alsoShowTrayNotification = false,
                                    bool copyInTray = true,
                                    int timeoutSeconds = 0,
                                    [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = ""
        )
        {
            if (text == null)
            {
                text = RenderBoss.thisMachine.getStatusForUI();
            }

            if (_oldStatusText != text)
            {
                log($"Status Label changed: '{_oldStatusText}' -> '{text}' | {caller}(...):{callerLine}", Logger.print_debug_UI);
                _oldStatusText = text;
            }

            view.setStatusLabel(text);
            
            if (alsoShowTrayNotification)
            {
                trayMessage(text);
            }

            if (timeoutSeconds > 0)
            {
                statusLabelTimeout = DateTime.Now.AddSeconds(timeoutSeconds);
                if (!statusLabelMessageIsAwaitingTimeout){
                    statusTimeoutThread = new Thread(new ThreadStart(() =>
                    {
                        // CompareTo returns -1 while the current time is still before the
                        // deadline; the 1-second sleep means a reversion can come up to a second
                        // late.
                        while (DateTime.Now.CompareTo(statusLabelTimeout) == -1)
                        {
                            Thread.Sleep(1000);
                        }
                        // Called with defaults, so the text becomes the machine status and, with
                        // timeoutSeconds 0, no new waiter is started.
                        setStatusLabel();
                        statusTimeoutThread = null;
                        return;
                    }));
                    statusTimeoutThread.Start();
                }
            }
        }

        /// <summary>
        /// With SingleTargetThreadBox true, only set == true reaches the view, so the buttons can
        /// be enabled here but never disabled. When it is false, both values pass.
        /// </summary>
        internal void setThreadButtonsEnabled(bool set)
        {
            if (!SingleTargetThreadBox || set)
            {
                view.setThreadButtonsEnabled(set);
            }
        }

        /// <summary>
        /// Reads CPU usage, free RAM and free GPU memory and formats each for the system panel. A
        /// CPU or RAM reading of zero shows as blank. A negative GPU reading shows "n/a" and
        /// triggers the one-time notice, a reading of exactly 1 shows blank, and any other value is
        /// formatted from megabytes. Any exception is logged rather than thrown.
        /// </summary>
        internal void updatePerformanceData()
        {
            try
            {
                var cpuUsage = PerformanceData.GetCpuUsage();
                var ramFree = PerformanceData.GetFreeRam();
                var gpuVramFree = PerformanceData.GetGpuFreeRam();

                string cpu;
                string ram;
                string vram;

                var cpuColor = NSColor.ControlBackground;
                var ramColor = NSColor.ControlBackground;
                var vramColor = NSColor.ControlBackground;

                if (ramFree == 0)
                    ram = "";
                else
                    ram = QuaviBex.Tools.MegabytesToHumanReadable((long)ramFree);

                // The int cast truncates, so 37.8 becomes "37%".
                if (cpuUsage == 0)
                    cpu = "";
                else
                    cpu = ((int)cpuUsage).ToString() + "%";

                if (gpuVramFree < 0)
                {
                    vram = "n/a";
                    if (!gpuNoticeGiven)
                    {
                        showThreadNotice("GPU monitoring is only available with NVDIA GPUs for the time being. Automatic thread handling will still work based on CPU and RAM.", true);
                        gpuNoticeGiven = true;
                    }
                }
                else if (gpuVramFree == 1)
                    vram = "";
                else
                    vram = QuaviBex.Tools.MegabytesToHumanReadable((long)gpuVramFree);

                view.fillSystemData(cpu, ram, vram, cpuColor, ramColor, vramColor);
                return;
            }
            catch (Exception ex) { LogError(ex, "Filling System Performance Data");  }
        }

        /// <summary>
        /// Acts as a key test: a missing key (KeyNotFoundException) and a null key
        /// (ArgumentNullException, caught as ArgumentException) both give false.
        /// </summary>
        private static bool FileAlreadyExistsInDictionary(string val, Dictionary<string, NSMenuItem> OutputFileDictionaryReverse)
        {
            try
            {
                var dummy = OutputFileDictionaryReverse[val];
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (KeyNotFoundException) { return false; }
        }


        /// <summary>
        /// Builds the three menus from RenderBoss's selected jobs. The returned map ties each
        /// clickable item to a key: an existing output file maps to its full path, while folder
        /// entries and project files map to ';' followed by a path. When a menu ends up with
        /// exactly one entry, that entry's key moves onto the top-level item and the submenu is
        /// removed.
        /// </summary>
        internal static Dictionary<NSMenuItem, string> GetOpenRenderMenus(NSMenuItem OpenRenderedFileMenu, NSMenuItem OpenOutputFolderMenu, NSMenuItem RevealProjectFileMenu)
        {
            var menuDictionary = new Dictionary<NSMenuItem, string>();

            var allOutputFiles = new Dictionary<string, NSMenuItem>();
            var selJobs = RenderBoss.GetSelectedJobs();
            var containerMenu = new NSMenu();
            var parentMenu = new NSMenu();
            var projectMenu = new NSMenu();
            bool anyFileOutputsFound = false;
            bool anyFolderOutputsFound = false;
            bool anyProjectFolderFound = false;


            menuDictionary.Clear();
            allOutputFiles.Clear();
            // Decides whether each job gets its own submenu titled with its pretty name, or
            // whether the lone job's items are used directly.
            bool multipleJobsSelected = selJobs.Count > 1;

            //create submenus of individual items
            foreach (var sj in selJobs)
            {
                // Project File menu items:
                try
                {
                    // A missing project file still gets a disabled item. An existing one is keyed
                    // as ';' plus its full path, and if another selected job uses the same
                    // project, continue skips it so it is listed once.
                    FileInfo file = new FileInfo(MacTools.SearchFile(sj.bossInfoLocal.sourceAepFilepath));
                    var menuItem = new NSMenuItem(file.Name);
                    menuItem.Enabled = file.Exists;
                    if (file.Exists)
                    {
                        anyProjectFolderFound = true;
                        string dictKey = ";" + file.FullName;
                        if (FileAlreadyExistsInDictionary(dictKey, allOutputFiles))
                        {
                            continue;
                        }
                        allOutputFiles.Add(dictKey, menuItem);
                        menuDictionary.Add(menuItem, dictKey);
                    }
                    projectMenu.AddItem(menuItem);
                }
                catch (ArgumentException) { }
                catch (Exception ex) { LogError(ex, "Adding project file to menu"); }
            }

            // With a single project entry, Reveal itself opens that file and mirrors its enabled
            // state. With none or several, the submenu is attached, and the enabled state is set
            // after the loops.
            if (projectMenu.Items.Length == 1)
            {
                try
                {
                    NSMenuItem item = projectMenu.ItemAt(0);
                    var key = menuDictionary[item];
                    menuDictionary[RevealProjectFileMenu] = key;
                    RevealProjectFileMenu.Submenu = null;
                    RevealProjectFileMenu.Enabled = item.Enabled;
                }
                catch (Exception ex) { LogError(ex, "Selected Jobs menu - 1"); }
            }
            else {
                // create main menu item for project file and add submenu
                RevealProjectFileMenu.Submenu = projectMenu;
            }




            // allOutputFiles is cleared for each job, so duplicate outputs are folded only within
            // one job, not across jobs.
            foreach (var sj in selJobs)
            {
                allOutputFiles.Clear();
                var containerItems = new NSMenu();
                var parentItems = new NSMenu();
                foreach (var o in sj.getAllOutputs())
                {
                    if (o == null || o.filepath == null)
                        continue;
                    // Output paths are stored as URIs and are turned into macOS paths before
                    // MacTools.SearchFile resolves them.
                    FileInfo fileInfo = new FileInfo(
                            MacTools.SearchFile(
                                IO.UriToMacPath(o.filepath)
                                ));
                     
                    var menuItem = new NSMenuItem(fileInfo.Name);
                    var containerMenuItem = new NSMenuItem(fileInfo.Name);


                    // for adding to dictionary
                    string dictKey = null;
                    // An existing file keys its file item by its full path. If only the folder
                    // exists, the folder item is retitled to the folder path and keyed ';' plus
                    // that path, and it is hidden when an earlier output of this job already added
                    // that folder.
                    if (fileInfo.Exists)
                    {
                        anyFileOutputsFound = true;
                        anyFolderOutputsFound = true;
                        dictKey = (fileInfo.FullName);
                    }
                    else if (fileInfo.Directory.Exists)
                    {
                        anyFolderOutputsFound = true;
                        dictKey = ";" + fileInfo.Directory.FullName;

                        containerMenuItem.Title = fileInfo.Directory.FullName;
                        if (FileAlreadyExistsInDictionary(dictKey, allOutputFiles))
                        {
                            containerMenuItem.Hidden = true;
                        }
                    }

                    // A file key registers the file item, then gains a ';' prefix for the folder
                    // item. For example, an existing /r/a.mov maps the file item to "/r/a.mov" and
                    // the folder item to ";/r/a.mov", while a missing /r/b.mov in an existing /r
                    // maps only the folder item, to ";/r".
                    if (dictKey != null)
                    {
                        if (!dictKey.StartsWith(";"))
                        {
                            if (!FileAlreadyExistsInDictionary(dictKey, allOutputFiles))
                            {
                                menuDictionary.Add(menuItem, dictKey);
                                allOutputFiles.Add(dictKey, menuItem);
                            }
                            dictKey = ";" + dictKey;
                        }

                        if (!FileAlreadyExistsInDictionary(dictKey, allOutputFiles))
                        {
                            menuDictionary.Add(containerMenuItem, dictKey);
                            allOutputFiles.Add(dictKey, menuItem);
                        }
                    }

                    // Both items are added for every output, including ones whose file and folder
                    // are both missing; those have no key in the map.
                    containerItems.AddItem(containerMenuItem);
                    parentItems.AddItem(menuItem);
                }

                // parentItems holds the file entries and feeds containerMenu, the rendered-file
                // menu; containerItems holds the folder entries and feeds parentMenu, the
                // output-folder menu.
                if (parentItems.Items.Length > 0)
                {
                    if (multipleJobsSelected)
                    {
                        var menuJobItem = new NSMenuItem(sj.getPrettyName());
                        menuJobItem.Submenu = parentItems;
                        containerMenu.AddItem(menuJobItem);
                    }
                    else
                        containerMenu = parentItems;
                }
                if (containerItems.Items.Length > 0)
                {
                    if (multipleJobsSelected)
                    {
                        var menuJobItem = new NSMenuItem(sj.getPrettyName());
                        menuJobItem.Submenu = containerItems;
                        parentMenu.AddItem(menuJobItem);
                    }
                    else
                        parentMenu = containerItems;
                }
            }


            // Same single-entry collapse for the output-folder menu. If that one item has no key,
            // for example a job submenu item, the lookup throws and the error is logged.
            if (parentMenu.Items.Length == 1) {
                try { 
                NSMenuItem item = parentMenu.ItemAt(0);
                var key = menuDictionary[item];
                menuDictionary[OpenOutputFolderMenu] = key;
                OpenOutputFolderMenu.Submenu = null;
                }
                catch (Exception ex) { LogError(ex, "Selected Jobs menu - 2");  }
            }
            else {
                // create main menu item for output folders and add submenu
                OpenOutputFolderMenu.Submenu = parentMenu;
            }

            // Single-entry collapse for the rendered-file menu; it also copies the item's enabled
            // state before the flag below overrides it.
            if (containerMenu.Items.Length == 1) {
                try { 
                    NSMenuItem item = containerMenu.ItemAt(0);
                    var key = menuDictionary[item];
                    menuDictionary[OpenRenderedFileMenu] =key;
                    OpenRenderedFileMenu.Enabled = item.Enabled;
                    OpenRenderedFileMenu.Submenu = null;
                } catch (Exception ex) { LogError(ex, "Selected Jobs menu - 3");  }
                
            }
            else
            {
                // create main menu item for output files and add submenu
                OpenRenderedFileMenu.Submenu = containerMenu;
            }

            // Enable/disable top level item
            OpenRenderedFileMenu.Enabled = anyFileOutputsFound;
            // The folder menu is enabled when any output file or folder exists, since an existing
            // file also sets anyFolderOutputsFound.
            OpenOutputFolderMenu.Enabled = anyFolderOutputsFound;
            RevealProjectFileMenu.Enabled = anyProjectFolderFound;

            // Turning off AutoEnablesItems on the enclosing menu makes AppKit keep the Enabled
            // values set above instead of validating the items itself.
            var weirdTopLevelMenuItem = OpenRenderedFileMenu.ParentItem?.Submenu;
            if (weirdTopLevelMenuItem != null)
            {
                // This is a hack to prevent the menu item from being disabled while it has a submenu with its own enable/disable listing
                weirdTopLevelMenuItem.AutoEnablesItems = false;
            }

            // Every key and value in the returned map was built in this call; nothing is kept
            // between calls.
            return menuDictionary;
        }

    }
}
