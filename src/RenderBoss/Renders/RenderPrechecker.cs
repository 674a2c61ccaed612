/*
 * Decides whether the job currently held by a JobManager may start rendering on this machine, and
 * prepares its output folders. precheckCurrentRender loads the job if needed, then runs its checks
 * in a fixed order: target OS, script permissions, project file, extension version, other
 * machines, missing footage and missing effects. It returns a failed Result with a reason at the
 * first check that blocks, often after setting a "Skipped" or "Error" status and notifying the
 * source machine. precheck_outputFiles is a separate entry point that cleans stale frames, reports
 * locked outputs and creates output and temp directories. Every check reads the job through the
 * manager's current job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using QuaviBex;

namespace RenderBoss.Renders
{
    /// <summary>
    /// Class used internally to get a RenderJob ready to burn before rendering.
    /// </summary>
    public class RenderPrechecker : SelfLogging
    {
        /// <summary>
        /// Owner of the job being checked. isAeProjectValid also calls back into it to finish the
        /// render and refresh machine status and the queue.
        /// </summary>
        private JobManager manager;
        /// <summary>
        /// Read through the manager on every access rather than cached, so each use sees whatever
        /// job the manager holds at that moment. It is null when either the manager or its current
        /// job is null.
        /// </summary>
        private RenderJob currentRender => manager?.currentJob;
        RenderMachine thisMachine => RenderBoss.Machines.thisMachine;

        // ----------------------------------------------------------------------------------------
        // CONSTRUCTORS AND INIT

        internal RenderPrechecker(JobManager manager)
        {
            this.manager = manager;
        }



        // ----------------------------------------------------------------------------------------
        // PUBLIC METHODS

        /// <summary>
        /// Makes sure we can render the current job. If it returns ok it means we can proceed to render (fire & forget) 
        /// the current job to AE's render queue.
        /// </summary>
        /// <returns></returns>
        internal QuaviBex.Result precheckCurrentRender()
        {
            // Guarding here lets the rest of the method dereference currentRender freely, although
            // it is re-read through the manager on every later use.
            if (currentRender == null)
            {
                return new QuaviBex.Result(false, "currentRender is null");
            }

            string myName = currentRender.getName();
            thisMachine.StatusUI = null;
            thisMachine.ShortStatusUI = null;

            //Re-copy config files
            currentRender?.copyAeInstallationSettings(RenderBoss.Settings.aeInstallationPath,
                RenderBoss.Settings.forceAeVersionPath);

            const int max_wait_time = 200;
            for (int i = 0; i < max_wait_time; i++)
            {
                // Breaks at once on the first pass only when the job is already loaded and idle.
                // After load has been started, it breaks as soon as loading is false, whether or
                // not the load succeeded. The limit is 200 passes of 100 ms each, about 20
                // seconds. The log shows i/10 as seconds, so pass 35 prints "3.5 / 20".
                if (!currentRender.loading && (currentRender.loaded || i > 0)) { break; }
                // Loading is started only on the first pass, so a job that is neither loaded nor
                // loading is loaded before the checks.
                if (i == 0)
                {
                    log("Loading " + this.currentRender.getPrettyName() + "...");
                    currentRender.load(skipIfAlreadyLoaded: false, 42);
                }
                log(string.Format("Waiting for RenderJob to parse... ({0} / {1} secs)", (i / 10.0f), (max_wait_time / 10f)));
                Thread.Sleep(100);
            }


            // Runs after loading finishes, so the warnings collected below, such as missing
            // footage, belong only to this precheck.
            currentRender.resetErrorsAndWarnings();

            //Render Info Check
            log("     Render Precheck | Loading: " + this.currentRender.loading + " | Loaded: " + this.currentRender.loaded);
            
            //Check project files are named properly
            currentRender.renderPrecheck_projectFiles();

            //Get details of AE exe needed
            log("AE EXE: " + currentRender.bossInfoLocal.aeExeInUse + $" (original: {currentRender.bossInfoLocal.aeExe})", "RenderSetup");



            //Check Target OS
            string targetOs = currentRender.bossInfoLocal.targetOs;
            // A targetOs of "all" (any case) skips the OS test. On Windows, anything other than
            // "win" is skipped. On other systems, anything other than "mac" is skipped. For
            // example, "mac" on a Windows machine produces "Target is MacOS".
            if (!targetOs.Equals("all", StringComparison.InvariantCultureIgnoreCase))
            {
                bool skip = false;
                string skipReason = string.Empty;
                if (QuaviBex.Tools.IsOSWindows() && !targetOs.Equals("win", StringComparison.InvariantCultureIgnoreCase)) {
                    skip = true;
                    skipReason = "Target is MacOS";
                } else if (!QuaviBex.Tools.IsOSWindows() && !targetOs.Equals("mac", StringComparison.InvariantCultureIgnoreCase)) {
                    skip = true;
                    skipReason = "Target is Windows";
                }

                //Skip, target os not this machine
                if (skip)
                {
                    currentRender.setStatus("Skipped", skipReason, true);
                    return new QuaviBex.Result(false, skipReason);
                }
            }


            //AE Scripts Prechecks
            if (!precheck_AEScriptsCanWriteFiles()) {
                // A failed permission check does not block the render. It is only logged, and the
                // result is also stored on the job by the helper.
                Log("  WARNING: Scripts detected as not allowed to Read/Write in AE. Continuing to render.");
            }
            
            //Is AE Project File Valid?
            if (!isAeProjectValid()) {
                // By this point isAeProjectValid has already set the Error status, finished the
                // render and sent notifications. The project is then checked again for a missing
                // AEP and its status set.
                log($"  Did not render because AE Project is not valid | {myName} ");
                currentRender.autoDetectMissingAepAndSetStatus();
                return new QuaviBex.Result(false, "AE Project is not valid");
            }


            //Check AE Extension version is Ok
            if (!isExtensionVersionValid())
            {
                log($"  Did not render because AE Extension is too old ({currentRender.bossInfoLocal.scriptVersion} < {RenderBoss.AeScriptVersionRequired}) | {myName} ");
                return new QuaviBex.Result(false, $"AE Extension is too old ({currentRender.bossInfoLocal.scriptVersion} < {RenderBoss.AeScriptVersionRequired}) | {myName}");
            }

            // This call passes true, so machine state is refreshed from files before the
            // machine-needed check reads isRenderingInOtherMachines.
            currentRender.isRenderingInOtherMachines = isRenderingInOtherMachines(true);

            //Skip If not needed (OUTPUT_FILES LOCKED)
            var machineResult = precheck_isThisMachineNeeded();
            if (!machineResult.result) {
                log($"  Did not render because this machine is not needed | {myName} ");
                return new QuaviBex.Result(false, $"This machine is not needed ({machineResult.reason})");
            }

            //Check Missing Footage
            var missing = currentRender.getMissingFiles(true);
            // Footage is checked after the machine-needed test, so a job skipped for machine
            // reasons is never scanned for missing files.
            if (missing.Length > 0) {

                //Cancel on missing footage
                if (currentRender.bossInfoLocal.stopOnMissingFootage) {

                    // With one missing file, the reason names only that file, for example "missing
                    // footage (clip.mov)". With three it reads "missing footage (3 files)".
                    var message = missing.Length == 1
                    ? $"{IO.FilenameOnly(missing[0])}"
                    : $"{missing.Length} files";
                    var reasonMissingFootage = $"missing footage ({message})";
                    currentRender.setStatus("Skipped", TextTools.Capitalize(reasonMissingFootage), true);
                    log($"  Did not render because of missing footage {missing.Length} files missing)| {myName} ");

                    // The notification names "this machine" when the job came from this machine,
                    // and this machine's name otherwise. It always goes to the job's source
                    // machine.
                    string source = "this machine";
                    if (!currentRender.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName,
                        StringComparison.InvariantCultureIgnoreCase))
                    {
                        source = MachineManager.ThisMachineName;
                    }
                    RenderBoss.Remote.sendNotification(currentRender.bossInfoLocal.sourceMachine,
                       $"Render was skipped on {source} because of {reasonMissingFootage}.", "");

                    return new QuaviBex.Result(false, TextTools.Capitalize(reasonMissingFootage));
                }

                //Ignore Missing files and log them on the render.
                foreach (var missingFile in missing)
                {
                    // When stopOnMissingFootage is off, each missing file becomes a job warning
                    // and the precheck continues.
                    currentRender.linesWithWarnings.Add($"Missing footage: {missingFile}");
                }
            }

            //Check missing effects
            if (!precheck_EffectsOk())
            {
                // One missing effect gives "missing effect 'Name'". Any other count gives, for
                // example, "3 missing effects". The text is capitalised for the status and the
                // returned reason.
                var reasonMissingEffects = $"{currentRender.missingEffects.Count} missing effects";

                if (currentRender.missingEffects.Count == 1)
                {
                    reasonMissingEffects = $"missing effect '{currentRender.missingEffects[0].name}'";
                }

                log($"  Did not render because of " + reasonMissingEffects + " | " + myName + " ");
                currentRender.setStatus("Skipped", TextTools.Capitalize(reasonMissingEffects), true);

                string source = "this machine";
                if (!currentRender.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    source = MachineManager.ThisMachineName;
                }
                RenderBoss.Remote.sendNotification(currentRender.bossInfoLocal.sourceMachine,
                    $"Render was skipped on {source} because of {reasonMissingEffects}.", "");

                // Only the missing-effects path flags the job queue for a UI update before
                // returning.
                RenderBoss.UI.setJobQueueToUpdate();
                return new QuaviBex.Result(false, TextTools.Capitalize(reasonMissingEffects));
            }

            //Ready to render
            return new QuaviBex.Result(true);
        }

        /// <summary>
        /// The project counts as invalid only when the AEP file is missing and no main render
        /// thread exists. A missing file while that thread is running still returns true. On
        /// failure, it sets an Error status, finishes the render, notifies the source machine and
        /// refreshes machine status and the queue before returning false.
        /// </summary>
        private bool isAeProjectValid()
        {
            if (!File.Exists(currentRender.bossInfoLocal.aepFilepath) && RenderBoss.ThreadManager.getMainRenderThread() == null) {
                log($"AEP File doesn't exist  {currentRender.bossInfoLocal.aepFilepath}");
                RenderBoss.UI.PrintToAEConsole($"Project File {currentRender.bossInfoLocal.aepFilepath} was not found.", true);
                currentRender.setStatus("Error", "No AE Project file found", true);
                //Avoid AE freezing
                manager.finishRender(false);

                // The text before the ';' explains the cause and the text after it names the job.
                // The wording differs for a job that came from another machine, where network
                // access is suspected.
                var message = "because it couldn't find the project file. Check the network and permissions sure it has access to it." +
                    $";{MachineManager.ThisMachineName} didn't render {currentRender.getName()}";

                if (currentRender.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    message = "because the project file was not found. Make sure the file wasn't deleted or moved." +
                    $";Couldn't render {currentRender.getName()}";
                }

                // A job with an empty sourceMachine gets no notification, but the status and queue
                // updates below still run.
                if (currentRender.bossInfoLocal.sourceMachine != string.Empty) {
                    RenderBoss.Remote.sendNotification(currentRender.bossInfoLocal.sourceMachine, message, "");
                }
                
                manager.autoSetMachineStatus();
                manager.updateJobQueue(false);
                return false;
            }
            return true;
        }

        private bool isExtensionVersionValid() {
            return true;
        }


        /// <summary>
        /// Cleans unfinished frames, creates the output directories and returns the locked outputs
        /// together with a warning message about them.
        /// </summary>
        internal Tuple<List<string>, string> precheck_outputFiles()
        {
            // Passes false, so it uses cached machine states without re-reading files. Frames are
            // cleaned only when no other machine renders this job and FramesMM is positive.
            // Deletion of unfinished frames is attempted only when firstTimeLoadingInAllMachines
            // is set.
            if (!isRenderingInOtherMachines(false) && currentRender.FramesMM > 0) {
                log("Cleaning Unfinished Frames (file is not rendering in other machines)");
                bool tryToDelete = currentRender.firstTimeLoadingInAllMachines;
                var cleaningResult = currentRender.checkAllFrames(true, tryToDelete, tryToDelete, false, false);
                log("Clean Result:\n" + cleaningResult.getSummary(false));
            }

            var lockedOutputs = currentRender.checkLockedOutputs();

            //Make sure the render is ok to auto start, and all dirs EXIST.
            var lockedOutputsWarning = "";
            // One locked output gives "The output file 'x' is locked." Two or more are joined with
            // ", ". Either form then gets the write-error note appended. With no locked outputs,
            // the warning stays empty.
            if (lockedOutputs.Count > 0) {
                if (lockedOutputs.Count == 1){
                    lockedOutputsWarning = "The output file '" + lockedOutputs[0] + "' is locked.";
                }
                else {
                    lockedOutputsWarning = "The output files " + string.Join(", ", lockedOutputs) + " are locked.";
                }

                lockedOutputsWarning += "  After Effects might produce a write error.";
            }


            foreach (AERenderQueueItem item in currentRender.renderQueueItems) {
                foreach (var output in item.outputs) {
                    log($"Output " + IO.UriToLocalPath(output.filepath));

                    // Each output has its own try, so an exception on one output is logged and the
                    // loop moves on to the next.
                    try {
                        var path = IO.UriToLocalPath(output.filepath);
                        FileInfo fileInfo = new FileInfo(path);
                        DirectoryInfo dirOutput = fileInfo.Directory;
                        DirectoryInfo tempDir = currentRender.GetTempFramesDirForOutputPath(output.filepath);
                        string dirPath = dirOutput.FullName;
                        // A leading "~" is replaced with the desktop folder in dirPath only.
                        // dirPath drives the existence check and the empty-folder test, while
                        // creation uses dirOutput.
                        if (dirPath.Trim().StartsWith("~")) {
                            dirPath = dirPath.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                        }

                        if (!Directory.Exists(dirPath)) {
                            log("Creating Directory for output " + path);
                            try {
                                IO.CreateAllDirs(dirOutput);

                                //Hide the directory if its an MM sequence
                                if (item.isMultimachineSeq) {
                                    // Directories created for multi-machine sequences are marked
                                    // hidden. A directory that already existed keeps its
                                    // attributes.
                                    dirOutput.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                                }
                            }
                            catch (Exception ioException) {
                                LogError(ioException, "Couldn't create dir for " + output.filepath);
                            }
                        }
                        else {
                            log("Directory for output " + IO.UriToLocalPath(output.filepath) + " already exists");
                        }

                        // The temp frames directory is created and hidden only for jobs set to
                        // multimachinify on render. The log records whether it existed before and
                        // after the call.
                        if (currentRender.bossInfoLocal.multimachinifyOnRender){
                            var existed = tempDir.Exists;
                            IO.CreateAllDirs(tempDir);
                            IO.SetDirHideState(tempDir, true);
                            Log($"Output #{item.rqIndex} - Dir for temp files already Existed:{existed} Created:{tempDir.Exists} Path:{tempDir.FullName}");
                        }

                        // This runs after any directory creation, so a folder created just above
                        // is reported as empty.
                        var wasFolderEmpty = Directory.GetFiles(dirPath).Length == 0;
                        item.wasOutputFolderEmpty = wasFolderEmpty;
                    }
                    catch (Exception e) {
                        LogError(e, "Creating dir for output " + output.filepath);
                    }
                }
            }

            return new Tuple<List<string>,string>(lockedOutputs, lockedOutputsWarning);
        }
        
        /// <summary>
        /// Returns true, letting the render go ahead, in three cases: there is no current job,
        /// stopOnMissingEffects is off, or the missing-effects scan could not complete. It returns
        /// false only when a completed scan flags missing effects. An earlier completed scan is
        /// reused rather than repeated.
        /// </summary>
        private bool precheck_EffectsOk()
        {
            if (currentRender == null) {
                return true;
            }

            //Its ok, user doesn't care about it
            if (!currentRender.bossInfoLocal.stopOnMissingEffects) {
                return true;
            }

            if (!currentRender.checkedMissingEffects)
            {
                currentRender.checkForMissingEffects(true, false);

                //Check if it was able to check
                if (!currentRender.checkedMissingEffects)
                {
                    // This can happen when the After Effects rendering project has an older version of reduxfx:
                    // Error: object invalid (-1): getStatus: Script already upgraded: Failed upgrading script Redux.jsx (externally modified) #575875232595
                    // So we overwrite it
                    RenderBoss.UpdateAEEffects(false);
                    // The effects are reinstalled, but this render is allowed through without a
                    // missing-effects verdict.
                    return true;
                }
            }

            //ReduxFx Present in project and flag missing effects?
            if (currentRender.isMissingEffects)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether starting AE here is worthwhile given machines already rendering. It can
        /// skip for two reasons: others are nearly done, or a non-multi-machine video job already
        /// has enough machines. On success, it re-arms the near-finish skip for next time.
        /// </summary>
        private QuaviBex.Result precheck_isThisMachineNeeded()
        {
            var locked = currentRender.areAllOutputsFilesLocked();
            log("All Locked: " + locked.ToString() + "\nOther Machines Rendering: " + currentRender.isRenderingInOtherMachines.ToString(), "RenderSetup");

            var machinesWorking = currentRender.getAllMachinesUsingFileByStatus("Rendering", false);

            //Is rendering in 1 or multiple machines
            int minEta = -1;
            bool needStartNewMachine = false;

            // A videoRenderPolicy below 2 on any working machine counts as needing a new machine.
            // minEta tracks the smallest mmEta that is not -1, and stays -1 if none report one.
            foreach (var machine in machinesWorking) {
                if (machine.videoRenderPolicy < 2) { //2 means singlemachine
                    needStartNewMachine = true;
                }

                if (machine.mmEta != -1) {
                    if (minEta == -1 || (machine.mmEta < minEta)) {
                        minEta = machine.mmEta;
                    }
                }
            }

            //If close to be finished, do not start render
            if (minEta > 0 &&
                minEta <= (RenderBoss.Settings.averageAeBootTime * 1.25) &&
                currentRender.canSkipBecauseIsNotNeeded &&
                needStartNewMachine)
            {
                log($"Not rendering. Other machines are almost finished. (Min ETA until done: {minEta} secs, estimated time for AE to launch on this PC: {(int)RenderBoss.Settings.averageAeBootTime} secs | {currentRender.getName()}", "RenderSetup");
                currentRender.setStatus("Skipped", "Machine not needed", true);
                // Clearing the flag means the next precheck cannot skip for the same reason. That
                // run then sets the flag back to true, so this skip never happens twice in a row.
                currentRender.canSkipBecauseIsNotNeeded = false;
                return new QuaviBex.Result(false,  "Other Machines are almost finished");
            }

            // Reached on every pass that does not take the near-finish skip, including when the
            // flag was just cleared.
            currentRender.canSkipBecauseIsNotNeeded = true;

            //This machine is not needed if all outputs are being rendered and this render is not using MM.
            if (currentRender.bossInfoLocal.videoOnly &&
                !currentRender.bossInfoLocal.multimachinifyOnRender &&
                (machinesWorking.Count >= currentRender.renderQueueItems.Count)) {
                log($"Not rendering. Render is not optimized for multiple threads, and there are already enough machines working on it ({currentRender.getName()} - {machinesWorking.Count} machines on it)", "RenderSetup");
                currentRender.setStatus("Skipped", "Not set for Multi-Machine", true);
                return new QuaviBex.Result(false, "Multiple Threads/Machines not enabled");
            }

            return new QuaviBex.Result(true);
        }

        /// <summary>
        /// When using render.bat, the scripts need the preference to Read/Write files allowed. This methods tries to set them automatically.
        /// </summary>
        private bool precheck_AEScriptsCanWriteFiles()
        {
            try {
                // It first tries to write the preference allowing scripts to read and write files.
                // If that write reports failure, it falls back to reading the current preference
                // state. Any exception counts as not allowed.
                if (AEPreferencesModifiers.AllowScripts(currentRender.bossInfoLocal.aeVersion)) {
                    currentRender.scriptsCanReadWriteInAE = true;
                    Log("Wrote preference to allows scripts to Read/Write");
                    return true;
                }

                var canDo = AEPreferencesModifiers.GetAllowScriptsStatus(currentRender.bossInfoLocal.aeVersion);
                currentRender.scriptsCanReadWriteInAE = canDo;
                return canDo;
            }
            catch (Exception e)
            {
                LogError(e, "Allowing Render Script to Read/Write");
                return false;
            }
        }




        // ----------------------------------------------------------------------------------------
        // PRIVATE METHODS

        /// <summary>
        /// Detect if the current render is being rendered by any other machine.
        /// </summary>
        /// <returns></returns>
        private bool isRenderingInOtherMachines(bool updateFromFiles)
        {
            //We need to check if its NOT being rendered/outputed by any other machines.
            var machinesRenderingMyOutput = getAllMachinesRenderingSameFile(currentRender, updateFromFiles);
            // Returns false when the lookup yields no machines, or when the only match is this
            // machine by name, ignoring case. Example: [this] gives false, while [this, other] or
            // [other] gives true.
            if (machinesRenderingMyOutput == null)
            {
                return false;
            }

            if (machinesRenderingMyOutput.Count == 0) {
                return false;
            }

            if (machinesRenderingMyOutput.Count == 1 && machinesRenderingMyOutput[0].Name.Equals(MachineManager.ThisMachineName, StringComparison.InvariantCultureIgnoreCase)) {
                return false;
            }

            return true;
        }

        //Gets a list of all machines that are rendering the same file
        private List<RenderMachine> getAllMachinesRenderingSameFile(RenderJob render, bool updateFromFiles)
        {
            // The updateFromFiles flag is passed straight through, so callers choose between
            // refreshed and cached statuses.
            var machinesOutputingSameFile = render.getAllMachinesUsingFileByStatus("Rendering", updateFromFiles);

            var machines = new List<RenderMachine>();
            log($"{machinesOutputingSameFile.Count} machines found rendering same file:");

            foreach (RenderJobStatus status in machinesOutputingSameFile) {
                // Status entries whose machine name is not known to the machine list are logged
                // and dropped. The returned count can therefore be smaller than the number of
                // "Rendering" statuses.
                RenderMachine machine = RenderBoss.Machines.getMachineByName(status.machineName);
                if (machine != null) {
                    machines.Add(machine);
                    log("      -" + status.machineName);
                    continue;
                }

                log("      -" + status.machineName + " NOT FOUND in machines");
            }
            return machines;
        }

        
    }

}
