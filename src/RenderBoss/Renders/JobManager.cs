/*
 * Runs one render job at a time on this machine. It takes the next job from a lazily built queue
 * and prechecks it, then starts AE render threads sized by settings, free RAM and frames left,
 * reports progress to the UI and finally tears the job down. The active job lives in currentJob,
 * and setCurrentRender mirrors it onto this machine's record; most methods read it rather than
 * take it as a parameter. checkWorkFolderForNextRender leads to startCurrentRender, which calls
 * startAfterEffectsRenderThreads. stopRender either lets the threads wind down themselves (soft
 * stop) or kills them and calls finishRender at once. finishRender uses the job's finishing and
 * finished flags against re-entry and can return early to re-render missing videos, while a
 * background AME checker revisits stopped or failed jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using QuaviBex;
using RenderBoss.Tables;

namespace RenderBoss.Renders
{
    public class JobManager : SelfLogging
    {
		/// <summary>
		/// Folder name for job files inside the work folder. GetRenderJobsDir resolves it on every
		/// call, so a change to this property applies to the next lookup. The name goes through
		/// NormalizeCulture before RenderBoss builds the path.
		/// </summary>
		public static string SubfolderName_NewRenders { get; set; } = "Render Items";
		public static DirectoryInfo GetRenderJobsDir()
		{
			return RenderBoss.GetWorkFolderDir(SubfolderName_NewRenders.NormalizeCulture());
		}

		/// <summary>
		/// The job this machine is working on, assigned through setCurrentRender. Several methods
		/// return early when it is null. updateRenderProgressInUI, setUIToStartRender and the
		/// threaded branch of PrintRenderInfoToAEConsole dereference it directly, so callers must
		/// make sure a job is set.
		/// </summary>
		internal RenderJob currentJob { get; set; }
        private RenderBoss boss;
        /// <summary>
        /// Read through RenderBoss.Machines on every access rather than cached, so it always
        /// reflects the entry that machine list currently holds.
        /// </summary>
        private RenderMachine thisMachine { get { return RenderBoss.Machines.thisMachine; } }
        internal JobFileCleaner cleaner { get; private set; }
        internal RenderMonitor monitor;
        internal RenderProgressCalculator renderProgress;
        internal RenderThreadAdvisor threadAdvisor;
        internal RenderJobQueue renderJobQueue;
        private RenderPrechecker renderPrechecker;
        private Thread ameThread;

        /// <summary>
        /// Jobs waiting for the AME checker thread. addToAMEChecker appends and the checker
        /// removes, both inside lock(ameRenders). The same instance is never added twice.
        /// </summary>
        private readonly List<RenderJob> ameRenders = new List<RenderJob>();
        DateTime lastCheckedFiles { get; set;} = DateTime.Now;
        /// <summary>
        /// Thread target for the running job. startCurrentRender resets it from
        /// Settings.startingThreads and setNewCurrentTargetThreads overwrites it.
        /// </summary>
        internal int currentTargetThreads = 1;
        /// <summary>
        /// Builds the helpers that live for the manager's lifetime. renderJobQueue is not created
        /// here. checkWorkFolderForNextRender or updateJobQueue builds it on first use, so
        /// checkIfRendering with no list, getTableForUI, markRenderFileListViewAsStopped and
        /// setSkipRenders assume one of those has already run. renderProgress is created anew for
        /// each render in startCurrentRender.
        /// </summary>
        public JobManager(RenderBoss main)
        {
            boss = main;
            this.cleaner = new JobFileCleaner(this);
            monitor = new RenderMonitor(boss);
            threadAdvisor = new RenderThreadAdvisor(boss);
            renderPrechecker = new RenderPrechecker(this);
        }

        /// <summary>
        /// Falls back to 0 when Settings is null, and writes are dropped in that case. In
        /// startAfterEffectsRenderThreads, 0 turns off the RAM-based cut of the starting thread
        /// count, 4 halves it and 3 keeps at least two threads.
        /// </summary>
        private int threadManagementPolicy
        {
            get
            {
                if (RenderBoss.Settings != null)
                {
                    return RenderBoss.Settings.threadManagementPolicy;
                }
                return 0;
            }
            set
            {
                if (RenderBoss.Settings != null)
                {
                    RenderBoss.Settings.threadManagementPolicy = value;
                }
            }
        }
        /// <summary>
        /// Re-evaluates this machine's status through RenderBoss, passing false for both of its
        /// flags. It runs after a stop or finish and from delayed threads.
        /// </summary>
        internal void autoSetMachineStatus()
        {            
            RenderBoss.autoSetMachineStatus(false, false);
        }

        /// <summary>
        /// Clamps Settings.startingThreads into the range 1 to ProcessorCount and writes the
        /// clamped value back to Settings. For example, on 8 cores a setting of 0 becomes 1 and a
        /// setting of 32 becomes 8.
        /// </summary>
        internal int getStartingThreadNum()
        {
            int tmpThreadCount = RenderBoss.Settings.startingThreads;
            if (tmpThreadCount < 1)
            {
                tmpThreadCount = 1;
            }
            if (tmpThreadCount > Environment.ProcessorCount)
            {
                tmpThreadCount = Environment.ProcessorCount;
            }
            RenderBoss.Settings.startingThreads = tmpThreadCount;
            return RenderBoss.Settings.startingThreads;
        }

        /// <summary>
        /// Passing letRenderStart=false makes the call a no-op. The first call creates the queue
        /// and loads job statuses from the job files, and later calls reuse that queue.
        /// setCurrentRender runs before the precheck, so a job that fails validation still stays
        /// current even though startCurrentRender is not called.
        /// </summary>
        internal void checkWorkFolderForNextRender(bool letRenderStart = true)
        {
            if (!letRenderStart)
            {
                return;
            }
            if (renderJobQueue == null)
            {
                renderJobQueue = new RenderJobQueue(this);
                renderJobQueue.tryUpdateStatusFromFiles();
            }
            RenderJob nextRender = renderJobQueue.getNextRender();
            if (nextRender == null)
            {
                return;
            }
            String filename = nextRender.getName();
            log("Next Render: " + filename);
            setCurrentRender(nextRender);
            // Stale .out and .in files are removed from the app folder before the new job is
            // prechecked and started.
            ClearAfterEffectsInOutFiles();

            log(" *** Prechecking: " + filename + " ");
            Result prechecked = renderPrechecker.precheckCurrentRender();
            if (prechecked.result)
            {
                log("     Passed validations. Starting " + nextRender.getName());
                startCurrentRender();
            }
            else
            {
                log("  Did NOT pass validations: " + prechecked.reason);
            }
        }

        private void copyAeInstallationSettingsToRender()
        {
            currentJob?.copyAeInstallationSettings(RenderBoss.Settings.aeInstallationPath, RenderBoss.Settings.forceAeVersionPath);
        }

        /// <summary>
        /// Chooses among three status texts. While the project file is neither found nor searched
        /// for (and the job isn't stopped), it shows the search message and stops there. A job that
        /// is both stopped and soft-stopped shows a waiting message. Any other case falls through
        /// to the progress display. Exceptions in the middle block are logged and still fall
        /// through to updateRenderProgressInUI.
        /// </summary>
        internal void updateRenderInfo()
        {
            if (currentJob != null && (!currentJob.aepFileExists && !currentJob.fileSearched) && !currentJob.stopped)
            {
                setStatusUI("Searching After Effects Project file...");
                return;
            }
            try
            {
                if (currentJob == null)
                {
                    log("rendering is  null");
                    return;                    
                }
                if (currentJob.stopped
                    && currentJob.softStopped)
                {
                    // Only counts above 1 are shown. For example, 3 running threads give "(3
                    // threads left)", while 0 or 1 gives the plain waiting text.
                    int threadsLeft = RenderBoss.ThreadManager.getRunningThreadCount();
                    if (threadsLeft > 1)
                    {
                        setStatusUI("Waiting for After Effects (" + threadsLeft.ToString() + " threads left)...");
                    }
                    else
                    {
                        setStatusUI("Waiting for After Effects...");
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                SelfLogging.LogError(ex, " FinishRender() ");
            }
            updateRenderProgressInUI();
        }

        /// <summary>
        /// Builds the output label from the job name plus, when an output is active, its info. For
        /// example, "Current Render: shot01  |  Output #2: …". A failure fetching the output info
        /// is swallowed, so the label still shows the name. The progress bar is updated only when
        /// RenderedFrames is 0 or more.
        /// </summary>
        internal void updateRenderProgressInUI()
        {
            setStatusUI(RenderBoss.thisMachine.StatusUI);

            string outputLabelText = "Current Render: " + currentJob.getName();
            if (currentJob.currentRqi != null)
            {
                string outputInfo = null;
                try
                {
                    outputInfo = monitor.getCurrentOutputInfo(currentJob.currentRqi.file, true);
                }
                catch (Exception)
                {

                }
                // currentJob and currentRqi are read again after getCurrentOutputInfo, so the
                // index shown comes from whichever queue item is current at that moment.
                if (outputInfo != null && currentJob?.currentRqi != null)
                {
                    outputLabelText += $"  |  Output #{currentJob.currentRqi.rqIndex}: {outputInfo}";
                }
            }
            RenderBoss.UI.setOutputLabel(outputLabelText);
            if (currentJob.RenderedFrames >= 0)
            {
                RenderBoss.UI.ProgressBarValue = currentJob.localProgress.percentageDone;
            }
        }

        internal void setStatusUI(string text)
        {
            RenderBoss.UI.StatusLabelText = text;
        }

        /// <summary>
        /// Queues the current job for the AME checker. Nothing is queued when there is no job, when
        /// the job is already listed, or when its finalVideoProcessing is 0.
        /// </summary>
        private void addToAMEChecker()
        {
            if ((currentJob == null) || (ameRenders.Contains(currentJob)) || (currentJob.bossInfoLocal.finalVideoProcessing == 0))
            {
                return;
            }
            lock (ameRenders) ameRenders.Add(currentJob);
        }

        /// <summary>
        /// Starts the checker only if none is running (ameThread is null), the list is not empty,
        /// and SecsProcessHasBeenRunning for the AME process reports 45 seconds or less. The thread
        /// makes one pass over the list, then waits.
        /// </summary>
        private void startTimedAMECheck()
        {
            if (ameThread != null
                || ameRenders.Count == 0
                || QuaviBex.DateTimeTools.SecsProcessHasBeenRunning("Adobe Media Encoder") > 45)
            {
                return;
            }
            log("Started AME checker");
            this.ameThread = new Thread(delegate ()
            {
                int num = 1;
                log($"Checking for unfinished AME renders. Listed: {ameRenders.Count} Attempt:{num}");
                // Each entry waits one second before it is checked. After a removal, i is
                // decremented so the entry that shifts into slot i is not skipped. For example,
                // with [A, B], removing A at i=0 sets i to -1, and the loop's increment brings it
                // back to 0 to check B.
                for (int i = 0; i < ameRenders.Count; i++)
                {
                    Thread.Sleep(1000);
                    RenderJob render = ameRenders[i];
                    log("Checking for AME activity on " + render.getName());
                    bool remove = false;
                    // Entries drop out when their processing mode is not
                    // RenderEngineThenPutInAmeBackground, or when WasRenderFileRenderedInAME
                    // reports the job's render as done.
                    if (render.bossInfoLocal.finalVideoProcessing != BossFileInfo.FinalVideoProcessing.RenderEngineThenPutInAmeBackground)
                    {
                        remove = true;
                    }
                    if (!remove && AdobeTools.WasRenderFileRenderedInAME(render))
                    {
                        log(render.getName() + " was rendered in AME. Removing.");
                        remove = true;
                    }
                    if (remove)
                    {
                        lock (ameRenders) ameRenders.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        log("Creating Process to Render Negotiated Videos", Logger.print_renderStartInfo);
                        if (render.wasPutInAmeAgain || render.bossInfoLocal.finalVideoProcessing == BossFileInfo.FinalVideoProcessing.LetReRendererUsePriorQueuedInAME)
                        {
                            remove = true;
                        }
                        // The job is flagged wasPutInAmeAgain and a new render process from
                        // getNewRenderProcess(1, true) is started. The entry stays in ameRenders.
                        render.wasPutInAmeAgain = true;
                        render.getNewRenderProcess(1, true).Start();
                    }
                }
                // Waits up to 300 seconds, one check a second. Returning early also clears
                // ameThread, so a later start of the checker is not blocked.
                for (int i = 0; i < 300; i++)
                {
                    if (RenderBoss.Exiting
                        || ameRenders.Count < 1)
                    {
                        log("Stopping Asleep AME Checker");
                        ameThread = null;
                        return;
                    }
                    Thread.Sleep(1000);
                }
                ameThread = null;
            });
            this.ameThread.Start();
        }
        /// <summary>
        /// Raising the target above the number of running threads calls tryAddThread, which adds at
        /// most one thread per call. Otherwise the new target goes straight to ThreadManager and
        /// the th file. For example, with 2 running, a target of 4 adds one thread, while a target
        /// of 1 writes targetThreads=1.
        /// </summary>
        internal void setNewCurrentTargetThreads(int newTarget)
        {
            currentTargetThreads = newTarget;
            int threadsRunning = RenderBoss.ThreadManager.getRunningThreadCount();
            if (newTarget > threadsRunning)
            {
                tryAddThread();
            }
            else
            {
                RenderBoss.ThreadManager.targetThreads = newTarget;
                RenderBoss.ThreadManager.writeThFile();
            }
            RenderBoss.UI.showThreadNotice(null, false);
        }

        /// <summary>
        /// Decides whether one more thread may be added, and otherwise explains why not through a
        /// notice and a flashing field. Multimachinify jobs are refused only while the final videos
        /// render. Other jobs need skippable frames, and enough of them left for another thread.
        /// The last gate keeps ThreadManager.targetThreads below the CPU core count.
        /// </summary>
        internal void tryAddThread()
        {
            if (currentJob == null)
            {
                return;
            }
            if (currentJob.bossInfoLocal.multimachinifyOnRender)
            {
                if (currentJob.isRenderingVideos)
                {
                    RenderBoss.UI.showThreadNotice("Can't add more threads because Render Boss is rendering the final video files.", true);
                    RenderBoss.UI.flashRenderTargetThreadText(Color.Salmon);
                    return;
                }
            }
            else
            {
                long skippableFrames = currentJob.countTotalSkippableFrames();
                log($"Skippable Frames: {skippableFrames}");
                if (skippableFrames == 0)
                {
                    RenderBoss.UI.showThreadNotice("To use Multiple Threads with video renders, make sure you check 'Multiple Machines / Threads' in the AE Extension", true);
                    RenderBoss.UI.flashThreadCountText(Color.Salmon);
                    return;
                }
                if (currentJob.RenderedFrames != skippableFrames)
                {
                    log($"Warning: Skippable Frames vs mmFrames are not equal: Skippable Frames: {skippableFrames}  MM Frames:{currentJob.FramesMM}");
                }
                // The job is refused when fewer frames remain than running threads allow for. For
                // example, with 100 skippable frames and 3 running threads, 98 rendered frames is
                // more than 97, so no thread is added.
                if (currentJob.RenderedFrames > skippableFrames - RenderBoss.ThreadManager.getRunningThreadCount())
                {
                    // Rendered frames above FramesMM means the final video stage has begun, so the
                    // wording switches from "about to render" to "rendering".
                    if (currentJob.RenderedFrames > currentJob.FramesMM)
                    {
                        RenderBoss.UI.showThreadNotice("You can't add more threads because Render Boss is rendering the final video files. It shouldn't take long.", true);
                    }
                    else
                    {
                        RenderBoss.UI.showThreadNotice("You can't add more threads because Render Boss is about to render the final video files. It shouldn't take long.", true);
                    }
                    RenderBoss.UI.flashRenderTargetThreadText(Color.Salmon);
                    return;
                }
            }
            if (RenderBoss.ThreadManager.targetThreads < Environment.ProcessorCount)
            {
                RenderBoss.ThreadManager.addThread();
                RenderBoss.UI.showThreadNotice(RenderBoss.ThreadManager.getThreadNotice(), true);
                return;
            }

            RenderBoss.UI.showThreadNotice("Can't add more threads than cores in the CPU(s).", true);
            RenderBoss.UI.flashRenderTargetThreadText(Color.Salmon);
        }
        /// <summary>
        /// Deletes every *.out and *.in file in the app folder under the user's folder. Each
        /// deletion has its own try/catch, so one locked file doesn't stop the rest. Refresh
        /// updates Exists, so the log line shows whether the file is really gone, along with any
        /// error message.
        /// </summary>
        private static void ClearAfterEffectsInOutFiles()
        {
            Logger.Add("Clearing AeOut Files", Logger.print_renderStartInfo);
            DirectoryInfo aeTempFolder = QuaviBex.IO.GetAppDirInUserFolder();
            List<FileInfo> list = new List<FileInfo>(aeTempFolder.GetFiles("*.out"));
            list.AddRange(new List<FileInfo>(aeTempFolder.GetFiles("*.in")));
            foreach (FileInfo fileToDelete in list)
            {
                Logger.Add("   Deleting " + fileToDelete.Name, Logger.print_renderStartInfo);
                string deleteError = string.Empty;
                try { 
                    fileToDelete.Delete();
                    fileToDelete.Refresh();
                }
                catch (Exception ex)
                {
                    deleteError = ex.Message;
                }
                Logger.Add($"       Deleted: {!fileToDelete.Exists} {deleteError}", Logger.print_renderStartInfo);
            }
        }
        /// <summary>
        /// Updates currentJob and this machine's currentRender and RenderName together, so other
        /// machines see which job this one holds. newRender must not be null because getName is
        /// called on it.
        /// </summary>
        internal void setCurrentRender(RenderJob newRender)
        {
            currentJob = newRender;
            thisMachine.currentRender = newRender;
            thisMachine.RenderName = currentJob.getName();
        }

        /// <summary>
        /// With tcount left at -1, the current running-thread count is used. Target threads are set
        /// to that count and the notice names the next thread number. For example, 3 still running
        /// gives a target of 3 and "Thread 4 crashed". The job is flagged threadClosedIncorrectly,
        /// and its bossAI is told when present.
        /// </summary>
        internal void takeActionForUnsafelyClosedThread(int tcount=-1)
        {
            if(currentJob == null)
            {
                return;
            }
            if (tcount == -1)
            {
                tcount = RenderBoss.ThreadManager.getRunningThreadCount();
            }
            currentJob.bossAI?.flagUnsafeClosedThread();
            currentJob.threadClosedIncorrectly = true;
            RenderBoss.ThreadManager.targetThreads = tcount;
            RenderBoss.UI.showThreadCrashNotice($"Thread {tcount + 1} crashed");
            RenderBoss.UI.setTargetThreadsText(tcount.ToString());
        }

        /// <summary>
        /// Resets the UI for a fresh render: status and output labels, a zero progress bar, enabled
        /// thread and stop buttons, and cleared console and charts. currentJob must be set.
        /// </summary>
        internal void setUIToStartRender()
        {
            RenderBoss.UI.setStatusLabel("Starting Render...", false, true, 0, 510, "setUIToStartRender");
            thisMachine.StatusUI = "Rendering " + currentJob.getName() + "...";
            RenderBoss.UI.setOutputLabel("Current Render: " + currentJob.getName());
            RenderBoss.UI.ProgressBarValue = 0;
            RenderBoss.UI.setThreadButtonsEnabled(true);
            RenderBoss.UI.setStopButtonsEnabled(true);
            RenderBoss.UI.ClearAEConsole();
            RenderBoss.UI.clearPerformanceCharts();
        }

        /// <summary>
        /// The order matters here. Machine status and the progress calculator come first; a UI
        /// failure is logged and tolerated; then monitoring, timing and remote notices. Saved
        /// threads are killed before the thread advisor starts. Render threads start only after the
        /// output precheck, and video assignments are processed last with renegotiation off.
        /// </summary>
        internal void startCurrentRender()
        {
            RenderBoss.SetMachineStatus("rendering", false, true, true);
            renderProgress = new RenderProgressCalculator(currentJob, RenderBoss.Settings.useMedianForEta);
            currentTargetThreads = RenderBoss.Settings.startingThreads;
            try
            {
                setUIToStartRender();
            }
            catch (Exception e)
            {
                LogError(e, "Setting UI to Render-Start settings");
            }
            threadAdvisor.aeBooted = false;
            RenderBoss.Jobs.monitor.setMonitorFilesEnabled(true);
            currentJob.calculateTotalPixels();
            currentJob.setTimeStarted();
            log(string.Format("{0} - Time Started: {1} ☼ {2} Total Frames:{3} MM:{4}",
                currentJob.getName(),
                currentJob.getTimeStarted().ToShortTimeString(),
                currentJob.filepath.FilenameOnly(false),
                currentJob.bossInfoLocal.totalFrames,
                currentJob.FramesMM), Logger.print_renderStartInfo);
            RenderBoss.Remote.sendAction("remove cleanup:" + currentJob.getName(), null, false, true);

            currentJob.setStatus("Rendering");

            // Leftover threads and the oldTh/newTh references from earlier work are cleared before
            // threadAdvisor.start receives the clamped starting thread count.
            RenderBoss.ThreadManager.killSavedThreads(true, false);
            RenderBoss.ThreadManager.oldTh = null;
            RenderBoss.ThreadManager.newTh = null;
            threadAdvisor.start(currentJob, getStartingThreadNum(), RenderBoss.Settings.averageAeBootTime);
            RenderBoss.Remote.sendAction("update file queue", null, false, true);
            (List<string> notes, string mainNote) = renderPrechecker.precheck_outputFiles();
            // Output warnings are recorded on the job and shown in the tray only on the job's
            // source machine, compared ignoring case. Other machines rendering the same job don't
            // repeat them.
            if (currentJob.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName, StringComparison.CurrentCultureIgnoreCase) && notes.Count > 0)
            {
                currentJob.linesWithWarnings.Add($"Render Boss (On render pre-check): {mainNote}");
                RenderBoss.UI.trayMessage(mainNote, currentJob.filepath.FilenameOnly(true).Capitalize());
            }
            if (RenderBoss.Settings.renderAsRenderOnlyNode)
            {
                AdobeTools.PlaceRenderNodeFile(true);
            }
            startAfterEffectsRenderThreads();
            currentJob.firstTimeLoadingInThisMachine = false;

            bool process_renegotiation = false;
            currentJob.processVideoRenderAssignments(process_renegotiation);
        }

        /// <summary>
        /// Makes up to three attempts. An exception is logged, followed by a half-second pause and
        /// a retry. Success, a stopped or null job, or a load failure ends the loop. A job that
        /// fails to load gets one AE error recorded and is finished at once through
        /// finishRender(true).
        /// </summary>
        private void startAfterEffectsRenderThreads()
        {
            for (int i = 0; i < 3; i++)
            {
                if (currentJob == null || currentJob.stopped)
                {
                    return;
                }
                try
                {
                    if (!currentJob.aepFileExists && !currentJob.fileSearched)
                    {
                        currentJob.renderPrecheck_projectFiles();
                    }
                    if (currentJob == null)
                    {
                        break;
                    }
                    if (currentJob.stopped)
                    {
                        break;
                    }
                    currentJob.loadIfNeeded();
                    if (!currentJob.loaded)
                    {
                        currentJob.outputAnalysis.errorsReportedByAe = 1;
                        log("Error. Current file to render (rendering) is not parsed.");
                        RenderBoss.UI.setAeLogTo("Error parsing Boss file.");
                        finishRender(true);
                        break;
                    }
                    currentJob.resetProgress().takeSnapshot();
                    currentJob.updateFileCount();
                    // Divides free RAM by the job's per-thread memory use. For example, 16000 free
                    // with 4000 each fits 4 threads. It stays 0 when aeMemoryUse is unknown (0).
                    int numberOfThreadsInRAM = 0;
                    if (currentJob.bossInfoLocal.aeMemoryUse != 0)
                    {
                        numberOfThreadsInRAM = (int)(PerformanceData.GetFreeRam() / currentJob.bossInfoLocal.aeMemoryUse);
                        log($"{PerformanceData.GetFreeRam()} free ram can fit {numberOfThreadsInRAM} threads ({currentJob.bossInfoLocal.aeMemoryUse} each).");

                    }
                    // Starts at 1 thread and rises to startingThreads only when that setting is
                    // above 1 and the job isn't video-only without multimachinify. After that, the
                    // job must either use multimachinify or have a queue item that skips existing
                    // frames. An exception keeps whatever value was already reached.
                    int threadsToRun = 1;
                    try
                    {
                        int tmpThreadCount = RenderBoss.Settings.startingThreads;
                        bool stringentCheck = currentJob.bossInfoLocal.videoOnly && !currentJob.bossInfoLocal.multimachinifyOnRender;
                        log(string.Format("Default Threads: {0}  Video Only: {1}", tmpThreadCount, stringentCheck), Logger.print_aeStartingThreadInfo);
                        if (tmpThreadCount > 1 && !stringentCheck)
                        {
                            if (currentJob.bossInfoLocal.multimachinifyOnRender)
                            {
                                threadsToRun = tmpThreadCount;
                            }
                            else
                            {
                                for (int i2 = 0; i2 < currentJob.renderQueueItems.Count; i2++)
                                {
                                    if (currentJob.renderQueueItems[i2].skipExistingFrames)
                                    {
                                        threadsToRun = tmpThreadCount;
                                        break;
                                    }
                                }
                            }
                            log("Threads needed: " + threadsToRun.ToString(), Logger.print_aeStartingThreadInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Add(ex, "Calculating number of threads needed", Logger.print_aeStartingThreadInfo, true);
                    }
                    // CPU readings and the last thread-change time are reset just before the first
                    // render thread starts.
                    PerformanceData.ClearCpuReadings();
                    threadAdvisor.lastAddedRemovedThread = DateTime.Now;
                    currentJob.findAeExe(RenderBoss.Settings.forceAeVersionPath);
                    // Only the first render thread starts here, with the target set to 1. The
                    // helper thread further down adds the rest.
                    RenderBoss.ThreadManager.resetRenderThreads().Start();
                    RenderBoss.ThreadManager.targetThreads = 1;
                    currentJob.mainThreadLaunched = true;

                    // With no multimachine frames, the videos rqIndex file is overwritten on a
                    // background thread with a single empty line.
                    if (currentJob.FramesMM == 0)
                    {
                        new Thread(delegate ()
                        {
                            QuaviBex.IO.TryWriteLinesToFile(RenderBoss.FileVideosRqIndex, new string[]
                            {
                            ""
                            });
                        }).Start();
                    }
                    // Applies only when RAM fits fewer threads than wanted and the policy isn't 0.
                    // For example, wanting 6 with room for 1: policy 4 gives max(3,1)=3, policy 3
                    // gives max(2,1)=2, other policies give 1. With aeMemoryUse unknown, the fit
                    // is 0, so policy 4 gives 3, policy 3 gives 2, and others clamp up to 1.
                    if (numberOfThreadsInRAM < threadsToRun
                        && threadManagementPolicy != 0)
                    {
                        int tMax = threadsToRun;
                        if (threadManagementPolicy == 4)
                        {
                            threadsToRun = Math.Max(threadsToRun / 2, numberOfThreadsInRAM);
                        }
                        else { 
                            if (threadManagementPolicy == 3
                                && threadsToRun > 2)
                            {
                                threadsToRun = Math.Max(2, numberOfThreadsInRAM);
                            }
                            else
                            {
                                threadsToRun = numberOfThreadsInRAM;
                            }
                        }
                        if (threadsToRun < 1)
                        {
                            threadsToRun = 1;
                        }
                        log($"Initial Threads reduced from {tMax} to {threadsToRun} because there is not enough RAM.");
                    }
                    // Keeps about two frames per thread. For example, 5 frames left allows
                    // (5+1)/2=3 threads, 1 left allows 1, and 0 left computes 0 and is raised to
                    // 1.
                    long frames_left = currentJob.fileCountResult.totalFrames - currentJob.fileCountResult.framesFound;
                    int maxThreads = (int)((frames_left + 1) / 2);
                    if (maxThreads < 1)
                    {
                        maxThreads = 1;
                    }
                    if (threadsToRun > maxThreads)
                    {
                        log($"Initial Threads reduced from {threadsToRun} to {maxThreads} because there are only {frames_left} frame(s) left.");
                        threadsToRun = maxThreads;
                    }
                    // Adds threadsToRun-1 more threads, one per second, on a separate thread.
                    // writeThFile below runs right away and does not wait for these additions.
                    new Thread(delegate ()
                    {
                        for (int j = 1; j < threadsToRun; j++)
                        {
                            Thread.Sleep(1000);
                            RenderBoss.ThreadManager.addThread();
                        }
                    }).Start();
                    RenderBoss.ThreadManager.writeThFile();
                }
                catch (Exception ex3)
                {
                    // Any failure while starting threads counts as a failed attempt, and the loop
                    // tries again after 500 ms.
                    SelfLogging.LogError(ex3, "Starting AE Process.");
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
        }

        internal void AnnounceAeStarted()
        {
            RenderBoss.UI.PrintToAEConsole($"Starting After Effects Renderer... (Average Start Time: {(int)RenderBoss.Settings.averageAeBootTime} seconds)");
        }

        internal void isRendering(out bool thisMachine, out bool otherMachines, RenderJob[] renderList=null)
        {
            Tuple<bool, bool> onList = checkIfRendering(renderList);
            thisMachine = onList.Item1;
            otherMachines = onList.Item2;
        }
        /// <summary>
        /// The first result is true as soon as any listed job isRendering here, and the scan stops
        /// at that job. The second is true when any machine's RenderName matches a job name
        /// ignoring case, but only among jobs checked before that stop. With no list, the whole
        /// queue is used.
        /// </summary>
        internal Tuple<bool, bool> checkIfRendering(RenderJob[] renderList=null)
        {
            if (renderList == null)
            {
                renderList = renderJobQueue.renderJobs.ToArray();
            }
            bool thisMachineRendering = false;
            bool otherMachinesRendering = false;
            foreach (RenderJob renderFile in renderList)
            {
                if (renderFile.isRendering())
                {
                    thisMachineRendering = true;
                    break;
                }
                // Once another machine is known to be rendering, the machine scan is skipped for
                // later jobs, but they are still checked for local rendering.
                if (otherMachinesRendering)
                {
                    continue;
                }
                foreach (RenderMachine mach in RenderBoss.Machines.machineList.machines)
                {
                    if (mach != null && mach.RenderName != null && mach.RenderName.Equals(renderFile.getName(), StringComparison.OrdinalIgnoreCase))
                    {
                        otherMachinesRendering = true;
                        break;
                    }
                }
            }
            return new Tuple<bool, bool>(thisMachineRendering, otherMachinesRendering);
        }

        /// <summary>
        /// Returns null when the queue has not been built yet.
        /// </summary>
        public RenderJob searchJobByName(string name)
        {
            return renderJobQueue?.searchJobByName(name);
        }

        /// <summary>
        /// clearAll replaces the queue object with a fresh one. In every case, statuses are
        /// reloaded from the job files and from the other machines.
        /// </summary>
        public void updateJobQueue(bool clearAll=false)
        {
            this.lastCheckedFiles = DateTime.Now;
            if ((renderJobQueue == null) || clearAll)
            {
                renderJobQueue = new RenderJobQueue(this);
            }
            renderJobQueue.tryUpdateStatusFromFiles();
            renderJobQueue.updateAllStatusInOtherMachines();
        }

        /// <summary>
        /// DateTime.MinValue means the time was never set, so it shows as an empty cell.
        /// </summary>
        private string dateTimeForTable(DateTime dt)
        {
            if(dt == DateTime.MinValue)
            {
                return string.Empty;
            }
            return dt.ToShortDateString() + " " + dt.ToShortTimeString();
        }
        /// <summary>
        /// Spans under one second show as empty. This includes negative spans, such as an unset
        /// finish time (MinValue) minus a real start.
        /// </summary>
        private string dateTimeForTable(TimeSpan dt)
        {
            if (dt.TotalSeconds < 1)
            {
                return string.Empty;
            }
            int minSecs = 0;
            if (dt.Hours >= 24)
            {
                minSecs = 1;
            }

            return QuaviBex.DateTimeTools.SecondsToHumanReadable((long)dt.TotalSeconds, minSecs);
        }
        internal TableForUI cachedTable { get; private set; }
        /// <summary>
        /// Builds a seven-column table with one row per queued job, each tagged with its RenderJob.
        /// The result is also kept in cachedTable.
        /// </summary>
        public TableForUI getTableForUI()
        {
            TableForUI table = new TableForUI(new Column[]
            {
                    new Column("Job", 20),
                    new Column("Status", 15),
                    new Column("Added By", 10),
                    new Column("Added", 10),
                    new Column("Started", 10),
                    new Column("Finished", 10),
                    new Column("Duration", 8)
            });
            foreach (RenderJob item in renderJobQueue.renderJobs)
            {
                DateTime added = item.getTimeAdded();
                DateTime started = item.getTimeStarted();
                DateTime finished = item.getTimeFinished();
                TimeSpan duration = finished - started;
                Row row = new Row(new string[]{
                        item.getName(),
                        item.getStatusForUI(),
                        item.bossInfoLocal?.sourceMachine,
                        dateTimeForTable(added),
                        dateTimeForTable(started),
                        dateTimeForTable(finished),
                        dateTimeForTable(duration)
                }, item);
                row.applyColorToCells = false;
                try
                {
                    // The color key is the first word of Status. For example, "Rendering on 3"
                    // looks up "Rendering". A missing key throws; that is logged, and the cell
                    // keeps its default back color.
                    string rawStatus = item.Status.Split(' ')[0];
                    Color cellColor = RenderJob.ColorPerStatus[rawStatus];
                    row.cells[1].BackColor = cellColor;
                }
                catch (Exception ex)
                {
                    SelfLogging.LogError(ex, "Finding Color for Cell based on RenderJob Status");
                }
                // The text color is chosen from the back color, whether that came from the status
                // lookup or is the default.
                row.cells[1].ForeColor = QuaviBex.Tools.GetTextColor(row.cells[1].BackColor);
                table.addRow(row);
            }
            cachedTable = table;
            return table;
        }


        /// <summary>
        /// Kills all render threads and resets the job's execution markers and console log. It then
        /// clears this machine's and the UI's render fields, marks the job Skipped with the reason,
        /// and renegotiates its videos. finishRender is not called, so the end-of-render counting,
        /// analysis and cleanup don't run. The console clear and status refresh follow two seconds
        /// later on another thread.
        /// </summary>
        internal void forceCurrentRenderToSkipped(string reason)
        {
            if (currentJob == null)
            {
                return;
            }
            log("Force-Skipping " + currentJob.getName() + " (" + reason + ")");
            RenderBoss.ThreadManager.killAllRenderThreads();

            currentJob.aeExecuted = false;
            currentJob.releaseVideoDistributor();
            currentJob.resetCompletionMarkers();
            currentJob.aeConsoleLog = string.Empty;
            thisMachine.StatusUI = null;
            thisMachine.ShortStatusUI = null;
            thisMachine.RenderName = string.Empty;
            RenderBoss.UI.ProgressBarValue = 0;
            RenderBoss.UI.setThreadButtonsEnabled(false);
            RenderBoss.UI.setStopButtonsEnabled(false);
            RenderBoss.UI.setCurrentThreadsText("");
            if (RenderBossUI.SingleTargetThreadBox)
            {
                RenderBoss.UI.setTargetThreadsText(RenderBoss.Settings.startingThreads.ToString());
            }
            else
            {
                RenderBoss.UI.setTargetThreadsText("");
            }
            RenderBoss.UI.setOutputLabel("");
            RenderBoss.UI.setStatusLabel(currentJob.getName() + " Finished.", false, true, 0, 918, "forceCurrentRenderToSkipped");
            currentJob.setStatus("Skipped", reason);
            currentJob.forcedToSkip = true;

            currentJob.sendActionRenegotiateVideos();
            new Thread(delegate ()
            {
                Thread.Sleep(2000);
                RenderBoss.UI.ClearAEConsole();
                autoSetMachineStatus();
            }).Start();
        }

        internal void PrintRenderInfoToAEConsole(string newLine, int threadNum = 0)
        {
            // Control character \x01 and the replacement character U+FFFD are turned into spaces
            // before display and logging.
            string printLine = newLine.Replace('\x01', ' ').Replace('\uFFFD', ' ');
            // Only for thread output on multimachine jobs: "PROGRESS:" is retagged with the thread
            // number, or "VIDEO THREAD:" for thread 1 while final videos render. Changes of that
            // state are logged and stored in localProgress.
            if (threadNum > 0
                && currentJob.FramesMM > 0)
            {                
                bool videoThreads = currentJob.isRenderingVideos;
                if (videoThreads != currentJob.localProgress.isRenderingFinalVideo)
                {
                    log($"Switched to Rendering Video {videoThreads}");
                }
                currentJob.localProgress.isRenderingFinalVideo = videoThreads;
                if (videoThreads && threadNum == 1 )
                {
                    printLine = printLine.Replace("PROGRESS:", "VIDEO THREAD:");
                }
                else
                {
                    printLine = printLine.Replace("PROGRESS:", $"THREAD {threadNum}:");
                }
            }
            if(currentJob != null)
            {
                // The accumulated text is later searched by finishRender for markers such as
                // "Starting composition" to decide whether AE ran.
                currentJob.aeConsoleLog += printLine + "\n";
            }
            RenderBoss.UI.PrintToAEConsole(printLine);
        }

        /// <summary>
        /// Judged only by running render threads, not by job status.
        /// </summary>
        public bool thisMachineIsRendering()
        {
            return RenderBoss.ThreadManager.getRunningThreadCount() != 0;
        }

        /// <summary>
        /// Keeps affectStoppedStatus at true, so the job is marked stopped.
        /// </summary>
        public void stopRender(bool askConfirmation, bool cancelQueue = false, bool aeSelfStop = false, bool affectAllMachines = false, [CallerMemberName] string caller = "", [CallerLineNumber] int callerLine = 0)
        {
            stopRender(askConfirmation, cancelQueue, aeSelfStop, affectAllMachines, true, caller, callerLine);
        }


        /// <summary>
        /// With no threads running, only the job's stopped and softStopped flags change, with no
        /// prompt or finish. Otherwise askConfirmation asks the user first. A soft stop
        /// (aeSelfStop) sets the thread target to 0 and leaves finishRender for later. A hard stop
        /// kills the threads and finishes now. cancelQueue skips pending jobs, and with
        /// affectAllMachines the other machines are told too.
        /// </summary>
        public void stopRender(bool askConfirmation, bool cancelQueue, bool aeSelfStop, bool affectAllMachines, bool affectStoppedStatus, [CallerMemberName] string caller = "", [CallerLineNumber] int callerLine = 0)
        {
            bool shouldStop = false;
            log($"Render Stopped by {caller}():{callerLine}. Stopped by user: {askConfirmation} Soft Stop: {aeSelfStop} Stop whole queue: {cancelQueue}", Logger.print_renderFinish);
            RenderBoss.ThreadManager.getMainRenderThread();
            if (RenderBoss.ThreadManager.getRunningThreadCount() == 0 && currentJob != null)
            {
                if (affectStoppedStatus)
                {
                    currentJob.stopped = true;
                }
                currentJob.softStopped = aeSelfStop;
                return;              

            }

            if (currentJob != null)
            {
                currentJob.stoppedByUser = askConfirmation;
            }

            if (askConfirmation)
            {
                if (affectAllMachines && currentJob != null)
                {
                    string filename = currentJob.getName();
                    shouldStop = new MessageBox(   "'" + filename.ToUpper() + "' will stop on all the machines where it's rendering.\n\nAre you sure you want to continue?",
                                                    RenderBoss.Info.Name,
                                                    MessageBox.Buttons.YesNo,
                                                    MessageBox.Icons.Warning).show() == MessageBox.Result.Yes;
                }
                else
                {
                    shouldStop = new MessageBox("Are you sure you want to stop rendering?",
                                                RenderBoss.Info.Name,
                                                MessageBox.Buttons.YesNo,
                                                MessageBox.Icons.Warning).show() == MessageBox.Result.Yes;
                }
            }
            else
            {
                shouldStop = true;
            }
            if (!shouldStop)
            {
                return;
            }
            if (affectAllMachines
                && currentJob != null)
            {
                string command = RemoteActionsManager.CommandString[RemoteActionsManager.Command.StopFile];
                string filename = currentJob?.getName();
                if (filename != null)
                {
                    // The trailing flag is !aeSelfStop, so a hard stop sends ":shot01:True" after
                    // the command and a soft stop sends ":shot01:False".
                    command += $":{filename}:{!aeSelfStop}";
                }
                RenderBoss.Remote.sendAction(command);
            }
            RenderBoss.ThreadManager.writeThreadNum(0);
            // Every confirmed stop queues the job for the AME checker and tries to start it, so
            // stopped jobs with pending AME videos get revisited.
            this.addToAMEChecker();
            this.startTimedAMECheck();
            if (askConfirmation)
            {
                if (aeSelfStop)
                {
                    this.PrintRenderInfoToAEConsole("----------- Stop Requested by User -----------", 0);
                }
                else
                {
                    this.PrintRenderInfoToAEConsole("----------- Force-Stopped by User -----------", 0);
                }
            }
            if (aeSelfStop)
            {
                this.log("updateThreadNumFile() : 0  Soft Stop");
                RenderBoss.ThreadManager.targetThreads = 0;
                RenderBoss.ThreadManager.writeThFile();
                if (currentJob != null)
                {
                    currentJob.softStopped = true;
                    if (affectStoppedStatus) {
                        currentJob.stopped = true;
                    }
                }
                RenderBoss.UI.setStatusLabel("Stopping...", false, true, 0, 1058, "stopRender");
            }
            else
            {
                if (currentJob != null && affectStoppedStatus)
                {
                    currentJob.stopped = true;
                }
                RenderBoss.ThreadManager.killRenderThreads(true);
                this.finishRender(true);
                RenderBoss.UI.ProgressBarValue = 0;
            }
            if (cancelQueue)
            {
                 // All pending jobs in the local queue are marked Skipped. The remote message
                 // differs by stop kind: "stop queue now" for a hard stop, "stop queue" for a soft
                 // one.
                 this.markRenderFileListViewAsStopped();
                if (affectAllMachines)
                {
                    if (!aeSelfStop)
                    {
                        RenderBoss.Remote.sendAction("stop queue now");
                    }
                    else
                    {
                        RenderBoss.Remote.sendAction("stop queue");
                    }
                }
            }
            autoSetMachineStatus();
            // Only user-confirmed stops trigger this. After three seconds, whatever job is current
            // then gets its videos renegotiated.
            if (askConfirmation)
            {
                new Thread(delegate ()
                {
                    Thread.Sleep(3000);
                    this.log("NEG #2");
                    currentJob?.sendActionRenegotiateVideos();
                }).Start();
            }
        }

        private void markRenderFileListViewAsStopped()
        {
            // The pending set is copied with ToList before any status changes, so the loop walks a
            // fixed list.
            List<RenderJob> pendingRenders = renderJobQueue.getPendingRenders().ToList();
            foreach (RenderJob file in pendingRenders)
            {
                file.setStatus("Skipped");
            }
            RenderBoss.UI.setJobQueueToUpdate();
        }

        /// <summary>
        /// Collects machines whose status for this job file is "Rendering". Names not found in the
        /// machine list are logged and left out.
        /// </summary>
        private List<RenderMachine> getAllMachinesRenderingSameFile(RenderJob render, bool updateFromFiles)
        {
            List<RenderJobStatus> rdf = render.getAllMachinesUsingFileByStatus("Rendering", updateFromFiles);
            List<RenderMachine> mchs = new List<RenderMachine>();
            log(string.Format("{0} machines found rendering same file:", rdf.Count));
            foreach (RenderJobStatus file in rdf)
            {
                RenderMachine mcf = RenderBoss.Machines.machineList.getMachineByName(file.machineName);
                if (mcf != null)
                {
                    mchs.Add(mcf);
                    log("      -" + file.machineName);
                }
                else
                {
                    log("      -" + file.machineName + " NOT FOUND in machines");
                }
            }
            return mchs;
        }
        /// <summary>
        /// False when no machine is listed, or when the only one is this machine (name compared
        /// ignoring case). For example, [this] gives false, while [B] or [this, B] give true.
        /// </summary>
        private bool isRenderingInOtherMachines(bool updateFromFiles)
        {
            List<RenderMachine> otherMachs = getAllMachinesRenderingSameFile(currentJob, updateFromFiles);
            if (otherMachs == null)
            {
                return false;
            }
            if (otherMachs.Count == 0)
            {
                return false;
            }
            if (otherMachs.Count == 1 && otherMachs[0].Name.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Defaults to currentJob and returns null when there is no job. apply writes the computed
        /// status, reason and all-machines choice back onto the job.
        /// </summary>
        internal EndOfRenderResult autoCalculateEndOfRenderStatus(RenderJob job = null, bool apply = false)
        {
            if(job == null)
            {
                job = currentJob;
            }
            if(job == null)
            {
                return null;
            }
            EndOfRenderStatusCalculator calculator = new EndOfRenderStatusCalculator(job);
            EndOfRenderResult result = calculator.calculateAll();
            if (apply)
            {
                job.setStatus(result.status, result.reason, true, result.applyToAllMachines);
            }
            return result;
        }

        /// <summary>
        /// Tears down the current job exactly once. finishing is set at the start, and finished is
        /// set by setFinished later. The missing-videos restart path clears finishing and returns
        /// early, so a later call can finish the job for real. Whether this machine is the last one
        /// rendering decides the file counting, cleanup, .va deletion and video renegotiation.
        /// </summary>
        internal void finishRender(bool forcedExit, [CallerMemberName] string caller = "", [CallerLineNumber] int callerLine = 0)
        {
            log($"finishRender({forcedExit}) - {caller}(...):{callerLine}");
            if (currentJob == null)
            {
                log("currentRender was null at finish.");
                return;
            }
            if (currentJob.finishing || currentJob.finished)
            {
                log(string.Format("Stopping finishRender({0}): finishing: {1}  finished:{2} ", forcedExit, currentJob.finishing, currentJob.finished), Logger.print_renderFinish);
                return;
            }
            log("Finishing Render: " + currentJob.getName(), Logger.print_renderFinish);
            currentJob.finishing = true;
            currentJob.releaseVideoDistributor();


            OutputFileCountResult countResult = null;
            // AE is judged to have run if its console log shows any of the listed markers, or if
            // the job was stopped.
            if (!currentJob.aeExecuted)
            {
                currentJob.aeExecuted = (currentJob.aeConsoleLog.Contains("Starting composition")
                    || currentJob.aeConsoleLog.Contains("Render Settings") || currentJob.aeConsoleLog.Contains("Finished composition")
                    || currentJob.aeConsoleLog.Contains("Opening")
                    || currentJob.aeConsoleLog.Contains("Render Boss Finished")
                    || currentJob.stopped);
            }
            try
            {
                // If the check throws, isLastMachineRendering keeps its earlier value.
                currentJob.isLastMachineRendering = !isRenderingInOtherMachines(true);
                log(string.Format("Is last machine: {0}", currentJob.isLastMachineRendering), Logger.print_renderFinish);
            }
            catch (Exception ex)
            {
                LogError(ex, "Checking for renders on other machines");
            }
            // AE never ran and nobody stopped it. The job is queued for the AME checker and notes
            // are added for the report.
            if (!currentJob.aeExecuted && !currentJob.stopped)
            {
                log("ERROR. After Effects didn't execute correctly. (" + currentJob.bossInfoLocal.aeExeInUse + ")");

                addToAMEChecker();
                RenderEndActions.EndOfRender_AddNotesForReport();

            }
            if (currentJob == null)
            {
                log("currentRender is null before counting files", Logger.print_renderFinish);
            }
            else
            {
                List<string> trace = new List<string>();
                try
                {
                    log("Counting Missing Files", Logger.print_renderFinish);
                    // Missing files are counted only by the last machine on a job that was not
                    // stopped.
                    if (!currentJob.stopped
                        && currentJob.isLastMachineRendering)
                    {
                        countResult = RenderEndActions.EndOfRender_CountMissingFiles(currentJob.restartedForMissingVideos);
                        log(countResult.ToString(), Logger.print_renderFinish);
                        if (currentJob.bossInfoLocal.finalVideoProcessing == BossFileInfo.FinalVideoProcessing.RestartRenderManuallyWhenNeeded)
                        {
                            // Happens once per job, guarded by restartedForMissingVideos. The
                            // rqIndex values of missing videos are joined as a comma-wrapped list.
                            // For example, outputs 2 and 5 give ",2,5,". That list becomes this
                            // machine's video result before the main thread is swapped.
                            if (!currentJob.restartedForMissingVideos
                                && countResult.videosMissing.Count > 0)
                            {
                                currentJob.restartedForMissingVideos = true;
                                log("Missing Video Files found. Attempting to rerender...");
                                trace.Add("Writing Vid Results");
                                try
                                {
                                    string results = ",";
                                    foreach (AERenderOutput output in countResult.videosMissing)
                                    {
                                        results += output?.parent?.rqIndex + ",";
                                    }
                                    log("Assigning new Video Results: " + results);
                                    currentJob.videoDistributor.resultThisMachine = results;
                                    currentJob.videoDistributor.writeResultsForThisMachine();
                                    trace.Add("Write Vid Results Correctly");
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError(ex, "Attempting to write new video assignments (assigned to missing videos)", true);
                                }
                                trace.Add("Swapping Main Thread");
                                RenderBoss.ThreadManager.swapMainThread(10);
                                trace.Add("Swapped Main Thread");
                                // Clearing finishing lets the next finishRender, after the swapped
                                // thread ends, run the full teardown. The rest of this call is
                                // skipped.
                                currentJob.finishing = false;
                                return;
                            }
                        }
                        else
                        {
                            log($"Sent to AME: {currentJob?.sentToAme} Frames Missing: {countResult.framesMissing.Count}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The trace shows how far the restart path got before the exception, and is
                    // appended to the error log.
                    string local = "";
                    try
                    {
                        local = string.Join("\n", trace.ToArray());
                        local = "\n\n" + local;
                    }
                    catch (Exception)
                    {

                    }
                    LogError(ex, "Counting Missing Files at end of render. Local Log:" + local);
                    
                }
            }
            // Telemetry export runs on its own thread, only when sharing is enabled.
            if (RenderBoss.Settings.shareTelemetry)
            {
                new Thread(currentJob.telemetry.export).Start();
            }
            this.log("Updating Folder Cache", Logger.print_renderFinish);
            if (currentJob.aepFileExists)
            {
                RenderBoss.FolderCache.addFromFile(currentJob.bossInfoLocal.aepFilepath);
            }
            log("Marking as finished", Logger.print_renderFinish);
            currentJob.setFinished(true);            
            this.log("Writing TH NUM and Telemetry", Logger.print_renderFinish);
            RenderBoss.ThreadManager.writeThreadNum(0);
            new Thread(RenderBoss.VideoTelemetry.processRecentVideoTimeSamples).Start();

            RenderEndActions.EndOfRender_Log(forcedExit);

            log("Render Finished " + currentJob.getName());
            log("Updating UI", Logger.print_renderFinish);
            thisMachine.StatusUI = null;
            thisMachine.ShortStatusUI = null;
            thisMachine.RenderName = string.Empty;

            RenderBoss.UI.ProgressBarValue = 0;
            RenderBoss.UI.setCurrentThreadsText("");
            RenderBoss.UI.setThreadButtonsEnabled(false);
            RenderBoss.UI.setOutputLabel("");
            RenderBoss.UI.setStatusLabel(currentJob.getName() + " Finished.", false, true, 0, 1315, "finishRender");
            RenderBoss.UI.setStopButtonsEnabled(false);
            if (RenderBossUI.SingleTargetThreadBox)
            {
                RenderBoss.UI.setTargetThreadsText(RenderBoss.Settings.startingThreads.ToString());
            }
            else
            {
                RenderBoss.UI.setTargetThreadsText("");
            }
            log("Updating Machine Status", Logger.print_renderFinish);
            // The machine becomes "ready" when it watches the work folder, otherwise "paused".
            if (RenderBoss.Settings.watchWorkFolder)
            {
                RenderBoss.SetMachineStatus("ready", true, true, true);
            }
            else
            {
                RenderBoss.SetMachineStatus("paused", true, true, true);
            }
            log("Marking time finished.", Logger.print_renderFinish);
            currentJob.setTimeFinished();
            // Only the last machine on the job deletes the job's .va file in the machines folder,
            // named after the job.
            if (currentJob.isLastMachineRendering)
            {
                IO.TryDeleteFileAsync(IO.FileInFolder(RenderBoss.GetMachinesDir().FullName, currentJob.getName()) + ".va");
            }
            log("Parsing errors.", Logger.print_renderFinish);
            RenderEndActions.EndOfRender_ParseErrors();

            log("Processing stats.", Logger.print_renderFinish);
            RenderEndActions.EndOfRender_ProcessStats();
            
            log("Calculating new status.", Logger.print_renderFinish);

            try
            {
                RenderEndActions.EndOfRender_AddAnalysisDetailsHtml(currentJob);
            } catch (Exception ex)
            {
                LogError(ex, "END OF RENDER ADD ANALYSIS");
            }
            log("Analyzing outputs", Logger.print_debug_outputAnalysis);
            // Output analysis is skipped for stopped jobs.
            if (!currentJob.stopped)
            {
                currentJob.outputAnalysis.analyze(0);
            }

            // The end status is computed and then applied directly; the notification and its
            // optional sound go to the notification's target.
            EndOfRenderResult endOfRenderCalculation = autoCalculateEndOfRenderStatus();
            currentJob.setStatus(endOfRenderCalculation.status, endOfRenderCalculation.reason, true, endOfRenderCalculation.applyToAllMachines);
            if (endOfRenderCalculation?.notification != null)
            {
                RenderBoss.Remote.sendNotification(endOfRenderCalculation.notification);
                if (!string.IsNullOrWhiteSpace(endOfRenderCalculation.soundAction))
                {
                    RenderBoss.Remote.sendActionToMachine(endOfRenderCalculation.soundAction, endOfRenderCalculation.notification.target);
                }
            }
            if (RenderBoss.Settings.renderAsRenderOnlyNode)
            {
                AdobeTools.PlaceRenderNodeFile(false);
            }
            log("*** Render Final Info *** " + currentJob?.getName(), Logger.print_renderFinish);
            log("   AE Executed:" + currentJob.aeExecuted.ToString(), Logger.print_renderFinish);
            log("   Notify Errors:" + currentJob.bossInfoLocal.notifyErrors.ToString());
            log("   Notify Finished:" + currentJob.bossInfoLocal.notifyRenderDone.ToString());
            log("   Render Result: " +
                    endOfRenderCalculation.status +
                    " reason: " +
                    endOfRenderCalculation.reason +
                    "\n    Errors:" +
                    currentJob.outputAnalysis.errorsReportedByAe.ToString() +
                    "\n    Warnings:" +
                    currentJob.linesWithWarnings.Count.ToString() +
                    "\n    Is Last Machine:" +
                    currentJob.isLastMachineRendering.ToString() +
                    "\n    Errors are flexible:" +
                    currentJob.softErrors.ToString(),
                    Logger.print_renderFinish);

            RenderBoss.UI.setJobQueueToUpdate();


            // The last machine adds the job to the cleaner. A hard-stopped job whose files were
            // never counted also has its unfinished multimachine frames deleted here.
            if (currentJob.isLastMachineRendering)
            {
                log($"1 - Adding {currentJob.getName()} to cleanup list -  FinishRender(forcedExit: {forcedExit})", Logger.print_debug_cleanup);

                cleaner.Add(currentJob);

                if (currentJob.stopped && !currentJob.softStopped && countResult == null)
                {
                    log("Counting Final Files and deleting unfinished frames");
                    countResult = currentJob.deleteUnfinishedMMFrames();
                }
            }
            RenderBoss.Jobs.monitor.setMonitorFilesEnabled(false);
            if (RenderBoss.Settings.generateReports)
            {
                new Thread(RenderEndActions.EndOfRender_TryUpdateWebReport).Start();
            }
            // Status is re-evaluated two seconds later, after the status set just above.
            new Thread(delegate ()
            {
                Thread.Sleep(2000);
                autoSetMachineStatus();
            }).Start();
            if (currentJob != null)
            {
                // Machines that aren't last hand their videos back for renegotiation. write
                // receives isLastMachineRendering.
                if (!currentJob.isLastMachineRendering)
                {
                    currentJob.sendActionRenegotiateVideos();
                }
                currentJob.write(currentJob.isLastMachineRendering);
                try
                {
                    AEPreferencesModifiers.RestoreAllowScriptsOption(currentJob.bossInfoLocal.aeVersion, false);
                }
                catch (Exception ex3)
                {
                    SelfLogging.LogError(ex3, "Restoring Allow Scripts to Read/Write in AE Preferences");
                }
                // Files are archived when archiving is on, or when the final status is "Error" or
                // "Warning". Old archives are cleaned on a background thread either way.
                if (RenderBoss.Settings.archiveAllRenderInfo || currentJob.currentStatus.status == "Error" || currentJob.currentStatus.status == "Warning")
                {
                    currentJob.archiveFiles();
                }
                new Thread(delegate ()
                {
                    RenderJob.DeleteOldArchiveFiles();
                }).Start();
            }
            RenderBoss.BgWorker.renderLoopsLeft = 1;
                     
            // The post-render action starts one second later on its own thread.
            new Thread(delegate ()
            {
                Thread.Sleep(1000);
                RenderEndActions.ExecutePostRenderAction();
            }).Start();
        }


        /// <summary>
        /// Marks the named jobs Skipped, locally or on all machines. Other machines are then told
        /// to update their queues, and the UI list is refreshed.
        /// </summary>
        internal void setSkipRenders(string[] selectedRenders, bool allMachines)
        {
            renderJobQueue.setRenderStatus(selectedRenders, "Skipped", allMachines);
            RenderBoss.Remote.sendAction("update file queue");
            RenderBoss.UI.setJobQueueToUpdate();
        }


        internal void launchAME()
        {
        }

        /// <summary>
        /// For each job, looks for a project with the same file name in newFolder. The first
        /// missing one, unless ignoreWarnings is set, returns a Result holding a prompt. Jobs
        /// already handled keep their new paths, and the dictionary isn't saved. With
        /// ignoreWarnings the missing path is still assigned. null means every job was processed.
        /// </summary>
        internal Result changeAepLocation(RenderJob[] items, string newFolder, bool addToDictionary, bool ignoreWarnings)
        {
            foreach (RenderJob item in items)
            {
                string jFilename = item.bossInfoLocal.originalAepUri.FilenameOnly(false);
                string newProjectLoc = QuaviBex.IO.FileInFolder(newFolder, jFilename);
                if (!File.Exists(newProjectLoc))
                {
                    if (ignoreWarnings)
                    {
                        item.bossInfoLocal.aepFilepath = newProjectLoc;
                        item.autoDetectMissingAepAndSetStatus();
                    }
                    else
                    {
                        string message = "Couldn't find aep project '" + newProjectLoc + "' in the selected folder.\n\nAre you sure you want you like to continue?";
                        if (items.Length > 1)
                        {
                            message += "\n\n(will ignore warning for all files)";
                        }
                        return new Result(true, message);
                    }
                }
                item.bossInfoLocal.aepFilepath = newProjectLoc;
                item.autoDetectMissingAepAndSetStatus();
                if (addToDictionary)
                {
                    QuaviBex.IO.CrossPlatformPaths crossPaths = QuaviBex.IO.FindCommonPathMacAndWindows(newFolder, item.bossInfoLocal.originalAepUri.FolderOnly());
                    // A Mac/Windows root pair is stored only when the trimmed Windows root is
                    // longer than two characters and the Mac root longer than one. For example,
                    // "D:\Projects" passes, while a bare "C:" is rejected.
                    if (crossPaths.WinRoot.Trim().Length > 2 && crossPaths.MacRoot.Length > 1)
                    {
                        RenderBoss.folderDictionary.addEntry(crossPaths.MacRoot, crossPaths.WinRoot, false, QuaviBex.Tools.IsOSWindows());
                    }
                }
                item.populateOutputDictionary(false);
            }
            // Saved once after the loop, even when no entry was added.
            RenderBoss.folderDictionary.save();
            return null;
        }
    }
}
