/*
 * Keeps a lock-guarded queue of render jobs waiting to have their files removed, and decides on a
 * background thread whether and how to clean each one. Add filters jobs by their status's
 * nextCleanupTime and by file path. clean snapshots the queue, or takes an explicit job list, runs
 * CleanupItem on each job, drops the handled ones from the queue, refreshes machine status and
 * then sweeps the jobs folder for orphaned status files. Files and folders that fail to delete are
 * collected in undeletableFiles and undeletableDirs, and tryDeleteUndeletables retries them on its
 * own thread. The three busy flags show which background pass is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using QuaviBex;

namespace RenderBoss.Renders
{
    //helper class for managing render JOBS
    internal class JobFileCleaner : SelfLogging
    {
        /// <summary>
        /// Owning job manager; here it is used only to refresh machine status after a clean pass.
        /// </summary>
        private readonly JobManager manager;

        /// <summary>
        /// Jobs waiting for cleanup. Every access locks on this list itself, and it is assigned
        /// only in the constructor, so the lock target stays the same object.
        /// </summary>
        private List<RenderJob> pendingCleanQueue;

        /// <summary>
        /// Files that failed to delete during a job clean or an orphan sweep, kept so
        /// tryDeleteUndeletables can retry them; the name-based RemoveRender also drops entries by
        /// path prefix.
        /// </summary>
        internal List<FileInfo> undeletableFiles = new List<FileInfo>();
        /// <summary>
        /// Directories whose recursive delete failed while the job still reported its project file
        /// as existing; retried by tryDeleteUndeletables.
        /// </summary>
        internal List<DirectoryInfo> undeletableDirs = new List<DirectoryInfo>();
        public bool busyWithUndeletables;
        public bool busyWithOrphanFiles;
        public bool busyCleaning;
        /// <summary>
        /// True while any of the three background passes runs; each flag is set when its pass
        /// starts and cleared when it ends.
        /// </summary>
        public bool isBusy { get { return busyWithUndeletables || busyWithOrphanFiles || busyCleaning; } }

        /// <summary>
        /// Cleanup policies. clean casts the stored int setting straight to this enum, so the
        /// numbers must match the settings values. NoSelection means use the setting, and
        /// CleanupItem turns Auto into AlwaysDelete or a skip for each job.
        /// </summary>
        public enum Mode
        {
            NoSelection = -1,
            Auto = 0,
            AlwaysDelete = 1,
            KeepOnErrors = 2,
            /// <summary>
            /// Moves the job and project files into archive folders under the work folder instead
            /// of deleting them.
            /// </summary>
            ArchiveProjects = 3,
            /// <summary>
            /// Frames are checked but the job files are kept, and the job is still reported as
            /// handled.
            /// </summary>
            TempImagesOnly = 4,
            /// <summary>
            /// Skips the frame check and keeps every file.
            /// </summary>
            NeverDelete = 5
        }

        //CONSTRUCTORS
        public JobFileCleaner(JobManager manager)
        {
            this.manager = manager;

            pendingCleanQueue = new List<RenderJob>();
        }

        //METHODS
        public string[] getRenderNames()
        {
            // Names are built inside the lock so the count cannot change between sizing the array
            // and filling it.
            lock (pendingCleanQueue)
            {
                var names = new string[this.pendingCleanQueue.Count];

                for (int i = 0; i < this.pendingCleanQueue.Count; i++)
                {
                    names[i] = this.pendingCleanQueue[i].getName();
                }

                return names;
            }
        }

        public int Count()
        {
            lock (pendingCleanQueue) return this.pendingCleanQueue.Count;
        }

        public void Clear()
        {
            lock (pendingCleanQueue) this.pendingCleanQueue.Clear();
        }

        public bool Contains(RenderJob render) 
        {
            lock (pendingCleanQueue) return this.pendingCleanQueue.Contains(render);
        }

        /// <summary>
        /// Handle of the running clean pass. While it is non-null, clean returns at once; the pass
        /// sets it back to null before its orphan sweep or on an exception.
        /// </summary>
        Thread CleanupThread;

        /// <summary>
        /// Queues a job unless its nextCleanupTime is still in the future (force bypasses this) or
        /// a job with the same file path is already queued. Errors are logged, not thrown.
        /// </summary>
        public void Add(RenderJob renderJob, bool force = false)
        {
            if (renderJob == null)
            {
                return; 
            }

            try
            {
                //skip if it hasn't been 5 mins since it was added
                if (renderJob.currentStatus.nextCleanupTime.CompareTo(DateTime.Now) == 1 && !force)
                {
                    log("Skipping cleaning list for " + renderJob.getName() + " because it's not time yet. Next Cleanup: " + renderJob.currentStatus.nextCleanupTime.ToString());
                    return;
                }

                var myLoc = renderJob.filepath;
                lock (pendingCleanQueue)
                {
                    foreach (RenderJob pendingItem in pendingCleanQueue)
                    {
                        // Duplicates are found by case-insensitive path, not by object, so a
                        // second RenderJob instance for the same .jboss file is not queued twice.
                        if (myLoc.Equals(pendingItem.filepath, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }

                    log("Adding to cleaning list: " + IO.FilenameOnly(renderJob.filepath, false));

                    pendingCleanQueue.Add(renderJob);
                }
            }
            catch (Exception e)
            {
                LogError(e, "Adding " + renderJob?.getName() + " to render cleaner list");
            }
        }

        /// <summary>
        /// Deletes .machinestatus, .status and .rbneg files in the render jobs folder whose
        /// matching .jboss file no longer exists. Each extension is listed in its own try, so a
        /// failure for one extension does not stop the others.
        /// </summary>
        public void cleanOrphanFiles()
        {
            //if they don't have a jboss file, delete them
            var workDir = JobManager.GetRenderJobsDir();
            if (workDir == null)
            {
                return; 
            }
            if (!workDir.Exists)
            {
                return;
            }

            // Re-entry is refused only after the folder checks; the flag is reset at the end of
            // the method.
            if (busyWithOrphanFiles)
            {
                return;
            }
            busyWithOrphanFiles = true;

            var checkFor = new[] { ".machinestatus", ".status", ".rbneg" };
            var deleted = new List<FileInfo>();
            var undeletable = new List<FileInfo>();
            foreach (var ext in checkFor)
            {
                try
                {
                    var fileWildCards = "*" + ext;

                    //go through all .statuses/.rbneg and check for parent, if lost, delete
                    foreach (FileInfo fle in workDir.GetFiles(fileWildCards))
                    {
                        // For .status and .rbneg files the parent is the same path with the
                        // extension swapped, e.g. Job1.status becomes Job1.jboss.
                        var parent = fle.FullName.Replace(ext, ".jboss");

                        if (ext == ".machinestatus")
                        {
                            //cut out ".machinestatus" and remove .(machine)
                            var lastDot = fle.FullName.Replace(ext, "").LastIndexOf('.');
                            // If there is no dot, or only a leading one, there is no machine
                            // segment to cut, so the file is skipped.
                            if (lastDot <= 0)
                            {
                                continue;
                            }
                            parent = fle.FullName.Substring(0, lastDot) + ".jboss";
                        }

                        if (!File.Exists(parent))
                        {
                            try
                            {
                                fle.Delete();
                                deleted.Add(fle);
                            }
                            catch (Exception)
                            {
                                // The local list only feeds the log count. The shared
                                // undeletableFiles list is what tryDeleteUndeletables retries
                                // later.
                                undeletable.Add(fle);
                                if (!undeletableFiles.Contains(fle))
                                {
                                    undeletableFiles.Add(fle);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Add(e, "Trying to get files for extension " + ext);
                }
            }

            if (deleted.Count > 0 || undeletable.Count > 0)
            {
                log($"Cleaned {deleted.Count} orphan files ({undeletable.Count} undeletable)");
            }

            busyWithOrphanFiles = false;
        }

        /// <summary>
        /// Starts one background clean pass and returns immediately. A call made while a pass is
        /// running is ignored, including its onEnd. When jobs is null the current queue is cleaned;
        /// otherwise only the given jobs are cleaned. onEnd runs on the background thread and its
        /// return value is discarded.
        /// </summary>
        public void clean(RenderJob[] jobs = null, bool overrideAuto = false, bool forceDeleteAME = false, Mode cleanupPolicy = Mode.NoSelection, Func<string> onEnd = null)
        {
            if (cleanupPolicy == Mode.NoSelection)
            {
                // The stored setting is cast directly, so its numeric value must be one of the
                // Mode values.
                cleanupPolicy = (Mode)RenderBoss.Settings.cleanupPolicy;
            }

            if (CleanupThread != null)
            {
                return;
            }

            CleanupThread = new Thread(new ThreadStart(() =>
            {
                // The flag is set inside the new thread, so isBusy can still read false just after
                // clean returns.
                busyCleaning = true;
                try
                {
                    log("   Cleaning render files...");


                    var cleanedQueue = new List<RenderJob>();
                    var toClean = new List<RenderJob>();
                    if (jobs == null)
                    {
                        // Copying under the lock lets the slow file work, and the RemoveRender
                        // calls inside CleanupItem that change the queue, run without holding the
                        // lock or iterating the live list.
                        lock (pendingCleanQueue) toClean.AddRange(pendingCleanQueue);
                    }
                    else
                    {
                        toClean.AddRange(jobs);
                    }

                    if (toClean.Count > 0)
                    {
                        log($"   Cleaning Job Files ({toClean.Count} Jobs)");
                    }
                    foreach (var item in toClean)
                    {
                        try
                        {
                            // A false result means the job should be retried later, so it stays
                            // queued.
                            if (CleanupItem(item, cleanupPolicy, overrideAuto, forceDeleteAME))
                            {
                                cleanedQueue.Add(item);
                            }
                        }
                        catch (Exception e)
                        {
                            // Logging is wrapped too, so a failure in getName or the logger cannot
                            // end the whole pass.
                            try
                            {
                                LogError(e, "Cleaning up " + item.getName());
                            }
                            catch (Exception) { }
                        }
                    }
                    //only remove from the queue AFTER we iterate over it

                    foreach (var item in cleanedQueue)
                    {
                        // On the delete path, CleanupItem has already removed the job through
                        // RemoveRender. This removes jobs that kept their files (TempImagesOnly,
                        // NeverDelete, KeepOnErrors, ArchiveProjects); Remove simply returns false
                        // for jobs already gone.
                        lock (pendingCleanQueue) pendingCleanQueue.Remove(item);
                    }

                    // Machine status is refreshed after the queue has changed and before the
                    // orphan sweep.
                    manager.autoSetMachineStatus();


                    // The thread handle is cleared before the orphan scan, so a new clean() can
                    // start while orphan cleanup is still running. An exception clears it too, so
                    // later clean() calls still run.
                    CleanupThread = null;

                    cleanOrphanFiles();
                }
                catch (Exception e)
                {
                    CleanupThread = null;
                    Logger.Add(e, "Cleaning Files");
                }

                // onEnd runs whether or not the pass threw, and busyCleaning stays true until it
                // returns.
                if (onEnd != null)
                {
                    onEnd.Invoke();
                }
                busyCleaning = false;
            }));

            CleanupThread.Start();
        }

        // called if the user clicks the BUTTON
        public bool RemoveRender(RenderJob itemToRemove)
        {
            // Uses the configured minBeforeCleaningRenders as the number of minutes before Add
            // will accept the job again.
            return RemoveRender(itemToRemove, RenderBoss.Settings.minBeforeCleaningRenders);
        }

        // called if the user clicks the BUTTON
        public bool RemoveRender(RenderJob itemToRemove, int minutesBeforeCanReAdd)
        {
            // Moving nextCleanupTime forward makes Add refuse the job, and makes an Auto
            // CleanupItem skip it, until that time has passed.
            itemToRemove.currentStatus.nextCleanupTime = DateTime.Now.AddMinutes(minutesBeforeCanReAdd);
            lock (pendingCleanQueue) return pendingCleanQueue.Remove(itemToRemove);
        }

        /// <summary>
        /// Finds a queued job by name, drops remembered undeletable files under its path prefix,
        /// sets when it may be re-added, and removes it. Returns false when no queued job has that
        /// name.
        /// </summary>
        public bool RemoveRender(string name, DateTime minTimeToAddBack)
        {
            var foundit = FindRenderByName(name);
            if (foundit == null)
            {
                return false;
            }

            // Example: C:\jobs\Job1.jboss gives the prefix C:\jobs\Job1, which matches Job1.status
            // and Job1.PC7.machinestatus.
            var privatename = foundit.filepath.Replace(".jboss", "");
            undeletableFiles.RemoveAll(undel => undel.FullName.StartsWith(privatename, StringComparison.OrdinalIgnoreCase));

            foundit.currentStatus.nextCleanupTime = minTimeToAddBack;
            lock (pendingCleanQueue) return pendingCleanQueue.Remove(foundit);
        }

        /// <summary>
        /// Linear, case-insensitive search under the lock; returns the first match, or null.
        /// </summary>
        public RenderJob FindRenderByName(string name)
        {
            lock (pendingCleanQueue)
            foreach (RenderJob job in pendingCleanQueue)
            {
                if (job.getName().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return job;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes a job's files right away on the calling thread. AlwaysDelete with both override
        /// flags skips the Auto timing checks and the AME hold; the result is ignored.
        /// </summary>
        public void ForceCleanup(RenderJob item)
        {
            CleanupItem(item, Mode.AlwaysDelete, true, true);
        }

        /// <summary>
        /// Retries every remembered file and directory once on a new thread, then drops the entries
        /// that no longer exist. The busy flag, set inside that thread, stops overlapping passes.
        /// </summary>
        internal void tryDeleteUndeletables()
        {
            if (busyWithUndeletables)
            {
                return;
            }

            // No thread is started when both lists are empty.
            if (undeletableDirs.Count > 0 || undeletableFiles.Count > 0)
            {
                new Thread(new ThreadStart(() =>
                {
                    log($"   Trying to clear previously undeletables ({undeletableDirs.Count} Dirs {undeletableFiles.Count} Files)");
                    busyWithUndeletables = true;
                    try
                    {
                        foreach (var undel in undeletableFiles)
                        {
                            IO.TryDeleteFile(undel, 1);
                        }

                        foreach (var undel in undeletableDirs)
                        {
                            IO.TryDeleteDir(undel, 1);
                        }
                    }
                    catch (Exception ) { }

                    // An exception during the retries skips the rest of them but still lets this
                    // pruning run.
                    try
                    {
                        // Walking from the end keeps RemoveAt from shifting entries that have not
                        // been checked yet.
                        for (int ii = undeletableFiles.Count - 1; ii >= 0; ii--)
                        {
                            if (!undeletableFiles[ii].Exists)
                            {
                                undeletableFiles.RemoveAt(ii);
                            }
                        }
                        for (int ii = undeletableDirs.Count - 1; ii >= 0; ii--)
                        {
                            if (!undeletableDirs[ii].Exists)
                            {
                                undeletableDirs.RemoveAt(ii);
                            }
                        }
                    }
                    catch (Exception ) { }

                    busyWithUndeletables = false;
                })).Start();
            }
        }

        // returns FALSE if retry is needed
        private bool CleanupItem(RenderJob item, Mode optionSelected, bool overrideAuto, bool forceDeleteAME)
        {
            // Default Auto age limit in minutes, used for statuses other than Success, Error and
            // Stopped that have a finish time.
            var before_threshold = 30;
            // 180 minutes; once a job has been finished this long, the AME hold below no longer
            // applies.
            var forceDeletealmostAlways = 60 * 3; //it could conflict with other machines, don't delete too fast. 

            TimeSpan totalSpanSinceFinished = (DateTime.Now - item.getTimeFinished());
            var totalMinsSince = (int)totalSpanSinceFinished.TotalMinutes;

            // With no finish time, the age is counted from when the job was added and then halved.
            // For example, a job added 100 minutes ago counts as 50, so an unfinished job needs
            // twice as long to reach each threshold.
            if (item.getTimeFinished() == DateTime.MinValue)
            {
                totalSpanSinceFinished = (DateTime.Now - item.getTimeAdded());
                totalMinsSince = (int)totalSpanSinceFinished.TotalMinutes / 2;
            }

            if (optionSelected == Mode.Auto && !overrideAuto)
            {
                LogDebug($"Considering Cleanup of {item.getName()}: ({item.currentStatus.status}) Min Since Finished: {totalMinsSince}");
                // Pending jobs are not auto-cleaned, whatever their age.
                if (item.currentStatus.status == "Pending")
                {
                    return false;
                }

                var cleanTime = item.currentStatus.nextCleanupTime;
                if (cleanTime.CompareTo(DateTime.Now) == 1)
                {
                    return false;
                }

                // Thresholds: Success 15 minutes, Error or Stopped 720 (12 hours), otherwise 30. A
                // Success job finished 20 minutes ago passes; an Error job finished 20 minutes ago
                // waits.
                if (item.currentStatus.status == "Success")
                {
                    before_threshold = 15;
                }
                else if (item.currentStatus.status == "Error" || item.currentStatus.status == "Stopped")
                {
                    before_threshold = 720;
                }
                else if (item.getTimeFinished() == DateTime.MinValue)
                {
                    log("Skipped item " + item.getName() + " (" + item.currentStatus.status + ") - because Date Finished is not recorded.");
                    return false;
                }

                if (totalMinsSince < before_threshold)
                {
                    return false;
                }

                // From here on, Auto behaves the same as AlwaysDelete.
                optionSelected = Mode.AlwaysDelete;
                log($"Auto Cleaning {IO.FilenameOnly(item.filepath, false)}. Minutes since finished: {totalMinsSince} / {before_threshold}");
            }


            // Archive starts with normalCleanup false, so nothing is deleted after its moves.
            bool normalCleanup = optionSelected != Mode.ArchiveProjects;
            var otherDirsToDelete = new List<DirectoryInfo>();
            var filesExistOnDisk = false;
            var filesExistOnDiskAME = false;
            bool AMEFinishedFor_AEP = false;
            try
            {
                // The sanitised name is used as a GetDirectories search pattern, where '?' matches
                // any single character. This finds a '<project file name> Logs' folder next to the
                // project file.
                var searchFor = TextTools.ReplaceNonAlphanumericAndSymbols((new FileInfo(item.bossInfoLocal.aepFilepath)).Name, "?") + " Logs";
                foreach (var dir in new FileInfo(item.bossInfoLocal.aepFilepath).Directory.GetDirectories(searchFor, SearchOption.TopDirectoryOnly))
                {
                    otherDirsToDelete.Add(dir);
                    filesExistOnDisk = true;
                }

                // The AME folder is matched by the job's name rather than by the project file's
                // name.
                searchFor = TextTools.ReplaceNonAlphanumericAndSymbols(item.getName(), "?") + "_AME";
                foreach (var dir in new FileInfo(item.bossInfoLocal.aepFilepath).Directory.GetDirectories(searchFor, SearchOption.TopDirectoryOnly))
                {
                    otherDirsToDelete.Add(dir);
                    filesExistOnDiskAME = true;
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (ArgumentException)
            {
            }
            // IO and argument errors in the folder searches above are swallowed, so the job
            // continues with whatever folders were found before the error.
            AMEFinishedFor_AEP = AdobeTools.WasRenderFileRenderedInAME(item);


            log($"Force AME Deletion:{forceDeleteAME} AME Finished:{AMEFinishedFor_AEP} Min Since Finished:{totalMinsSince} AELogFolderExists:{filesExistOnDisk} AMELogFolderExists:{filesExistOnDiskAME} finalRenderAction:{item.bossInfoLocal.finalVideoProcessing}");
            // A job is held back only when AME has not finished, neither force nor copied-out
            // frames apply, it finished less than 180 minutes ago, an AE log folder exists and
            // finalVideoProcessing is above zero. For example, 60 minutes after finishing it is
            // skipped; at 200 minutes it proceeds.
            if (!AMEFinishedFor_AEP && !forceDeleteAME && !item.framesWereCopiedOut && totalMinsSince < forceDeletealmostAlways)
            {
                if ((filesExistOnDisk && item.bossInfoLocal.finalVideoProcessing > 0))
                {
                    log("Skipping cleanup of '" + item.getName() + "' because it looks like AME was not launched.");
                    return false;
                }
            }

            //get the status of the file, are all the frames there?
            if (optionSelected != Mode.NeverDelete)
            {
                //get the status of the file, are all the frames there?
                item.checkAllFrames(true);
            }

            // Archive moves the files first; because normalCleanup is already false, only the
            // unhide branch follows.
            if (optionSelected == Mode.ArchiveProjects)
            {
                Archive(item);
            }
            else if (optionSelected == Mode.TempImagesOnly)
            {
                //we need to pretend we cleaned up the renderjob (but don't actually)
                //this keeps it in the render list when we refresh the window
                normalCleanup = false;
            }
            else if (optionSelected == Mode.KeepOnErrors && item.currentStatus.status == "Error")
            {
                normalCleanup = false;
            }
            else if (optionSelected == Mode.NeverDelete)
            {
                normalCleanup = false;
            }

            //if the JOB APPROVES continue with cleaning
            if (normalCleanup)
            {
                //remove the files we know about in the JOB
                var toDelete = new List<FileInfo>()
                {
                    item.file,
                    new FileInfo(item.bossInfoLocal.aepFilepath),
                    item.statusFile,
                    item.statusFileAllMachines
                };

                // Besides the known files, the job folder is searched for siblings named after the
                // .jboss file. Job1.jboss yields the patterns Job1*.machinestatus, Job1*.status,
                // Job1.rbneg and Job1*.outputResults.
                var jobFile = new FileInfo(item.filepath);
                var parentDir = jobFile.Directory;
                if (parentDir.Exists)
                {
                    toDelete.AddRange(parentDir.GetFiles(jobFile.Name.Replace(".jboss", "*.machinestatus"), SearchOption.TopDirectoryOnly));
                    toDelete.AddRange(parentDir.GetFiles(jobFile.Name.Replace(".jboss", "*.status"), SearchOption.TopDirectoryOnly));
                    toDelete.AddRange(parentDir.GetFiles(jobFile.Name.Replace(".jboss", ".rbneg"), SearchOption.TopDirectoryOnly));
                    toDelete.AddRange(parentDir.GetFiles(jobFile.Name.Replace(".jboss", "*.outputResults"), SearchOption.TopDirectoryOnly));
                }

                log("Cleaning up render files (" + item.filepath + " and " + item.bossInfoLocal.aepFilepath + ")");

                foreach (var fileToCleanup in toDelete)
                {
                    // Null entries in the list are skipped.
                    if (fileToCleanup != null)
                    {
                        try
                        {
                            fileToCleanup.Delete();    
                        }
                        catch (Exception )
                        {
                            if (!undeletableFiles.Contains(fileToCleanup))
                            {
                                undeletableFiles.Add(fileToCleanup);
                            }
                        }
                    }
                }

                foreach (var dirToCleanup in otherDirsToDelete)
                {
                    try
                    {
                        dirToCleanup.Delete(true);
                    }
                    catch (Exception )
                    {
                        // A folder that fails to delete is remembered only while the job still
                        // reports its project file as existing.
                        if (item.aepFileExists)
                        {
                            undeletableDirs.Add(dirToCleanup);
                        }
                    }
                }
                // Besides dequeuing, this pushes nextCleanupTime forward by
                // minBeforeCleaningRenders, so a later Add of the same job waits that long.
                RemoveRender(item);
                // The counts cover the whole shared undeletable list, including files left over
                // from earlier jobs.
                if (undeletableFiles.Count == 1)
                {
                    log($"    Couldn't delete file {undeletableFiles[0]}");
                }
                else if (undeletableFiles.Count > 1)
                {
                    log($"    Couldn't delete {undeletableFiles.Count} files");
                }
            }
            else
            {
                //ensure visibility of the GPU project directories
                if (File.Exists(item.bossInfoLocal.aepFilepath))
                {
                    try
                    {
                        // When files are kept, the project file and the found log and AME folders
                        // are made visible instead. Unhide failures are logged only while the job
                        // still reports its project file as existing.
                        IO.UnhideFile(item.bossInfoLocal.aepFilepath);
                    }
                    catch (IOException uhe)
                    {
                        if (item.aepFileExists)
                        {
                            log("Couldn't unhide " + item.bossInfoLocal.aepFilepath + "  " + uhe.Message);
                        }
                    }
                }

                foreach (var dir in otherDirsToDelete)
                {
                    if (dir.Exists)
                    {
                        try
                        {
                            IO.SetDirHideState(dir, false);
                        }
                        catch (IOException uhe)
                        {
                            if (item.aepFileExists)
                            {
                                log("Couldn't unhide dir " + dir + "  " + uhe.Message);
                            }
                        }
                    }
                }
            }

            //we automatically try to clean it once
            item.cleanupPending = false;

            // Every path that reaches this point counts as handled, whether files were deleted,
            // archived or kept, so clean removes the job from the queue.
            return true;
        }

        /// <summary>
        /// Moves the .jboss and project files into 'Finished Boss Files' and 'Finished After
        /// Effects Files' under the work folder, and moves the project's Logs folder beside the
        /// archived project file. Each step logs its own failure and carries on.
        /// </summary>
        private void Archive(RenderJob renderToArchive)
        {
            //KEEP Project File, Logs + Errors


            var aepLogDir = new DirectoryInfo(IO.NormalizeDir(renderToArchive.bossInfoLocal.aepFilepath + " Logs", '|'));
            var bossFilesArchiveDir = IO.NormalizeDir(IO.NormalizeDir(RenderBoss.Settings.workfolder, '|') + "Finished Boss Files", '|');
            var aeFilesArchiveDir = IO.NormalizeDir(IO.NormalizeDir(RenderBoss.Settings.workfolder, '|') + "Finished After Effects Files", '|');
            Directory.CreateDirectory(bossFilesArchiveDir);
            Directory.CreateDirectory(aeFilesArchiveDir);

            var archivedJobFile = bossFilesArchiveDir + renderToArchive.getFilename(true, false);
            // The archived project file takes the job's file name with .jboss swapped for .aep,
            // e.g. Job1.jboss becomes Job1.aep, whatever the project file was called.
            var archivedAepFile = aeFilesArchiveDir + renderToArchive.getFilename(true, false).Replace(".jboss", ".aep");
            var toMoveDir = archivedAepFile + " Logs";

            try
            {
                // Earlier archived copies are deleted first, because File.Move throws when the
                // destination already exists.
                File.Delete(archivedJobFile);
            }
            catch (Exception e)
            {
                LogError(e, "Deleting " + archivedJobFile);
            }

            try
            {
                File.Delete(archivedAepFile);
            }
            catch (Exception e)
            {
                LogError(e, "Deleting " + archivedAepFile);
            }

            try
            {
                File.Move(renderToArchive.filepath, archivedJobFile);
            }
            catch (Exception e)
            {
                LogError(e, "Trying to move " + renderToArchive.filepath + " -> " + archivedJobFile);
            }

            try
            {
                File.Move(renderToArchive.bossInfoLocal.aepFilepath, archivedAepFile);
            }
            catch (Exception e)
            {
                LogError(e, "Trying to move " + renderToArchive.bossInfoLocal.aepFilepath + " -> " + archivedAepFile);
            }

            try
            {
                aepLogDir.MoveTo(toMoveDir);
            }
            catch (Exception e)
            {
                LogError(e, "Trying to move dir " + aepLogDir + " -> " + toMoveDir);
                // If the Logs folder cannot be moved, it is deleted; if it still exists after
                // that, it is unhidden so it stays visible.
                try
                {
                    aepLogDir.Delete(true);
                }
                catch (Exception e2)
                {
                    LogError(e2, "Couldn't delete either ");
                }
                if (aepLogDir.Exists)
                {
                    try
                    {
                        IO.SetDirHideState(aepLogDir, false, true);
                    }
                    catch (Exception e3)
                    {
                        LogError(e3, "Couldn't unhide either");
                    }
                }
            }
        }
    }
}
