/*
 * Splits a render job's video outputs among the machines rendering the same file, and records how
 * long video encoding takes per frame at each resolution. VideoMachineDistributor decides which
 * machine is head by whether it can open a shared distribution file for writing. The head computes
 * an assignment and writes lines of the form "machine;,index,index,;", and the other machines read
 * them. Each machine then writes its own result line, builds its list of render queue items and
 * may call launchAME. VideoTelemetry averages encode samples by pixel count and estimates the time
 * for any resolution from a line through two stored points, saved as JSON.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RenderBoss
{
    /// <summary>
    /// One instance per render job. The busy flag blocks re-entry, and the set of held file streams
    /// decides whether this machine is head.
    /// </summary>
    class VideoMachineDistributor : SelfLogging
    {
        /// <summary>
        /// The source of machine statuses, video outputs and render queue lookups by index.
        /// </summary>
        private Renders.RenderJob parent;
        /// <summary>
        /// The setter closes the streams held before and keeps only the new one. The getter
        /// prefers the first writable stream, else the last readable one, else null, so whether
        /// this machine is head comes from any writable handle it holds.
        /// </summary>
        private FileStream fileStream { get { 
                if(_fs.Count == 0) { return null; } else {
                    FileStream r = null;
                    foreach (FileStream f in _fs)
                    {
                        if (f.CanRead) { r = f; }
                        if (f.CanWrite) { return f; }
                    }
                    return r; // if none can write, return last readable or null if none.
                }
            } set { if (value != null) { _fs.ForEach(f => f.Close()); _fs.Clear(); _fs.Add(value); } } }

        /// <summary>
        /// Set once the head finds no eligible machine, so the notification is sent only once per
        /// distributor.
        /// </summary>
        internal bool warnedAboutNoRenderMachines;
        /// <summary>
        /// Set after the early checks in execute, and cleared on each return after that point and
        /// in its catch.
        /// </summary>
        internal bool busy;
        internal string videoDistributionFile;
        public string[] allResults = null;
        /// <summary>
        /// Set by tryGrabVidNegStream when opening the file flipped head status. It makes the head
        /// rewrite the file even when the hash is unchanged.
        /// </summary>
        internal bool headMachineChanged;
        /// <summary>
        /// Holds at most one pending delayed retry of execute.
        /// </summary>
        private Thread reexecuteThread;

        /// <summary>
        /// The result is null before any result exists and "" for an empty result; otherwise it is
        /// the MD5 of all lines concatenated. execute compares the values from before and after a
        /// recomputation.
        /// </summary>
        private string resultsHash {  get { if (allResults == null) { return null; } else if (allResults.Length == 0) { return ""; }
            else { return QuaviBex.Encryption.CalculateMD5Hash(String.Join("", allResults)); }
        } }
        /// <summary>
        /// Writes one line to FileVideosRqIndex: the indexes for this machine followed by the
        /// flags. For example, ",3,7," with empty flags writes ",3,7,". A null result becomes ",,",
        /// meaning no videos, and a write failure is logged, not thrown.
        /// </summary>
        public void writeResultsForThisMachine(string flags = "")
        {
            log("Writing local video distribution file for this machine. (flags:" + flags + ")");
            if (resultThisMachine == null) { resultThisMachine = ",,"; }
            if(flags == null) { flags = String.Empty; }
            String write = resultThisMachine + flags;
            try
            {
                QuaviBex.IO.TryWriteToFile(RenderBoss.FileVideosRqIndex, new string[] { write}, 10, 500, false, true);
            }
            catch (Exception ex)
            {
                LogError(ex, "Writing FileVideosRqIndex");
            }

        }
        /// <summary>
        /// True only while a writable stream to the distribution file is held.
        /// </summary>
        public bool isHeadMachine {  get { if (fileStream == null){ return false; } return fileStream.CanWrite;  } }

        /// <summary>
        /// Render queue indexes wrapped in commas; ",," means nothing is assigned.
        /// </summary>
        public String resultThisMachine = ",,";

        /// <summary>
        /// Cleared and rebuilt from resultThisMachine at the end of each execute.
        /// </summary>
        public List<AERenderQueueItem> videosForThisMachine = new List<AERenderQueueItem>();


        List<FileStream> _fs = new List<FileStream>();
        public VideoMachineDistributor(Renders.RenderJob parent)
        {
            this.parent = parent;
            this.videoDistributionFile = parent.videoDistributionFile;
        }
        /// <summary>
        /// The caller line and member are filled in by the compiler and used only in log messages.
        /// </summary>
        internal void execute(bool forceThisMachine = false,
            [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                if (busy) { return; }
                log("Starting...");
                // Kept only so that error messages can name the file.
                string originalneg = videoDistributionFile;
                // These early exits come before busy is set, so there is nothing to reset.
                if (parent.bossInfoLocal.outputCount == 0) { log("No outputs according to Boss file. Cancelling."); return; }
                if (parent.FramesMM == 0) { log("No MM frames. Cancelling."); return; }
                busy = true;
                // Opening the stream here is what settles whether this call takes the head path or
                // the reader path.
                if (tryGrabVidNegStream() == null)
                {
                    log("Couldn't open video distribution file. Cancelling.");
                    busy = false;
                    return;
                }
                List<Renders.RenderJobStatus> rendStatus = parent.getAllMachinesUsingFileByStatus("Rendering",caller:"execute");
                if (rendStatus == null) { busy = false; log("No machines rendering file. Cancelling. - " + parent.getName()); return; }
                // An empty list is replaced by this job's own status, so the head still has one
                // machine to assign to.
                if (rendStatus.Count == 0) { rendStatus.Add(new Renders.RenderJobStatus(parent.statusFile, parent)); }
                string thisMachineResult = string.Empty;
                if (isHeadMachine)
                {
                    log($"Calculating Video Distribution ({rendStatus.Count} Machines rendering same file)");
                    foreach (Renders.RenderJobStatus machineStatus in rendStatus)
                    {
                        log("     -" + machineStatus.machineName);
                    }
                    // get minimum policy
                    int videoPolicy = 1;
                    // The minimum starts at 1, so a policy above 1 never raises it. For example,
                    // policies 2, 1 and 0 give 0, and the loop stops early at 0.
                    for(int i = 0; i < rendStatus.Count;i++)
                    {
                        if (rendStatus[i].videoRenderPolicy < videoPolicy) { videoPolicy = rendStatus[i].videoRenderPolicy; }
                        if (videoPolicy == 0) { break; } // don't bother
                    }
                    // Machines with a policy above the minimum are removed; i-- stops the element
                    // that moves into slot i from being skipped. For example, policies [1,0,1]
                    // with minimum 0 leave only the middle machine.
                    for (int i=0;i<rendStatus.Count; i++)
                    {
                        log($"    Machine {rendStatus[i].machineName} Speed ({rendStatus[i].estimatedMillisPerVideoFrame}) - Policy: {rendStatus[i].videoRenderPolicy}");
                        if (rendStatus[i].videoRenderPolicy > videoPolicy)
                        {
                            rendStatus.RemoveAt(i);
                            i--;
                        }
                    }

                    AERenderQueueItem[] sortedVideoOutputs = parent.getVideosOutputsSortedByTotalPixels();

                    log($"Machines Available {rendStatus.Count}  Min Level Found: {videoPolicy}");
                    // All three conditions must hold, so the warning, the cleared
                    // FileVideosRqIndex and the flag on the parent happen only once AE has
                    // executed.
                    if (rendStatus.Count == 0 && parent.aeExecuted && !warnedAboutNoRenderMachines)
                    {
                        // Notify User that there are no machines available to render videos right away.
                        if (isHeadMachine){ RenderBoss.Remote.sendNotification(parent.bossInfoLocal.sourceMachine, "Set one or more machine to 'Always' or 'When Needed' before the frames finish.", "No machines set for final video conversion"); }

                        log("No machines available for video.");
                        warnedAboutNoRenderMachines = true;

                        QuaviBex.IO.TryWriteToFile(RenderBoss.FileVideosRqIndex, new string[] { "" }, 5, 500, false, true);
                        parent.noMachinesForVideoConversion = true;
                        busy = false;
                        return;
                    }


                    // Sort By output frame Millis (fastest to slowest)
                    for (int i = 0; i < rendStatus.Count; i++)
                    {
                        // A bubble sort by estimatedMillisPerVideoFrame in ascending order, so
                        // index 0 is the fastest machine. The strict comparison keeps the order of
                        // machines with equal speed.
                        for (int j = 0; j < rendStatus.Count - 1; j++)
                        {
                            Renders.RenderJobStatus RSA = rendStatus[j];
                            Renders.RenderJobStatus RSB = rendStatus[j + 1];
                            if (RSB.estimatedMillisPerVideoFrame < RSA.estimatedMillisPerVideoFrame)
                            {
                                rendStatus[j] = RSB;
                                rendStatus[j + 1] = RSA;
                            }
                        }
                    }

                    // totalFrames and thisMachinePairs run parallel to the sorted rendStatus, one
                    // slot per machine.
                    int count = rendStatus.Count;
                    int[] totalFrames = new int[count];
                    string[] thisMachinePairs = new string[count];
                    {
                        // An output whose index is below the machine count goes straight to the
                        // machine at that index. Every later output goes to the machine with the
                        // fewest total frames so far. For example, two machines and outputs with
                        // rqIndex 4, 5 and 6 lasting 100, 50 and 30 frames give ",4," (100 frames)
                        // and ",5,6," (80 frames).
                        for (int i = 0; i < sortedVideoOutputs.Length; i++)
                        {
                            AERenderQueueItem item;
                            try
                            {
                                item = sortedVideoOutputs[i];
                                if (item == null) { log($"ERROR VideoOutputs[{i}] is null"); continue; }
                            }
                            catch (Exception ex)
                            {
                                LogError(ex, $"Assigning Video Outputs[{i}] to rqi");
                                continue;
                            }
                            // video already exists and doesn't have to be redone
                            bool canBeProcessed = true;
                            // Only the first output path of each item is checked.
                            FileInfo check = new FileInfo(item.outputs[0].filepath);
                            if (check.Exists)
                            {
                                DateTime fileCreation = check.LastWriteTime;
                                // CompareTo returns 1 when the file was written after the job
                                // started. Together with the size above 1024 bytes and no lock,
                                // this marks the video as done, so it is not assigned again.
                                if (fileCreation.CompareTo(parent.getTimeStarted()) == 1) // it's greater
                                {
                                    // check if it has correct size
                                    if (check.Length > 1024 && !QuaviBex.IO.IsFileLocked(item.outputs[0].filepath))
                                    {
                                        canBeProcessed = false;
                                    }
                                }
                            }
                            if (canBeProcessed)
                            {

                                if (i < totalFrames.Length)
                                {
                                    {
                                        totalFrames[i] = (int)item.durationFrames;
                                        thisMachinePairs[i] = "," + item.rqIndex.ToString() + ",";
                                        item.finalRenderMachine = rendStatus[i].machineName;
                                    }
                                }
                                else
                                {
                                    // Get index of smallest value

                                    int minInd = 0;
                                    int minVal = int.MaxValue;
                                    for (int ix = 0; ix < totalFrames.Length; ix++)
                                    {
                                        // The strict comparison makes the lowest index win ties.
                                        if (totalFrames[ix] < minVal)
                                        {
                                            minInd = ix;
                                            minVal = totalFrames[ix];
                                        }
                                    }
                                    try
                                    {
                                        int Totals = totalFrames.Length;
                                        int Outputs = sortedVideoOutputs.Length;
                                        log($"Totals len:{Totals} videooutputs len: {Outputs}  -  Min ind:{minInd}  i:{i}");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex, "Logging Video Distribution totals");
                                    }
                                    try
                                    {
                                        { totalFrames[minInd] += (int)item.durationFrames; }

                                        thisMachinePairs[minInd] += item.rqIndex.ToString() + ",";
                                        item.finalRenderMachine = rendStatus[minInd].machineName;
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(ex, "Assigning Video Distribution totals");
                                    }
                                }
                            }
                        }

                    }

                    // Holds this machine's position in the sorted list, or stays -1 if the policy
                    // filter removed it.
                    int thisInd = -1;


                    log("   Results: ");
                    List<string> negotiationLines = new List<string>();
                    for (int i = 0; i < totalFrames.Length; i++)
                    {
                        string msg = (i + 1) + ". " + rendStatus[i].machineName;
                        // Each line reads "name;,4,5,;", so splitting on ';' on the reader side
                        // gives the name in pair[0] and the indexes in pair[1].
                        negotiationLines.Add(rendStatus[i].machineName + ";" + thisMachinePairs[i] + ";");
                        if (RenderBoss.thisMachine.IsSameMachine(rendStatus[i].machineName)) {
                            thisInd = i;
                            msg = msg + "*";
                        }
                        msg = msg + "   " + thisMachinePairs[i] + "  Total Frames:" + totalFrames[i];
                        log(msg);
                    }

                    if(thisInd != -1)
                    {
                        thisMachineResult = thisMachinePairs[thisInd];
                    }else if(thisMachinePairs.Length !=0) { thisMachineResult = ",,"; }

                    string originalHash = resultsHash;

                    // resultsHash reads allResults, so the hash taken before this assignment is
                    // the old one and the one after is the new one. newHash cannot be null here.
                    allResults = negotiationLines.ToArray();
                    string newHash = resultsHash;

                    // The file is written and renegotiation is requested only when the content
                    // changed or head status flipped. An identical result is not rewritten on
                    // every call.
                    if (!newHash.Equals(originalHash) || headMachineChanged)
                    {
                        log("Neg file hash changed (" + newHash + ")");
                        try
                        {
                            log("Writing neg file for other machines.");
                            writeFile(negotiationLines.ToArray());
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, "Writing Neg File for other machines" + originalneg);
                        }

                        if (parent != null) { parent.sendActionRenegotiateVideos(); }
                    }
                    else { log("Neg file hash is the same as the previous (" + newHash + ")"); }
                }
                else
                {
                    // not head machine, get results from the file

                    if (fileStream.CanRead)
                    {
                        log("Reading video distribution results...");

                        try
                        {
                            allResults = readFile(); 
                            // ERROR: allResults is null. Converting to empty to avoid crash.
                            if (allResults == null) { log($"Error allResults is null. Converting to empty to avoid crash."); allResults = new string[0]; }
                            if (allResults.Length == 0)
                            {
                                // If the process is forced to this machine, exceute.
                                if (forceThisMachine)
                                {
                                    // With an empty file and forceThisMachine set, every video
                                    // output is taken locally in the same line format. For
                                    // example, a machine with outputs 2 and 3 builds its name
                                    // followed by ";,2,,3,", and the empty entries are dropped
                                    // when it is split later.
                                    log("Forcing this machine to process videos.");
                                    AERenderQueueItem[] vids = parent.getVideosOutputsSortedByTotalPixels();
                                    string forcedString = MachineManager.ThisMachineName + ";";
                                    foreach (AERenderQueueItem v in vids) { forcedString += ($",{v.rqIndex},"); }
                                    allResults = new string[] { forcedString };
                                }
                                else { log($"All Results Len: {allResults.Length}  Force: {forceThisMachine} ({caller}:{callerLine})"); }
                            }

                            // Every line also sets finalRenderMachine on the items it lists, so
                            // each machine knows who encodes what. The last line that matches this
                            // machine wins.
                            if (allResults.Length != 0)
                            {
                                thisMachineResult = ",,";
                                foreach (string s in allResults)
                                {
                                    string[] pair = s.Split(';');

                                    if (pair.Length >= 2 && RenderBoss.thisMachine.IsSameMachine(pair[0]))
                                    {
                                        thisMachineResult = pair[1];
                                        log("      Results for this machine: " + thisMachineResult);
                                    }

                                    try
                                    {
                                        string tmpMach = pair[0];
                                        // Both ',' and '.' separate indexes, and text that is not
                                        // a number is skipped.
                                        foreach (string ss in pair[1].Split(new char[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            int tmpInd;
                                            if (int.TryParse(ss, out tmpInd))
                                            {
                                                AERenderQueueItem tmp = parent.getRenderQueueItemByIndex(tmpInd);
                                                if (tmp != null) { tmp.finalRenderMachine = tmpMach; }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A line without ';' has no pair[1]; the exception is
                                        // caught here and only written to the console.
                                        Console.WriteLine("Error parsing finalRenderMachine (for info) " + ex.Message);
                                    }
                                }
                            }
                            else
                            {

                                // Error: results is zero.
                                if (reexecuteThread != null) { if (!reexecuteThread.IsAlive) { reexecuteThread = null; } }
                                if (reexecuteThread == null)
                                {
                                    reexecuteThread = new Thread(() =>
                                    {
                                        Random r = new Random();
                                        // Next returns a value from 1000 to 4999 ms. The log shows
                                        // whole seconds, so 3700 prints as 3.
                                        int retryTime = r.Next(1000, 5000);
                                        log($"Video Distribution file is empty. Retrying in {retryTime / 1000} seconds.");
                                        System.Threading.Thread.Sleep(retryTime);
                                        log("Retrying...");
                                        this.execute();
                                        reexecuteThread = null;
                                    });
                                    reexecuteThread.Start();
                                    busy = false;
                                    // Returning here skips writing this machine's result until the
                                    // retry runs execute again.
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, "Reading video distribution file " + originalneg);
                        }
                    }
                }

                // Both paths end here, so the line written and the video list always match the
                // latest result.
                resultThisMachine = thisMachineResult;


                {


                    string flags = "";
                    writeResultsForThisMachine(flags);

                    string[] thisMachineRqisStr = resultThisMachine.Split(new char[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries);


                    // Populate/ update list of RQIs to process in this machine
                    videosForThisMachine.Clear();
                    foreach (string rqiStr in thisMachineRqisStr)
                    {
                        int val;
                        if (int.TryParse(rqiStr, out val))
                        {
                            AERenderQueueItem item = parent.getRenderQueueItemByIndex(val);
                            if (item != null)
                            {
                                videosForThisMachine.Add(item);
                            }
                        }
                    }
                    log($"Populated RQI videos to process in this machine ({videosForThisMachine.Count} found)");



                    if (thisMachineResult != null)
                    {
                        if (parent?.bossInfoLocal != null)
                        {
                            // ",," trims to length 2 and ",4," to 3, so launchAME is called only
                            // when at least one index is assigned and finalVideoProcessing is
                            // positive.
                            if (thisMachineResult.Trim().Length >= 3 && parent.bossInfoLocal.finalVideoProcessing > 0)
                            { RenderBoss.Jobs.launchAME(); }
                        }
                    }
                                busy = false;
                }
                
            }
            catch (Exception ex)
            {
                // Clearing busy in the catch means a later execute is not blocked by a failure.
                busy = false;
                LogError(ex, $"Calculating video distribution | Called by {caller}(...):{callerLine} |");
            }




        }

        /// <summary>
        /// Reads the whole stream from position 0 as UTF-8 and splits it on Environment.NewLine,
        /// dropping blank lines. It returns null when no readable stream can be held.
        /// </summary>
        String[] readFile()
        {
            if (fileStream == null) { tryGrabVidNegStream(); }
            if (fileStream == null) { return null; }
            if (!fileStream.CanRead) { return null; }
            
            Byte[] inArr = new byte[fileStream.Length];
            fileStream.Position = 0;
            fileStream.Read(inArr, 0, (int)fileStream.Length);
            return System.Text.Encoding.UTF8.GetString(inArr).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        bool writeFile(string[] lines) { if (lines == null) { return false; } return writeFile(String.Join(Environment.NewLine, lines)); }
        /// <summary>
        /// Only a writable holder, which is the head, can write. Writing from position 0 and then
        /// SetLength cuts off older, longer content. For example, 120 old bytes followed by 80 new
        /// bytes leave 80.
        /// </summary>
        bool writeFile(string str)
        {
            if (str == null) { return false; }
            if (fileStream == null) { tryGrabVidNegStream(); }
            if (fileStream == null) { return false; }
            if (!fileStream.CanWrite) { return false; }
            Byte[] outArr = System.Text.Encoding.UTF8.GetBytes(str);
            fileStream.Position = 0;
            fileStream.Write(outArr, 0, outArr.Length);
            fileStream.Flush();
            fileStream.SetLength(outArr.Length);
            return true;
        }
        /// <summary>
        /// A new open is attempted whenever no writable stream is held, so a reader tries to become
        /// head on every call. FileMode.Create with FileShare.Read succeeds only when no other
        /// handle holds write access, and it empties the file. The read-only fallback shares
        /// ReadWrite so that it can coexist with the head's handle.
        /// </summary>
        FileStream tryGrabVidNegStream()
        {
            bool isHead = isHeadMachine;
            bool newFileStreamNeeded = fileStream == null;
            if (fileStream != null) { newFileStreamNeeded = !fileStream.CanWrite; }
            if (newFileStreamNeeded)
            {
                try {
                    // Assigning through the setter closes any read-only stream held before.
                    fileStream = new FileStream(videoDistributionFile,  FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    log("Opened file as a master.");
                }
                catch (Exception ex)
                {
                    // The file must have been created by another machine - open it as readonly.
                    try {
                        fileStream = new FileStream(videoDistributionFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        log("Opened file as a slave.");
                    }
                    catch (Exception exc)
                    {
                        LogError(exc, "Opening Video Distribution file " + videoDistributionFile);
                        // The setter ignores null, so this leaves whatever stream was held before.
                        fileStream = null;
                        headMachineChanged = !(isHead == isHeadMachine);
                        return null;

                    }



                    }
            }
            // Compares head status before and after the open, so a change in either direction sets
            // the flag.
            headMachineChanged = !(isHead == isHeadMachine);
            return fileStream;
        }

        /// <summary>
        /// Closes the stream the getter returns; any exception, including having no stream, is
        /// swallowed. Once a writable handle is closed, another machine's next open can succeed as
        /// head.
        /// </summary>
        internal void releaseVideoStream()
        {
            try
            {
                if (fileStream.CanWrite || fileStream.CanRead) { log($"Releasing Hold on results file. Can Read:{fileStream.CanRead} Write:{fileStream.CanWrite}"); }
                fileStream.Close();
            }catch(Exception ex)
            {
            }
        }

    }


    /// <summary>
    /// Average encode milliseconds per frame, keyed by frame pixel count, with a linear estimate
    /// for resolutions that have not been measured.
    /// </summary>
    class VideoTelemetry : SelfLogging
    {
        RenderBoss boss;
        /// <summary>
        /// The persisted averages, seeded with two resolutions in the constructor.
        /// </summary>
        public Dictionary<long, MillisPerVideoFrameSample> averageMillisPerVideoFrame;
        /// <summary>
        /// Samples waiting for processRecentVideoTimeSamples to fold them in.
        /// </summary>
        internal Dictionary<long, List<MillisPerVideoFrameSample>> recentVideoTimeSamples;
        internal Dictionary<long, Tuple<double, double>> slopeAndOffsetCache;

        /// <summary>
        /// The "video.telemetry" file in the app folder.
        /// </summary>
        internal string saveFile { get { return IO.GetFileInAppFolder("video.telemetry"); } }
        public void setParent(RenderBoss parent) { boss = parent; }
        /// <summary>
        /// Newtonsoft serializes the public members, including averageMillisPerVideoFrame,
        /// cachedCalculatedMillisPerVideoFrame and MachineInfo. A write failure is logged, not
        /// thrown.
        /// </summary>
        public void save(string file = null)
        {
            if (file == null) { file = saveFile; }
            string json = JsonConvert.SerializeObject(this);
            try
            {
                File.WriteAllText(file, json);
                log("Saved Telemetry data.");

            }
            catch (Exception ex)
            {
                LogError(ex, "Couldn't save Telemetry data");
            }
        }

        public void load()
        { 
            if (File.Exists(saveFile))
            {
                try
                {

                    VideoTelemetry vt = null;
                    // Up to five attempts, 30 ms apart; vt stays null if all of them fail.
                    for (int i=0; i<5;i++)
                    {
                        try
                        {
                            vt = JsonConvert.DeserializeObject<VideoTelemetry>(IO.TryReadFileText(saveFile));
                            break;
                        }
                        catch(Exception ex)
                        {
                            // sometimes it can't read the file
                            System.Threading.Thread.Sleep(30);
                        }
                    }
                    if (vt == null)
                    {
                        log($"Couldn't load telemetry data.");
                        return;
                    }

                    if(vt?.averageMillisPerVideoFrame != null)
                    {
                        // Loaded averages replace the current ones only with at least two entries.
                        // Otherwise the seeded pair stays, which gives calculateSlopeAndOffset two
                        // points. No other loaded member is copied.
                        if (vt.averageMillisPerVideoFrame.Count >= 2)
                        {
                            averageMillisPerVideoFrame = vt.averageMillisPerVideoFrame;
                        }
                    }
                    log("Loaded telemetry data.");
                }
                catch (Exception e)
                {
                    Logger.Add(e, "Trying to load telemetry data.");
                }
            }else { log("Telemetry file not found.");  }
        }
        /// <summary>
        /// Samples are grouped by width times height, so 1920x1080 and 1080x1920 share a key.
        /// </summary>
        internal void addVideoTimeSample(int width, int height, int millis)
        {
            MillisPerVideoFrameSample insert = new MillisPerVideoFrameSample(width, height, millis);
            if (recentVideoTimeSamples.TryGetValue(insert.pixels, out List<MillisPerVideoFrameSample> input))
            {
                input.Add(insert);
            }
            else{ recentVideoTimeSamples.Add(insert.pixels,new List<MillisPerVideoFrameSample>{ insert }); }
        }
        /// <summary>
        /// Returns the mean milliseconds and the sample count, or (0, 0) when nothing is recorded
        /// for Px.
        /// </summary>
        internal Tuple<double, int> getAverageOfRecentVideoSamples(long Px)
        {
            if (recentVideoTimeSamples.TryGetValue(Px, out List<MillisPerVideoFrameSample> samples))
            {
                double totalMillis = 0;
                foreach (MillisPerVideoFrameSample s in samples){ totalMillis += s.millis;  }
                return new Tuple<double, int>(totalMillis/(double)samples.Count, samples.Count);
            }
            else { return new Tuple<double, int>(0,0);  }
        }
        /// <summary>
        /// Built fresh on each read; the GPU entry stays empty until setParent has given a boss.
        /// The setter discards the value.
        /// </summary>
        public Dictionary<string, string> MachineInfo
        {
            get
            {
                string aeVersions = string.Join<int>(", ", AdobeTools.InstalledAEVersionYears());
                string gpus = "";
                if (boss != null) { gpus = PerformanceData.GpuList; }
                return new Dictionary<string, string>
                {
                    { "Machine", MachineManager.ThisMachineName },
                    { "OS", QuaviBex.Tools.GetOSFullName() },
                    { "CPU(s)", PerformanceData.GetCPUNames() },
                    { "RAM", PerformanceData.TotalRam.ToString() },
                    { "GPU(s)", gpus },
                    { "Render Boss Version", RenderBoss.Info.Version },
                    { "AE Installed", aeVersions }
                };
            }
            private set { }
        }
            
        internal void processRecentVideoTimeSamples()
        {
            foreach(KeyValuePair<long, List<MillisPerVideoFrameSample>> pair in recentVideoTimeSamples)
            {
                // prepare for processing
                long px = pair.Key;
                // The width and height come from the last sample in the list.
                List<MillisPerVideoFrameSample> samples = pair.Value;
                int totalMillis = 0;
                int width = 0, height = 0;
                if (samples.Count == 0) { continue; }
                foreach (MillisPerVideoFrameSample sample in samples)
                {
                    totalMillis += sample.millis;
                    width = sample.frameWidth;
                    height = sample.frameHeight;
                }
                int newMillis = (int)((double)totalMillis / (double)samples.Count);
                if (averageMillisPerVideoFrame.TryGetValue(px, out MillisPerVideoFrameSample output))
                {
                    // averages out the last few hours of samples
                    output.millis = ((output.millis * 2) + newMillis) / 3;
                    log($"Combined {samples.Count} samples into data for {width}x{height} video. Average result: {output.millis}");
                }
                else
                {
                    averageMillisPerVideoFrame.Add(px, new MillisPerVideoFrameSample(width, height, newMillis));
                    log($"Added {samples.Count} samples into data for {width}x{height} video. Average result: {newMillis}");
                }
                // The key stays with an empty list, and the Count check skips it on later runs.
                samples.Clear();
            }
        }


        /// <summary>
        /// With useCacheIfAvailable set, a missing key throws inside the try and the value is
        /// computed instead. The result is offset plus slope times Px, floored at 1 and truncated
        /// to long. With the seeded points, 3840x2160 (8,294,400 px) gives about 108.16 + 367.35 =
        /// 475.5, so 475.
        /// </summary>
        public long calculateMillisTimeFor(long Px, bool useCacheIfAvailable = false)
        {
            if (useCacheIfAvailable)
            {
                try
                {
                    return cachedCalculatedMillisPerVideoFrame[Px];
                }
                catch (Exception ex) { }
            }

            double calculatedSlope =0;
            double calculatedOrigin=0;
            calculateSlopeAndOffset(Px, out calculatedSlope, out calculatedOrigin);
            double outReturn = calculatedOrigin + (calculatedSlope * Px);
            if (outReturn <= 0) { outReturn = 1; }

            try
            {
                // Add throws on a key already present, and the indexer then overwrites it, so the
                // cache holds the last computed value for each pixel count.
                cachedCalculatedMillisPerVideoFrame.Add(Px, (long)outReturn);
            }catch(Exception ex)
            {
                try
                {
                    cachedCalculatedMillisPerVideoFrame[Px] = (long)outReturn;
                }catch(Exception exc) { }
            }


            return (long)outReturn;

        }



        public Dictionary<long, long> cachedCalculatedMillisPerVideoFrame;
        /// <summary>
        /// With fewer than two averages, the default line is returned. With exactly two, they are
        /// used in dictionary order. Otherwise the two points are chosen by distance to Px.
        /// </summary>
        public void calculateSlopeAndOffset(long Px, out double slope, out double offset)
        {
            if (averageMillisPerVideoFrame.Count < 2)
            {
                slope = defaultSlope;
                offset = defaultOffset;
                return;
            }

            double resultSlope = defaultSlope;
            double resultOffset = defaultOffset;
            // Convert Values to array
            long[] pixelsLeftAndRight = new long[2];
            long[] millisForLeftAndRight = new long[2];
            if (this.averageMillisPerVideoFrame.Count == 2)
            {
                // Return the values in array.
                int i = 0;
                foreach (KeyValuePair<long, MillisPerVideoFrameSample> pair in averageMillisPerVideoFrame)
                {
                    if (i < pixelsLeftAndRight.Length)
                    {
                        pixelsLeftAndRight[i] = pair.Key;
                        millisForLeftAndRight[i] = pair.Value.millis;
                    }
                    i++;
                }
            }
            else
            {
                // Picks two stored resolutions by distance to Px; 0 marks an empty slot, and each
                // of the first two resolutions fills one slot. When both points share a pixel
                // count, the default line is kept.
                foreach (KeyValuePair<long, MillisPerVideoFrameSample> pair in averageMillisPerVideoFrame)
                {
                    for (int i = 0; i < pixelsLeftAndRight.Length; i++)
                    {
                        if (pixelsLeftAndRight[i] == 0)
                        {
                            pixelsLeftAndRight[i] = pair.Key;
                            millisForLeftAndRight[i] = pair.Value.millis;
                            break;
                        }
                        else
                        {
                            int inv = 1 - i; // Index of value that is already there.
                            long first = Math.Abs(Px - pixelsLeftAndRight[i]);
                            long second = Math.Abs(Px - pair.Key);
                            if (pixelsLeftAndRight[inv] != 0 && pixelsLeftAndRight[inv] != pair.Key && second < first)
                            {
                                pixelsLeftAndRight[i] = pixelsLeftAndRight[inv];
                                millisForLeftAndRight[i] = millisForLeftAndRight[inv];
                                pixelsLeftAndRight[inv] = pair.Key;
                                millisForLeftAndRight[inv] = pair.Value.millis;
                            }
                        }
                    }
                }
            }

            if (pixelsLeftAndRight[0] != pixelsLeftAndRight[1])
            {
                // The line through both points. For the seeded (2,073,600, 200) and (8,847,360,
                // 500), the slope is 300/6,773,760 ≈ 0.0000443 and the offset is 500 − 391.84 ≈
                // 108.16, which returns 200 at 1920x1080.
                resultSlope = (double)(millisForLeftAndRight[0] - millisForLeftAndRight[1]) / (double)(pixelsLeftAndRight[0] - pixelsLeftAndRight[1]);
                resultOffset = ((double)millisForLeftAndRight[1] - ((double)pixelsLeftAndRight[1] * resultSlope));
            }

            slope = resultSlope;
            offset = resultOffset;
            return;
        }





        /// <summary>
        /// Used when fewer than two averages exist or when the two chosen points have the same
        /// pixel count.
        /// </summary>
        double defaultOffset;
        double defaultSlope;

        public VideoTelemetry()
        {
            // Seeds 1920x1080 at 200 ms and 4096x2160 at 500 ms, so an estimate is possible before
            // any sample exists.
            averageMillisPerVideoFrame = new Dictionary<long, MillisPerVideoFrameSample>()
            {
                    {1920*1080,new MillisPerVideoFrameSample(1920,1080,200) },
                    {4096*2160,new MillisPerVideoFrameSample(4096,2160,500) }
            };
            recentVideoTimeSamples = new Dictionary<long, List<MillisPerVideoFrameSample>>();
            slopeAndOffsetCache = new Dictionary<long, Tuple<double, double>>();
            cachedCalculatedMillisPerVideoFrame = new Dictionary<long, long>();

            defaultOffset = 63.08163265;
            defaultSlope = 0.00008724844104;
        }
    }
    /// <summary>
    /// One timing measurement, or one stored average, for a frame size.
    /// </summary>
    class MillisPerVideoFrameSample
    {
        /// <summary>
        /// The constructor never sets _pixels, so pixels is width times height; 1920x1080 gives
        /// 2,073,600.
        /// </summary>
        public Int64 pixels { get { if (_pixels > 0) { return _pixels; } return frameWidth* frameHeight; } private set { _pixels = value; } }
        private Int64 _pixels = 0;
        public int millis;
        public int frameWidth;
        public int frameHeight;
        public MillisPerVideoFrameSample(int width, int height, int millis)
        {
            this.millis = millis;
            this.frameWidth = width;
            this.frameHeight = height;
        }


    }
}
