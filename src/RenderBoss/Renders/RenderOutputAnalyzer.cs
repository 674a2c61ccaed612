/*
 * Checks the output files of a render job against what its render queue items should have
 * produced, and tallies the outcome in an OutputFileCountResult. For each item and output, a path
 * with a bracketed run of # is expanded to one file per frame, and any other path is taken as a
 * single video. Each file is then tested for existence, size and write time. The result and the AE
 * error and warning counts are kept as JSON in a per-machine file beside the job file, loaded on
 * construction and saved after analyze when useFile is set. OutputFileCountResult merges several
 * results with Add.
 */
using Newtonsoft.Json;
using RenderBoss.Renders;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;

namespace RenderBoss.Renders
{
    public class RenderOutputAnalyzer : SelfLogging
    {
        /// <summary>
        /// AE's error count for the job; analyze with affectRenderObject raises or lowers it from
        /// the frame checks.
        /// </summary>
        public int errorsReportedByAe = 0;
        public int warningsReportedByAe = 0;
        /// <summary>
        /// Result of the last analyze call or of the saved file; null after reset.
        /// </summary>
        public OutputFileCountResult results;
        private RenderJob parent;
        /// <summary>
        /// Saved JSON path: the job file's full path, a dot, this machine's name and
        /// .outputResults, so each machine keeps its own copy. With no parent or file the null part
        /// becomes empty, leaving a path that starts with a dot.
        /// </summary>
        private string filepath => parent?.file?.FullName + "." + MachineManager.ThisMachineName + ".outputResults";
        bool useFile = true;

        /// <summary>
        /// With useFile set, results saved earlier for this job on this machine are loaded straight
        /// away.
        /// </summary>
        public RenderOutputAnalyzer(RenderJob parent, bool useFile = true)
        {
            this.parent = parent;
            this.useFile = useFile;
            if(useFile)
                load();
        }
        /// <summary>
        /// Clears the result and counts in memory only; the saved file stays as it is until the
        /// next save.
        /// </summary>
        internal void reset()
        {
            results = null;
            errorsReportedByAe = 0;
            warningsReportedByAe = 0;
        }
        /// <summary>
        /// Serializes the analyzer with Json.NET, which writes its public fields such as results
        /// and the two counts, and writes the JSON as a single line.
        /// </summary>
        internal void save()
        {
            string json = JsonConvert.SerializeObject(this);
            QuaviBex.IO.TryWriteLinesToFile(filepath, new string[] { json });
        }
        /// <summary>
        /// A missing, unreadable or empty file leaves the fields unchanged; otherwise the lines are
        /// joined back, and only results and the two counts are copied from the parsed object. Any
        /// exception is logged, not thrown.
        /// </summary>
        internal void load()
        {
            try
            {
                FileInfo file = new FileInfo(filepath);
                if (!file.Exists)
                    return;
                string[] lines = QuaviBex.IO.TryReadFileLines(file.FullName);
                if (lines == null)
                    return;
                if (lines.Length == 0)
                    return;
                RenderOutputAnalyzer loaded = JsonConvert.DeserializeObject<RenderOutputAnalyzer>(string.Join(Environment.NewLine, lines));
                this.results = loaded.results;
                this.errorsReportedByAe = loaded.errorsReportedByAe;
                this.warningsReportedByAe = loaded.warningsReportedByAe;
            }
            catch(Exception e) { LogError(e, "Loading RenderOutputAnalyzer for file " + filepath); }           
        }

