/*
 * Turns the renderer's communication files into job, thread and UI updates. File-change
 * notifications or direct calls put file paths into a buffer that skips duplicates, and a single
 * worker thread drains it. The worker parses pending packets through the current job, sorts each
 * batch by timestamp and passes it to processAECommPackets. For each packet that method registers
 * thread memory and closing state, switches the current render queue output, times the first boot
 * and builds a frame-timing and ETA snapshot. It then runs any script command and reacts to known
 * info lines such as skipped renders, corrupt frames, permission errors and closing threads. All
 * results land in shared static state on RenderBoss, and setMonitorFilesEnabled must be called
 * first so the watcher exists and feeds the buffer.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace RenderBoss.Renders
{
    public class RenderMonitor : SelfLogging
    {
        /// <summary>
        /// Log prefixes matched without regard to case against the start of a thread's packet log;
        /// the first match marks that thread as closed correctly. "=&gt; finishNow" is also a
        /// script command in executeAELogAction, so such a packet both marks the thread closed and
        /// finishes the render.
        /// </summary>
        private static readonly string[] CLOSED_CORRECTLY_FLAGS = {
        "=> finishNow",
        "Closing",
        "Closed",
        "exiting"
    };

        private RenderBoss boss;
        /// <summary>
        /// Created lazily by initializeAeOutWatcher; it stays null until setMonitorFilesEnabled is
        /// first called.
        /// </summary>
        private FileChangeDetector aeOutChangeDetector;
        /// <summary>
        /// Seconds from the job's start time to the first packet that proved the renderer was
        /// running; reset to 0 each time watching starts.
        /// </summary>
        internal double timeToStartAe = 0;
        private bool aeOutWatcherWasInitialized = false;
        /// <summary>
        /// Holds the single thread that drains aeCommsBuffer; that thread sets it back to null on
        /// finishing so processAeCommBuffer can start another.
        /// </summary>
        private Thread AECommProcessingThread;
        /// <summary>
        /// Reset to the current time whenever watching is turned on.
        /// </summary>
        internal DateTime lastTimeSampleRender { get; set; } = DateTime.Now;
        /// <summary>
        /// Paths waiting to be parsed, in arrival order; the list itself is the lock object for
        /// every add and every removal. A path is not queued twice while pending, but can be queued
        /// again once taken.
        /// </summary>
        private List<string> aeCommsBuffer = new List<string>();
        public RenderMonitor(RenderBoss main)
        {
            boss = main;
        }
        /// <summary>
        /// The progress calculator shared through the job list holds the frame samples and does the
        /// ETA maths, so this class keeps no frame history of its own.
        /// </summary>
        private RenderProgressCalculator renderProgress
        {
            get { return RenderBoss.Jobs.renderProgress; }
        }

        /// <summary>
        /// True only when a current job exists and its status string equals "Rendering" exactly,
        /// compared with case.
        /// </summary>
        internal bool Rendering
        {
            get
            {
                if (RenderBoss.CurrentJob == null)
                {
                    return false;
                }
                else if (RenderBoss.CurrentJob.currentStatus.Equals("Rendering"))
                {
                    return true;
                }

                return false;
            }
        }

        internal bool Monitoring { get; set; }

        /// <summary>
        /// Read from RenderBoss on every access, so two reads inside one method can see different
        /// jobs if the current job changes between them.
        /// </summary>
        private RenderJob currentJob
        {
            get { return RenderBoss.CurrentJob; }
        }


        /// <summary>
        /// Sets Monitoring and starts a thread that keeps calling Loop until Monitoring is cleared
        /// or RenderBoss.Exiting turns true; this method returns without waiting for it.
        /// </summary>
        internal void Start()
        {
            Monitoring = true;
            Thread threadMain = new Thread(() =>
            {
                while (Monitoring && !RenderBoss.Exiting)
                {
                    Loop();
                }

                return;
            });
            threadMain.Start();

            return;
        }

        internal void Loop() { }

        /// <summary>
        /// Builds a display name for an output path. A path holding "_BossTMP_" is a temporary
        /// frame location whose real output path is the part before the marker, so
        /// "X.mov_BossTMP_\f_001.png" shows as "TEMP FILES - " plus the file name of "X.mov". Any
        /// other path shows just its file name. processAeInfoLine builds temp frame paths with the
        /// same marker.
        /// </summary>
        internal static string FriendlyOutputText(string file)
        {
            int indexBossTMP = file.IndexOf("_BossTMP_");
            if (indexBossTMP == -1)
            {
                return IO.FilenameOnly(file);
            }
            else
            {
                return "TEMP FILES - " + IO.FilenameOnly(file.Substring(0, indexBossTMP));
            }
        }

        /// <summary>
        /// Creates the watcher when it was never initialised or is null, then starts or stops it.
        /// Starting also resets lastTimeSampleRender and timeToStartAe so boot time is measured
        /// afresh for each run; stopping leaves both values as they were.
        /// </summary>
        internal void setMonitorFilesEnabled(bool watch)
        {
            if (!aeOutWatcherWasInitialized)
            {
                initializeAeOutWatcher();
            }

            if (aeOutChangeDetector == null)
            {
                initializeAeOutWatcher();
            }

            if (watch)
            {
                SelfLogging.Log("Starting ae.out Monitor");
                aeOutChangeDetector.Start(null);
            }
            else
            {
                SelfLogging.Log("Stopping ae.out Monitor");
                aeOutChangeDetector.Stop();
            }

            if (watch)
            {
                lastTimeSampleRender = System.DateTime.Now;
                timeToStartAe = 0;
            }
        }

        /// <summary>
        /// Watches the directory of RenderBoss.FileAeOut() with a filter from FileAeOut(-1) and
        /// hands change notifications to processAEComms, so every reported file ends up in
        /// addAeCommBuffer.
        /// </summary>
        private void initializeAeOutWatcher()
        {
            FileInfo f = new FileInfo(RenderBoss.FileAeOut());
            string filter = RenderBoss.FileAeOut(-1);
            
            aeOutChangeDetector = new FileChangeDetector(f.Directory);
            aeOutChangeDetector.setFilter(filter);
            aeOutChangeDetector.onFileChange = processAEComms;
            aeOutWatcherWasInitialized = true;
        }

        /// <summary>
        /// Queues the communication file of one thread number, thread 1 by default, exactly as a
        /// watcher report would.
        /// </summary>
        internal void processAEComms(int thread = 1)
        {
            string filePath = RenderBoss.FileAeOut(thread);
            addAeCommBuffer(filePath);
        }

        /// <summary>
        /// Queues each file by its full path; the return value is always null.
        /// </summary>
        internal string processAEComms(List<FileInfo> filesToProcess)
        {
            foreach (var item in filesToProcess)
            {
                addAeCommBuffer(item.FullName);
            }

            return null;
        }

        /// <summary>
        /// Event handler form: events without a path are dropped, the rest are queued.
        /// </summary>
        private void processAEComms(object sender, FileSystemEventArgs e)
        {
            if (e == null || e.FullPath == null)
            {
                return;
            }

            addAeCommBuffer(e.FullPath);
        }

        /// <summary>
        /// A path already pending returns before the drain request, since its queued copy will be
        /// parsed anyway. A new path triggers processAeCommBuffer; if a drain thread is already
        /// alive that call returns at once and the running thread picks the path up in its loop.
        /// </summary>
        private void addAeCommBuffer(string filepath)
        {
            lock (aeCommsBuffer)
            {
                if (aeCommsBuffer.Contains(filepath))
                {
                    return;
                }

                aeCommsBuffer.Add(filepath);
            }

            processAeCommBuffer();
        }

        /// <summary>
        /// Returns a new array in ascending timestamp order and leaves the list untouched; null
        /// gives null. Every pair (i, j &gt; i) is compared and swapped when slot i holds the later
        /// time, so after pass i slot i holds the smallest remaining timestamp. Example: 30, 10, 20
        /// becomes 10, 30, 20 after pass 0 and 10, 20, 30 after pass 1. Cost grows with the square
        /// of the count, and equal timestamps may change relative order.
        /// </summary>
        private AECommPacket[] sort(List<AECommPacket> packets)
        {
            if (packets == null)
            {
                return null;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            AECommPacket[] result = packets.ToArray();

            if (result.Length > 1)
            {
                for (int i = 0; i < result.Length - 1; i++)
                {
                    for (int j = i + 1; j < result.Length; j++)
                    {
                        var v1 = result[i];
                        var v2 = result[j];
                        if (v1.timestamp > v2.timestamp)
                        {
                            result[i] = v2;
                            result[j] = v1;
                        }
                    }
                }
            }

            // Elapsed time is logged in raw Stopwatch ticks, not milliseconds.
            SelfLogging.Log($"Sorted {result.Length} packets in {sw.ElapsedTicks} ticks", Logger.print_aeOutputInfo);
            return result;
        }

        /// <summary>
        /// Starts a drain thread only when none is alive. The thread takes paths from the front of
        /// the buffer under the lock, gathers each file's pending packets through the current job,
        /// sorts the batch by timestamp and processes it. The outer loop checks the buffer again
        /// afterwards, so paths added while a batch was being processed become the next batch.
        /// </summary>
        internal void processAeCommBuffer()
        {

            if (AECommProcessingThread != null && AECommProcessingThread.IsAlive)
            {
                return;
            }

            AECommProcessingThread = new Thread(() =>
            {
                // Process the buffer.
                while (aeCommsBuffer.Count > 0)
                {
                    List<AECommPacket> newPackets = new List<AECommPacket>();
                    AECommPacket[] packetResults;
                    while (aeCommsBuffer.Count > 0)
                    {
                        string file;
                        lock (aeCommsBuffer)
                        {
                            file = aeCommsBuffer[0];
                            aeCommsBuffer.RemoveAt(0);
                        }
                        // Parsing goes through the job current at this moment, which decides which
                        // packets in the file are pending.
                        AECommPacket[] parsed = currentJob.getPendingPackets(file);
                        newPackets.AddRange(parsed);
                    }
                    packetResults = sort(newPackets);
                    processAECommPackets(packetResults);
                }

                // Cleared before the thread ends so the next addAeCommBuffer call can start a
                // fresh drain thread.
                AECommProcessingThread = null;
                log("Finished Processing AE Comm buffer");
            });
            AECommProcessingThread.Start();
        }

        /// <summary>
        /// Applies a timestamp-ordered batch to the current job and does nothing when no job is
        /// current. Each packet runs through the same steps in order: thread state, output switch,
        /// boot timing, ETA snapshot, script command, UI update and info-line handling.
        /// Thread-count management and the render info refresh run once after the whole batch.
        /// </summary>
        internal void processAECommPackets(AECommPacket[] newEntries)
        {

            if (currentJob != null)
            {
                foreach (var entry in newEntries)
                {
                    // Set again for every packet: the job counts as rendering videos when the
                    // packet says so or when multimachinify is off for this job. Sample saving,
                    // telemetry and chart updates below depend on this flag.
                    currentJob.isRenderingVideos = entry.renderingVideo || !currentJob.bossInfoLocal.multimachinifyOnRender;

                    #region Registering Information from thread #.
                    // Packets with thread number 0 or below skip memory and closing registration.
                    if (entry.threadNumber > 0)
                    {
                        if (entry.memoryInUse > 0)
                        {
                            RenderBoss.ThreadManager.updateMemoryUsage(entry.threadNumber, entry.memoryInUse);
                        }
                        if (!string.IsNullOrWhiteSpace(entry.log))
                        {
                            foreach (var flag in CLOSED_CORRECTLY_FLAGS)
                            {
                                // Example: a log of "closing thread 3" matches "Closing" without
                                // regard to case and marks that thread as closed correctly.
                                if (entry.log.StartsWith(flag, StringComparison.OrdinalIgnoreCase))
                                {
                                    RenderBoss.ThreadManager.setClosedCorrectly(entry.threadNumber, true);
                                    break;
                                }
                            }
                        }
                    }

                    // If all threads are killed, nobody is rendering
                    if (RenderBoss.ThreadManager.getRunningThreadCount() == 0)
                    {
                        // Returns from the whole method, so later packets in the batch,
                        // ManageThreadCount_BossAI and updateRenderInfo are not run for this
                        // batch.
                        return;
                    }

                    #endregion

                    #region Registering whether a new render output or rqi has been found
                    // An output index of 0 or below means the packet names no render queue item.
                    if (entry.outputIndex > 0)
                    {
                        // Looked up by index first; only an item found this way gets its
                        // renderingVideo flag from the packet. On a miss the item is looked up by
                        // output file path and the fallback is logged.
                        AERenderQueueItem rqi = currentJob.getRenderQueueItemByIndex(entry.outputIndex);

                        if (rqi == null)
                        {
                            rqi = currentJob.getRenderQueueItemByFilepath(entry.outputFile);
                            Logger.Add($"Current Output couldn't be found by index ({entry.outputIndex}). Searched by file ({entry.outputFile}). Found: {(rqi == null ? "no" : "yes")}", Logger.print_debug_ETA);
                        }
                        else
                        {
                            rqi.renderingVideo = entry.renderingVideo;
                        }


                        // The output switches only when the found item differs from the job's
                        // current one. When the job has no current item yet, this packet's
                        // timestamp is recorded as the render start.
                        if (rqi != null && rqi != currentJob.currentRqi)
                        {
                            if (currentJob.currentRqi == null)
                            {
                                SelfLogging.Log($"Render Start Timestamp: {entry.timestamp }{((entry.threadNumber > 1) ? $" (thread {entry.threadNumber})" : string.Empty)}");
                                renderProgress.setRenderStart(entry);
                            }

                            #region Printing new output to AE Console and preparing variables
                            // Only thread 1 prints the new output and changes the job's current
                            // item, so packets from other threads never move the current output.
                            if (entry.threadNumber == 1)
                            {
                                string friendlyOutputText = FriendlyOutputText(rqi.file);

                                // A '#' in the display name marks an image sequence, e.g. frame
                                // padding in "shot_####.png". A sequence during a video pass is
                                // not printed but still becomes current; a sequence otherwise is
                                // "Final Image Sequence"; a non-sequence file is "Final Video"
                                // during a video pass and "Temp. Frames" otherwise.
                                bool isImageSequence = friendlyOutputText.Contains("#");
                                bool logNormal = true;

                                string outType = string.Empty;
                                if (isImageSequence)
                                {
                                    if (entry.renderingVideo)
                                    {
                                        logNormal = false;
                                    }
                                    else
                                    {
                                        outType = " (Final Image Sequence)";
                                    }
                                }
                                else if (entry.renderingVideo)
                                {
                                    outType = " (Final Video)";
                                }
                                else
                                {
                                    outType = " (Temp. Frames)";
                                }

                                if (logNormal)
                                {
                                    RenderBoss.UI.PrintToAEConsole("---------- New output: " + friendlyOutputText + " " + outType + " ---------", false);
                                }

                                #region Setting new Render Queue Item and some other things HIDE TEMP DIR

                                // Must run before the try block, which reads the new currentRqi.
                                currentJob.setCurrentOutput(rqi);

                                // Any exception while hiding or excluding the temp directory is
                                // swallowed so that packet processing continues.
                                try
                                {
                                    if (currentJob.currentRqi.hasVideoOutputs)
                                    {
                                        DirectoryInfo di = currentJob.GetTempFramesDirForOutputPath(currentJob.currentRqi);
                                        if (di != null)
                                        {
                                            IO.SetDirHideState(di, true, false);
                                            SelfLogging.Log($"Hid temp files output dir {di.FullName}");
                                            
                                            // Check for resilio and dropbox setting
                                            if (RenderBoss.Settings.workFolderIsSyncedFolder && currentJob.bossInfoLocal.multimachinifyOnRender)
                                            {
                                                // Only when the work folder is a synced folder and
                                                // multimachinify is on is the temp directory added
                                                // to the sync ignore lists; each helper that reports
                                                // success is logged.
                                                if (IO.IgnoreDropboxPath(di.FullName))
                                                {
                                                    SelfLogging.Log($"Set temp dir to ignore in Dropbox '{di.FullName}'");
                                                }
                                                if (IO.AddEntriesToResilioSyncIgnoreFile(di))
                                                {
                                                    SelfLogging.Log($"Set temp dir to ignore in Resilio Sync '{di.FullName}'");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            SelfLogging.Log($"WARNING: Temp Frames Dir For Output path is empty: {currentJob.currentRqi.file}");
                                        }
                                    }
                                }
                                catch (Exception) { }
                                #endregion
                            }
                            #endregion
                        }
                    }
                    #endregion

                    #region Registering Render Process Flags
                    {
                        // Any packet from a thread proves its renderer ran; a thread number the
                        // thread manager does not know is logged together with a dump of the
                        // thread list.
                        RenderProcess rp = RenderBoss.ThreadManager.GetThreadByNumber(entry.threadNumber);
                        if (rp != null)
                        {
                            if (!rp.aeExecuted)
                            {
                                SelfLogging.Log($"Thread {entry.threadNumber}. AE Executed on line {entry.info}");
                            }
                            rp.aeExecuted = true;
                        }
                        else
                        {
                            SelfLogging.Log($"Thread {entry.threadNumber} not found . (Line: {entry.info})");
                            RenderBoss.ThreadManager.printThreadInfo();
                        }

                        // Runs once per job, on its first packet: measures boot time from the job
                        // start, tells the thread advisor the renderer booted, renegotiates videos
                        // and, with a synced work folder, excludes output directories from
                        // syncing.
                        if (!currentJob.aeExecuted)
                        {
                            SelfLogging.Log("AE Executed on line " + entry.info);
                            currentJob.aeExecuted = true;
                            RenderBoss.Jobs.threadAdvisor.aeBooted = true;
                            timeToStartAe = (DateTime.Now - currentJob.getTimeStarted()).TotalSeconds;
                            currentJob.sendActionRenegotiateVideos();

                            if (RenderBoss.Settings.workFolderIsSyncedFolder)
                            {
                                currentJob.setOutputDirsToIgnoreInSyncServices();
                            }

                            // Zero means no earlier measurement. Otherwise the new time is
                            // averaged with the stored one, so the latest run always weighs half:
                            // stored 20 s and new 30 s give 25 s, then a new 40 s gives 32.5 s.
                            if (RenderBoss.Settings.averageAeBootTime == 0)
                            {
                                RenderBoss.Settings.averageAeBootTime = timeToStartAe;
                            }
                            else
                            {
                                RenderBoss.Settings.averageAeBootTime = (timeToStartAe + RenderBoss.Settings.averageAeBootTime) / 2;
                            }

                            SelfLogging.Log($"AE Start Time: {timeToStartAe} seconds. (average: {RenderBoss.Settings.averageAeBootTime})");
                        }
                    }
                    #endregion

                    #region Calculate ETA
                    // Null when the packet carries no frame data or the ETA step failed;
                    // updateUIFromSnapshot then does nothing for this packet.
                    FrameTelemetrySnapshot snap = updateEtaDataFromAEPacket(entry);
                    #endregion

                    // Script commands run before the UI and info-line steps, so a finishNow or
                    // killFrameThreads command takes effect before this packet's line is handled.
                    executeAELogAction(entry);

                    #region Show relevant data in UI
                    updateUIFromSnapshot(snap);
                    #endregion

                    // May start background threads and return early; later packets in the batch
                    // are still processed.
                    processAeInfoLine(entry.info, entry.threadNumber);
                }

                // At the end of processing. Once per execution, not per entry
                try
                {
                    // Errors are logged and swallowed so that updateRenderInfo still runs.
                    RenderBoss.ManageThreadCount_BossAI();
                }
                catch (Exception ex)
                {
                    SelfLogging.LogError(ex, "Executing manageThreadCount_BossAI(...)", true);
                }

                RenderBoss.Jobs.updateRenderInfo();
            }
        }

        /// <summary>
        /// Feeds one snapshot to the performance chart, the ETA text and the stats panel, in that
        /// order; a null snapshot changes nothing.
        /// </summary>
        internal void updateUIFromSnapshot(FrameTelemetrySnapshot snap)
        {

            if (snap == null)
            {
                return;
            }

            StatsPanelInfo spi = renderProgress.GetInfoForUI(snap);

            // Same as "not (rendering videos with multimachinify on)": frames of that video pass
            // stay out of the chart, matching updateEtaDataFromAEPacket, which sends their timing
            // to video telemetry instead.
            if (!currentJob.isRenderingVideos || (currentJob.isRenderingVideos && !currentJob.bossInfoLocal.multimachinifyOnRender))
            {
                double val = spi.averageSecsPerThread;
                // Example: an average of 0.05 s gives add true and useLastFrame false; an average
                // of 0 gives both false.
                bool useLastFrame = val > 0.1;
                bool add = val > 0;
                RenderBoss.UI.addPerformanceChartPoint(spi, currentJob.telemetry, add, useLastFrame);
            }

            #region Console output for ETA

            // A failure in the ETA text is logged with the remaining milliseconds when those can
            // be read, and the stats panel fill below still runs.
            try
            {
                UpdateEtaInfoFromFrameSnapshot(snap);
            }
            catch (Exception ex)
            {
                string additionalText = "no additional info";
                try
                {
                    additionalText = $"Millis Remaining: {snap.EstimatedMillisRemaining}";
                }
                catch (Exception ex2)
                {
                    additionalText = "Error retrieving snap.EstimatedMillisRemaining: " + ex2.Message;
                }

                Logger.LogError(ex, "Updating ETA info from snapshot - " + additionalText, true);
            }

            {
                UIStatsInfo statsFinishTime = new UIStatsInfo();
                // Show times
                statsFinishTime.secsPerFrameRaw = spi.LastFrameTime;
                statsFinishTime.secsPerFrameThisMachine = spi.AvgSecsPerFramePerThreadTime;
                statsFinishTime.frameCount = spi.FrameCount;
                statsFinishTime.invoke = true;

                // Any count other than one, zero included, uses OverallSecsPerFrame for the
                // all-machines figure.
                int countRenderingMachines = currentJob.getAllMachinesRendering().Count;

                if (countRenderingMachines == 1)
                {
                    // No need to calculate since this is the only machine rendering.
                    statsFinishTime.secsPerFrameAllMachines = spi.AvgSecsPerFramePerThreadTime;
                }
                else
                {
                    statsFinishTime.secsPerFrameAllMachines = spi.OverallSecsPerFrame;
                }

                RenderBoss.UI.fillStatsPanel(statsFinishTime);
            }

            #endregion

        }

        /// <summary>
        /// Builds the status strings and stats panel fields from the snapshot's estimate. Example:
        /// EstimatedMillisRemaining 125900 gives secondsRemaining 125 (truncated), etaUTC now plus
        /// 125 s, and a local ETA of now plus 125.9 s.
        /// </summary>
        private void UpdateEtaInfoFromFrameSnapshot(FrameTelemetrySnapshot snap)
        {
            DateTime eta = DateTime.Now.AddMilliseconds(snap.EstimatedMillisRemaining);
            string outputFilename = FriendlyOutputText(currentJob.currentRqi.file);
            long currentFrame = currentJob.RenderedFrames;
            int secondsRemaining = (int)(snap.EstimatedMillisRemaining / 1000);

            string statusDescriptionUI = "Rendering ";
            string shortStatusUI = "Rendering ";

            currentJob.localProgress.etaInSeconds = secondsRemaining;
            currentJob.localProgress.etaUTC = DateTime.UtcNow.AddSeconds(secondsRemaining);

            // The percentage is shown only when the job has more than one frame and the percentage
            // is at most 100, e.g. "Rendering 42% - "; otherwise the rendered frame count is
            // shown, e.g. "Rendering frame 7 - ".
            if (currentJob.bossInfoLocal.totalFrames > 1 && currentJob.localProgress.percentageDone <= 100)
            {
                statusDescriptionUI += currentJob.localProgress.percentageDone + "% - ";
                shortStatusUI += currentJob.localProgress.percentageDone + "% - ";
            }
            else
            {
                statusDescriptionUI += $"frame {currentFrame} - ";
                shortStatusUI += $"frame {currentFrame} - ";
            }

            string timeElapsedString = "";

            try
            {
                // Defaults to now, so an InvalidOperationException from the main thread's start
                // time gives an elapsed time of zero seconds; any other failure sets "0:00".
                DateTime start = DateTime.Now;

                try
                {
                    start = RenderBoss.ThreadManager.getMainRenderThread().StartTime;
                }
                catch (InvalidOperationException ioe)
                {
                    SelfLogging.LogError(ioe, "Getting main thread start time.", true);
                }

                var span = DateTime.Now - start;
                timeElapsedString = DateTimeTools.SecondsToHumanReadable((int)span.TotalSeconds);
            }
            catch (Exception ex)
            {
                timeElapsedString = "0:00";
                Logger.Add(ex, "Getting Time Elapsed");
            }

            #region Stuff for AE and CMD windows
            string statusLineForAE;  // - any line to log

            // A negative remaining time or a negative frame total shows elapsed time and adds no
            // ETA to the short status; otherwise the remaining time is shown and the short status
            // gets the clock time of the ETA.
            if (secondsRemaining < 0 || currentJob.bossInfoLocal.totalFrames < 0)
            {
                statusLineForAE = statusDescriptionUI + "Elapsed: " + timeElapsedString;
            }
            else
            {
                string timeRemaining = DateTimeTools.GetStringFromSeconds(secondsRemaining);
                statusLineForAE = statusDescriptionUI + " Remaining: " + timeRemaining;
                shortStatusUI += " ETA: " + eta.ToShortTimeString();
            }

            // The output name is appended only when it is not blank.
            if (outputFilename.Trim().Length > 0)
            {
                shortStatusUI += " (" + outputFilename + ")";
            }

            // Both strings pass through TextTools before this machine's status fields are set
            // below.
            statusLineForAE = TextTools.RemoveNonAlphanumericAndSymbols(statusLineForAE);
            shortStatusUI = TextTools.RemoveNonAlphanumericAndSymbols(shortStatusUI);

            #endregion




            #region Update UI

            string remainingText = DateTimeTools.SecondsToHumanReadable(secondsRemaining);

            UIStatsInfo statsFinishTime = new UIStatsInfo();
            statsFinishTime.timeElapsed = timeElapsedString;
            statsFinishTime.estimatedFinish = eta.ToLongTimeString();
            statsFinishTime.remaining = remainingText;
            statsFinishTime.invoke = true;
            RenderBoss.UI.fillStatsPanel(statsFinishTime);


            #endregion

            #region Register current return statuses to the machine

            RenderBoss.thisMachine.StatusUI = statusLineForAE;
            RenderBoss.thisMachine.ShortStatusUI = shortStatusUI;
            #endregion






        }

        /// <summary>
        /// Fills the two per-frame averages on snap in place and returns the same instance;
        /// updateEtaDataFromAEPacket ignores the return value and relies on the change. With no
        /// threads rendering frames, or no active threads in all machines, snap is returned with
        /// both averages untouched.
        /// </summary>
        private FrameTelemetrySnapshot calculateAverageTimePerFrame(FrameTelemetrySnapshot snap)
        {
            const int THREAD_SAMPLE_ROUNDS = 3;

            #region Prepare data

            List<FrameTelemetrySnapshot> samples = renderProgress.frameSamples;
            int rcRunningThreads = currentJob.activeThreadsInAllMachines;
            int threadsRenderingFrames = snap.RenderingThreadCount;

            if (threadsRenderingFrames == 0 || rcRunningThreads == 0)
            {
                return snap;
            }

            // average for local thread
            int samplesUsed = 0;
            #endregion

            #region Calculate SecPerFrame
            // Local Thread Aggregation
            if (threadsRenderingFrames > 0)
            {
                #region Prepare Variables
                int iStart = samples.Count - 1;
                long sumFrameMillisLocal = 0;

                int sampleLimitLocalMin = iStart - snap.RenderingThreadCount * THREAD_SAMPLE_ROUNDS;
                #endregion

                #region Running Thread Sample Aggregator
                // Local window: walks back from the newest sample over RenderingThreadCount × 3
                // older ones, never reaching index 0, and counts only samples taken with the same
                // rendering thread count. Example: 3 threads and 30 samples read indices 29 down
                // to 20; if six of them had 3 threads and sum to 60000 ms, the average is 60000 /
                // 6 / 3 = 3333 ms by integer division.
                for (int i = iStart; i > 0 && (i >= sampleLimitLocalMin && i < samples.Count); i--)
                {
                    try
                    {
                        FrameTelemetrySnapshot s = samples[i];
                        if (s.RenderingThreadCount == threadsRenderingFrames)
                        {
                            samplesUsed++;
                            sumFrameMillisLocal += s.FrameElapsedMillis;
                        }
                    }
                    catch (Exception ex)
                    {
                        SelfLogging.LogError(ex, "Calculating Local times", true);
                    }
                }


                // With no matching sample the local average keeps its earlier value.
                if (samplesUsed > 0)
                {
                    snap.SampleSizeUsedForLocalThread = samplesUsed;
                    snap.AverageMillisPerFramePerLocalThread = (sumFrameMillisLocal / samplesUsed / threadsRenderingFrames);
                }
                #endregion
            }

            // Global Thread Aggregation
            long globalMillisPerFrame = snap.FrameElapsedMillis;
            {
                // IF image sequence format is used, no need to process because there will be no frame time recorded
                if (samples.Count > 0)
                {
                    #region Sample Range
                    // Global window: steps back from the newest sample by the active thread count
                    // in all machines, up to three times, skipping any step that would go below
                    // zero. Example: 20 samples and 4 threads go 19, 15, 11, 7; 6 samples and 4
                    // threads go 5, 1 and stay at 1.
                    int iStart = samples.Count - 1;
                    int iEnd;

                    // Getting the current active thread count
                    for (int i = 1; i <= THREAD_SAMPLE_ROUNDS; i++)
                    {
                        int iTemp = iStart - rcRunningThreads;
                        if (iTemp < 0)
                        {
                            break;
                        }
                        iStart = iTemp;
                    }


                    // In case the render never started or index will be out of range.
                    iEnd = iStart;
                    FrameTelemetrySnapshot endSnap = samples[iEnd];
                    // Rate is the difference in total elapsed millis over the difference in frame
                    // numbers between this snapshot and the oldest sample in the window: 90000 ms
                    // at frame 40 against 60000 ms at frame 28 gives 30000 / 12 = 2500 ms per
                    // frame. A millis difference of zero or below keeps FrameElapsedMillis.
                    long millisDifference = snap.millisElapsedTotal - endSnap.millisElapsedTotal;
                    int frameDifference = snap.FrameNumber - endSnap.FrameNumber;
                    #endregion

                    // A zero frame difference leaves the frame's own elapsed time, since dividing
                    // by it would throw outside the caller's exception handling.
                    if (millisDifference > 0 && frameDifference != 0)
                    {
                        globalMillisPerFrame = millisDifference / frameDifference;
                    }
                }
            }
            snap.AverageMillisPerFrameGlobal = globalMillisPerFrame;


            #endregion


            #region LOG SecPerFrame

            // Remaining seconds for the log only, in integer maths: 100 frames total, frame 40 and
            // 2500 ms per frame give 60 × 2500 / 1000 = 150 s.
            long secRemainingRealLocal = (currentJob.bossInfoLocal.totalFrames - snap.FrameNumber) * snap.AverageMillisPerFramePerLocalThread / 1000;
            long secRemainingRealGlobal = (currentJob.bossInfoLocal.totalFrames - snap.FrameNumber) * snap.AverageMillisPerFrameGlobal / 1000;
            Logger.Add($"-- Current Frame {snap.FrameNumber}", Logger.print_etaDetails);
            Logger.Add($"           Secs Per Frame per Thread: {(snap.AverageMillisPerFramePerLocalThread / 1000d).ToString("0.00")} secs / {threadsRenderingFrames} threads ({samplesUsed} samples). ETA:{DateTimeTools.SecondsToHumanReadable(secRemainingRealLocal)}", Logger.print_etaDetails);
            Logger.Add($"           Global Secs per frame: {(snap.AverageMillisPerFrameGlobal / 1000d).ToString("0.00")} secs / {rcRunningThreads} threads. ETA:{DateTimeTools.SecondsToHumanReadable(secRemainingRealGlobal)}", Logger.print_etaDetails);

            #endregion

            return snap;
        }

        /// <summary>
        /// Builds the ETA snapshot for one packet, and the order matters: the sample is saved
        /// first, then the max-frame limits and pending frame count are set, then the thread file
        /// is written, then thread counts fill the snapshot before the averages read them, and last
        /// the ETA and percentage are computed. Null means no frame data or a failure.
        /// </summary>
        private FrameTelemetrySnapshot updateEtaDataFromAEPacket(AECommPacket entry)
        {
            FrameTelemetrySnapshot snap = renderProgress.calculateCurrentFrameData(entry);
            if (snap == null)
            {
                return null;
            }


            #region Handle frame sample saving
            // During a video pass with multimachinify on, the time per frame goes to video
            // telemetry keyed by the item's frame width and height, and any error is ignored;
            // otherwise the snapshot joins the frame samples the averages read.
            if (currentJob.isRenderingVideos && currentJob.bossInfoLocal.multimachinifyOnRender)
            {
                try
                {
                    RenderBoss.VideoTelemetry.addVideoTimeSample(currentJob.currentRqi.frameWidth, currentJob.currentRqi.frameHeight, snap.MillisPerFrame);
                }
                catch (Exception) { }
            }
            else
            {
                renderProgress.saveFrameSample(snap);
            }
            #endregion

            // The limits must be set before writeThFile so the written file carries them.
            updateMaxThAndRqiInfo();
            updateThreadManagerWithFramesToRender(snap);

            RenderBoss.ThreadManager.writeThFile();
            snap.ActiveThreadCount = RenderBoss.ThreadManager.getRunningThreadCount();
            // Set before calculateAverageTimePerFrame, which reads RenderingThreadCount from the
            // snapshot.
            snap.RenderingThreadCount = RenderBoss.ThreadManager.countThreads(false, true);

            calculateAverageTimePerFrame(snap);

            #region ETA calculation
            try
            {
                // calculateETA returns the updated snapshot and a text summary; the percentage is
                // computed on the updated snapshot.
                var result = renderProgress.calculateETA(snap, RenderBoss.Settings.usePixelsToCalculateETA);
                snap = result.Item1;
                string etaData = result.Item2;
                renderProgress.calculatePercentageDone(snap);

                // Save the performance data
                if (!currentJob.isRenderingVideos)
                { // else must wait for job to be completed to avoid messing up the stats
                    currentJob.telemetry.AddSnapshot_SortedByThreadCount(snap);
                }

                SelfLogging.Log($"{currentJob.localProgress.percentageDone}% - {etaData}", Logger.print_RenderProgressSummary);


                return snap;
            }
            catch (Exception ex)
            {
                // Any failure returns null, so the UI step is skipped for this packet.
                SelfLogging.LogError(ex, "Calculating ETA", true);
                return null;
            }
            #endregion
        }

        /// <summary>
        /// Handles one trimmed info line from a thread and ignores it when no job is current, the
        /// line is null or blank, or the application is exiting. Known markers are checked in
        /// order. The skip branch, a corrupt-frame retry and the finished branch return. Every
        /// other line, including ones from the permission, closing and frames-finished branches and
        /// the too-many-corrupt case, goes on to the warnings check and is printed unless it is
        /// classed as ignorable.
        /// </summary>
        private void processAeInfoLine(string newLine, int threadNum) // aeoutDebug
        {
            if (currentJob == null)
            {
                return;
            }

            if (newLine == null)
            {
                return;
            }

            if (RenderBoss.Exiting)
            {
                return;
            }

            newLine = newLine.Trim();

            if (newLine.Length == 0)
            {
                return;
            }

            // Sets the yield flag but keeps processing the same line.
            if (newLine.Contains("Yielding for Video Thread"))
            {
                currentJob.localProgress.HasYielded = true;
            }

            #region Missing Fonts
            if (newLine.Contains("------ Skipping Render:"))
            {
                string[] splits = newLine.Split(':');
                // The comp name is the text between the first and second colon: "------ Skipping
                // Render: Comp 1" gives "Comp 1"; a line without a colon gives an empty name.
                string compName = splits.Length > 1 ? splits[1]?.Trim() : "";

                RenderBoss.Jobs.forceCurrentRenderToSkipped(compName);
                log("  Forcing to set as skipped because of mising fonts.| " + currentJob.getName());

                string nameThisMachine = "";
                // Compared without regard to case: a job from another machine names this machine
                // in the notification, a local job says "this machine".
                if (!currentJob.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase))
                {
                    nameThisMachine = MachineManager.ThisMachineName;
                }
                else
                {
                    nameThisMachine = "this machine";
                }

                RenderBoss.Remote.sendNotification(currentJob.bossInfoLocal.sourceMachine, $"Render was skipped on {nameThisMachine} due to missing font(s).");
                return;
            }
            #endregion

            #region Read Error
            else if (AdobeOps.LineHasReadWriteErrorFlags(newLine) && currentJob.localProgress.isRenderingFinalVideo)
            {
                // Only checked while the final video renders. Each retry swaps the main thread;
                // once the main thread's swap number reaches the most threads used across
                // machines, only the error is printed.
                if (RenderBoss.ThreadManager.getMainRenderThread().swapNumber < currentJob.maxThreadsUsedInAllMachines)
                {
                    log("Frames with errors found. Killing threads in all machines and trying again. Line: " + newLine + " ");
                    RenderBoss.Remote.sendAction("kill render:" + currentJob.getName(), null, false, true);
                    var tup = AdobeTools.ExtractFilepathFromReadError(newLine);
                    string fileToDelete = null;
                    if (tup != null)
                    {
                        // Contains path or filename?
                        fileToDelete = tup.Item1;
                        // Item1 is the name or path taken from the error. When Item2 is true it is
                        // placed inside the temp frame folder, built as the output file's full
                        // path plus "_BossTMP_\", the same marker FriendlyOutputText detects. If
                        // building that path throws, the raw value is deleted as it is.
                        if (tup.Item2)
                        {
                            try
                            {
                                fileToDelete = new FileInfo(currentJob.currentRqi?.file).FullName + "_BossTMP_\\" + fileToDelete;
                            }
                            catch (Exception e)
                            {
                                log("Couldn't find correct filepath. Result: " + fileToDelete + " (" + currentJob.currentRqi?.file + " | " + fileToDelete + ") ::  " + e.Message + " ");
                            }
                        }

                        QuaviBex.IO.TryDeleteFile(fileToDelete);
                        log("Deleted problematic frame: " + fileToDelete);
                    }

                    // Remove files that might cause problems
                    currentJob.deleteUnfinishedMMFrames();

                    // This will cause it to run the closing scripts
                    RenderBoss.ThreadManager.swapMainThread(10);

                    RenderBoss.Jobs.PrintRenderInfoToAEConsole("AE detected a corrupt frame" + (!string.IsNullOrWhiteSpace(fileToDelete) ? " (" + QuaviBex.IO.FilenameOnly(fileToDelete) + ")" : "")+". Deleting and rerendering frame...", threadNum);
                    return;
                }
                else
                {
                    RenderBoss.Jobs.PrintRenderInfoToAEConsole("Error: Too many corrupt frames detected by AE. Please make sure there are no other programs deleting files in the output folder (e.g. Dropbox, Google Drive, etc)", threadNum);
                    log($"Too many corrupt frames (frames fixed: {currentJob.maxThreadsUsedInAllMachines})");
                }
            }
            #endregion

            #region Permission Errors
            else if (newLine.Contains("Main thread detected a write-permissions problem") && threadNum == 1)
            {
                // Only a report from thread 1 triggers the swap.
                log("Detected an AE permissions error. Swapping main thread. Line: " + newLine + " ");
                RenderBoss.ThreadManager.swapMainThread(10);
            }
            #endregion

            #region Check for killing threads and for finishing render jobs

            else if (newLine.Contains("Closing Thread") && threadNum > 1)
            {
                // When thread 2 or above announces closing, a background thread waits 5 seconds
                // and kills that process if it has not exited. The process is looked up before the
                // wait, so the kill applies to the process registered at that time.
                new Thread(() =>
                {
                    RenderProcess rp = RenderBoss.ThreadManager.GetThreadByNumber(threadNum);

                    log($"{newLine} - Killing thread {threadNum} in 5 seconds");
                    Thread.Sleep(5000);

                    if (rp == null)
                    {
                        log($"{newLine} - No need. Thread {threadNum} is null.");
                    }
                    else if (rp.HasExited)
                    {
                        log($"{newLine} - No need. Thread {threadNum} already exited.");
                    }
                    else
                    {
                        try
                        {
                            RenderBoss.ThreadManager.killThread(rp);
                            log($"{newLine} - Killed Thread {threadNum}");
                        }
                        catch (Exception ex)
                        {
                            log($"{newLine} - Couldn't kill Thread {threadNum}...{ex.Message}");
                        }
                    }
                }).Start();
            }
            else if (newLine.Contains("--- Frames Finished."))
            {
                // Runs only when this machine has assigned videos and the main thread was never
                // swapped. On a new thread it counts unfinished frames, and if any exist it kills
                // the render on all machines and swaps the main thread.
                if (currentJob.videoDistributor?.videosForThisMachine != null)
                {
                    if (currentJob.videoDistributor?.videosForThisMachine.Count > 0)
                    {
                        RenderProcess mainRenderThread = RenderBoss.ThreadManager.getMainRenderThread();

                        if (mainRenderThread != null && mainRenderThread.swapNumber == 0)
                        {
                            new Thread(() =>
                            {
                                log("Checking rendered frames...");
                                OutputFileCountResult result = currentJob.countUnfinishedFramesForAssignedVideos(true);

                                log(result.getSummary(false));

                                if (result.framesUnfinished != null && result.framesUnfinished.Count > 0)
                                {
                                    RenderBoss.Jobs.PrintRenderInfoToAEConsole($"------ {result.framesUnfinished.Count} invalid frames. Rerendering missing frames.", 0);
                                    RenderBoss.Remote.sendAction("kill render:" + currentJob.getName(), null, false, true);
                                    log("Found Missing Frames. Swapping main thread");
                                    RenderBoss.ThreadManager.swapMainThread(10);
                                }
                            }).Start();
                        }
                    }
                }
            }
            else if (newLine.Contains("Render Boss Finished on this Machine"))
            {
                Logger.Add($"Finished On this Machine Line Detected. AE Executed: {currentJob?.aeExecuted}");
                // Starts a thread that returns when the application is exiting and otherwise waits
                // 4 seconds before logging the finishing line; this method returns without
                // printing the line.
                new Thread(() =>
                {
                    if (RenderBoss.Exiting)
                    {
                        return;
                    }

                    Thread.Sleep(4000); // Lets the Kill frame thread actions to run.
                    const int option_ONLY_LOG = 0;
                    const int option_STOP_RENDER = 1;
                    const int option_FINISH_RENDER = 2;
                    const int option_kill_main = 3;
                    int action = option_ONLY_LOG;
                    string message = $"Finishing text found in AE Line (AE Executed: {currentJob?.aeExecuted})";
                    switch (action)
                    {
                        case option_ONLY_LOG:
                            log(message + " - logging only.");
                            break;
                        case option_STOP_RENDER:
                            log(message + " - stopRender(...)");
                            RenderBoss.Jobs.stopRender(false);
                            break;
                        case option_FINISH_RENDER:
                            log(message + " - finishRender(...)");
                            RenderBoss.Jobs.finishRender(false);
                            break;
                        case option_kill_main:
                            currentJob.localProgress.aeFinishedLineCount++;
                            RenderProcess mainThread = RenderBoss.ThreadManager.getMainRenderThread();
                            try
                            {
                                if (mainThread.threadNumber == 1 && currentJob.localProgress.aeFinishedLineCount > mainThread.swapNumber)
                                {
                                    RenderBoss.Jobs.PrintRenderInfoToAEConsole(newLine, threadNum);

                                    log($"{message} - Killing main thread in 5 seconds | {mainThread.swapNumber}/{currentJob.localProgress.aeFinishedLineCount}");
                                    Thread.Sleep(5000);
                                    RenderBoss.ThreadManager.killThread(mainThread);
                                    log($"{message} - Killed main thread | {currentJob.localProgress.aeFinishedLineCount}>{mainThread.swapNumber}");
                                }
                                else
                                {
                                    log($"{message} - Not Killing main thread because it was swapped ({currentJob.localProgress.aeFinishedLineCount}!>{mainThread.swapNumber})");
                                }
                            }
                            catch (Exception ex)
                            {
                                log($"{message} - Couldn't Kill main thread ({ex.Message})");
                            }
                            break;
                    }
                }).Start();
                return;
            }
            #endregion
            #region Other known lines
            {
                #region warnings and Errors
                // A result of -1 hides the line. A result of 0 checks missing assets and stops the
                // render unless the job was forced to skip. Any other value goes straight to
                // printing.
                int result = AdobeOps.Process_AELineWarningsAndErrors(newLine);

                if (result == -1)
                { // Will not print it, it is a line that is known to mean nothing. (e.g STDERROR white)
                    return;
                }
                else if (result == 0)
                { // no error that required window to be stopped
                    if (currentJob.shouldStopBecauseOfMissingAssets())
                    {
                        string msg = "Render Stopped because of missing " + currentJob.getShortMissingAssetList(false) + ".";
                        currentJob.linesWithErrors.Add(msg); // It was not detected in the beginning, try to add it if not already there
                        log(msg);
                        if (!currentJob.forcedToSkip)
                        {
                            RenderBoss.Jobs.stopRender(false);
                        }
                    }
                }
                #endregion

                #region Print selected lines to AE Console
                // AEFX and other details
                RenderBoss.Jobs.PrintRenderInfoToAEConsole(newLine, threadNum);
                #endregion

            }
            #endregion


        }

        /// <summary>
        /// Script commands arrive as packet logs that start with "=&gt;", and only the part before
        /// the first ';' selects the command. Split always returns at least one element, so v[0]
        /// exists. Names are compared exactly, including the space after "=&gt;" in every case
        /// except "=&gt;hide".
        /// </summary>
        internal void executeAELogAction(AECommPacket entry) // ScriptActions
        {
            if (entry == null || entry.log == null)
            {
                return;
            }

            string[] v = entry.log.Split(';');

            if (!v[0].StartsWith("=>"))
            {
                return;
            }

            log("Script-Demanded Action Received: " + entry.log);

            switch (v[0])
            {
                case ("=>hide"):
                    log("ACTION NOT IMPLEMENTED YET: " + v[0]);
                    break;

                case "=> sentToAme":

                    if (currentJob != null)
                    {
                        currentJob.sentToAme = true;
                    }
                    
                    break;

                case "=> launchVideoThread":
                    log("ACTION NOT IMPLEMENTED YET: " + v[0]);
                    break;

                case ("=> finishNow"):
                        SelfLogging.Log("Finishing Render due to AE Out command =>finishNow - finishRender(true)");
                        RenderBoss.Jobs.finishRender(true);
                    break;

                case "=> stuckDetectionOn":
                    log("Turning On Stuck Thread Detection");
                    currentJob.canDetectStuckThread = true;
                    break;
                case "=> stuckDetectionOff":
                    log("Turning Off Stuck Thread Detection");
                    currentJob.canDetectStuckThread = false;
                    break;
                case "=> checkForMissingFrames()":
                    log("ACTION NOT IMPLEMENTED YET: " + v[0]);
                    break;
                // Recounts pending frames without deleting unfinished ones.
                case "=> recountFrames":
                    updateThreadManagerWithFramesToRender();
                    break;
                // Skipped when the job is stopped. Otherwise a kill-render action naming the job
                // goes to all machines, then pending frames are recounted with unfinished frames
                // deleted.
                case "=> killFrameThreads":
                    if (!currentJob.stopped)
                    {
                        string name = currentJob?.getName();

                        string action = RemoteActionsManager.CommandString[RemoteActionsManager.Command.KillRender];
                        if (name != null)
                        {
                            RenderBoss.Remote.sendAction(action + ":" + name, null, false, true);
                        }
                        updateThreadManagerWithFramesToRender(true);
                    }
                    break;
            }

        }

        /// <summary>
        /// Recounts only for frame-rendering items, and only when the snapshot's item is the last
        /// one left that still needs frames. An item counts when its index is at or after the
        /// snapshot's and it has non-video outputs or video outputs needing temp frames. Example:
        /// at index 3 with items 3 and 5 counting, the count is 2 and nothing happens; at index 5
        /// the count is 1 and frames are recounted.
        /// </summary>
        private void updateThreadManagerWithFramesToRender(FrameTelemetrySnapshot snap)
        { // From function Update from Snapshot
            if (!snap.Rqi.renderingVideo)
            { // Check if there are more renders after this one (to ignore last active threads)
                int lastRqic = 0;
                foreach (var r in currentJob.renderQueueItems)
                {
                    if (r.rqIndex >= snap.RqIndex)
                    {
                        if ((r.hasVideoOutputs && r.NeedsTempFrames) || !r.hasVideoOutputs)
                        {
                            lastRqic++;
                        }
                    }
                }

                if (lastRqic > 1)
                {
                    return;
                }

                updateThreadManagerWithFramesToRender(false);
            }
        }

        /// <summary>
        /// Sets the thread manager's pending frame count to the number of frames with errors
        /// reported by checkAllFrames; deleteUnfinished is passed through. Nothing happens without
        /// a current job or thread manager.
        /// </summary>
        internal void updateThreadManagerWithFramesToRender(bool deleteUnfinished = false)
        { // Can create, return and assign total frames left to do in this machine.


            if (currentJob == null || RenderBoss.ThreadManager == null)
            {
                return;
            }
            var countResult = currentJob.checkAllFrames(deleteUnfinished);
            List<AEFrame> missing = countResult.framesWithErrors;

            RenderBoss.ThreadManager.framesPending = missing.Count;
        }

        private void UpdateEtaInfo(FrameTelemetrySnapshot snap)
        { // gets called once per change of frame or timer (frame cant be changed, but avg sec per frame can be updated.)

            DateTime eta = DateTime.Now.AddMilliseconds(snap.EstimatedMillisRemaining);
            #region ETA Output Info
            // Frame ETA info might not be updated because this function is called from the timer, but the econds per frame and other frame exclusive things can be updated

            string outputFilename = FriendlyOutputText(currentJob.currentRqi.file);
            long currentFrame = currentJob.RenderedFrames;
            int secondsRemaining = (int)(snap.EstimatedMillisRemaining / 1000);

            #region Times
            string statusDescriptionUI = "Rendering ";

            if (currentJob.bossInfoLocal.totalFrames > 1 && currentJob.localProgress.percentageDone <= 100)
            {
                statusDescriptionUI += currentJob.localProgress.percentageDone + "% - ";
            }
            else
            {
                statusDescriptionUI += $"frame {currentFrame} - ";
            }

            string shortStatusUI = "Rendering ";

            if (currentJob.bossInfoLocal.totalFrames > 1 && currentJob.localProgress.percentageDone <= 100)
            {
                shortStatusUI += currentJob.localProgress.percentageDone + "% - ";
            }
            else
            {
                shortStatusUI += $"frame {currentFrame} - ";
            }

            string timeElapsedString = "";

            try
            {
                DateTime start = DateTime.Now;

                try
                {
                    start = RenderBoss.ThreadManager.getMainRenderThread().StartTime;
                }
                catch (InvalidOperationException ioe)
                {
                    SelfLogging.LogError(ioe, "Getting main thread start time.", true);
                }

                var span = DateTime.Now - start;
                timeElapsedString = DateTimeTools.SecondsToHumanReadable((int)span.TotalSeconds);
            }
            catch (Exception ex)
            {
                timeElapsedString = "0:00";
                Logger.Add(ex, "Getting Time Elapsed");
            }

            #region Stuff for AE and CMD windows
            string statusLineForAE;       // - any line to log

            if (secondsRemaining < 0 || currentJob.bossInfoLocal.totalFrames < 0)
            {
                statusLineForAE = statusDescriptionUI + "Elapsed: " + timeElapsedString;
            }
            else
            {
                string timeRemaining = DateTimeTools.GetStringFromSeconds(secondsRemaining);
                statusLineForAE = statusDescriptionUI + " Remaining: " + timeRemaining;
                shortStatusUI += " ETA: " + eta.ToShortTimeString();
            }

            if (outputFilename.Trim().Length > 0)
            {
                shortStatusUI += " (" + outputFilename + ")";
            }

            statusLineForAE = TextTools.RemoveNonAlphanumericAndSymbols(statusLineForAE);
            shortStatusUI = TextTools.RemoveNonAlphanumericAndSymbols(shortStatusUI);
            #endregion
            #endregion
            #endregion

            #region Update UI
            UIStatsInfo statsFinishTime = new UIStatsInfo();
            statsFinishTime.timeElapsed = timeElapsedString;
            statsFinishTime.estimatedFinish = eta.ToLongTimeString();
            RenderBoss.UI.fillStatsPanel(statsFinishTime);

            #endregion

            #region Register current return statuses to the machine

            RenderBoss.Machines.thisMachine.StatusUI = statusLineForAE;
            RenderBoss.Machines.thisMachine.ShortStatusUI = shortStatusUI;
            #endregion
        }

        /// <summary>
        /// Sets the last render queue item and frame that threads may write, only for jobs with
        /// FramesMM above 0. Example: 100 total frames and 8 active threads give lastFrameLimit 100
        /// − 8 − 3 = 89. A limit of 0 or less sets both maxima to 1. Otherwise the last item
        /// reaching frame 89 is used; with 50 frames its frame limit is 50 − 8 − 2 = 40, clamped at
        /// 0. writeThFile writes these values afterwards.
        /// </summary>
        private void updateMaxThAndRqiInfo()
        {
            // Max threads limit
            if (currentJob.FramesMM > 0)
            {
                #region Max Threads Limit
                int minThreads = 1;
                long lastFrameLimit = currentJob.bossInfoLocal.totalFrames - currentJob.activeThreadsInAllMachines * minThreads - 3;

                // Ensures that there are some threads rendering the last frames
                if (lastFrameLimit <= 0)
                {
                    RenderBoss.ThreadManager.maxFrameToWrite = 1;
                    RenderBoss.ThreadManager.maxRqiToWrite = 1;
                }
                else
                {
                    var rqis = currentJob.getRQIsUpToFrame(lastFrameLimit);

                    RenderBoss.ThreadManager.maxRqiToWrite = 0;
                    if (rqis != null && rqis.Count > 0)
                    {
                        var rqi = rqis[rqis.Count - 1];
                        int rqIx = rqi.rqIndex;

                        long csFrame = rqi.durationFrames - currentJob.activeThreadsInAllMachines - 2;
                        if (csFrame < 0)
                        {
                            csFrame = 0;
                        }

                        RenderBoss.ThreadManager.maxRqiToWrite = rqIx;
                        RenderBoss.ThreadManager.maxFrameToWrite = (int)csFrame;
                        RenderBoss.ThreadManager.maxThreadToAffectByRqiLimit = 0;
                        foreach (var output in rqi.outputs)
                        {
                            // resultThisMachine is matched as a comma-framed list, so index 4
                            // matches ",4," but not ",14,". A single matching output sets the
                            // thread limit flag to 1.
                            if (output.matchingVideoOutput?.parent != null && currentJob.videoDistributor.resultThisMachine.Contains($",{output.matchingVideoOutput.parent.rqIndex},"))
                            {
                                RenderBoss.ThreadManager.maxThreadToAffectByRqiLimit = 1;
                                break;
                            }
                        }
                    }
                }
                Logger.Add($"Writing max.th file. Calculated RQI/Last Frame: {RenderBoss.ThreadManager.maxRqiToWrite}/{RenderBoss.ThreadManager.maxFrameToWrite} Threads in all machines:{currentJob.activeThreadsInAllMachines}", Logger.print_debug_threads);

                #endregion


            }
        }

        /// <summary>
        /// Builds a display line for an output path, using the job-level isRenderingVideos flag
        /// instead of a packet's. Returns null for no job or no path, and also for an image
        /// sequence during a video pass when the type is requested. With includeOutType false only
        /// the display name is returned.
        /// </summary>
        internal string getCurrentOutputInfo(string filepath, bool includeOutType = true)
        {
            // Output Information
            if (currentJob == null || filepath == null)
            {
                return null;
            }

            string friendlyOutputText = FriendlyOutputText(filepath);

            bool isImageSequence = friendlyOutputText.Contains("#");

            string outType = string.Empty;
            if (isImageSequence)
            {
                if (includeOutType)
                {
                    if (currentJob.isRenderingVideos)
                    {
                        return null;
                    }
                    else
                    {
                        outType = " (Final Image Sequence)";
                    }
                }
            }
            else if (includeOutType)
            {
                if (currentJob.isRenderingVideos)
                {
                    outType = " (Final Video)";
                }
                else
                {
                    outType = " (Temp. Frames)";
                }
            }

            return friendlyOutputText + outType;
        }


    }

}
