/*
 * Keeps the in-memory queue of render jobs that mirrors the *.jboss files in the render jobs
 * folder, with two lookup dictionaries keyed by job file path and by lowercased job name.
 * updateStatusFromFiles scans that folder and adds jobs for new files. It also decides for each
 * job whether the job file cleaner should hold it, drops Pending or Skipped jobs whose files are
 * gone, and re-sorts the queue by file date. tryUpdateStatusFromFiles wraps that scan with retries
 * and a re-entry guard. Other methods find jobs by name or path, pick the next Pending job to
 * render, set statuses in bulk, and turn the queue into sorted table rows for the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace RenderBoss.Renders
{
    public class RenderJobQueue : SelfLogging
    {
        /// <summary>
        /// Index from the job file's full path to its job, filled only when updateStatusFromFiles
        /// adds a new job; searchJobByFilepath looks up the lowercased path here before falling
        /// back to scanning the list.
        /// </summary>
        internal Dictionary<string, RenderJob> renderJobsByFilepath { get; set; } = new Dictionary<string, RenderJob>();
        /// <summary>
        /// Index from lowercased job name to job; a job whose name is blank is never put here, and
        /// searchJobByName scans the list when a lookup misses.
        /// </summary>
        internal Dictionary<string, RenderJob> renderJobsByName { get; set; } = new Dictionary<string, RenderJob>();

        /// <summary>
        /// The queue itself, in the order sort last left it; Remove, clear, replaceRender and the
        /// cleanup passes change only this list, not the two indexes.
        /// </summary>
        internal readonly List<RenderJob> renderJobs = new List<RenderJob>();
        private readonly JobManager manager;
        /// <summary>
        /// Checksum of the job files from the last updateStatusFromFiles pass;
        /// tryUpdateStatusFromFiles empties it after a failed pass so the retry is not skipped as
        /// unchanged.
        /// </summary>
        private string BossFilesChecksum = "";
        /// <summary>
        /// Set for the duration of tryUpdateStatusFromFiles; a call made while it is set returns at
        /// once without scanning.
        /// </summary>
        private bool updatingFromFiles = false;
        public RenderJobQueue(JobManager manager)
        {
            this.manager = manager;           
        }

        /// <summary>
        /// Bubble sort by fileDateTime, oldest first: each of Count passes swaps neighbours that
        /// are out of order, so n jobs cost about n² comparisons. Example: dates 3,1,2 become 1,3,2
        /// and then 1,2,3 in the first pass. A pair whose comparison throws is left in place and
        /// the pass goes on.
        /// </summary>
        public void sort()
        {
            for (int j = 0; j < renderJobs.Count; j++)
            {
                for (int i = 0; i < renderJobs.Count - 1; i++)
                {
                    try
                    {
                        if (renderJobs[i].fileDateTime > renderJobs[i + 1].fileDateTime)
                        {
                            RenderJob temp = renderJobs[i + 1];
                            renderJobs[i + 1] = renderJobs[i];
                            renderJobs[i] = temp;
                        }
                    }
                    catch (Exception e) { }
                }
            }
        }
        /// <summary>
        /// Writes each job's current status to file, skipping null jobs and jobs that have no
        /// status yet.
        /// </summary>
        internal void writeAllStatusFiles()
        {
            foreach (var rfFile in renderJobs)
            {
                if (rfFile == null || rfFile.currentStatus == null)
                    continue;
                rfFile.currentStatus.write();
            }
        }
        internal void updateAllStatusInOtherMachines() { foreach (var item in renderJobs) item.updateStatusFromAllMachines(); }
        /// <summary>
        /// Returns a sorted copy, leaving originalList untouched. valueToSortFor picks the key: 1
        /// status text, 2 source machine, 3 time added, 4 time started, 5 time finished, any other
        /// value the job name; strings compare ordinally. Like sort, it repeats Count passes over
        /// adjacent pairs.
        /// </summary>
        internal List<RenderJob> getSortedJobs(List<RenderJob> originalList, int valueToSortFor, bool ascendent)
        {
            List<RenderJob> sortedList = new List<RenderJob>();
            sortedList.AddRange(originalList);

            for (int j = 0; j < sortedList.Count; j++)
            {
                for (int i = 0; i < sortedList.Count - 1; i++)
                {

                    RenderJob rj1_ = sortedList[i];
                    RenderJob rj2_ = sortedList[i + 1];
                    // For descending order the pair is read in reverse, so the same less-than test
                    // below applies in the other direction.
                    if (!ascendent)
                    {
                        rj1_ = sortedList[i + 1];
                        rj2_ = sortedList[i];
                    }
                    Stopwatch sw = Stopwatch.StartNew();
                    int result = 0;
                    switch (valueToSortFor)
                    {
                        case 1: //Status

                            string rjstring1 = rj1_.getStatusForUI();
                            string rjstring2 = rj2_.getStatusForUI();
                            result = string.Compare(rjstring1, rjstring2, StringComparison.Ordinal);
                            break;

                        case 2: //Machine
                            string rjm1 = rj1_.bossInfoLocal.sourceMachine;
                            string rjm2 = rj2_.bossInfoLocal.sourceMachine;
                            result = string.Compare(rjm1, rjm2, StringComparison.Ordinal);
                            break;
                        case 3: //Date added
                            var added1 = rj1_.getTimeAdded();
                            var added2 = rj2_.getTimeAdded();
                            result = added1.CompareTo(added2);
                            break;
                        case 4: //Date started
                            var started1 = rj1_.getTimeStarted();
                            var started2 = rj2_.getTimeStarted();
                            result = started1.CompareTo(started2);
                            break;
                        case 5: //Date ended
                            {
                                var finished1 = rj1_.getTimeFinished();
                                var finished2 = rj2_.getTimeFinished();
                                result = finished1.CompareTo(finished2);
                            }
                            break;
                        default:
                            string rjn1 = rj1_.getName();
                            string rjn2 = rj2_.getName();
                            result = string.Compare(rjn1, rjn2, StringComparison.Ordinal);
                            break;
                    }
                    // The job at i+1 moves to index i when the pair tests less-than, so with
                    // ascendent true the returned list runs largest first and with false smallest
                    // first. Example, names B,A ascending: Compare(B, A) > 0, nothing moves and
                    // the list stays B,A. getSortedListRows reverses this again.
                    if (result < 0)
                    {
                        RenderJob rj2 = rj2_;
                        if (!ascendent) rj2 = rj1_;
                        sortedList.Remove(rj2);
                        sortedList.Insert(i, rj2);
                    }
                }
            }
            return sortedList;
        }
        /// <summary>
        /// Builds one table row per job: pretty name, status text, source machine, then added,
        /// started and finished times, and a back colour chosen from the status. A job that throws
        /// while its row is built is logged and left out; a failing status read only blanks that
        /// one cell.
        /// </summary>
        internal List<global::RenderBoss.Tables.Row> getSortedListRows(int columnToSort, bool ascendent, bool updateFromFiles)
        {
            List<global::RenderBoss.Tables.Row> rows = new List<global::RenderBoss.Tables.Row>();
            Stopwatch sw = Stopwatch.StartNew();
            List<RenderJob> sortedJobs = getSortedJobs(this.renderJobs, columnToSort, ascendent);
            Logger.Add(string.Format("Sorted RFs in {0} millis ", sw.ElapsedMilliseconds), Logger.print_debug_renderJobStatus);
            sw.Reset();
            for (int i = 0; i < sortedJobs.Count; i++)
            {
                try
                {
                    RenderJob rj = sortedJobs[i];
                    global::RenderBoss.Tables.Row row = new global::RenderBoss.Tables.Row(rj);
                    // With updateFromFiles set, each job refreshes its status from all machines
                    // before its cells are filled, so the row shows the refreshed values.
                    if (updateFromFiles)
                    {
                       rj.updateStatusFromAllMachines();
                    }
                    row.Add(rj.getPrettyName());
                    try
                    {
                        string status = rj.getStatusForUI();
                        row.Add(status);
                    }
                    catch (Exception e)
                    {
                        row.Add("");
                        Logger.Add(e, "Getting status for RenderJobQueue rows", true, false);
                    }
                    row.Add(rj.bossInfoLocal.sourceMachine);
                    row.Add(rj.getTimeAdded().ToShortDateString() + " " + rj.getTimeAdded().ToShortTimeString());

                    // DateTime.CompareTo returns 1 only when the start is strictly after the added
                    // time, so a start equal to or before it shows as an empty cell; the finished
                    // column applies the same rule against the start.
                    if (rj.getTimeStarted().CompareTo(rj.getTimeAdded()) == 1)
                        row.Add(rj.getTimeStarted().ToShortDateString() + " " + rj.getTimeStarted().ToShortTimeString());
                    else
                        row.Add("");

                    if (rj.getTimeFinished().CompareTo(rj.getTimeStarted()) == 1)
                        row.Add(rj.getTimeFinished().ToShortDateString() + " " + rj.getTimeFinished().ToShortTimeString());
                    else
                        row.Add("");

                    // The colour follows the exact status string; any other value, including one
                    // in different case, gets Transparent.
                    if (rj.currentStatus.status == "Error")
                        row.BackColor = RenderJob.COLOR_Error;
                    else if (rj.currentStatus.status == "Stopped")
                        row.BackColor = RenderJob.COLOR_Stopped;
                    else if (rj.currentStatus.status == "Warning")
                        row.BackColor = RenderJob.COLOR_Warning;
                    else if (rj.currentStatus.status == "Skipped")
                        row.BackColor = RenderJob.COLOR_Skipped;
                    else if (rj.currentStatus.status == "Pending")
                        row.BackColor = RenderJob.COLOR_Pending;
                    else if (rj.currentStatus.status == "Success")
                        row.BackColor = RenderJob.COLOR_Success;
                    else if (rj.currentStatus.status == "Rendering")
                        row.BackColor = RenderJob.COLOR_Rendering;
                    else
                        row.BackColor = Color.Transparent;

                    // Inserting each row at the front reverses getSortedJobs' order, so the rows
                    // finish in the order the ascendent flag asks for: B,A from the example above
                    // becomes A,B.
                    rows.Insert(0, row);
                }
                catch (Exception e) { LogError(e, "Sorting render job list rows"); }
            }
            Logger.Add(string.Format("Created rows in {0} millis ", sw.ElapsedMilliseconds), Logger.print_debug_renderJobStatus);
            return rows;
        }

        /// <summary>
        /// Applies one status to each given job; removeTargetMachine first clears the job's target
        /// machine. timeLastStatusChanged is then set to 10 ms after now.
        /// </summary>
        internal void setRenderStatus(RenderJob[] selectedRenders, string status, bool affectAllMachines, bool removeTargetMachine)
        {
            foreach (var rf in selectedRenders)
            {
                if (removeTargetMachine) 
                    rf.bossInfoLocal.targetMachine = "";
                rf.setStatus(status, null, false, affectAllMachines);
                rf.timeLastStatusChanged = DateTime.Now.AddMilliseconds(10);
            }
        }
        /// <summary>
        /// Path-based form: paths with no matching job are dropped by the search, and the target
        /// machine is always kept.
        /// </summary>
        internal void setRenderStatus(string[] selectedRenders, string status, bool affectAllMachines)
        {
            RenderJob[] toModify = searchJobByFilepath(selectedRenders);
            setRenderStatus(toModify, status, affectAllMachines, false);
        }
        /// <summary>
        /// Looks up each name and returns only the jobs found, in input order; unknown names are
        /// dropped rather than returned as null.
        /// </summary>
        public RenderJob[] searchJobsByName(string[] names)
        {
            List<RenderJob> found = new List<RenderJob>();
            foreach(var name in names)
            {
                var rj = searchJobByName(name);
                if (rj != null)
                    found.Add(rj);
            }
            return found.ToArray();
        }
        /// <summary>
        /// Tries the name index with the lowercased name; on a miss it tries the name as given with
        /// _BossTMP_ appended, then scans the list for a name equal ignoring case. Any other lookup
        /// error is logged and also falls through to the scan. Returns null when nothing matches.
        /// </summary>
        public RenderJob searchJobByName(string name)
        {
            try
            {
                RenderJob renderjob=renderJobsByName[name.ToLower()];
                if (renderjob != null)
                {
                    return renderjob;
                }
            }
            catch (KeyNotFoundException)
            {
                try
                {
                    string newname = name + "_BossTMP_";
                    RenderJob renderjob = renderJobsByName[newname];
                    if (renderjob != null)
                        return renderjob;
                }
                catch (KeyNotFoundException) { }
            }
            catch (Exception e)
            {
                Logger.Add(e, "Searching by name '" + name + "'", true, true);
            }
            // Reached after an index miss or a logged error; compares against each job's current
            // getName value, so a job missing from the index can still be found.
            foreach (RenderJob renderJob in renderJobs)
            {
                if (name.Equals(renderJob.getName(), StringComparison.OrdinalIgnoreCase))
                {
                    return renderJob;
                }
            }
            return null;
        }
        /// <summary>
        /// Looks up the lowercased path in the index, then scans the list for a job whose path
        /// equals the trimmed argument ignoring case; returns null when nothing matches.
        /// </summary>
        public RenderJob searchJobByFilepath(string filepath)
        {
            try
            {
                RenderJob renderjob=renderJobsByFilepath[filepath.ToLower()];
                if (renderjob != null)
                {
                    return renderjob;
                }
            }
            catch (KeyNotFoundException)
            {}
            catch (Exception e)
            {
                Logger.Add(e, "Searching by filepath " + filepath, true, true);
            }
            foreach (RenderJob renderJob in renderJobs)
            {
                if(filepath.Trim().Equals(renderJob.filepath, StringComparison.OrdinalIgnoreCase))
                {
                    return renderJob;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns only the jobs found, in input order; paths with no job are dropped.
        /// </summary>
        public RenderJob[] searchJobByFilepath(string[] filepath)
        {
            List<RenderJob> found = new List<RenderJob>();
            foreach (string filename2 in filepath)
            {
                RenderJob rf = searchJobByFilepath(filename2);
                if (rf != null)
                    found.Add(rf);
            }
            return found.ToArray();
        }
        /// <summary>
        /// Sorts the queue oldest first, then returns the jobs whose status starts with Pending,
        /// ignoring case, in that order.
        /// </summary>
        public RenderJob[] getPendingRenders()
        {
            this.sort();
            List<RenderJob> l = new List<RenderJob>();
            foreach (RenderJob item in renderJobs)
            {
                if (item.currentStatus.status.StartsWith("Pending", StringComparison.OrdinalIgnoreCase))
                {
                    l.Add(item);
                }
            }
            return l.ToArray();
        }
        /// <summary>
        /// Walks the queue oldest first, reloading each job, and returns the first Pending job that
        /// is ready. A job is ready when it is loaded and its next check time has passed, when its
        /// project-file checks have run below zero, or when its AE project file exists. Otherwise
        /// it is held back six seconds with a waiting note, and the walk goes on. Returns null when
        /// no job is ready.
        /// </summary>
        public RenderJob getNextRender()
        {
            sort();
            foreach (RenderJob item in renderJobs)
            {
                item.load(true);
                if (item.currentStatus.status.StartsWith("Pending", StringComparison.OrdinalIgnoreCase))
                {
                    // Each visit to a Pending job spends one check, so a job whose project never
                    // appears is still returned once the count drops below zero. Example: with 3
                    // checks left and no project file, the fourth visit takes it to -1 and returns
                    // the job.
                    item.aepFileChecksLeft--;
                    if((item.loaded && item.nextCheck.CompareTo(DateTime.Now)==-1) || item.aepFileChecksLeft < 0)
                    {
                        return item;
                    }
                    else
                        if(item.isRemoteRender)
                            log(string.Format("Checking if sync is complete... ({0})", item.aepFileChecksLeft), "Finding AE Project");
                    if (item.aepFileExists)
                    {
                        log("AE Project File found!", "Finding AE Project");
                        return item;
                    }
                    else
                    {
                        log(string.Format("AE Project not found. Waiting for files to sync. Attempts left: {0}", item.aepFileChecksLeft), "Finding AE Project");
                        // Pushes the next check six seconds out, so the loaded-and-due test fails
                        // for this job until then.
                        item.nextCheck = DateTime.Now.AddSeconds(6);
                        item.setStatus(item.currentStatus.status, "Waiting for AE Project", true);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Drops Pending jobs whose job file no longer exists. After a removal i steps back so the
        /// job that shifted into slot i is still checked; without that step, two gone jobs in a row
        /// would leave the second in place.
        /// </summary>
        public void cleanupRemovedPending()
        {
            for (int i = 0; i < renderJobs.Count; i++)
            {
                if ((renderJobs[i].currentStatus?.status == "Pending")&&!File.Exists(renderJobs[i].filepath))
                {
                    renderJobs.Remove(renderJobs[i]);
                    i--;
                }
            }
        }
        /// <summary>
        /// Puts the replacement at the original's queue position; does nothing if original is not
        /// in the list. The two indexes keep whatever they held.
        /// </summary>
        public void replaceRender(RenderJob original, RenderJob replacement)
        {
            int i = this.renderJobs.IndexOf(original);
            if (i != -1)
            {
                renderJobs[i] = replacement;
            }
        }
        internal void clear()
        {
            renderJobs.Clear();
        }
        internal void Remove(RenderJob rf)
        {
            if (rf == null)
                return;
            renderJobs.Remove(rf);
        }
        /// <summary>
        /// Runs updateStatusFromFiles up to five times, 400 ms apart, stopping at the first pass
        /// that does not throw. Each failure clears the stored checksum so the retry scans again;
        /// only failures on the fourth and fifth tries are logged.
        /// </summary>
        public void tryUpdateStatusFromFiles()
        {
            if (updatingFromFiles)
                return;
            updatingFromFiles = true;

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    updateStatusFromFiles();
                    updatingFromFiles = false;
                    return;
                }
                catch (Exception e)
                {
                    BossFilesChecksum = ""; //Re-update
                    if (i > 2)
                        LogError(e, "RenderJobQueue tryUpdateStatusFromFiles()");
                    System.Threading.Thread.Sleep(400);
                }
            }
            updatingFromFiles = false;
        }
        /// <summary>
        /// Returns the jobs whose status exactly matches one of the given strings, in queue order;
        /// with no statuses passed the result is empty.
        /// </summary>
        public List<RenderJob> getAllRendersByStatus(params string[] statuses)
        {
            // This local list shadows the field of the same name, so the loop reads the queue
            // through this.renderJobs.
            List<RenderJob> renderJobs = new List<RenderJob>();
            foreach(var rj in this.renderJobs)
            {
                if (statuses.Contains(rj.currentStatus.status))
                    renderJobs.Add(rj);
            }
            return renderJobs;
        }
        /// <summary>
        /// Hands the jobs to the cleaner in AlwaysDelete mode with a callback that removes them
        /// from the queue; when or whether that callback runs is left to the cleaner.
        /// </summary>
        public void clearRenders(RenderJob[] toClear)
        {
            Func<string> removeFromQueue = () => {
                foreach (RenderJob r in toClear)
                {
                    renderJobs.Remove(r);
                }
                return null;
            };
            manager.cleaner.clean(toClear, true, true, JobFileCleaner.Mode.AlwaysDelete, removeFromQueue);
        }
        /// <summary>
        /// One pass over the render jobs folder. It returns early when the folder is missing or
        /// null, or when the checksum is non-null and matches the stored one. Otherwise it handles
        /// each *.jboss file in turn, then removes queued jobs whose file is gone and re-sorts.
        /// </summary>
        public void updateStatusFromFiles()
        {
            DirectoryInfo rjdir = JobManager.GetRenderJobsDir();
            if (rjdir == null)
                return;
            if (!rjdir.Exists)
                return;
            List<FileInfo> fromjobsfolder = rjdir.GetFiles("*.jboss").ToList();
            DirectoryInfo ajdir = JobManager.GetRenderJobsDir();
            // The checksum set spans job, status and machinestatus files, so a change in any of
            // them counts as a change.
            FileInfo[] allfiles = ajdir.GetFiles("*.jboss").Concat(ajdir.GetFiles("*.status").Concat(ajdir.GetFiles("*.machinestatus"))).ToArray();
            string currentChecksum = null;
            try
            {
                QuaviBex.IO.GetFilesChecksum(allfiles);
            }
            catch (Exception e) { LogError(e, "Getting Job Files Checksum"); }
            // A null checksum never matches, so the pass always runs when no checksum is
            // available.
            if (BossFilesChecksum==currentChecksum && currentChecksum!=null)
                return;
            BossFilesChecksum = currentChecksum;
            for (int j = 0; j < fromjobsfolder.Count; j++)
            {

                // Files whose names start with a dot are skipped.
                if (fromjobsfolder[j].Name.StartsWith("."))
                    continue;

                // A job already queued for this path is reused; otherwise a new one is built from
                // the file.
                RenderJob matchingRenderJob = searchJobByFilepath(fromjobsfolder[j].FullName);

                if (matchingRenderJob == null)
                {
                    matchingRenderJob = new RenderJob();
                    matchingRenderJob.initialize(fromjobsfolder[j], this.manager);
                    // A job file that can't be read yet is left out until a later pass reads it.
                    if (matchingRenderJob.bossInfoLocal == null)
                        continue;
                    FileInfo item = fromjobsfolder[j];
                    try
                    {
                        string jobName = matchingRenderJob.getName();
                        renderJobs.Add(matchingRenderJob);
                        // If either index already holds the key, Add throws and the catch logs it;
                        // the job has already been added to the list and stays queued, but a throw
                        // on the path index leaves the name index without it.
                        renderJobsByFilepath.Add(item.FullName, matchingRenderJob);
                        if (!string.IsNullOrWhiteSpace(jobName))
                            renderJobsByName.Add(jobName.ToLower(), matchingRenderJob);
                    }
                    catch (Exception e) { Logger.Add(e, string.Format("Adding {0} to Job Queue", item), true, false); }
                }
                else
                {
                    string currentStatus = matchingRenderJob.currentStatus.statusSumForHash;
                    string colStatus = matchingRenderJob.currentStatus.statusSumForHash;
                    if (currentStatus != colStatus)
                    {
                        try
                        {

                            // The job is rebuilt from its file, reusing the existing info and
                            // status, and is swapped in only when neither the old nor the new copy
                            // is rendering.
                            RenderJob newRF = new RenderJob(fromjobsfolder[j].FullName, manager, matchingRenderJob.bossInfoLocal, matchingRenderJob.currentStatus);
                            if (!matchingRenderJob.isRendering() && matchingRenderJob.currentStatus.status != "Rendering" && newRF.currentStatus.status != "Rendering")
                            {

                                replaceRender(matchingRenderJob, newRF);
                            }
                        }
                        catch (Exception e) { LogError(e, "Re-adding file to queue because it changed - " + fromjobsfolder[j]); }
                    }
                }
                // The cleanup list is touched when this machine is not rendering, or when the job
                // is already on the list so it can be taken off.
                bool wasInCleanupList = manager.cleaner.Contains(matchingRenderJob);
                //Remove AE project from list of files to delete if AE rendering is not running...
                if (!manager.thisMachineIsRendering() || wasInCleanupList)
                { //Adding or removing  it from cleanup list
                    if (matchingRenderJob != null && matchingRenderJob.currentStatus != null)
                    {
                        // A Pending job not already on the list is left alone.
                        if (matchingRenderJob.currentStatus.status != "Pending" || wasInCleanupList)
                        {
                            string log = "";
                            // isRendering fills two flags for this job; if either is true the job
                            // is taken off the cleanup list whatever its status.
                            manager.isRendering(out bool rendering, out bool rendering2, new[] { matchingRenderJob });
                            string status = matchingRenderJob.currentStatus.status;
                            var deletableStatus = false;
                            var targetIsAnyMachine = true;
                            var targetIsThisMachine = true;
                            string flagSeq = string.Empty;
                            try
                            {
                                // The flags start as true, so a throw partway through keeps the
                                // rest at true. Example: a null target machine gives
                                // targetIsAnyMachine true, then Equals throws, targetIsThisMachine
                                // stays true and the job is added. flagSeq records which steps
                                // finished, for the log.
                                deletableStatus = status == "Skipped";
                                flagSeq += "Deleteable status done\n";
                                targetIsAnyMachine = string.IsNullOrWhiteSpace(matchingRenderJob?.bossInfoLocal?.targetMachine);
                                flagSeq += "targetIsAnyMachine done\n";
                                targetIsThisMachine = matchingRenderJob.bossInfoLocal.targetMachine.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase);
                            }
                            catch (Exception e) { LogError(e, "Getting flags: " + flagSeq); }
                            // Precedence: a rendering job comes off the list; otherwise a job that
                            // is not Skipped and targets some other machine is not added;
                            // everything else, including no target or this machine as target, is
                            // added.
                            if (rendering || rendering2)
                            {
                                log = "Removed (rendering)";
                                manager.cleaner.RemoveRender(matchingRenderJob);
                            }
                            else if (!deletableStatus && !targetIsAnyMachine && !targetIsThisMachine)
                            {
                                log = "Not Added";
                            }
                            else
                            {
                                log = "Added";
                                manager.cleaner.Add(matchingRenderJob, false);
                            }
                            // Logs only when membership actually changed, so passes that change
                            // nothing stay quiet.
                            if (wasInCleanupList != manager.cleaner.Contains(matchingRenderJob))
                            {
                                this.log(string.Format("Render Cleanup List Change: {0}. {1} Status:{2} Target:{3} Time Added:{4} Started:{5} Finished:{6}",
                                    log,
                                    matchingRenderJob.getName(),
                                    matchingRenderJob.currentStatus.status,
                                    matchingRenderJob.bossInfoLocal.targetMachine,
                                    matchingRenderJob.getTimeAdded(),
                                    matchingRenderJob.getTimeStarted(),
                                    matchingRenderJob.getTimeFinished()
                                ));
                            }
                        }
                    }
                }



            }

            // A queued job with no matching *.jboss file is removed only if its status is exactly
            // Pending or Skipped; jobs in other states stay. Paths are normalized and compared
            // ignoring case.
            List<RenderJob> rf_filesToKickOut = new List<RenderJob>();
            for (int i = 0; i < renderJobs.Count; i++)
            {
                bool found = false;
                string ji_fpath = QuaviBex.IO.NormalizeDir(renderJobs[i].filepath);
                foreach (FileInfo fi in fromjobsfolder)
                {
                    if (QuaviBex.IO.NormalizeDir(fi.FullName).Equals(ji_fpath, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    if (renderJobs[i].currentStatus.status.Equals("Pending") || renderJobs[i].currentStatus.status.Equals("Skipped"))
                        rf_filesToKickOut.Add(renderJobs[i]);
                }
            }

            // Removal waits until the scan above is done, so the list is not changed while it is
            // being indexed.
            foreach (RenderJob rfko in rf_filesToKickOut)
            {
                renderJobs.Remove(rfko);
            }
            // cleanupRemovedPending also drops Pending jobs whose file no longer exists, and sort
            // restores oldest-first order for getNextRender and getPendingRenders.
            cleanupRemovedPending();
            sort();
        }
    }

}