        /// <summary>
        /// Walks the job's render queue items in order. It skips items whose frames end before
        /// startFrame and, when itemsToCheck is given, items whose matching video item is not in
        /// it. maxFrames, if non-negative, caps how many frames are listed. Returns null without a
        /// parent; otherwise it stores the result in results and returns it.
        /// </summary>
        public OutputFileCountResult analyze(int startFrame = 0, int maxFrames = -1, AERenderQueueItem[] itemsToCheck = null, bool affectRenderObject = false, bool deleteUnfinished = false, bool deleteAllFrames = false, bool deleteContainingFolder = false, bool includeNonMMImageSequences = false, long maxFramesToCheck = -1, int framesToDelete = -1)
        {
            if (parent == null)
                return null;
            OutputFileCountResult r = new OutputFileCountResult();
            Stopwatch sw = Stopwatch.StartNew();
            // AE's count at the start decides below whether frame checks add errors (AE reported
            // none) or take them away (AE reported some).
            int prevErrors = errorsReportedByAe;
            int errors = 0;
            int filesCheckedSoFar = 0;
            int frameCountPerRQI = 0;
            int frameCountSoFar = 0;
            int newStartFrame = 0;
            foreach (var rqi in parent.renderQueueItems)
            {
                // frameCountPerRQI is the running frame total up to the end of this item. Example:
                // items of 100 and 50 frames with startFrame 120: the first ends at 100, below
                // 120, so it is skipped and newStartFrame becomes 100; the second ends at 150 and
                // is checked.
                frameCountPerRQI += (int) rqi.durationFrames; //start is 0 for this loop
                if(startFrame > frameCountPerRQI)
                {
                    newStartFrame += (int)rqi.durationFrames;
                    continue;
                }
                if (itemsToCheck != null && !itemsToCheck.Contains(rqi.matchingVideoRqi))
                {
                    newStartFrame += (int)rqi.durationFrames;
                    continue;
                }
                // startOffset is how far into this item startFrame lands, used only while the
                // frames of items already checked are below startFrame. In the example above it is
                // 120 - 100 = 20, so the second item's check starts 20 frames in and expects 30
                // frames.
                int startOffset = 0;
                if(startFrame>0 && frameCountSoFar < startFrame)
                {
                    startOffset = startFrame - newStartFrame;
                    if (startOffset < 0)
                        startOffset = 0;
                }
                frameCountSoFar += (int)rqi.durationFrames;
                int framesWithErrorsBefore = r.framesWithErrors.Count;
                foreach (var output in rqi.outputs)
                {
                    string fp = QuaviBex.IO.UriToLocalPath(output.filepath);
                    if (output.equivalentLocalFilepath!=null && output.equivalentLocalFilepath.Trim().Length > 0)
                        fp = output.equivalentLocalFilepath;
                    // Decoding URL-escaped brackets lets the frame-number pattern below match.
                    fp = fp.Replace("%5B", "[").Replace("%5D", "]");

                    List<AEFrame> frames = new List<AEFrame>();
                    log("   Analyzing " + fp, Logger.print_debug_outputAnalysis);
                    // The bracketed run of # sets the frame-number width, the match length minus
                    // the two brackets: [####] gives 4, so frame 7 becomes 0007. A path without it
                    // is one video file.
                    Match match = new Regex(@"\[#{1,}\]").Match(fp);
                    bool isVideo = !match.Success;
                    if(isVideo) //Is video
                    {
                        frames.Add(new AEFrame() { filepath = fp });
                        r.totalVideos++;
                    }
                    else
                    {
                        int minFrameDigits = match.Length - 2;
                        if (minFrameDigits > 0)
                        {
                            long expectedFrames = rqi.durationFrames - startOffset;
                            long startCount = (rqi.startFrame + startOffset);
                            long endCount = rqi.endFrame;
                            // Without an offset the loop also tries one frame before the start and
                            // one past the end. Example: frames 1 to 100 are tried as 0 to 101.
                            if (startOffset == 0)
                            {
                                startCount--;
                                endCount++;
                            }
                            for (long i = startCount; i <= endCount; i++)
                            {
                                string iStr = (i + "").PadLeft(minFrameDigits, '0');
                                string newFilePath = fp.Replace(match.Value, iStr);
                                bool shouldAdd = false;
                                // The frame before the start counts only if its file exists.
                                // Frames from endFrame on count only while fewer than
                                // expectedFrames are listed, so they fill a short range, and
                                // frames in between always count. Example: start 1, end 100, 100
                                // frames expected: frames 1–99 give 99, so frame 100 is added and
                                // 101 is not.
                                if (i == rqi.startFrame - 1) //Is an extra
                                {
                                    if (File.Exists(newFilePath)) //We will only add it if it exists
                                    {
                                        shouldAdd = true;
                                    }
                                }
                                else if (i >= rqi.endFrame) //Is an extra
                                {
                                    if (frames.Count < expectedFrames) //Valid if there are frames missing.
                                    {
                                        shouldAdd = true;
                                    }
                                }
                                else //Is a valid frame
                                {
                                    shouldAdd = true;
                                }
                                if (shouldAdd)
                                {
                                    // Stops once the frames of earlier checked items plus those
                                    // listed here, less the videos counted so far, reach
                                    // maxFrames.
                                    if (maxFrames >= 0 && frameCountSoFar - (int)rqi.durationFrames + frames.Count - r.totalVideos >= maxFrames)
                                        break;
                                    frames.Add(new AEFrame() { rqi = rqi, output = output, number = i, filepath = newFilePath });
                                }
                            }
                        }
                        r.totalFrames += frames.Count;
                    }
                    long outputSize = 0;
                    // Each output overwrites finishedInThisMachine, so the result reflects the
                    // last output checked.
                    bool fromThisMachine = rqi.finalRenderMachine.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase);
                    r.finishedInThisMachine = fromThisMachine;

                    // Files are looked at only when finalVideoProcessing is 0; otherwise frames
                    // are listed and counted in totalFrames, but none are checked.
                    if (parent.bossInfoLocal.finalVideoProcessing == 0)
                    {
                        for (int fpi = 0; fpi < frames.Count; fpi++)
                        {
                            string checkFilepath = frames[fpi].filepath;
                            log("     Checking " + checkFilepath, null);
                            filesCheckedSoFar++;
                            FileInfo frameFileInfo = new FileInfo(checkFilepath);
                            if (frameFileInfo.Exists)
                            {
                                if (isVideo)
                                    r.videosFound++;
                                else
                                    r.framesFound++;
                                outputSize += frameFileInfo.Length;
                                if (!isVideo)
                                {
                                    // Running mean over found frames in integer math: new = (mean
                                    // × n + size) / (n + 1). Example: a mean of 1000 over 2 frames
                                    // plus a 400-byte frame gives (2000 + 400) / 3 = 800.
                                    r.averageFrameFileSize = (r.averageFrameFileSize * r.averageSamples + frameFileInfo.Length) / (r.averageSamples + 1);
                                    r.averageSamples++;
                                }
                                DateTime renderJobStatusTime = parent.currentStatus.timeStarted;
                                DateTime fileTime = frameFileInfo.LastWriteTime;
                                int timeComparison = fileTime.CompareTo(renderJobStatusTime);
                                // Good means written at or after the job's start time, or existing
                                // frames were being skipped, and either over 10 bytes or reported
                                // by QuaviBex.IO.IsFileLocked.
                                bool goodFrame = (timeComparison >= 0 || rqi.skipExistingFrames) && (frameFileInfo.Length > 10 || QuaviBex.IO.IsFileLocked(checkFilepath));
                                string logLine = "Good: " + goodFrame + " Exists:" + File.Exists(checkFilepath) + " Output:" + fileTime + " Render:" + renderJobStatusTime + "  result:" + timeComparison + "  Size: " + frameFileInfo.Length + " Skip:" + rqi.skipExistingFrames;
                                log("       " + logLine, null);
                                // Frames are sorted into error and warning lists only when the
                                // item was finished on this machine or
                                // parent.isLastMachineRendering is set.
                                if (fromThisMachine || parent.isLastMachineRendering)
                                {
                                    string folder = QuaviBex.IO.FilenameOnly(fp, false);
                                    if (!goodFrame)
                                    {

                                        log("       Error on file " + checkFilepath + "  " + logLine, Logger.print_outputAnalysis);
                                        r.framesWithErrors.Add(frames[fpi]);
                                    }
                                    // Under 10 bytes is unfinished; otherwise under a tenth of the
                                    // running mean is abnormal. Example: with a mean of 800, a
                                    // 70-byte frame is abnormal and a 9-byte frame unfinished.
                                    if (frameFileInfo.Length < 10)
                                    {
                                        r.framesUnfinished.Add(frames[fpi]);
                                    }
                                    else if (frameFileInfo.Length < r.averageFrameFileSize / 10)
                                    {
                                        r.framesOfAbnormalSize.Add(frames[fpi]);
                                    }
                                    if (timeComparison < 0)
                                        r.framesWithWrongDate.Add(frames[fpi]);
                                    if (affectRenderObject)
                                    {
                                        // Adds to the AE error count only when AE had reported
                                        // none. When AE had, a good frame takes one off, down to
                                        // zero, unless existing frames were skipped.
                                        if (!goodFrame && prevErrors == 0)
                                            errorsReportedByAe++;//Add error for bad frame
                                        if (goodFrame && prevErrors > 0 && !rqi.skipExistingFrames && errorsReportedByAe > 0)
                                            errorsReportedByAe--;
                                    }
                                }
                            }
                            else //Missing file
                            {
                                // A missing video goes to videosMissing without counting as an
                                // error; a missing frame is counted and, with affectRenderObject
                                // set and no AE errors at the start, also adds one to AE's count.
                                if (isVideo)
                                {
                                    r.videosMissing.Add(output);
                                }
                                else
                                {
                                    log("     Doesn't exist", null);
                                    r.framesMissing.Add(frames[fpi]);
                                    errors++;
                                    if (affectRenderObject && prevErrors == 0)
                                        errorsReportedByAe++;//Add error for missing frame
                                }
                            }
                        }
                    }
                    // The count is compared with the one from before this item's first output, so
                    // once any output of the item adds error frames the flag stays true for its
                    // later outputs.
                    if (affectRenderObject)
                        rqi.errorsInFiles = r.framesWithErrors.Count > framesWithErrorsBefore;
                    // Items with no matching video item add to the final render size; the others
                    // add to the frame size.
                    if (rqi.matchingVideoRqi == null)
                        r.finalRendersTotalSize += outputSize;
                    else
                        r.framesTotalSize += outputSize;
                    log("File: " + QuaviBex.IO.FilenameOnly(output.filepath, false) + "  Machine: " + rqi.finalRenderMachine, null);
                }
            }
            r._millisTakenToCalculate = sw.ElapsedMilliseconds;
            results = r;
            if(useFile)
                save();
            return r;
        }
    }
    /// <summary>
    /// Tally of one analyze call, or of several combined with Add.
    /// </summary>
    public class OutputFileCountResult
    {
        public List<AERenderOutput> videosMissing = new List<AERenderOutput>();
        public List<AEFrame> framesMissing = new List<AEFrame>();
        public List<AEFrame> framesUnfinished = new List<AEFrame>();
        public List<AEFrame> framesDeleted = new List<AEFrame>();
        public List<AEFrame> framesOfAbnormalSize = new List<AEFrame>();
        public List<AEFrame> framesWithWrongDate = new List<AEFrame>();
        public long averageFrameFileSize = 0;
        public long framesTotalSize = 0;
        public long finalRendersTotalSize = 0;
        public long _millisTakenToCalculate = 0;
        public long totalFrames = 0;
        public long totalVideos = 0;
        public long framesFound = 0;
        public long videosFound = 0;
        public long averageSamples = 0;
        public bool finishedInThisMachine = false;
        /// <summary>
        /// Both combined lists are built fresh on each read with duplicates dropped, so adding to
        /// them changes nothing stored.
        /// </summary>
        public List<AEFrame> framesWithErrors { get => AddLists(framesMissing, framesUnfinished); }
        public List<AEFrame> framesWithWarnings { get => AddLists(framesOfAbnormalSize, framesWithWrongDate); }

        public override string ToString() { return getSummary(); }
        /// <summary>
        /// Shows found/total for videos and frames; a missing count appears only when it is
        /// non-zero, and extraDetails adds the warning counts and sizes to one decimal place.
        /// </summary>
        public string getSummary(bool extraDetails = false)
        {
            int len_videosMissing = len(videosMissing);
            int len_framesMissing = len(framesMissing);
            string r = string.Format("Videos Found: {0}/{1} ", videosFound, totalVideos)
                + (len_videosMissing > 0 ? string.Format("({0} Missing)", len_videosMissing) : "")
                + string.Format(" || Frames Found: {0}/{1} ", framesFound, totalFrames)
                + (len_framesMissing > 0 ? string.Format("({0} Missing)", len_framesMissing) : "")
                + string.Format(" Unfinished:{0} Deleted:{1}", len(framesUnfinished), len(framesDeleted));
            int decPlaces = 1;
            if (extraDetails)
            {
                r += string.Format(" Abnormally Sized: {0} Frames with Wrong Date: {1} Frames Total Size: {2} || Final Renders Size: {3} | Average Frame Size: {4}",
                        len(framesOfAbnormalSize),
                        len(framesWithWrongDate),
                        QuaviBex.Tools.BytesToHumanReadable(framesTotalSize, decPlaces),
                        QuaviBex.Tools.BytesToHumanReadable(finalRendersTotalSize, decPlaces),
                        QuaviBex.Tools.BytesToHumanReadable(averageFrameFileSize, decPlaces)
                        );
            }
            return r;
        }
        /// <summary>
        /// Adds counts and sizes and merges frame lists without duplicates. The mean frame size is
        /// recombined weighted by sample counts: 1000 over 2 samples merged with 400 over 1 gives
        /// (400 + 2000) / 3 = 800. When both sides have zero samples the mean is left as it is.
        /// finishedInThisMachine, _millisTakenToCalculate and videosMissing's counters are not
        /// combined; missing videos are appended if not already listed.
        /// </summary>
        public void Add(OutputFileCountResult toAdd)
        {            
            this.totalFrames += toAdd.totalFrames;
            this.totalVideos += toAdd.totalVideos;
            this.framesFound += toAdd.framesFound;
            this.videosFound += toAdd.videosFound;
            this.framesTotalSize += toAdd.framesTotalSize;
            this.finalRendersTotalSize += toAdd.finalRendersTotalSize;
            this.framesUnfinished = AddLists(this.framesUnfinished, toAdd.framesUnfinished);
            this.framesWithWrongDate = AddLists(this.framesWithWrongDate, toAdd.framesWithWrongDate);
            this.framesOfAbnormalSize = AddLists(this.framesOfAbnormalSize, toAdd.framesOfAbnormalSize);
            this.framesMissing = AddLists(this.framesMissing, toAdd.framesMissing);
            this.framesDeleted = AddLists(this.framesDeleted, toAdd.framesDeleted);
            
            long newAVGSamples = this.averageSamples + toAdd.averageSamples;
            if(newAVGSamples > 0)
            {
                this.averageFrameFileSize = (toAdd.averageFrameFileSize * toAdd.averageSamples + this.averageFrameFileSize * this.averageSamples) / newAVGSamples;
                this.averageSamples = newAVGSamples;
            }
            foreach(var video in toAdd.videosMissing)
            {
                if(!this.videosMissing.Contains(video))
                    this.videosMissing.Add(video);
            }
        }

        /// <summary>
        /// A null list counts as zero.
        /// </summary>
        private int len(List<AEFrame> list)
        {
            if (list == null)
                return 0;
            return list.Count;
        }
        private int len(List<AERenderOutput> list)
        {
            if (list == null)
                return 0;
            return list.Count;
        }
        /// <summary>
        /// Returns a new list with all of list1, then the items of list2 not already present; a
        /// null list counts as empty, and duplicates already inside list1 are kept.
        /// </summary>
        private List<AEFrame> AddLists(List<AEFrame> list1, List<AEFrame> list2)
        {
            List<AEFrame> result = new List<AEFrame>();
            if (list1 != null)
                result.AddRange(list1);
            if (list2 != null)
                foreach (var item in list2)
                {
                    if (!result.Contains(item))
                        result.Add(item);
                }
            return result;
        }
    }
}
