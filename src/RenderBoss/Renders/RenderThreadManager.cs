/*
 * Manages the external render processes of the current job. It keeps them in a list whose index 0
 * is the main thread, starts and kills them, and counts how many are alive. A thread-count change
 * is requested by setting targetThreads, which starts a single background worker
 * (processPendingRequestedChanges); it adds processes through addThread, or lowers the count by
 * writing the target to the thread-number file, checking every MinMillisTimeBetweenThreadChecks ms
 * until the live count matches. When a launched process exits, ScriptThread_Exited reads the pid
 * file and attaches a subprocess, whose exit then goes to MainThread_Exited. Every process added
 * to the list is also handed to a ThreadRecorder, so killSavedThreads can later kill recorded
 * processes by id.
 */
using RenderBoss;
using RenderBoss.Renders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenderBoss.Renders
{
    public class RenderThreadManager : SelfLogging
    {
        /// <summary>
        /// Pacing interval in milliseconds. The worker sleeps this long on every pass, addThread
        /// waits out whatever is left of it since the previous addition, and a removal needs at
        /// least this much time since the last addition.
        /// </summary>
        internal static int MinMillisTimeBetweenThreadChecks = 4000;

        /// <summary>
        /// Chooses the UI message from the live count and the target. While something is running
        /// and the two differ, it says whether threads are being reduced or added. When the policy
        /// is nonzero or anything is running, it gives the auto-adjust notice. Otherwise it returns
        /// the core-count warning or an empty string. For example, target 2 with 3 running gives
        /// the reduce message, and target 3 with 0 running and policy 0 falls through to the last
        /// branch.
        /// </summary>
        public string getThreadNotice()
        {
            int runningth = getRunningThreadCount();

            // The runningth > 0 test keeps a mismatch from being reported while nothing is running
            // yet.
            if (targetThreads != runningth && runningth > 0)
            {
                if (targetThreads < runningth)
                {
                    return "Threads will reduce after frame in progress.";
                }
                else
                {
                    return "Adding thread.";
                }
            }
            else if (RenderBoss.Settings.threadManagementPolicy != 0 || runningth != 0)
            {
                return "Render Boss will auto-adjust threads, based on resources.";
            }
            else
            {
                string notice = string.Empty;
                if (RenderBoss.Settings.startingThreads > PerformanceData.CpuCoreCount)
                {
                    notice = "WARNING: Using More Threads than CPU Cores might be slower than single-thread renders.";
                }
                return notice;
            }
        }

        /// <summary>
        /// Last message logged by countThreads; an identical message is not logged again until it
        /// changes.
        /// </summary>
        string lastThreadNotification;

        /// <summary>
        /// killAllThreads and killAllRenderThreads kill these two before the list whenever they are
        /// set. The locals named newTh in swapMainThread and insertNewThread are separate variables
        /// and do not assign this field.
        /// </summary>
        internal RenderProcess oldTh;
        internal RenderProcess newTh;

        /// <summary>
        /// Runs on the worker thread started by startProcessPendingRequests. It compares a local
        /// estimate of running processes with targetThreads, which it re-reads on each pass, so
        /// later requests steer the same loop. It leaves the loop when there is no job, the job is
        /// not rendering, videos are rendering, or the app is exiting.
        /// </summary>
        public void processPendingRequestedChanges()
        {
            int activeThreadCount = getRunningThreadCount();
            while (activeThreadCount != targetThreads)
            {
                double timeSinceLastAddition = (DateTime.Now - lastAddedThread).TotalMilliseconds;
                RenderJob currentJob = RenderBoss.CurrentJob;

                if (currentJob == null || !currentJob.isRendering() || currentJob.isRenderingVideos || RenderBoss.Exiting)
                {
                    break;
                }

                // waitAfter stays true only when neither an addition nor a removal happened on
                // this pass.
                bool waitAfter = true;

                // An addition needs more than averageAeBootTime * 750 ms since the previous one;
                // with averageAeBootTime of 8 that gap must exceed 6000 ms. The local count is
                // raised at once rather than re-read, so a process that is still starting is not
                // added twice.
                if (targetThreads > activeThreadCount && timeSinceLastAddition > RenderBoss.Settings.averageAeBootTime * 750d)
                {
                    addThread();
                    activeThreadCount++;

                    waitAfter = false;
                }
                // Removal does not kill anything here. Writing the lower target to the file is the
                // only action, and the estimate drops by one right away so the same removal is not
                // written again on the next pass.
                if (targetThreads < activeThreadCount && timeSinceLastAddition > MinMillisTimeBetweenThreadChecks)
                {
                    writeThFile(); //Important to make sure that it's full size, so PPro doesn't see it while being written
                    activeThreadCount--; //Removal is pending untill it's rendering.
                    waitAfter = false;
                }

                // Every pass sleeps the full interval, so each adjustment step takes at least 4000
                // ms.
                Thread.Sleep(MinMillisTimeBetweenThreadChecks);

                // The live count is re-read only after an idle pass. After an add or remove, the
                // adjusted local estimate is kept for the next comparison.
                if (waitAfter)
                {
                    activeThreadCount = getRunningThreadCount();
                }
            }

            // Clearing the reference lets startProcessPendingRequests start a fresh worker for the
            // next request.
            pendingThreadsToAddTh = null;
        }


        Thread pendingThreadsToAddTh;

        /// <summary>
        /// Returns early while an existing worker is alive, so repeated requests reuse the running
        /// loop instead of starting a second one.
        /// </summary>
        private void startProcessPendingRequests()
        {
            try
            {
                if (pendingThreadsToAddTh != null && pendingThreadsToAddTh.IsAlive)
                {
                    return;
                }
            }
            catch (Exception) { }

            pendingThreadsToAddTh = new Thread(new ThreadStart(processPendingRequestedChanges));
            pendingThreadsToAddTh.Start();
        }

        public void requestSetThreadCount(int newTarget)
        {
            // The target is stored unchanged and logged before the worker starts; the worker reads
            // it on its next comparison.
            targetThreads = newTarget;

            Log(string.Format("Requested thread change (Current Threads:{0} New Target:{1})", getRunningThreadCount(), targetThreads));
            startProcessPendingRequests();
        }

        public void requestRemoveThread()
        {
            try
            {
                // The new target is computed from the current target, not from the running count.
                // With a target of 3 and 2 running, this sets 2.
                requestSetThreadCount(targetThreads - 1);
                return;
            }
            catch (Exception ex)
            {
                Logger.Add(ex, "Removing thread. (RenderThreadManager.RemoveThread())", true, true);
                return;
            }
        }

        public void requestAddThread()
        {
            try
            {
                // Relative to targetThreads, like requestRemoveThread. With a target of 2, this
                // sets 3 whatever is running at the moment.
                requestSetThreadCount(targetThreads + 1);
                return;
            }
            catch (Exception ex)
            {
                Logger.Add(ex, "Adding new thread. (RenderThreadManager.AddThread())", true, true);
                return;
            }
        }

        internal int targetThreads { get; set; } = 1;

        /// <summary>
        /// writeThreadNum appends the extra fields only when both this and maxFrameToWrite are
        /// above 0. With the default -1, the file holds just the count.
        /// </summary>
        internal int maxRqiToWrite { get; set; } = -1;

        internal int maxThreadToAffectByRqiLimit { get; set; } = 1;

        internal long maxFrameToWrite { get; set; } = -1;

        /// <summary>
        /// Written as the last field of the thread-number line when the extra fields are written.
        /// </summary>
        internal long framesPending { get; set; } = -1;

        /// <summary>
        /// Pid file read by ScriptThread_Exited to find the subprocess of a launched render
        /// process.
        /// </summary>
        string FilepathPIDs = QuaviBex.IO.GetFileInAppFolder("pid.out");
        /// <summary>
        /// Starts at MinValue, so the first addition never waits out the interval.
        /// </summary>
        DateTime lastAddedThread = DateTime.MinValue;

        /// <summary>
        /// Index 0 is the main thread for getMainRenderThread, swapMainThread and
        /// killRenderThreads. Entries stay in the list after their process exits, so counts filter
        /// on HaveAllExited.
        /// </summary>
        private readonly List<RenderProcess> renderThreads = new List<RenderProcess>();

        private ThreadRecorder threadRecord = new ThreadRecorder();
        /// <summary>
        /// Filled with TryAdd in ScriptThread_Exited, so the first process stored for a pid is
        /// kept.
        /// </summary>
        private Dictionary<int, RenderProcess> pidToRenderProcess = new Dictionary<int, RenderProcess>();

        internal RenderThreadManager(RenderBoss main)
        {
        }

        /// <summary>
        /// Sums adobeRamUsage over processes that have not all exited. When only some of them
        /// report a positive value, it scales their average up to the running count. For example,
        /// reports of 1000 and 2000 with 3 running give (3000 / 2) * 3 = 4500, using integer
        /// division. When none report a positive value, the raw sum is returned.
        /// </summary>
        public long totalMemoryUsage
        {
            get
            {
                long sum = 0;
                int okTh = 0;
                foreach (RenderProcess p in renderThreads.ToArray())
                {
                    if (!p.HaveAllExited)
                    {
                        sum += p.adobeRamUsage;
                        if (p.adobeRamUsage > 0) { okTh++; }
                    }
                }

                int currentTh = getRunningThreadCount();
                if (okTh == 0) { return sum; }

                if (okTh != currentTh) { sum = (sum / okTh) * currentTh; }

                return sum;
            }
            // The setter discards assignments; the value is always computed from the list.
            private set { }
        }

        /// <summary>
        /// includeExecuted selects among live processes: 0 returns all of them, 1 returns only
        /// those with aeExecuted, and -1 returns only those without it. Any other value returns an
        /// empty list. Unlike other readers, it iterates the list itself rather than a copy.
        /// </summary>
        internal List<RenderProcess> getActiveThreads(int includeExecuted = 0)
        {
            List<RenderProcess> aliveThreads = new List<RenderProcess>();
            foreach (RenderProcess th in renderThreads)
            {
                if (!th.HaveAllExited && (((includeExecuted == 1 && th.aeExecuted) || (includeExecuted == 0) || (includeExecuted == -1 && !th.aeExecuted))))
                {
                    aliveThreads.Add(th);
                }
            }

            return aliveThreads;
        }

        internal void saveThreads()
        {
            threadRecord.save();
        }

        internal RenderProcess resetRenderThreads()
        {
            // killAllThreads re-adds the old main because leaveEmpty defaults to false, but the
            // Clear on the next line then drops it too. Only the fresh main is left afterwards.
            killAllThreads();
            renderThreads.Clear();
            pidToRenderProcess.Clear();

            RenderProcess mainThread = generateNewMainThread();
            renderThreadsAdd(mainThread);
            // The returned process has not been started here; starting it is left to the caller.
            return mainThread;
        }

        /// <summary>
        /// A null render falls back to the job in RenderBoss.Jobs. The process always gets thread
        /// number 1. Its Exited goes to ScriptThread_Exited rather than MainThread_Exited, so its
        /// exit first triggers the subprocess lookup.
        /// </summary>
        private RenderProcess generateNewMainThread(bool forceNext = false, bool canRenderVideos = true, RenderJob render = null)
        {
            if(render == null)
            {
                render = RenderBoss.Jobs.currentJob;
            }
            RenderProcess mainThread = render.getNewRenderProcess(1, false, false, forceNext, canRenderVideos);
            log("Generated Process for AfterFX | " + mainThread.StartInfo.FileName + " " + mainThread.StartInfo.Arguments, Logger.print_aeStartingThreadInfo);
            RenderBoss.Jobs.AnnounceAeStarted();
            mainThread.Exited += new EventHandler(ScriptThread_Exited);
            mainThread.ErrorDataReceived += MainTh_ErrorDataReceived;
            mainThread.OutputDataReceived += MainTh_DataReceived;

            return mainThread;
        }

        /// <summary>
        /// Waits up to three times 100 ms for the pid file to appear and returns silently if it
        /// never does; in that case printThreadInfo is not reached. The first usable pid becomes
        /// the sender's subprocess, and the search stops there.
        /// </summary>
        private void ScriptThread_Exited(object sender, EventArgs e)
        {
            FileInfo fi = new FileInfo(FilepathPIDs);

            log("Getting Subprocess PID");

            for (int tryN = 0; tryN < 3; tryN++)
            {
                if (fi.Exists)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(100);
                    fi.Refresh();
                }
            }

            if (!fi.Exists)
            {
                return;
            }

            string[] lines = QuaviBex.IO.ReadFileLines(FilepathPIDs);

            // Scans from the last line backwards, so later entries are tried first. Lines shorter
            // than 2 characters are skipped. The pid is the first field before a semicolon.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i];
                if (line.Length < 2)
                {
                    continue;
                }

                string[] parts = line.Split(';');
                if (int.TryParse(parts[0], out int pid))
                {
                    // getThreadByID matches both launched processes and their subprocesses, so a
                    // pid that is already attached anywhere is skipped.
                    if (getThreadByID(pid) != null)
                    {
                        log(string.Format("PID {0} was already in the render threads", pid));
                        continue;
                    }

                    Process newSubTh = null;

                    try
                    {
                        // Process.GetProcessById throws when no process has that id; such pids are
                        // logged and the scan moves on to the previous line.
                        newSubTh = Process.GetProcessById(pid);
                    }
                    catch (Exception)
                    {
                        log(string.Format("Couldn't find Subprocess with PID {0}", pid));
                        continue;
                    }
                    RenderProcess origTh = (RenderProcess)sender;
                    origTh.subProcess = newSubTh;
                    pidToRenderProcess.TryAdd(pid, origTh);

                    log(string.Format("Adding recreated Render Process for PID {0} (thread {1})", pid, origTh.threadNumber));

                    // The helper's exit goes to MainThread_Exited as the exit of its render thread.
                    newSubTh.Exited += (exited, args) => MainThread_Exited(origTh, args);
                    newSubTh.ErrorDataReceived += MainTh_ErrorDataReceived;
                    newSubTh.OutputDataReceived += MainTh_DataReceived;
                    // Events are enabled only after the handlers are attached, so the subprocess's
                    // exit reaches MainThread_Exited with the render process as sender.
                    newSubTh.EnableRaisingEvents = true;
                    break;
                }
            }

            printThreadInfo();
        }

        /// <summary>
        /// Builds a new main process with forceNext set and a swapNumber one higher than the
        /// current main. If Start fails and attempts remain, it retries on a new thread after 1 s
        /// and leaves the old main in place; the default allows 10 retries. When attemptsLeft is 0,
        /// the swap goes ahead whatever Start returned.
        /// </summary>
        public void swapMainThread(int attemptsLeft = 10)
        {
            log("Swapping Main Thread");

            // Reading index 0 of an empty list throws, so this needs at least one entry.
            RenderProcess MainTh = renderThreads[0];

            RenderProcess newTh = generateNewMainThread(true);

            newTh.swapNumber = MainTh.swapNumber + 1;
            if (!newTh.Start() && attemptsLeft > 0)
            {
                new Thread(delegate ()
                {
                    log("Could not start new main thread (did not swap). Trying again in one second.");
                    Thread.Sleep(1000);
                    swapMainThread(attemptsLeft - 1);
                }).Start();

                return;
            }

            if (renderThreads.Count > 0)
            {
                // The new main takes index 0, and the old one moves to index 1, where it stays as
                // a killed entry.
                renderThreads.Insert(0, newTh);
            }
            else
            {
                renderThreadsAdd(newTh);
            }

            // Raising the old main's number takes it off thread number 1, which MainThread_Exited
            // and countThreads treat as the main thread.
            MainTh.threadNumber++;

            killThread(MainTh);

        }

        /// <summary>
        /// Kills the newTh and oldTh fields, then every listed process through a copy of the list;
        /// the entries themselves stay in the list. Unless leaveEmpty is set, the former main is
        /// then passed to renderThreadsAdd again, which appends it and records it.
        /// </summary>
        internal void killAllThreads(bool leaveEmpty = false)
        {
            RenderProcess MainTh = getMainRenderThread();

            if (newTh != null) { killThread(newTh); }
            if (oldTh != null) { killThread(oldTh); }

            int numberOfThreads = renderThreads.Count;

            foreach (RenderProcess th in renderThreads.ToArray())
            {
                killThread(th);
            }

            if (!leaveEmpty && MainTh != null)
            {
                renderThreadsAdd(MainTh);
            }
        }

        /// <summary>
        /// Kills by index using the count taken at the start. The Count check skips indexes beyond
        /// the list if it has shrunk. The main is compared by reference and spared unless
        /// includeMainThread is set.
        /// </summary>
        internal void killRenderThreads(bool includeMainThread = false)
        {
            RenderProcess MainTh = getMainRenderThread();
            int numberOfThreads = renderThreads.Count;

            for (int i = 0; i < numberOfThreads; i++)
            {
                if (renderThreads.Count > i && (renderThreads[i] != MainTh || includeMainThread))
                {
                    killThread(renderThreads[i]);
                }
            }
        }

        /// <summary>
        /// Loads the saved process list. Unless includeThreadsLaunchedByThis is set, entries that
        /// match a process in this manager's list are dropped. Recorded processes flagged isAE are
        /// always killed; the others only when includeNonAEThreads is true. The record is saved
        /// afterwards. Any failure is logged as a whole rather than thrown.
        /// </summary>
        internal void killSavedThreads(bool includeThreadsLaunchedByThis = false, bool includeNonAEThreads = true)
        {
            try
            {
                List<SavedThread> executables = threadRecord.getFromFile();

                if (!includeThreadsLaunchedByThis)
                {
                    // Iterates backwards so RemoveAt does not shift entries that have not been
                    // checked yet.
                    for (int i = executables.Count - 1; i >= 0; i--)
                    {
                        if (getThreadByID(executables[i].id) != null)
                        {
                            executables.RemoveAt(i);
                        }
                    }
                }

                foreach (SavedThread ex in executables)
                {
                    if ((ex.isAE || includeNonAEThreads))
                    {
                        try
                        {
                            Logger.Add(string.Format("Killing {0} ({1})", ex.name, ex.id), nameof(RenderThreadManager));
                            RenderThreadManager.KillTask(ex.id);
                        }
                        catch (Exception)
                        {
                            threadRecord.add(ex);
                        }
                    }
                }

                threadRecord.save();
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, "Trying to Kill Saved Threads", true);
            }

        }

        internal void killAllRenderThreads(bool leaveEmpty = true)
        {
            RenderProcess MainTh = getMainRenderThread();

            if (newTh != null) { killThread(newTh); }
            if (oldTh != null) { killThread(oldTh); }

            int numberOfThreads = renderThreads.Count;

            foreach (RenderProcess th in renderThreads.ToArray())
            {
                killThread(th);
            }

            if (!leaveEmpty && MainTh != null)
            {
                renderThreadsAdd(MainTh);
            }
        }

        /// <summary>
        /// Kills the launched process and then its subprocess, each in its own try.
        /// InvalidOperationException, raised by Process when there is no process or it has already
        /// exited, is ignored; any other error is logged and the next step still runs.
        /// </summary>
        internal void killThread(RenderProcess th)
        {
            try
            {
                th.Kill();
                if (th.HasExited)
                {
                    log(string.Format("Killed Thread {0} - PID: {1}", th.threadNumber, th.Id));
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception e)
            {
                LogError(e, "Killing TH", true);
            }

            // The null-conditional lets a null th reach this point after the first block logged
            // the failure.
            if (th?.subProcess != null)
            {
                try
                {
                    th.subProcess.Kill();
                    if (th.subProcess.HasExited)
                    {
                        log(string.Format("Killed Thread {0} (subprocess) - PID: {1}", th.threadNumber, th.Id));
                    }
                }
                catch (InvalidOperationException) { }
                catch (Exception e)
                {
                    LogError(e, "Killing TH Subprocess", true);
                }
            }
        }

        internal void addSelfThreadToRecord()
        {
            try
            {
                threadRecord.addSelf();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Trying to add self process to record", true);
            }
        }

        /// <summary>
        /// Returns the first entry whose own pid or whose subprocess pid equals id, or null. It
        /// iterates a copy, so the list can change meanwhile.
        /// </summary>
        internal RenderProcess getThreadByID(int id)
        {

            foreach (RenderProcess p in renderThreads.ToArray())
            {
                if (p.Id == id)
                {
                    return p;
                }

                if (p.subProcess?.Id == id)
                {
                    return p;
                }
            }

            return null;
        }

        internal void setClosedCorrectly(int threadNum, bool closed = true)
        {
            // GetThreadByNumber prefers a live process, but falls back to an exited one with the
            // same number, so the flag may land on a dead entry.
            RenderProcess th = GetThreadByNumber(threadNum);

            if (th != null)
            {
                th.closedCorrectly = closed;
            }
        }

        internal void updateMemoryUsage(int threadNum, long memoryUsage)
        {
            // Like setClosedCorrectly, this can update an exited entry when no live one has that
            // number. totalMemoryUsage reads the value.
            RenderProcess th = GetThreadByNumber(threadNum);
            if (th != null)
            {
                th.adobeRamUsage = memoryUsage;
            }
        }
        /// <summary>
        /// Waits out the rest of the interval since the last addition; for example, 1500 ms after
        /// it, it sleeps 2500 ms. pendingToAdd counts callers waiting here, for the log. If the
        /// target is below the live count, it is raised to that count and written. On failure, one
        /// retry runs on a separate thread after 1 s.
        /// </summary>
        public void addThread()
        {
            try
            {
                double timeSinceLastAddition = (DateTime.Now - lastAddedThread).TotalMilliseconds;
                if (timeSinceLastAddition < MinMillisTimeBetweenThreadChecks)
                {
                    int waitTime = MinMillisTimeBetweenThreadChecks - (int)timeSinceLastAddition;
                    log(string.Format("Not enough time has passed since last thread was added. Waiting {0} millis.", waitTime));
                    pendingToAdd++;
                    Thread.Sleep(waitTime);
                    pendingToAdd--;
                }
                if (pendingToAdd < 0)
                {
                    //Shouldn't happen, but if it does happen...
                    pendingToAdd = 0;
                }
                // The timestamp is updated before the insert, so a failed insert still delays the
                // next addition.
                lastAddedThread = DateTime.Now;

                int active = getRunningThreadCount();

                log(string.Format("Adding thread. Current count: {0} (pending: {1})", active, pendingToAdd));

                if (targetThreads < active)
                {
                    targetThreads = active;
                    writeThFile();
                }

                // insertNewThread returns false when there is no main thread or the processor
                // limit is reached.
                if ((targetThreads >= active && !insertNewThread(-1)))
                {
                    Logger.Add("Couldn't add new thread. (trying again in 1 sec)");
                    try
                    {
                        new Thread(delegate ()
                        {

                            Thread.Sleep(1000);
                            try
                            {
                                insertNewThread(-1);
                            }
                            catch (Exception ex)
                            {
                                Logger.Add(ex, "Couldn't add new thread (reattempted)", true, false);
                            }

                        }).Start();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                Logger.Add(ex, "Adding new thread. (RenderThreadManager.AddThread())", true, true);
            }
        }
        /// <summary>
        /// Reuses the lowest number held only by exited entries, as long as it is below the highest
        /// live number; otherwise it returns the highest live number plus one. For example, with
        /// live #1 and #3 and exited #2, max is 3 and min unused is 2, so it returns 2. With live
        /// #1 and #2, min unused stays at the count 2, which is not below 2, so it returns 3.
        /// </summary>
        private int getNextThreadNumber()
        {
            int minUnusedThread = renderThreads.Count; //starting value of the next Unused Thread must be at least higher than anything running
            int maxUsedThread = 0;

            Dictionary<int, bool> dicUsedThreads = new Dictionary<int, bool>();

            for (int i = 0; i < renderThreads.Count; i++)
            {
                try
                {
                    // A number shared by several entries throws on the second Add and is caught.
                    // The number stays false until the next loop marks it used for any live entry.
                    dicUsedThreads.Add(renderThreads[i].threadNumber, false);
                }
                catch (Exception) { }
            }

            for (int i = 0; i < renderThreads.Count; i++)
            {
                try
                {
                    int num = renderThreads[i].threadNumber;
                    if (!renderThreads[i].HaveAllExited)
                    {
                        dicUsedThreads[num] = true;
                        if (num > maxUsedThread)
                        {
                            maxUsedThread = num;
                        }
                    }
                }
                catch (Exception) { }
            }

            for (int i = 0; i < renderThreads.Count; i++)
            {
                try
                {
                    int num = renderThreads[i].threadNumber;
                    if (!dicUsedThreads[num] && num < minUnusedThread)
                    {
                        minUnusedThread = num;
                    }
                }
                catch (Exception) { }
            }

            // With an empty list, both values stay 0 and the result is 1.
            int nextThreadValue = maxUsedThread + 1;
            if (minUnusedThread < maxUsedThread)
            {
                //If the minUnusedThread is lower than a thread in use it takes priority
                nextThreadValue = minUnusedThread;
            }

            Logger.Add(string.Format("Next Thread #:{0}   |   Max used:{1} Min Unused:{2}", nextThreadValue, maxUsedThread, minUnusedThread), Logger.print_debug_threads);
            return nextThreadValue;
        }

        private int pendingToAdd;

        /// <summary>
        /// position -1, or any position past the end, appends; other positions insert at that
        /// index. It returns true once the process is created and placed.
        /// </summary>
        private bool insertNewThread(int position)
        {
            int nextTh = getNextThreadNumber();

            // Needs a main thread and a target below ProcessorCount - 1. With 8 logical
            // processors, targets up to 6 may add a process and a target of 7 cannot. The check
            // uses the target before it is raised.
            if (getMainRenderThread() != null && (targetThreads) < Environment.ProcessorCount - 1)
            {
                log(string.Format("Adding target thread #{0}", nextTh));

                log("Creating subthread script. Thread: " + nextTh.ToString(), Logger.print_aeStartingThreadInfo);
                // The arguments match generateNewMainThread's call with thread number nextTh and
                // both forceNext and canRenderVideos false.
                RenderProcess newTh = RenderBoss.Jobs.currentJob.getNewRenderProcess(nextTh, false, false, false, false);
                newTh.Exited += new EventHandler(ScriptThread_Exited);
                newTh.ErrorDataReceived += MainTh_ErrorDataReceived;
                newTh.OutputDataReceived += MainTh_DataReceived;
                newTh.Start();

                if (position == -1 || position >= renderThreads.Count)
                {
                    renderThreadsAdd(newTh);
                }
                else
                {
                    renderThreads.Insert(position, newTh);
                }

                // Raises the target when more processes are running than targeted, then writes it,
                // so the file never advertises fewer than are running.
                int runningTh = getRunningThreadCount();
                if (runningTh > targetThreads) { targetThreads = runningTh; }
                writeThFile();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reached through the subprocess exit handler set in ScriptThread_Exited, with the owning
        /// render process as sender. It processes that thread's communication first. When the two
        /// live counts differ, it trusts getActiveThreads, which does not check started. The target
        /// drops by one at most per exit.
        /// </summary>
        internal void MainThread_Exited(object sender, EventArgs e)
        {
            RenderProcess origRenderTh = null;
            try
            {
                origRenderTh = (RenderProcess)sender;
            }
            catch (Exception ex)
            {
                SelfLogging.LogError(ex, "Casting Exit Thread sender to RenderProcess", true);
            }

            if (origRenderTh == null) { return; }

            RenderBoss.Jobs.monitor.processAEComms(origRenderTh.threadNumber);

            SelfLogging.Log(string.Format("Thread #{0} Exited | Closed Correctly: {1}", origRenderTh.threadNumber, origRenderTh.closedCorrectly));

            int runningCount = getRunningThreadCount();
            int proRunningCount = getActiveThreads().Count;
            if (runningCount != proRunningCount)
            {
                SelfLogging.Log(string.Format("getRunningThreadCount(...) = {0} is not equal to getActiveThreads().Count = {1}", runningCount, proRunningCount));
                runningCount = proRunningCount;
            }

            if (!origRenderTh.closedCorrectly)
            {
                RenderBoss.Jobs.takeActionForUnsafelyClosedThread(runningCount);
            }

            if (runningCount < targetThreads)
            {
                targetThreads--;
            }

            // The main thread (#1) is swapped while its swapNumber is below 3, if it had not
            // executed or did not close correctly. Either way this path returns, so the job is not
            // finished here even if nothing else runs.
            if (origRenderTh.threadNumber == 1 && origRenderTh.swapNumber < 3 && (!origRenderTh.aeExecuted || !origRenderTh.closedCorrectly))
            {
                RenderJob currentJob = RenderBoss.CurrentJob;

                if (currentJob != null && !currentJob.stoppedByUser)
                {
                    SelfLogging.Log(" Auto-Swapping main thread on exit");
                    swapMainThread();
                    return;
                }
                return;
            }

            // With nothing left running, the render is finished and the communication buffer
            // flushed; errors from the flush are ignored.
            if (runningCount == 0)
            {
                RenderBoss.Jobs.finishRender(false, nameof(MainThread_Exited), 768);
                try
                {
                    RenderBoss.Jobs.monitor.processAeCommBuffer();
                }
                catch (Exception) { }
            }
        }

        #region "Thread Controls"

        public void removeLastThread()
        {
            requestRemoveThread();
            // The notice is computed right after the request, before the worker has acted, so it
            // compares the new target with the current live count.
            RenderBoss.UI.showThreadNotice(RenderBoss.ThreadManager.getThreadNotice(), false);
        }

        private void MainTh_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null and whitespace-only lines are dropped; the rest are logged with the thread
            // number under the standard-output flag.
            if (e == null || e.Data == null)
            {
                return;
            }
            if (e.Data.Trim().Length == 0)
            {
                return;
            }

            RenderProcess origRenderTh = (RenderProcess)sender;
            log(string.Format("Thread {0}: {1}", origRenderTh.threadNumber, e.Data), Logger.print_Adobe_StdOut);
        }

        internal void MainTh_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Same filtering as MainTh_DataReceived, logged under the standard-error flag.
            if (e == null || e.Data == null)
            {
                return;
            }
            if (e.Data.Trim().Length == 0)
            {
                return;
            }

            RenderProcess origRenderTh = (RenderProcess)sender;
            log(string.Format("Thread {0}: {1}", origRenderTh.threadNumber, e.Data), Logger.print_Adobe_StdError);
        }


        #endregion

        #region "Utilities"
        /// <summary>
        /// Handles an exit like MainThread_Exited, but only processes communication, logs, and
        /// passes -1 to the unsafe-close action. It leaves the target, main-thread swapping and job
        /// completion alone.
        /// </summary>
        internal void SubThread_Exited(object sender, EventArgs e)
        {
            RenderProcess origRenderTh = (RenderProcess)sender;

            RenderBoss.Jobs.monitor.processAEComms(origRenderTh.threadNumber);

            SelfLogging.Log(string.Format("Thread {0} Exited | Closed Correctly: {1}", origRenderTh.threadNumber, origRenderTh.closedCorrectly));

            if (!origRenderTh.closedCorrectly)
            {
                RenderBoss.Jobs.takeActionForUnsafelyClosedThread(-1);
            }
        }

        internal void renderThreadsAdd(RenderProcess threadToAdd)
        {
            // The entry is listed before it is recorded, so a failure to record only logs and the
            // process still counts.
            renderThreads.Add(threadToAdd);

            try
            {
                threadRecord.add(threadToAdd);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, "Adding thread to record", true);
            }
        }

        internal int getRunningThreadCount()
        {
            int threadCount = 0;
            try
            {
                // countThreads(true, false) returns from its first pass with the number of started
                // processes that have not all exited. Any error yields 0.
                threadCount = countThreads(true, false);
            }
            catch (Exception ex)
            {
                SelfLogging.LogError(ex, "Counting Render Threads", true);
            }
            return threadCount;
        }

        /// <summary>
        /// Returns a live process with this number if one exists. Otherwise it returns the last
        /// exited entry with that number, or null. Entries whose state check throws are skipped.
        /// </summary>
        internal RenderProcess GetThreadByNumber(int thNum)
        {
            RenderProcess deadTh = null;

            List<RenderProcess> copyOfRenderThreads = new List<RenderProcess>();
            copyOfRenderThreads.AddRange(renderThreads);

            foreach (RenderProcess th in copyOfRenderThreads)
            {
                if (th.threadNumber == thNum)
                {
                    try
                    {
                        if (!th.HaveAllExited)
                        {
                            return th;
                        }

                        deadTh = th;
                    }
                    catch (Exception) { }
                }
            }

            return deadTh;
        }


        /// <summary>
        /// The first pass counts started, live processes and averages secsToExecute over live ones
        /// with aeExecuted. The (true, false) call returns right after it. The average only matters
        /// when some live processes have not executed; otherwise avgNumber is returned. The second
        /// pass then counts live processes, leaving out any not yet executed that are taking far
        /// longer than the average while the main has executed.
        /// </summary>
        internal int countThreads(bool includeRunning, bool includeExecuted)
        {
            int count = 0;
            int avgExeTime = 0;

            int runningTh = 0;
            bool mainAeStarted;
            string logmsg;
            int avgSum = 0;
            int avgNumber = 0;
            int consoleErrors = 0;
            Exception lastError = null;

            for (int i = 0; i < renderThreads.Count; i++)
            {
                try
                {
                    RenderProcess th = renderThreads[i];
                    if (th == null || !th.started) { continue; }
                    try
                    {
                        bool isActive = !th.HaveAllExited;
                        if (isActive)
                        {
                            runningTh++;
                        }

                        if (isActive && renderThreads[i].aeExecuted)
                        {
                            avgSum += renderThreads[i].secsToExecute;
                            avgNumber++;
                        }
                    }
                    catch (Exception exc) { consoleErrors++; lastError = exc; }
                }
                catch (Exception exc) { consoleErrors++; lastError = exc; }
            }

            if (consoleErrors > 0)
            {
                Logger.Add(lastError, string.Format("Count Threads counted {0} errors. Last Error: ", consoleErrors), true, true);
            }

            if (includeRunning && !includeExecuted)
            {
                return runningTh;
            }

            if (runningTh == avgNumber)
            {
                return avgNumber;
            }

            if (avgNumber != 0)
            {
                // Integer division: executions of 25 and 36 s give an average of 30.
                avgExeTime = avgSum / avgNumber;
            }

            mainAeStarted = false;
            for (int i = 0; i < renderThreads.Count; i++)
            {
                try
                {
                    if (renderThreads[i] != null)
                    {
                        bool isAlive = !renderThreads[i].HaveAllExited;
                        bool aeExecuted = renderThreads[i].aeExecuted;

                        // mainAeStarted is set during the same pass, so only entries after thread
                        // #1 in the list are checked against the average; the main normally sits
                        // at index 0.
                        if (isAlive && renderThreads[i].threadNumber == 1) { mainAeStarted = renderThreads[i].aeExecuted; }

                        bool countThis = false;
                        if (isAlive && includeRunning)
                        {
                            countThis = true;

                            if (!aeExecuted && avgExeTime > 0 && mainAeStarted)
                            {
                                double secsSinceLaunched = (DateTime.Now - renderThreads[i].StartTime).TotalSeconds;
                                // A process that has not executed after more than twice the
                                // average is left out of the count; with an average of 30 s, that
                                // means after 60 s.
                                if (secsSinceLaunched > avgExeTime * 2)
                                {
                                    countThis = false;
                                }
                                // The slow-process path starts once the elapsed time exceeds both
                                // the average times the running count and 120 s. With a 30 s
                                // average and 3 running, 90 s is not enough, so this starts after
                                // 120 s.
                                if (secsSinceLaunched > avgExeTime * runningTh && secsSinceLaunched > 120)
                                {
                                    RenderProcess sleepy = renderThreads[i];
                                    if (!sleepy.toBeKilledSoon)
                                    {
                                        new Thread(delegate ()
                                        {
                                            sleepy.toBeKilledSoon = true;
                                            log(string.Format("Thread {0} is asleep. Killing in 5 seconds (avg boot:{1} elapsed:{2})", sleepy.threadNumber, avgExeTime, secsSinceLaunched));
                                            Thread.Sleep(5000);

                                            if (sleepy == null)
                                            {
                                                log(string.Format("No need. Sleepy Thread {0} is null.", sleepy.threadNumber));
                                                return;
                                            }

                                            if (sleepy.aeExecuted)
                                            {
                                                log(string.Format("No need. Sleepy Thread {0} started executing.", sleepy.threadNumber));
                                                return;
                                            }

                                            if (sleepy.HaveAllExited)
                                            {
                                                log(string.Format("No need. Sleepy Thread {0} exited.", sleepy.threadNumber));
                                                return;
                                            }

                                            try
                                            {
                                                log(string.Format("Sleepy Thread {0} would have been killed (but didn't because it's set to log-only).", sleepy.threadNumber));

                                            }
                                            catch (Exception exc)
                                            {
                                                log(string.Format("Couldn't kill Sleepy Thread {0}...{1}", sleepy.threadNumber, exc.Message));
                                            }

                                        }).Start();

                                    }
                                }
                            }
                        }
                        else if (isAlive && aeExecuted && includeExecuted)
                        {
                            // This branch only applies when includeRunning is false, because live
                            // entries are otherwise taken by the branch above.
                            countThis = true;

                        }

                        log(string.Format("Thread {0} (#{1}) Alive:{2} Executed:{3}", i, renderThreads[i].threadNumber, isAlive, aeExecuted), Logger.print_debug_threads);


                        if (countThis)
                        {
                            count++;
                        }
                    }
                }
                catch (Exception)
                { }
            }
            logmsg = string.Format("Counted {0} threads {1}{2}(Total {3})", count, includeRunning ? "running " : "", includeExecuted ? "where AE Executed " : "", renderThreads.Count);

            // The summary is logged only when it differs from the previous one, which keeps
            // frequent polling from repeating it.
            if (logmsg != lastThreadNotification)
            {
                log(logmsg, Logger.print_debug_threads);
                lastThreadNotification = logmsg;
            }
            // Written to the console on every call that reaches this point, without deduplication.
            Console.WriteLine(string.Format("Running Threads {0}/{1}", count, renderThreads.Count));
            return count;
        }

        /// <summary>
        /// Logs one line per listed entry with its index, number, name or EXITED, and pid, plus its
        /// subprocess when set. A failure on one entry is logged and the rest still print.
        /// </summary>
        internal void printThreadInfo()
        {
            log(string.Format("---Threads--- ({0} active)", getRunningThreadCount()));

            try
            {
                foreach (RenderProcess th in renderThreads)
                {
                    try
                    {
                        string msg = string.Format("{0}. #{1}", renderThreads.IndexOf(th), th.threadNumber);

                        msg += string.Format(" {0} - Id: {1}", th.HasExited ? "EXITED" : th.ProcessName, th.Id);

                        if (th.subProcess != null)
                        {
                            msg += string.Format(" Subprocess: {0} - Id: {1}", th.subProcess.HasExited ? "EXITED" : th.subProcess.ProcessName, th.subProcess.Id);
                        }
                        log(msg);

                    }
                    catch (Exception ex)
                    {
                        LogError(ex, string.Format("Getting info for thread {0}", th.threadNumber), true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Printing Thread Info", true);
            }
        }

        public void writeThFile()
        {
            // A target of 0 or below is not written, so the file keeps its previous value.
            if (targetThreads > 0)
            {
                writeThreadNum(targetThreads);
            }
        }

        //Save number of threads that should be rendering
        public void writeThreadNum(int newTarget)
        {
            // Builds one line. With target 3, maxRqi 2, maxFrame 100, limit thread 1, no error and
            // 40 frames pending, it is "3;2;100;1;;40;". If the job had a thread close
            // incorrectly, the empty field becomes gpuError. Without both limits above 0, it is
            // just "3".
            string textlines = newTarget.ToString();

            string gpuError = string.Empty;
            RenderJob curjob = RenderBoss.Jobs.currentJob;
            if (curjob != null && curjob.threadClosedIncorrectly)
            {
                gpuError = "gpuError";
            }

            if (maxRqiToWrite > 0 && maxFrameToWrite > 0)
            {
                textlines += string.Format(";{0};{1};{2};{3};{4};", maxRqiToWrite, maxFrameToWrite, maxThreadToAffectByRqiLimit, gpuError, framesPending);
            }

            QuaviBex.IO.TryWriteLinesToFile(RenderBoss.FileWithThreadNum, new string[] { textlines });
        }

        internal RenderProcess getMainRenderThread()
        {
            // Returns index 0 whether or not that process is still alive, and null only for an
            // empty list.
            if (renderThreads.Count > 0) { return renderThreads[0]; }
            else { return null; }
        }
        #endregion

        #region "static"
        /// <summary>
        /// Null, exited, or a process whose state cannot be read all count as inactive.
        /// </summary>
        internal static bool IsProcessActive(Process p)
        {
            try
            {
                if (p != null && !p.HasExited)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        // Procedure to Kill the Task with the given process id
        internal static void KillTask(int id, bool throwErrors = false)
        {
            // GetProcessById throws ArgumentException when no process has that id. That case, like
            // other errors, is thrown only when throwErrors is true; otherwise the
            // ArgumentException is dropped silently and other errors are logged.
            try
            {
                Process process = Process.GetProcessById(id);

                if (process == null) //Process already gone
                {
                    return;
                }

                if (process.HasExited) { return; }

                process.Kill();

                // The success value is read right after Kill, so a process that is still shutting
                // down logs false.
                Log(string.Format("Tried to kill task {0}. Success: {1}", id, process.HasExited));
            }
            catch (ArgumentException exc)
            {
                if (throwErrors)
                {
                    throw exc;
                }
            }
            catch (Exception ex)
            {
                if (throwErrors)
                {
                    throw ex;
                }

                LogError(ex, string.Format("Killing Task with PID {0}", id), true);
            }
        }
        #endregion
    }
}
