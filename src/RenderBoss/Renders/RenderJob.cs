/*
 * Represents one render job on this machine. It reads the job's JSON description, keeps a copy
 * holding only the enabled render queue items, and tracks the job's status across every machine
 * whose per-machine status file sits in the job's folder. Loading drives the rest: load parses the
 * file through setBossInfo and creates or merges this machine's status. It then runs
 * processRQIOutputs to total frames and link frame outputs to their videos, and
 * populateOutputDictionary to map output paths for this machine. Before a render, getVariableLines
 * and exportVariables write a variables script for a render thread, and checkAllFrames counts and
 * deletes temporary frames on disk. Status changes pass through setStatus, which checks a fixed
 * transition table, writes the status file on a background thread and can broadcast the change to
 * other machines.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace RenderBoss.Renders
{
    /// <summary>
    /// Most steps here catch their own exceptions and log them, so a failure usually leaves fields
    /// as they were rather than reaching the caller.
    /// </summary>
    public class RenderJob : SelfLogging
    {


        /// <summary>
        /// Re-entrancy guard for updateStatusFromAllMachines: while it is set, another call returns
        /// at once instead of rebuilding the status groups a second time.
        /// </summary>
        private bool updatingStatusOtherMachines = false;
        /// <summary>
        /// Default folder for archiveFiles and DeleteOldArchiveFiles when no folder is given; it is
        /// resolved once, when the class is first used.
        /// </summary>
        private static DirectoryInfo RenderArchiveFolder = IO.GetSubDirInUserAppFolder("Render Archives");
        /// <summary>
        /// Owning manager, used by isRendering to tell whether this job is the one this machine is
        /// currently rendering.
        /// </summary>
        private JobManager manager;
        internal FileInfo file;
        /// <summary>
        /// AE communication channels keyed by lowercased path. getPendingPackets creates them on
        /// demand, so each path reuses a single channel.
        /// </summary>
        public Dictionary<string, AEComm> aeComms = new Dictionary<string, AEComm>();
        /// <summary>
        /// Filtered copy of the job info with only enabled render queue items and totals recomputed
        /// from them; almost every method reads this one.
        /// </summary>
        public BossFileInfo bossInfoLocal = null;
        /// <summary>
        /// The job info exactly as parsed. getVariableLines reads its full item list to mark
        /// disabled items, and reads its AE version.
        /// </summary>
        public BossFileInfo bossInfoOriginal = null;
        /// <summary>
        /// Set by updateFileCount. getVariableLines reads its totalFrames and framesFound without a
        /// null check, so updateFileCount has to run before variables are exported.
        /// </summary>
        internal OutputFileCountResult fileCountResult;
        /// <summary>
        /// Extension of job files. The names of the status, negotiation and shared-status files are
        /// derived by swapping this extension out of the job file name.
        /// </summary>
        public const string RENDER_FILETYPE = ".jboss";
        public const string MACHINE_STATUS_FILETYPE = ".machinestatus";
        public const string OUTPUT_RESULTS_FILETYPE = ".outputResults";
        public const string ALLMACHINES_FILETYPE = ".status";
        /// <summary>
        /// Marker in temp frame folder and file names; HashedTempPrefix puts the output hash in
        /// front of it.
        /// </summary>
        public const string TEMP_PREFIX = "_BossTMP_";
        public const string VIDEO_NEGOTIATION_FILETYPE = ".rbneg";
        /// <summary>
        /// Status names stored in status files, used as keys of the transition table and of the
        /// per-status groups. Comparisons with == here are case-sensitive.
        /// </summary>
        public const string STATUS_Error = "Error";
        public const string STATUS_Warning = "Warning";
        public const string STATUS_Stopped = "Stopped";
        public const string STATUS_Success = "Success";
        public const string STATUS_Pending = "Pending";
        public const string STATUS_Rendering = "Rendering";
        public const string STATUS_Skipped = "Skipped";

        internal static readonly Color COLOR_Error = Color.DarkRed;
        internal static readonly Color COLOR_Warning = Color.FromArgb(110, 120, 000);
        internal static readonly Color COLOR_Stopped = Color.DarkOrange;
        internal static readonly Color COLOR_Success = Color.DarkGreen;
        internal static readonly Color COLOR_Pending = Color.FromArgb(032, 064, 128);
        internal static readonly Color COLOR_Rendering = Color.CornflowerBlue;
        internal static readonly Color COLOR_Skipped = Color.DimGray;
        public RenderProgressTracker localProgress;
        public RenderProgressTracker globalProgress;

        /// <summary>
        /// Maps each of the seven status names to the color used to show it.
        /// </summary>
        public static readonly Dictionary<string, Color> ColorPerStatus = new Dictionary<string, Color>()
        {
            { STATUS_Warning, COLOR_Warning },
            { STATUS_Stopped, COLOR_Stopped },
            { STATUS_Success, COLOR_Success },
            { STATUS_Pending, COLOR_Pending },
            { STATUS_Rendering, COLOR_Rendering },
            { STATUS_Skipped, COLOR_Skipped},
            { STATUS_Error, COLOR_Error },

         };

        /// <summary>
        /// Allowed transitions: the outer key is the current status, the inner key the requested
        /// one, and true means allowed. Same-to-same pairs are not listed because
        /// canChangeStatusTo_Dictionary accepts equal statuses before looking here. For example,
        /// Pending may go to Success, Skipped or Rendering but not to Error. Error, Warning and
        /// Success may only go back to Pending. Stopped and Skipped may go to Pending, Error,
        /// Warning or Success. Rendering may go nowhere.
        /// </summary>
        private static Dictionary<string, Dictionary<string, bool>> StatusFromToDictionary = new Dictionary<string, Dictionary<string, bool>>()
        {
            { STATUS_Pending, new Dictionary<string, bool>()
                {
                    { STATUS_Error, false },
                    { STATUS_Warning, false },
                    { STATUS_Stopped, false },
                    { STATUS_Success, true },
                    { STATUS_Skipped, true },
                    { STATUS_Rendering, true },
                }
            },
            { STATUS_Error, new Dictionary<string, bool>()
                {
                    { STATUS_Pending, true },
                    { STATUS_Warning, false },
                    { STATUS_Stopped, false },
                    { STATUS_Success, false },
                    { STATUS_Skipped, false },
                    { STATUS_Rendering, false },
                }
            },
            { STATUS_Warning, new Dictionary<string, bool>()
                {
                    { STATUS_Pending, true },
                    { STATUS_Error, false },
                    { STATUS_Stopped, false },
                    { STATUS_Success, false },
                    { STATUS_Skipped, false },
                    { STATUS_Rendering, false },
                }
            },
            { STATUS_Stopped, new Dictionary<string, bool>()
                {
                    { STATUS_Pending, true },
                    { STATUS_Error, true },
                    { STATUS_Warning, true },
                    { STATUS_Success, true },
                    { STATUS_Skipped, false },
                    { STATUS_Rendering, false },
                }
            },
            { STATUS_Success, new Dictionary<string, bool>()
                {
                    { STATUS_Pending, true },
                    { STATUS_Error, false },
                    { STATUS_Warning, false },
                    { STATUS_Stopped, false },
                    { STATUS_Skipped, false },
                    { STATUS_Rendering, false },
                }
            },
            { STATUS_Skipped, new Dictionary<string, bool>()
                {
                    { STATUS_Pending, true },
                    { STATUS_Error, true },
                    { STATUS_Warning, true },
                    { STATUS_Success, true },
                    { STATUS_Stopped, false },
                    { STATUS_Rendering, false },
                }
            },
            { STATUS_Rendering, new Dictionary<string, bool>()
                {
                    { STATUS_Error, false },
                    { STATUS_Warning, false },
                    { STATUS_Stopped, false },
                    { STATUS_Success, false },
                    { STATUS_Pending, false },
                    { STATUS_Skipped, false },
                }
            },
        };

        //Global properties
        internal long FramesMM { get; set; } = 0;
        /// <summary>
        /// Together with FramesMM above and FramesVid below, these are frame totals filled by
        /// processRQIOutputs. checkAllFrames expects FramesMM plus FramesImg frames on disk.
        /// </summary>
        internal long FramesImg { get; set; } = 0;
        internal long FramesVid { get; set; } = 0;
        /// <summary>
        /// Frames finished so far on this machine. resetCompletionMarkers zeroes it, and
        /// calculatePixelsRendered and calculateVideoMillisAndFrames measure progress against it.
        /// </summary>
        internal long RenderedFrames { get; set; } = 0;
        internal long VideoFramesToRender { get; set; } = 0;


        /// <summary>
        /// Created in initialize once job info exists, or lazily by renderPrecheck_projectFiles.
        /// calculateVideoMillisAndFrames and countUnfinishedFramesForAssignedVideos read which
        /// video items it gives this machine.
        /// </summary>
        internal VideoMachineDistributor videoDistributor = null;
        public QuaviBex.FileChangeDetector machineStatusFileMonitor;
        internal FrameTelemetry telemetry = null;
        /// <summary>
        /// Set while load runs; a second load call during that time returns at once.
        /// </summary>
        internal bool loading { get; set; } = false;
        [JsonIgnore]
        internal AERenderQueueItem currentRqi { get; set; } = null;
        internal string OutputHash
        {
            get => bossInfoLocal?.outputHash;
        }
        /// <summary>
        /// Prefix of temp frame folder names. With an output hash such as ab12 it gives
        /// _ab12_BossTMP_; with a blank or missing hash it gives just _BossTMP_. Jobs with
        /// different hashes writing to one folder therefore get different temp folders.
        /// </summary>
        internal string HashedTempPrefix
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(OutputHash))
                    return "_" + OutputHash + TEMP_PREFIX;
                else
                    return TEMP_PREFIX;
            }
        }
        internal BossAI bossAI = null;
        /// <summary>
        /// Cache behind videoItems. It is filled on first read and not rebuilt when the item list
        /// changes.
        /// </summary>
        private AERenderQueueItem[] _videoRQIs = null;
        public RenderOutputAnalyzer outputAnalysis;
        /// <summary>
        /// These list properties hand out the current status's own lists, so clearing or adding
        /// through them changes the status object. They are null while currentStatus is null.
        /// </summary>
        public List<string> linesWithErrors
        {
            get
            {
                return currentStatus?.errorLines;
            }
        }

        public List<string> linesWithWarnings
        {
            get
            {
                return currentStatus?.warningLines;
            }
        }
        public List<string> lines_MissingEffectWarnings
        {
            get
            {
                return currentStatus?.missingEffectWarnings;
            }
        }

        public List<AEEffect> missingEffects
        {
            get
            {
                return currentStatus?.missingEffects;
            }
        }
        internal List<string> analysisHtml = new List<string>();

        /// <summary>
        /// Items without skipExistingFrames, computed once on first access.
        /// getVideosOutputsSortedByTotalPixels sorts this same array in place, so later reads of
        /// this property see the sorted order.
        /// </summary>
        internal AERenderQueueItem[] videoItems
        {
            get
            {
                if (_videoRQIs == null)
                    _videoRQIs = getVideoOutputs();
                return _videoRQIs;
            }
        }

        //Properties
        internal bool finished = false;
        /// <summary>
        /// Run-state flags. resetCompletionMarkers clears most of them when the job goes back to
        /// Pending, and resetErrorsAndWarnings clears the error-related ones.
        /// </summary>
        internal bool finishing = false;
        internal bool isRenderingVideos = false;
        internal bool forcedToSkip = false;
        internal bool aepFileSearched = false;
        internal bool sentToAme = false;
        internal bool checkedMissingEffects = false;
        internal bool isMissingEffects = false;

        internal bool canSkipBecauseIsNotNeeded = true;

        /// <summary>
        /// Set at the end of a load that parsed the job info. loadIfNeeded and
        /// renderPrecheck_projectFiles use it to avoid parsing the file again.
        /// </summary>
        internal bool loaded = false;
        internal bool notificationSound = true; 
        internal bool isRenderingInOtherMachines = false;
        internal bool firstTimeLoadingInThisMachine = false;
        internal bool firstTimeLoadingInAllMachines = false;
        internal bool isLastMachineRendering = false;
        internal bool mainThreadLaunched = false;
        internal bool cleanupPending = true;
        internal bool noMachinesForVideoConversion = false;
        internal bool threadClosedIncorrectly = false;
        internal bool restartedForMissingFrames = false;
        internal bool restartedForMissingVideos = false;
        internal bool valid = false;
        internal bool stoppedByUser = false;
        internal bool softErrors = false;
        internal bool stopped = false;
        internal bool softStopped = false;
        internal bool aeExecuted = false;
        internal bool reRenderNoGPU = false;
        internal bool wasPutInAmeAgain = false;
        internal bool framesWereCopiedOut = false;
        internal bool scriptsCanReadWriteInAE = false;

        /// <summary>
        /// Number of locked outputs found by the last areAllOutputsFilesLocked call.
        /// </summary>
        internal int lockedFiles = 0;
        internal bool fileSearched = false;
        internal bool aepFileExists = false;

        internal bool isRemoteRender = false;


        internal int aepFileChecksLeft = 1;
        internal string aeFolder = "";

        internal string renderNotes = "";

        internal string userDefinedAeInstallation = "";

        internal string aeConsoleLog = "";

        internal string outputDictionary = "";

        internal bool forceUserDefinedAeInstallation = false;

        internal int allNodesCount = 0;
        internal int allNodesThreads = 0;
        internal int allNodesMinFrame = 0;
        internal int allNodesMaxFrame = 0;
        internal bool targetIsMacOnly = false;

        /// <summary>
        /// This machine's status record. It is created in load or passed to the constructor, and
        /// most methods here expect it to exist.
        /// </summary>
        public RenderJobStatus currentStatus;

        internal long totalPixels = 0;

        internal bool canDetectStuckThread = false;
        internal bool announcedThreadStuck = false;



        /// <summary>
        /// Used to detect for main thread not running, and start a new one
        /// From a similar property in RenderProcess, captured in AECommPacket
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public AECommPacket[] getPendingPackets(string path)
        {
            // Finds the channel for this path by its lowercased key, and creates and stores one on
            // a miss. A null path throws inside the lookup, lands in the general catch and ends
            // with an empty array.
            AEComm aec = null;
            try
            {
                aec = aeComms[path.ToLower()];
            }
            catch (KeyNotFoundException)
            {
                if (path != null)
                {
                    try
                    {
                        log("Path not found in aeComms, and not null");
                        aec = new AEComm(path);
                        log("Created new AE Comm");
                        aeComms.Add(path.ToLower(), aec);
                        log("Added AE Comm to AEComms");
                    }
                    catch (InvalidOperationException e) { LogError(e, "Creating new entry for AE Comms"); }
                    catch (Exception e) { LogError(e, "Creating new entry for AE Comms"); }
                }
            }
            catch (Exception e)
            {
                LogError(e, "Reading existing entry for AE Comms");
            }

            // No channel could be found or made, so callers get an empty array rather than null.
            if (aec == null)
                return new AECommPacket[0];

            // Whatever readPending returns is handed back as is. Only a non-empty result refreshes
            // lastAECommReceived, which records when AE last sent packets.
            AECommPacket[] packets = aec.readPending();


            if (packets != null && packets.Length > 0)
                lastAECommReceived = DateTime.Now;

            return packets;
        }

        internal bool missingFonts = false;
        internal string missingFootage = null;

        internal string remoteStopRequestedBy = "";

        private DateTime lastUpdateStatusFromAllMachines = DateTime.MinValue;



        /// <summary>
        /// rqIndex of the last multi-machine frames item that processRQIOutputs met; -1 until it
        /// meets one.
        /// </summary>
        internal int RQILastMM = -1;

        /// <summary>
        /// Lines gathered by logInternal. writeInternalLog writes them out, and archiveFiles puts
        /// that file in the render archive.
        /// </summary>
        internal List<string> internalLog = new List<string>();

        /// <summary>
        /// Write time of the job file at the last load attempt.
        /// </summary>
        internal DateTime fileDateTime = DateTime.Now;
        internal DateTime timeLastStatusChanged = DateTime.Now;
        internal DateTime lastAECommReceived = DateTime.MinValue;
        internal DateTime nextCheck = DateTime.Now;


        /// <summary>
        /// Lazy caches for the three source checks below. Each stays null until job info exists,
        /// then keeps its first answer even if the info is replaced later.
        /// </summary>
        private bool? _sourceIsMac;
        private bool? _sourceIsDifferentOS;
        private bool? _sourceIsThisMachine;

        /// <summary>
        /// True when the job's source OS is mac, ignoring case. A null sourceOs throws inside the
        /// try and yields false without caching, so the check runs again on the next read.
        /// </summary>
        internal bool sourceIsMac
        {
            get
            {
                if (_sourceIsMac.HasValue)
                    return _sourceIsMac.Value;
                if (bossInfoLocal == null)
                    return false;
                try
                {
                    _sourceIsMac = bossInfoLocal.sourceOs.Equals("mac", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
                return _sourceIsMac.Value;
            }
        }

        /// <summary>
        /// True whenever QuaviBex.Tools.GetOSId and the job's source OS differ, ignoring case.
        /// </summary>
        internal bool sourceIsDifferentOS
        {
            get
            {
                if (_sourceIsDifferentOS.HasValue)
                    return _sourceIsDifferentOS.Value;
                if (bossInfoLocal == null)
                    return false;
                string osId = QuaviBex.Tools.GetOSId();
                _sourceIsDifferentOS = !osId.Equals(bossInfoLocal.sourceOs, StringComparison.OrdinalIgnoreCase);
                return _sourceIsDifferentOS.Value;
            }
        }

        /// <summary>
        /// Asks this machine's record whether the job's sourceMachine names it. load and
        /// getVariableLines use the answer to decide whether output paths must be mapped for this
        /// machine.
        /// </summary>
        internal bool sourceIsThisMachine
        {
            get
            {
                if (_sourceIsThisMachine.HasValue)
                    return _sourceIsThisMachine.Value;
                if (bossInfoLocal == null)
                    return false;
                _sourceIsThisMachine = RenderBoss.thisMachine.IsSameMachine(bossInfoLocal.sourceMachine);
                return _sourceIsThisMachine.Value;
            }
        }

        /// <summary>
        /// Full path of the job file, or empty when no file is set; setting it replaces the
        /// FileInfo.
        /// </summary>
        internal string filepath
        {
            get
            {
                if (file == null)
                    return string.Empty;
                return file.FullName;
            }
            set
            {
                file = new FileInfo(value);
            }
        }

        /// <summary>
        /// Path of the video negotiation file beside the job file; for example, shot.jboss gives
        /// shot.rbneg. The replace applies to every .jboss in the full path, folder names included,
        /// and the setter does nothing.
        /// </summary>
        public string videoDistributionFile
        {
            get => filepath.Replace(RENDER_FILETYPE, VIDEO_NEGOTIATION_FILETYPE);
            private set { }
        }

        private string _name = null;
        /// <summary>
        /// Computed once by getName. If it is read before job info loads, the file-name fallback is
        /// cached and a name arriving later with the info is not picked up.
        /// </summary>
        public string Name
        {
            get
            {
                if(_name == null)
                {
                    _name = getName();
                }
                return _name;            
            }
        }
        public string Status
        {
            get => currentStatus?.getStatusForUI();
        }

        /// <summary>
        /// This machine's status file beside the job file: shot.jboss on a machine named NODE1
        /// gives shot.NODE1.machinestatus. updateStatusFromAllMachines builds the same name to
        /// recognise this machine's own file.
        /// </summary>
        public FileInfo statusFile
        {
            get => IO.GetFileInDir(this.file.Directory, this.file.Name.Replace(RENDER_FILETYPE, "." + MachineManager.ThisMachineName + RenderJob.MACHINE_STATUS_FILETYPE));
        }
        /// <summary>
        /// Shared status file, such as shot.status. write copies this machine's status over it, and
        /// load reads it when this machine's status is first created.
        /// </summary>
        public FileInfo statusFileAllMachines
        {
            get => IO.GetFileInDir(this.file.Directory, this.file.Name.Replace(RENDER_FILETYPE, RenderJob.ALLMACHINES_FILETYPE));
        }

        /// <summary>
        /// Every status record seen by updateStatusFromAllMachines, this machine's included.
        /// Entries are added and never removed, so a record whose file has gone stays listed.
        /// </summary>
        private List<RenderJobStatus> statusOtherMachines = new List<RenderJobStatus>();
        /// <summary>
        /// Status records grouped by status name. It is replaced as a whole at the end of each scan
        /// and read by getStatusForUI and getAllMachinesUsingFileByStatus.
        /// </summary>
        private Dictionary<string, List<RenderJobStatus>> statusOtherMachinesByStatus = new Dictionary<string, List<RenderJobStatus>>();

        /// <summary>
        /// Cache of other machines' status records keyed by full file path, so a scan rereads a
        /// file only when it has changed.
        /// </summary>
        private Dictionary<string, RenderJobStatus> statusOtherMachinesByFile = new Dictionary<string, RenderJobStatus>();

        /// <summary>
        /// Enabled items only, in job-file order; null before info is loaded.
        /// </summary>
        public List<AERenderQueueItem> renderQueueItems { get => bossInfoLocal?.renderQueueItems; }


        //Constructors

        internal RenderJob() { }
        /// <summary>
        /// Creates a job from a job file path and loads it at once through initialize.
        /// </summary>
        internal RenderJob(string file, JobManager papa)
        {
            initialize(new FileInfo(file), papa);
        }

        /// <summary>
        /// Creates a job from info and status already in hand. Because a status is given,
        /// initialize does not read the file, and loaded stays false until something calls load.
        /// </summary>
        internal RenderJob(string file, JobManager papa, BossFileInfo bossFileInfo, RenderJobStatus status)
        {
            initialize(new FileInfo(file), papa, bossFileInfo, status);
        }





        /// <summary>
        /// Creates the helpers, then loads from disk only when no status was given. Without job
        /// info it returns before the video distributor and the progress tracker exist, so both
        /// stay null for such a job.
        /// </summary>
        internal void initialize(FileInfo file, JobManager papa, BossFileInfo bossFileInfo = null, RenderJobStatus status = null)
        {
            this.file = file;
            this.manager = papa;

            this.outputAnalysis = new RenderOutputAnalyzer(this);
            this.telemetry = new FrameTelemetry(this);
            this.bossAI = new BossAI(this);

            // Given info is filtered first, so bossInfoLocal holds only enabled items from the
            // start.
            if (bossFileInfo != null)
            {
                setBossInfo(bossFileInfo);
            }

            if (status != null)
            {
                currentStatus = status;
            }
            else
            {
                // A load failure is logged, not thrown. Whether the job is usable is judged by
                // bossInfoLocal just below.
                try { load(); } catch (Exception e) { 
                   
                    LogError(e, $"Loading Job from file {file.Name} - BossInfoLocal is null: {bossInfoLocal == null}");
                }
            }

            if (bossInfoLocal == null)
                return;

            this.videoDistributor = new VideoMachineDistributor(this);
            
            resetProgress();

            // Scans the outputs once in the background with checkAllFrames defaults. No frame is
            // deleted, but the scan still removes AE temp files older than the newest small frame
            // it meets. The result is discarded and any exception is swallowed.
            new System.Threading.Thread(delegate () {
                try { checkAllFrames(); } catch (Exception e) { }
            }).Start();
        }

        /// <summary>
        /// Returns items from the start of the list whose summed start frame is at or below
        /// maxFrame, so the item containing maxFrame is included. With durations 50, 50 and 50 and
        /// maxFrame 60, the third item starts at 100, past 60, so the first two come back. A
        /// negative maxFrame returns every item.
        /// </summary>
        internal List<AERenderQueueItem> getRQIsUpToFrame(long maxFrame)
        {
            var list =  new List<AERenderQueueItem>();

            long currentDur = 0;
            foreach(AERenderQueueItem rqi in this.renderQueueItems)
            {
                bool add = true;
                if(maxFrame >= 0 && currentDur> maxFrame)
                {
                    add = false;
                }
                currentDur += rqi.durationFrames;

                if (!add)
                    break;

                list.Add(rqi);
            }

            return list;
        }
        internal void releaseVideoDistributor()
        {
            videoDistributor.releaseVideoStream();
        }

        /// <summary>
        /// Keeps the parsed info and derives the enabled-only copy from it; passing null clears
        /// both.
        /// </summary>
        public void setBossInfo(BossFileInfo full)
        {
            bossInfoOriginal = full;
            bossInfoLocal = GetBossInfoForEnabledOutputsOnly(full);
        }
        /// <summary>
        /// Builds a new info object, copies the original's properties into it with
        /// QuaviBex.Tools.CopyPropertiesT, then replaces its item list with the enabled items.
        /// Effects, frame total and output count are recomputed from those items. A null input
        /// returns null.
        /// </summary>
        public static BossFileInfo GetBossInfoForEnabledOutputsOnly(BossFileInfo original)
        {
            if (original == null)
                return null;

            BossFileInfo copy = new BossFileInfo();
            QuaviBex.Tools.CopyPropertiesT<BossFileInfo, BossFileInfo>(original, copy);

            long totalFrames = 0;
            List<AEEffect> allEffects = new List<AEEffect>();

            copy.renderQueueItems = new List<AERenderQueueItem>();

            // The queue is walked in order, so code that relies on list order, such as
            // getRQIsUpToFrame and calculatePixelsRendered, sums the items as they render.
            for (int x = 0; x < original.renderQueueItems.Count; x++)
            {
                AERenderQueueItem rqi = original.renderQueueItems[x];

                if (rqi.enabled)
                {
                    totalFrames += rqi.durationFrames;
                    copy.renderQueueItems.Add(rqi);
                    // Effects are gathered per item without removing duplicates, so an effect used
                    // by two items appears twice in effectsUsed.
                    allEffects.AddRange(rqi.effects);
                }
            }

            copy.effectsUsed = allEffects.ToArray();

            //multimachinify info with no effects
            if (allEffects.Count == 0 && original.rqisAreSplitIntoDifferentJobs)
                copy.multimachinifyOnRender = false;


            // outputCount is the number of enabled items, not of outputs. For example, enabled
            // items of 100 and 50 frames plus a disabled 200-frame item give totalFrames 150 and
            // outputCount 2.
            copy.totalFrames = totalFrames;
            copy.outputCount = copy.renderQueueItems.Count;
            return copy;
        }


        /// <summary>
        /// Loads only when no load has finished; a load already in progress is left alone by load's
        /// own guard.
        /// </summary>
        internal void loadIfNeeded()
        {
            if (!loaded)
                load();
        }

        /// <summary>
        /// Reads and parses the job file, then builds this machine's status and the derived data.
        /// It returns quietly, with loaded still false, when a load is running, the file is
        /// missing, the text cannot be read or the info cannot be parsed. Passing
        /// skipIfAlreadyLoaded false reads a loaded job again.
        /// </summary>
        internal void load(bool skipIfAlreadyLoaded = true, [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            if (loading)
                return;

            if (loaded && skipIfAlreadyLoaded)
                return;

            if (!File.Exists(this.filepath))
            {
                log("Couldn't load RenderJob from file " + this.filepath + " because file doesn't exist.");
                return;
            }

            // Set before the reads so that a call made during them returns at once; each return
            // below clears it again.
            this.loading = true;
            log("Loading Settings");

            string jsonText = null;

            try
            {
                fileDateTime = File.GetLastWriteTime(this.filepath);
                // Tries up to ten reads 100 ms apart, so a read that fails or returns too little
                // text is retried for about a second. Text of ten characters or fewer counts as a
                // failed read.
                for (int t = 0; t < 10; t++)
                    {
                        if (t % 1 == 0)
                        {

                            try
                        {
                            jsonText = File.ReadAllText(this.filepath);

                        }
                        catch (Exception e) {
                        }
                        }
                        else
                        {
                            jsonText = QuaviBex.IO.TryReadFileText(this.filepath, 20, 50, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        }

                        if (jsonText != null && jsonText.Length > 10)
                            break;
                        Logger.Add($"RenderJob.Load: Couldn't read boss file. Will try again ({t+1})...");

                        Thread.Sleep(100);
                    }

                    // Short text left after all ten attempts is discarded, so it is handled the
                    // same as no text.
                    if(jsonText != null && jsonText.Length <= 10)
                    {
                        jsonText = null;
                    }
            }
            catch (Exception e) { LogError(e, "Error trying to load RenderJob from " + this.filepath); }

            if (jsonText == null)
            {
                log("After exhausting max attempts, couldn't parse Boss File " + this.filepath);
                loading = false;
                return;
            }

            //Before deserializeObject
            setBossInfo(null);
            // Info was cleared just before this block. If deserializing throws, both info fields
            // stay null and the check after this block ends the load.
            try
            {
                BossFileInfo bfi;
                try
                {
                    // Parsed as JSON first. If the reader rejects the text, it is URL-decoded once
                    // and parsed again, and a second failure goes to the outer catch.
                    bfi = Newtonsoft.Json.JsonConvert.DeserializeObject<BossFileInfo>(jsonText);
                }
                catch (JsonReaderException ex)
                {
                    //Attempt with url decoding
                    jsonText = QuaviBex.TextTools.UrlDecode(jsonText);
                    bfi = Newtonsoft.Json.JsonConvert.DeserializeObject<BossFileInfo>(jsonText);
                }

                // Filtering happens here, so items disabled in the file never reach bossInfoLocal.
                setBossInfo(bfi);

                if (bossInfoLocal?.renderQueueItems == null)
                {
                    SelfLogging.Log("infoFromAe?.renderQueueItems is null");
                }
                else if (bossInfoLocal?.renderQueueItems.Count == 0)
                {
                    SelfLogging.Log("infoFromAe?.renderQueueItems is empty");
                }

                bossInfoLocal.originalAepUri = bossInfoLocal.aepFilepath; //Master File, original source path.
                bossInfoLocal.sourceAepUri = TextTools.UrlDecode(bossInfoLocal.sourceAepUri); //May be a local equivalent for proper process delegation
                bossInfoLocal.originalAepUri = TextTools.UrlDecode(bossInfoLocal.sourceAepUri);

                SelfLogging.Log("Decoded AEP URIs " + bossInfoLocal.sourceAepUri + " | " + bossInfoLocal.originalAepUri);
            }
            catch (Exception e) { Logger.Add(e, "Deserializing Render JSON", true, true); }

            // Text that is not a job leaves no info to check; loading ends here like a failed read.
            if (bossInfoLocal == null)
            {
                loading = false;
                return;
            }

            //Check if files exists/& load other status files
            if (currentStatus == null)
            {
                // Status record for this machine's own status file. If that file does not exist
                // yet, this is the first load on this machine.
                currentStatus = new RenderJobStatus(this.statusFile, this, RenderBoss.thisMachine);
                this.firstTimeLoadingInThisMachine = !currentStatus.file.Exists;

                if (firstTimeLoadingInThisMachine)
                {
                    // If the folder holds no per-machine status file at all, no machine has loaded
                    // this job before.
                    if (currentStatus.file.Directory.GetFiles("*" + MACHINE_STATUS_FILETYPE).Length == 0)
                        firstTimeLoadingInAllMachines = true;

                    currentStatus.AddActivity("First Added");
                    // The write time starts at DateTime.MinValue, the oldest possible, for the
                    // freshness comparison against the shared status.
                    currentStatus.writeTime = DateTime.MinValue;
                    // A job aimed at another machine is marked Skipped here, with the target in
                    // the reason. A blank target applies to every machine.
                    if(!string.IsNullOrWhiteSpace(bossInfoLocal?.targetMachine) && !RenderBoss.thisMachine.HasName(bossInfoLocal.targetMachine))
                        currentStatus.set(STATUS_Skipped, "Target: " + bossInfoLocal.targetMachine);
                }

                if (statusFileAllMachines.Exists)
                {
                    var generalStatus = new RenderJobStatus(statusFileAllMachines, this, RenderBoss.thisMachine);

                    // The shared status file is copied in when the transition is allowed, or on the
                    // first load on this machine unless the job was just skipped for its target.
                    bool skippedForTarget = firstTimeLoadingInThisMachine && currentStatus.status == STATUS_Skipped;
                    if (!skippedForTarget && (this.canChangeStatusTo(generalStatus) || firstTimeLoadingInThisMachine))
                    {
                        currentStatus.copyStatusFrom(generalStatus);
                        log("Copied Status From General (" + generalStatus.status + ")");
                    }
                }
                // A first-load status is saved at once, so this machine's status file exists and
                // later scans count it.
                if (firstTimeLoadingInThisMachine)
                {
                    currentStatus.write();
                }

            }

            // Frame totals and output links need the filtered items, so this runs only after both
            // info and status are in place.
            processRQIOutputs();

            // Outputs of a job sent from another machine are mapped to local paths, which also
            // rewrites each output's filepath. A failure here is logged and loading goes on.
            if (!sourceIsThisMachine)
            {
                try
                {
                    populateOutputDictionary(true);
                }
                catch (Exception e)
                {
                    LogError(e, "Populating Output Dictionary after loading Render Job");
                }
            }

            // A status still reading Rendering at load time becomes Stopped. The transition check
            // refuses every move away from Rendering, so leaving it would block all later unforced
            // changes. The field is set directly, so nothing is written or broadcast. Any other
            // status gets the AE project check instead.
            if(currentStatus.status == RenderJob.STATUS_Rendering)
            {
                currentStatus.status = RenderJob.STATUS_Stopped;
            }
            else
                autoDetectMissingAepAndSetStatus();

            this.loaded = true;

            loading = false;
        }



        /// <summary>
        /// Finds the AE project on this machine and stores its local path in the job info. Jobs
        /// from a mac go through the tail-path search, others through findAEProjectFile. Returns
        /// false when nothing is found, and aepFileExists records the same answer.
        /// </summary>
        internal Boolean renderPrecheck_projectFiles()
        {
            if (videoDistributor == null)
            {
                videoDistributor = new VideoMachineDistributor(this);
            }
            videoDistributor.warnedAboutNoRenderMachines = false;

            if (!loaded)
            {
                this.load();
            }
            string localSourceAep = string.Empty;

            log($"      Source is Mac: {sourceIsMac} Remote: {isRemoteRender}");

            if (sourceIsMac)
            {
                localSourceAep = findLocalFileEquivalentFromMac(this.bossInfoLocal.aepFilepath);
            }
            else
            {
                localSourceAep = findAEProjectFile(this.bossInfoLocal.aepFilepath);
            }
            fileSearched = true;

            if (!string.IsNullOrWhiteSpace(localSourceAep))
            {
                bossInfoLocal.aepFilepath = localSourceAep;
                this.aepFileExists = true;
                return true;
            }
            aepFileExists = false;
            return false;

        }

        /// <summary>
        /// Counts outputs that IO.IsFileLocked reports as locked and returns true when that count
        /// reaches the number of outputs. With no outputs, 0 meets 0, so the result is true.
        /// </summary>
        internal bool areAllOutputsFilesLocked()
        {
            lockedFiles = 0;
            var outputs = getAllOutputs();
            foreach (AERenderOutput output in outputs)
            {
                if(IO.IsFileLocked(output.filepath))
                    lockedFiles++;
            }
            return lockedFiles >= outputs.Count;
        }
        /// <summary>
        /// Builds the JavaScript object literal that maps each item's rqIndex and each output index
        /// to the path used on this machine. It stores the text in outputDictionary for
        /// getVariableLines and returns it. As a side effect, each output's filepath is overwritten
        /// with that path, using forward slashes.
        /// </summary>
        internal string populateOutputDictionary(bool findAep)
        {
            var aepPath = bossInfoLocal.aepFilepath;
            // The project path the job named is kept before it may be replaced, so the path
            // conversion below can swap that folder for the one found here.
            var sourceAepPath = bossInfoLocal.aepFilepath;
            if (findAep)
            {
                // With findAep, the project path goes through the tail-path search; an empty
                // result keeps the old path.
                aepPath = findLocalFileEquivalentFromMac(bossInfoLocal.aepFilepath);
            }
            if (!string.IsNullOrWhiteSpace(aepPath))
            {
                bossInfoLocal.aepFilepath = aepPath;
            }
            string jsLine = "outputDictionary = {";


            // For example, if output 1 of item 3 maps to D:\r\a.mov, the text becomes
            // outputDictionary = {3:{1:"D:/r/a.mov",},}; with a trailing comma after each entry.
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                jsLine += string.Format("{0}:{{", rqi.rqIndex);

                foreach (AERenderOutput item in rqi.outputs)
                {
                    string uriToLocal = IO.UriToLocalPath(item.filepath);

                    string macOutput = null;

                    if (sourceIsMac)
                        macOutput = findLocalFileEquivalentFromMac(item.filepath);

                    // The folder dictionary is the fallback when the job is not from a mac or the
                    // mac search finds nothing.
                    if (string.IsNullOrWhiteSpace(macOutput))
                        macOutput = RenderBoss.folderDictionary.findLocalEquivalentInDictionary(item.filepath);

                    // When neither the Mac search nor the folder dictionary gives a path, the path
                    // is converted by swapping the project folder: the one the job named for the
                    // one found here.
                    if (macOutput == null)
                        item.equivalentLocalFilepath = IO.ConvertPathOS(item.filepath, sourceAepPath, aepPath);
                    else
                    {
                        item.equivalentLocalFilepath = macOutput;
                    }

                    // Backslashes become forward slashes before the path is escaped into the
                    // script text.
                    item.equivalentLocalFilepath = item.equivalentLocalFilepath.Replace("\\", "/");
                    item.filepath = item.equivalentLocalFilepath;
                    jsLine += string.Format("{0}:\"{1}\",", item.index, EscapeJsString(item.equivalentLocalFilepath));
                }
                jsLine += "},";
            }

            jsLine += "};";
            this.outputDictionary = jsLine;
            return jsLine;
        }


        /// <summary>
        /// Checks that the AE project exists here, first as stored, then through the folder
        /// dictionary, whose path is adopted when it exists. If found, an Error whose reason is
        /// exactly the missing-project text goes back to Pending through a forced change. If not
        /// found, Error is requested without force: a Pending job turns to Error, while a Success
        /// job keeps its status.
        /// </summary>
        internal void autoDetectMissingAepAndSetStatus()
        {
            string aepNeededString = "No AE file found";

            var aepPath = IO.UriToLocalPath(this.bossInfoLocal.aepFilepath);
            var exists = System.IO.File.Exists(aepPath);
            if (!exists)
            {
                try
                {
                    var equivalent = RenderBoss.folderDictionary.findLocalEquivalentInDictionary(aepPath);
                    exists = System.IO.File.Exists(equivalent);
                    if (exists)
                        bossInfoLocal.aepFilepath = equivalent;
                }
                catch(Exception e)
                {
                    Logger.LogError(e, "Finding local equivalent media for " + aepPath);
                }
            }

            if(exists)
            {
                if(currentStatus?.reason != null && currentStatus.reason.Equals(aepNeededString, StringComparison.OrdinalIgnoreCase))
                    this.setStatus(RenderJob.STATUS_Pending);
            }
            else
            {
                this.setStatus(RenderJob.STATUS_Error, aepNeededString, false);
            }
        }

        /// <summary>
        /// Returns the union of the items' missing files without duplicates, in first-seen order.
        /// With refresh, each item's needed files are checked again first, which can also rewrite
        /// them to local equivalents.
        /// </summary>
        internal string[] getMissingFiles(bool refresh)
        {
            List<string> checkedFiles = new List<string>();

            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                if(refresh)
                    processMediaNeeded(rqi);
                if (rqi.missingFiles != null)
                {
                    foreach (var file in rqi.missingFiles)
                    {
                        if (!checkedFiles.Contains(file))
                            checkedFiles.Add(file);
                    }
                }
            }
            return checkedFiles.ToArray();
        }

        /// <summary>
        /// Resolves each needed file of an item to a path that exists here and keeps the item's
        /// missingFiles in step. It tries the local form of the path, then a QuaviBex.MacTools
        /// search on non-Windows systems, then the folder dictionary with the original form and
        /// then the local form. A found equivalent replaces the entry; an entry not found is
        /// replaced by its local form and recorded as missing.
        /// </summary>
        internal void processMediaNeeded(AERenderQueueItem rqi , [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            for(int x = 0; x < rqi.filesNeeded.Length;x++)
            {
                var uri2local = IO.UriToLocalPath(rqi.filesNeeded[x]);
                var exists = File.Exists(uri2local);
                if (!exists && !Tools.IsOSWindows())
                {
                    exists = File.Exists(QuaviBex.MacTools.SearchFile(uri2local));
                } 
                if (!exists)
                {
                    try {
                    var equivalent = RenderBoss.folderDictionary.findLocalEquivalentInDictionary(rqi.filesNeeded[x]);
                    exists = System.IO.File.Exists(equivalent);
                        // The second dictionary lookup uses the local-path form.
                        if (!exists)
                        {
                            equivalent = RenderBoss.folderDictionary.findLocalEquivalentInDictionary(uri2local);
                            exists = System.IO.File.Exists(equivalent);
                        }

                        if (exists)
                            rqi.filesNeeded[x] = equivalent;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Finding local equivalent media for " + uri2local);
                    }
                }
                // A found file is dropped from the missing list. The removal uses the entry's
                // current value, which may already be the equivalent that replaced it.
                if (exists)
                {
                    if (rqi.missingFiles != null)
                        rqi.missingFiles.Remove(rqi.filesNeeded[x]);
                }
                else
                {
                    // The local form is checked once more before it is recorded, so a file that
                    // exists under that form is taken off the list instead of added. A missing
                    // list is created only when there is a file to put in it.
                    string uri2local2 = IO.UriToLocalPath(rqi.filesNeeded[x]);
                    bool exists2 = System.IO.File.Exists(uri2local2);
                    if (rqi.missingFiles != null)
                    {
                        if(exists2)
                            rqi.missingFiles.Remove(uri2local2);
                        else if(!rqi.missingFiles.Contains(uri2local2))
                        rqi.missingFiles.Add(uri2local2);
                    }
                    else if(!exists2)
                        rqi.missingFiles = new List<string>(new string[] { uri2local2 });
                    rqi.filesNeeded[x] = uri2local2;
                }
            }
        }



        /// <summary>
        /// Compares the effects the job uses with the effects list known for its AE version and
        /// reports whether any are missing; effects whose matchName starts with BOSSFX_ are not
        /// counted. With fillMissingEffectList false, it stops at the first missing effect. With
        /// true, it clears and refills missingEffects, which is the current status's own list.
        /// </summary>
        internal bool checkForMissingEffects(bool fillMissingEffectList, bool updateIfNecessary)
        {
            // With no effect info there is nothing to compare, so it reports no missing effects
            // and marks the check as not done.
            if (bossInfoLocal?.effectsUsed == null)
            {
                checkedMissingEffects = false;
                isMissingEffects = false;
                return false;
            }

            var currentEffects = AdobeTools.GetAEEffectsList(bossInfoLocal.aeVersion);
            if(currentEffects == null)
            {
                // Falls back to the major version with a wildcard: an aeVersion of 23.1 looks up
                // 23*, and a version without a dot looks up *. If that fails too and updates are
                // allowed, the effects list is refreshed and the major-version lookup is tried
                // once more.
                string majorVersion = "*";
                int dotIndex = bossInfoLocal.aeVersion.IndexOf('.');
                if(dotIndex != -1)
                {
                    majorVersion = bossInfoLocal.aeVersion.Substring(0, dotIndex) + "*";
                }
                currentEffects = AdobeTools.GetAEEffectsList(majorVersion);

                if (currentEffects == null && updateIfNecessary)
                {
                    log("Refreshing AE Effects list because not found for AE Version " + bossInfoLocal.aeVersion);
                    AdobeTools.UpdateEffectsListAE();
                    currentEffects = AdobeTools.GetAEEffectsList(majorVersion);
                }
                
            }

            // With no list at all, the answer is unknown: it returns true without touching
            // isMissingEffects and leaves checkedMissingEffects false.
            if(currentEffects == null)
            {
                checkedMissingEffects = false;
                return true;
            }

            bool weHaveEffects = false;

            if(fillMissingEffectList)
                missingEffects.Clear();
      

            foreach (AEEffect effect in bossInfoLocal.effectsUsed)
            {
                bool boss = effect.matchName.StartsWith("BOSSFX_", StringComparison.OrdinalIgnoreCase);//Account for Boss effect

                if (boss || currentEffects.Contains(effect.matchName))
                    continue;

                if (!fillMissingEffectList)
                {
                    checkedMissingEffects = true;
                    isMissingEffects = true;
                    return isMissingEffects;
                }
                weHaveEffects = true;
                if (!missingEffects.Contains(effect))
                    missingEffects.Add(effect);
            }

            checkedMissingEffects = true;
            isMissingEffects = weHaveEffects;
            return isMissingEffects;
        }

        /// <summary>
        /// True when fonts, footage or effects are missing, whatever the job's stop settings;
        /// shouldStopBecauseOfMissingAssets is where those settings apply.
        /// </summary>
        internal bool isMissingAssets()
        {
            return missingFonts || missingFootage != null || missingEffects.Count > 0;
        }

        /// <summary>
        /// Returns the file names, not full paths, of outputs that IO.IsFileLocked reports as
        /// locked, across all enabled items.
        /// </summary>
        internal List<string> checkLockedOutputs()
        {
            var locked = new List<string>();
            foreach(var rqi in renderQueueItems)
            {
                foreach (AERenderOutput ro in rqi.outputs)
                {
                    if(IO.IsFileLocked(ro.filepath))
                        locked.Add(new FileInfo(ro.filepath).Name);
                }
            }
            return locked;
        }

        /// <summary>
        /// Job file name from IO.FilenameOnly, with every .jboss removed by default. removePrefix
        /// also strips _BossTMP_ wherever it appears.
        /// </summary>
        internal string getFilename(bool removePrefix = false, bool removeExtension = true)
        {
            string name = IO.FilenameOnly(filepath);
            if(removeExtension)
                name = name.Replace(RENDER_FILETYPE, "");
            if(removePrefix)
                name = name.Replace(TEMP_PREFIX, "");
            return name;
        }
        /// <summary>
        /// Returns the job name from the info when it is set and not blank, else the file name; the
        /// Name property caches the result.
        /// </summary>
        internal string getName()
        {
            string name = this.bossInfoLocal?.name;

            if(!string.IsNullOrWhiteSpace(name))
                return name;
            
            return getFilename();
        }
        /// <summary>
        /// Same as getName, except that the file-name fallback also drops the temp prefix.
        /// </summary>
        internal string getPrettyName()
        {
            string name = this.bossInfoLocal?.name;

            if(!string.IsNullOrWhiteSpace(name))
                return name;
            
            return getFilename(true, true);
        }

        /// <summary>
        /// Sums frames times width times height over the enabled items and stores the total in
        /// totalPixels; for example, one 100-frame 1920x1080 item gives 207,360,000. Items with a
        /// matchingFramesRqi are skipped, so pixels rendered as frames by the linked frames item
        /// are counted once.
        /// </summary>
        internal long calculateTotalPixels()
        {
            long totalPixels = 0;
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                if (rqi.matchingFramesRqi != null)
                    continue;

                totalPixels += rqi.durationFrames * rqi.frameHeight * rqi.frameWidth;
            }
            this.totalPixels = totalPixels;
            return totalPixels;
        }



        /// <summary>
        /// Makes an item current, converts its output paths to local form in place, and returns its
        /// start frame within the job. The start is the sum of durations of the items before the
        /// first one whose first output path matches this item's first output, ignoring case;
        /// durations of 100 and 60 ahead of it give 160. Items with no outputs add nothing. If
        /// nothing matches, the total of all items with outputs comes back.
        /// </summary>
        internal int setCurrentOutput(AERenderQueueItem newOutput)
        {
            this.currentRqi = newOutput;

            foreach (var output in newOutput.outputs)
            {
                output.filepath = IO.UriToLocalPath(output.filepath);
            }
            //Calc Current Frame Start
            int absoluteFrameStart = 0;
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                if (rqi.outputs == null || rqi.outputs.Length == 0)
                    continue;
                AERenderOutput output = rqi.outputs[0];
                if (newOutput.outputs.Length > 0 && output.filepath.Equals(newOutput.outputs[0].filepath, StringComparison.OrdinalIgnoreCase))
                    break;
                absoluteFrameStart += (int)rqi.durationFrames;
            }

            return absoluteFrameStart;
        }

        /// <summary>
        /// Starts a fresh count result holding the job's total frames; its other fields keep
        /// whatever the result's constructor sets. getVariableLines reads this result.
        /// </summary>
        internal OutputFileCountResult updateFileCount()
        {
            this.fileCountResult = new OutputFileCountResult();
            fileCountResult.totalFrames = this.bossInfoLocal.totalFrames;
            return this.fileCountResult;
        }
        /// <summary>
        /// Frames of the items marked skipExistingFrames; zero when there are no items.
        /// </summary>
        internal long countTotalSkippableFrames()
        {
            if (this.renderQueueItems == null) return 0;

            long skippableFrames = 0;
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                if (rqi.skipExistingFrames)
                    skippableFrames += rqi.durationFrames;
            }
            return skippableFrames;
        }

        public void copyAeInstallationSettings(string aePath, bool force)
        {
            this.userDefinedAeInstallation = aePath;
            this.forceUserDefinedAeInstallation = force;
        }

        /// <summary>
        /// Clears the per-run markers. setStatus calls it whenever a change to Pending is applied,
        /// so a requeued job starts again from zero rendered frames.
        /// </summary>
        internal void resetCompletionMarkers()
        {
            noMachinesForVideoConversion = false;
            announcedThreadStuck = false;
            canDetectStuckThread = false;
            forcedToSkip = false;
            RenderedFrames = 0;
            mainThreadLaunched = false;
            finished = false;
            softErrors = false;
            stopped = false;
            finishing = false;
            stoppedByUser = false;
            restartedForMissingFrames = false;
            sentToAme = false;
        }

        /// <summary>
        /// Empties the error, warning and missing-effect lists held by the current status and
        /// clears the flags tied to them. With no status, the list calls do nothing.
        /// </summary>
        internal void resetErrorsAndWarnings()
        {
            this.linesWithErrors?.Clear();
            this.linesWithWarnings?.Clear();
            missingEffects?.Clear();
            lines_MissingEffectWarnings?.Clear();
            threadClosedIncorrectly = false;
            restartedForMissingVideos = false;
            checkedMissingEffects = false;
        }


        /// <summary>
        /// Returns the first enabled item with an output at exactly this path, ignoring case, or
        /// null.
        /// </summary>
        internal AERenderQueueItem getRenderQueueItemByFilepath(string filepath)
        {
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                foreach (AERenderOutput output in rqi.outputs)
                {
                    if (output.filepath.Equals(filepath, StringComparison.OrdinalIgnoreCase))
                        return rqi;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first enabled item with this rqIndex, or null.
        /// </summary>
        internal AERenderQueueItem getRenderQueueItemByIndex(int rqIndex)
        {
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                if (rqi.rqIndex == rqIndex)
                    return rqi;
            }
            return null;
        }
        /// <summary>
        /// Counts frames in RQIs behind this one, plus framesDoneInRqi
        /// Sets the rqi  RQI.absoluteFrameStart if the rqi exists in the renderQueueItems list
        /// </summary>
        /// <param name="rqi"></param>
        /// <param name="framesDoneInRqi"></param>
        /// <returns></returns>
        internal long getTotalFramesFinishedByRQI(AERenderQueueItem rqi, long framesDoneInRqi)
        {
            // Counts only the items of the current phase. While rendering frames, those are items
            // that need temp frames; while rendering videos, items with video outputs, counted on
            // top of the FramesMM plus FramesImg already done. For example, in the frames phase
            // with qualifying items of 100 and 50 frames ahead and framesDoneInRqi 20, the result
            // is 170 and the stored start is 150. -1 means the item was not reached.
            long totalFramesFinished = 0;

            if (isRenderingVideos)
            {
                totalFramesFinished = this.FramesMM + this.FramesImg;
            }

            foreach (AERenderQueueItem currentRqi in bossInfoLocal.renderQueueItems)
            {
                if (!isRenderingVideos && !currentRqi.NeedsTempFrames)
                    continue;

                if (isRenderingVideos && !currentRqi.hasVideoOutputs)
                    continue;

                if (currentRqi == rqi)
                {
                    if (isRenderingVideos)
                    {
                        rqi.absoluteVideoFrameStart = totalFramesFinished;
                    }
                    else
                    {
                        rqi.absoluteFrameStart = totalFramesFinished;
                    }

                    totalFramesFinished += framesDoneInRqi;
                    return totalFramesFinished;
                }

                totalFramesFinished += currentRqi.durationFrames;
            }


            return -1;
        }

        /// <summary>
        /// Writes the variables file for the thread, then creates the RenderProcess from the
        /// filtered job info. With mmImagesOnly, only items marked skipExistingFrames are passed as
        /// the output list, and the script's setOutputs marks each of them for rendering. Otherwise
        /// videosOnly picks the run type. forceNext is passed as exportVariables'
        /// deleteOtherVarFiles.
        /// </summary>
        internal RenderProcess getNewRenderProcess(int threadNumber, bool videosOnly = false, bool mmImagesOnly = false, bool forceNext = false, bool canRenderVideos = false)
        {
            if (mmImagesOnly)
            {
                List<AERenderQueueItem> imgRqis = new List<AERenderQueueItem>();
                for (int x = 0; x < this.renderQueueItems.Count; x++)
                {
                    if (this.renderQueueItems[x].skipExistingFrames)
                    { imgRqis.Add(this.renderQueueItems[x]); }
                }
                this.exportVariables(threadNumber, false, imgRqis.ToArray(), forceNext, canRenderVideos); }
            else { this.exportVariables(threadNumber, videosOnly, null, forceNext, canRenderVideos); }
            RenderProcess process = new RenderProcess(threadNumber, this.bossInfoLocal, true);

            return process;
        }

        /// <summary>
        /// Escapes text for use inside a double-quoted JavaScript string: it serialises the text as
        /// a JSON string and drops the surrounding quotes. A backslash becomes two backslashes and
        /// a double quote becomes backslash-quote. Null gives an empty string.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            if (value == null)
                return string.Empty;
            string quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Builds the script of variable assignments that a render thread's AE script reads. It
        /// covers the thread number, run type, frame counts, control file paths, job options,
        /// per-item enable flags and paths, the AE project and the outputDictionary text.
        /// updateFileCount and populateOutputDictionary need to have run first.
        /// </summary>
        internal List<string> getVariableLines(int threadNum, bool videosOnly = false , AERenderQueueItem[] rqiList = null, bool canRenderVideos = false)
        {
            // Run type is assignedVideos for video-only runs, outputList when a list of items is
            // given, and saved otherwise.
            string runType = "saved";
            if (videosOnly)
                runType = "assignedVideos";
            else
            {
                
                if (rqiList != null)
                    runType = "outputList";
            }
            List<string> lines = new List<string>();
            lines.Add("//  " + DateTimeTools.NowZulu());
            lines.Add("//  Render Boss " + RenderBoss.Info.Version);
            lines.Add($"//  Thread: {threadNum} Videos Only:{videosOnly} RQI List:{rqiList!=null} ");
            lines.Add("if(thisRender == undefined)");
            lines.Add(" thisRender = {};");
            lines.Add(String.Format("thNum = {0};", threadNum));
            lines.Add(String.Format("maxTh = thNum;"));
            lines.Add(String.Format("runType = \"{0}\";", runType));
            lines.Add(String.Format("framesToRender = {0};", this.fileCountResult.totalFrames));
            lines.Add(String.Format("filesFound = {0};", this.fileCountResult.framesFound));
            lines.Add(String.Format("mmFrames = {0};", this.FramesMM));
            lines.Add("threadFile = new File(\"" + IO.WindowsPathToJsPath(RenderBoss.FileWithThreadNum) + "\");");
            lines.Add("rqFile = new File(\"" + IO.WindowsPathToJsPath(RenderBoss.FileVideosRqIndex) + "\");");
            lines.Add("outFile = new File(\"" + IO.WindowsPathToJsPath(RenderBoss.FileAeOut(threadNum)) + "\");");
            lines.Add("missingFramesFile =  new File(\"" + IO.WindowsPathToJsPath(RenderBoss.MissingFramesFile) + "\");");
            if (!string.IsNullOrWhiteSpace(RenderBoss.Settings.forceCompAudio))
            {
                lines.Add("thisRender.forceAudio = \"" + EscapeJsString(RenderBoss.Settings.forceCompAudio) + "\";");
            }

            lines.Add("thisRender.aeVersion = \"" + EscapeJsString(bossInfoOriginal.aeVersion) + "\";");
            // precheckEffects is true only when effects are missing and the job stops on missing
            // effects.
            lines.Add("thisRender.precheckEffects = " + ((isMissingEffects && bossInfoLocal.stopOnMissingEffects).ToString().ToLower() + ";"));

            // For example, two missing effects give [["m1","n1"],["m2","n2"]] once the trailing
            // comma is trimmed; none gives [].
            string effectsToCheck = "[";
            foreach (var e in this.missingEffects)
            {
                effectsToCheck += "[\"" + EscapeJsString(e.matchName) + "\",\"" + EscapeJsString(e.name) + "\"]" ;
                effectsToCheck += ",";
            }

            effectsToCheck = effectsToCheck.Trim(new char[]{' ', ','} ) + "]";
            lines.Add("thisRender.effectsToCheck = " + effectsToCheck + ";");
            lines.Add("thisRender.allowsMultipleThreads = " + (bossInfoLocal.multimachinifyOnRender).ToString().ToLower() + ";");
            lines.Add(String.Format("thisRender.filesFound = {0};", this.fileCountResult.framesFound));
            lines.Add("thisRender.canRenderVideos = " + canRenderVideos.ToString().ToLower() + ";\n");
            lines.Add($"thisRender.machinesTotal = {RenderBoss.Machines.machineList.machines.Count};");
            lines.Add($"thisRender.machinesAvailable  = {RenderBoss.Machines.machineList.getActiveMachinesOnly().Count};");
            lines.Add("\n//deleteSourceVarFile = false;");
            lines.Add("//thisRender.manualTesting = true;\n");

            if (Settings.ClearCacheBeforeEachRender)
            {
                lines.Add("print(\"Purging Cache\");");
                lines.Add("app.purge(PurgeTarget.ALL_CACHES);\n");
            }

            if (this.renderQueueItems != null)
            {
                lines.Add("thisRender.enabledRQIs = [];");

                lines.Add("thisRender.tempFramesFilepath = {}; // Matching Outputs (old style, MM at Send time)");
                lines.Add("thisRender.rqisWithNoEffects = {}; //Specifying comps without renders");

                lines.Add($"thisRender.tempFramesTemplate = \"{EscapeJsString(bossInfoLocal.tempFramesTemplate)}\";");
                lines.Add($"thisRender.outputHash = \"{EscapeJsString(bossInfoLocal.outputHash)}\";");
                // Items present in the parsed info but not in the filtered list were disabled.
                // Those whose enable state can change are written as false, so the script follows
                // the job file's choices.
                foreach (AERenderQueueItem rqi in bossInfoOriginal.renderQueueItems)
                {
                    if (!this.renderQueueItems.Contains(rqi) && rqi.enableCanChange)
                    {
                        lines.Add(string.Format("thisRender.enabledRQIs[{0}] = false;", rqi.rqIndex));
                    }
                }
                // Filtered items were enabled when the list was built, so the flag written here is
                // their enabled value.
                foreach (AERenderQueueItem rqi in this.renderQueueItems)
                {
                    if (rqi.enableCanChange)
                    {
                        lines.Add(string.Format("thisRender.enabledRQIs[{0}] = {1};", rqi.rqIndex, rqi.enabled.ToString().ToLower()));
                    }

                    // Multi-machine-on-render jobs list the items without effects. Other jobs get,
                    // for each item with a linked frames item, that item's first output path in
                    // local form with forward slashes.
                    if (bossInfoLocal.multimachinifyOnRender)
                    {

                        if (rqi.effects.Length == 0)
                        {
                            lines.Add(string.Format("thisRender.rqisWithNoEffects[{0}] = true;", rqi.rqIndex));
                        }
                    }
                    else
                    {
                        if (rqi.matchingFramesRqi != null)
                        {
                            try
                            {
                                lines.Add(string.Format("thisRender.tempFramesFilepath[{0}] = \"{1}\";", rqi.rqIndex, EscapeJsString(IO.UriToLocalPath(rqi.matchingFramesRqi.outputs[0].filepath).Replace("\\", "/"))));
                            }
                            catch (Exception e)
                            {
                                LogError(e, "Adding line to tempFramesFilepath in Variables");
                            }
                        }
                    }
                }
            }
            // finalVideoProcessing 1 renders in AME and starts it, and 2 renders in AME without
            // starting it; other values add no AME lines.
            if (bossInfoLocal.finalVideoProcessing == 1)
            {
                lines.Add("renderInAME = true;\nstartAME = true");
            }
            else if (bossInfoLocal.finalVideoProcessing == 2)
            {
                lines.Add("renderInAME = true;\nstartAME = false");
            }
            lines.Add("aepFile = new File(\"" + EscapeJsString(IO.WindowsPathToJsPath(this.bossInfoLocal.aepFilepath)) + "\");");
            lines.Add("checkForMissingFiles = " + RenderBoss.Settings.checkForMissingFrames.ToString().ToLower() + ";");
            lines.Add("renderVideosOnly = " + videosOnly.ToString().ToLower() + ";");
            // The outputDictionary text goes in as is; it is empty if populateOutputDictionary
            // never ran for this job.
            lines.Add(outputDictionary);

            // With an item list, the script gets a setOutputs function. If the job came from
            // another machine, the function first points each output module at its local
            // equivalent path. It then marks every listed item for rendering, logging each file
            // name, and errors inside it are printed with the thread number.
            if (rqiList != null)
            {
                lines.Add("renderSetOutputsOnly = true;");
                lines.Add("if(thisRender == undefined) thisRender = {};");
                lines.Add("thisRender.setOutputs = function() {");
                lines.Add("try {");
                if(!sourceIsThisMachine){
                    foreach (AERenderQueueItem rqi in rqiList)
                    {
                        foreach (AERenderOutput output in rqi.outputs)
                        {
                            if(!string.IsNullOrEmpty(output.equivalentLocalFilepath))
                            {
                                lines.Add(string.Format("    app.project.renderQueue.item({0}).outputModule({1}).file = new File(\"{2}\");", rqi.rqIndex, output.index, EscapeJsString(IO.WindowsPathToJsPath(output.equivalentLocalFilepath))));
                            }
                        }
                    } 
                }
                foreach (AERenderQueueItem rqi in rqiList)
                {
                    foreach(AERenderOutput output in rqi.outputs)
                    {
                        lines.Add("    log(\"Setting " + EscapeJsString(IO.FilenameOnly( IO.UriToLocalPath(output.filepath))) + "\");");
                        lines.Add(string.Format("    app.project.renderQueue.item({0}).render = true;   //{1}", rqi.rqIndex, EscapeJsString(IO.FilenameOnly( IO.UriToLocalPath(output.filepath)))));
                    }
                }
                lines.Add("}\ncatch(e) {\n print(\"THREAD \" + thNum + \" ERROR: \" + e.message); log(\"ERROR in setOutputs(): \" + e.message); }");
                lines.Add("}");
            }

            return lines;
        }
        /// <summary>
        /// Exports the variables file for a specific thead.
        /// If deleteOtherVarFiles, all other thread files will be deleted after writing,
        /// Mainly used to flush RQ Indecees
        /// </summary>
        /// <param name="threadNum"></param>
        /// <param name="videosOnly"></param>
        /// <param name="rqiList"></param>
        /// <param name="deleteOtherVarFiles"></param>
        /// <returns></returns>
        internal List<string> exportVariables(int threadNum, bool videosOnly = false, AERenderQueueItem[] rqiList = null, bool deleteOtherVarFiles = false, bool canRenderVideos = false)
        {
            log(string.Format("Exporting variables. Th:{0} Videos Only:{1} RQI List:{2} ", threadNum, videosOnly, rqiList != null));

            List<string> lines = getVariableLines(threadNum, videosOnly, rqiList, canRenderVideos);

            // Slots run from var_1.in to var_511.in in the app folder, and the thread number does
            // not pick the slot. Without deleteOtherVarFiles, the first slot where neither
            // var_i.in nor var_i_archive.in exists is written. With it, the first slot whose
            // var_i.in exists has both files deleted and is rewritten, while slots holding only an
            // archive are passed over. For example, with var_1.in present and slot 2 free,
            // var_2.in is written, or var_1.in with the flag. If every slot is taken, nothing is
            // written.
            for (int i = 1; i < 512; i++)
            {
                var fileNew = new FileInfo(IO.GetFileInAppFolder($"var_{i}.in", null));
                var fileArchiveOld = new FileInfo(IO.GetFileInAppFolder($"var_{i}_archive.in", null));

                if (deleteOtherVarFiles && fileNew.Exists)
                {
                    IO.TryDeleteFile(fileNew);
                    IO.TryDeleteFile(fileArchiveOld);
                }
                else
                {
                    if (fileNew.Exists || fileArchiveOld.Exists)
                        continue;
                }

                log("Variable Dir: " + fileNew.Directory.FullName);


                IO.WriteLinesToFile(fileNew.FullName, lines.ToArray());

                break;
            }

            return lines;
        }

        /// <summary>
        /// Replaces the local progress tracker with a new one; initialize calls it once job info
        /// exists.
        /// </summary>
        internal RenderProgressTracker resetProgress()
        {
            this.localProgress = new RenderProgressTracker(this, RenderBoss.ThreadManager);
            return this.localProgress;
        }

        /// <summary>
        /// Pixels of the first currentFrame frames, walking the items in list order. Items wholly
        /// done add their totalPixels, and the item holding the frame adds its finished frames
        /// times its frame size. For example, with items of 100 frames (totalPixels P) and 100
        /// frames at 20x10, and currentFrame 150, the result is P + 50 x 200 = P + 10,000. A
        /// currentFrame of exactly 100 counts as 100 frames of the first item, and -1 means use
        /// RenderedFrames.
        /// </summary>
        internal long calculatePixelsRendered(long currentFrame = -1)
        {
            if (currentFrame == -1)
                currentFrame = this.RenderedFrames;

            long currentDur = 0;
            long pixelsRendered = 0;
            foreach(AERenderQueueItem rqi in this.renderQueueItems)
            {
                if (currentFrame > currentDur + rqi.durationFrames)
                {
                    currentDur += rqi.durationFrames;
                    pixelsRendered += rqi.totalPixels;
                }
                else
                {
                    pixelsRendered += (currentFrame - currentDur) * rqi.frameHeight * rqi.frameWidth;
                    break;
                }
                    
            }

            return pixelsRendered;
        }

        /// <summary>
        /// Estimates the milliseconds of video encoding left for the items assigned to this
        /// machine, using per-frame times from RenderBoss.VideoTelemetry by frame size. It returns
        /// (0, frames, millis): the first value stays 0 and the second is the assigned items' total
        /// duration. It needs videoDistributor, and currentRqi while videos render.
        /// </summary>
        internal Tuple<int, int, long> calculateVideoMillisAndFrames()
        {
            long totalVideoMillis = 0;
            int totalHeight = 0;
            int totalFrames = 0;

            for (int i = 0; i < renderQueueItems.Count; i++)
            {
                AERenderQueueItem rqi = renderQueueItems[i];

                if (!videoDistributor.videosForThisMachine.Contains(rqi))
                    continue;

                totalFrames += (int)rqi.durationFrames;
            }

            for (int i = 0; i < renderQueueItems.Count; i++)
            {
                AERenderQueueItem rqi = renderQueueItems[i];

                if (!videoDistributor.videosForThisMachine.Contains(rqi))
                    continue;
                
                // While videos render, only the current item and later ones by rqIndex count.
                // Later items add their full duration; the current one adds its frames not yet
                // rendered times its output count. For example, start 200, 100 frames,
                // RenderedFrames 250 and two outputs give (300 - 250) x 2 = 100 frames.
                if(isRenderingVideos)
                {
                    if (rqi.rqIndex >= currentRqi.rqIndex)
                    {
                        long duration = 0;
                        string msg = "";
                        if (rqi.rqIndex > currentRqi.rqIndex)
                        {
                            msg = " Added all frames";
                            duration = rqi.durationFrames;
                        }
                        else
                        {
                            long frameStart = rqi.absoluteVideoFrameStart;
                            if (rqi.absoluteVideoFrameStart == -1)
                            {
                                // A start of -1 is unknown, so it is recomputed with no frames
                                // done in the item.
                                frameStart = getTotalFramesFinishedByRQI(rqi, 0);
                            }
                            long endFrame = frameStart + rqi.durationFrames;
                            duration = endFrame - RenderedFrames;
                            msg = $" Added {duration} frames | RQI Range: {frameStart} - {endFrame}";
                            duration *= rqi.outputs.Length;
                        }
                        int size = rqi.frameHeight * rqi.frameWidth;
                        long rqiMilisSingle = RenderBoss.VideoTelemetry.calculateMillisTimeFor(size, false);
                        long rqiMilisTotal = rqiMilisSingle * duration;
                        totalVideoMillis += rqiMilisTotal;
                        log($"Added {rqiMilisTotal} millis from {duration} frames in {rqi.name}.  (Rendered: {RenderedFrames}{msg})", Logger.print_etaVideoDetails);
                    }
                }
                else
                {
                    // Before videos render, each item's estimate is frames times outputs times the
                    // per-frame time. It is cached in cachedVideoMillis for later calls, and a
                    // negative cache means not yet computed.
                    long rqiMillisSingle = rqi.cachedVideoMillis;
                    if(rqi.cachedVideoMillis < 0)
                    {
                        int size = rqi.frameHeight * rqi.frameWidth;
                        long frames = rqi.durationFrames * rqi.outputs.Length;
                        rqiMillisSingle = RenderBoss.VideoTelemetry.calculateMillisTimeFor(size, false) * frames;
                        rqi.cachedVideoMillis = rqiMillisSingle;
                       
                        if(rqi.outputs.Length == 1)
                            log($"-Added {rqiMillisSingle} millis from {frames} frames in {rqi.name}.  (Rendered: {RenderedFrames})", Logger.print_etaVideoDetails);
                        else
                            log($"-Added {rqiMillisSingle} millis from {frames} frames in {rqi.name}(x{rqi.outputs.Length}).  (Rendered: {RenderedFrames})", Logger.print_etaVideoDetails);
                    }
                    else
                    {
                        log($"-Added {rqiMillisSingle} millis from RQI cache (Rendered: {RenderedFrames})", Logger.print_etaVideoDetails);
                    }
                    totalVideoMillis += rqiMillisSingle;
                }
            }
            return new Tuple<int, int, long>(totalHeight, totalFrames, totalVideoMillis);
        }

        /// <summary>
        /// Returns the items not marked skipExistingFrames, in list order; videoItems caches the
        /// result.
        /// </summary>
        private AERenderQueueItem[] getVideoOutputs()
        {
            var list = new List<AERenderQueueItem>();

            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                if (rqi.skipExistingFrames)
                    continue;

                list.Add(rqi);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Sorts videoItems in place by totalPixels, largest first, using repeated adjacent swaps.
        /// It returns that same array, so the cached order changes too.
        /// </summary>
        internal AERenderQueueItem[] getVideosOutputsSortedByTotalPixels()
        {
            AERenderQueueItem[] localRqis = this.videoItems;
            for(int x =0;x < localRqis.Length; x++)
                for (int i = 0; i < localRqis.Length - 1; i++)
                {
                    try
                    {
                        if (localRqis[i].totalPixels < localRqis[i + 1].totalPixels)
                        {
                            AERenderQueueItem temp = localRqis[i + 1];
                            localRqis[i + 1] = localRqis[i];
                            localRqis[i] = temp;
                        }
                    }
                    catch (Exception e) { }
                }
            return localRqis;
        }

        /// <summary>
        /// Returns the temp frame folder for the item's first output, or null when the item has no
        /// outputs, the folder does not exist or the lookup throws.
        /// </summary>
        internal DirectoryInfo GetTempFramesDirForOutputPath(AERenderQueueItem rqi)
        {
            try
            {
                string file = IO.UriToLocalPath(rqi.outputs[0].filepath);
                return GetTempFramesDirForOutputPath(file);
            }
            catch (Exception e) { }
            return null;
        }


        /// <summary>
        /// Returns the temp dir for an 
        /// output name, or null if it doesn't exist
        /// 
        /// If nullIfNotExisting is false, it creates the folder and returns it
        /// 
        /// </summary>
        /// <param name="outputFilepath"></param>
        /// <param name="nullIfNotExisting"></param>
        /// <returns></returns>
        internal DirectoryInfo GetTempFramesDirForOutputPath(string outputFilepath, bool nullIfNotExisting = true)
        {
            // An output path containing [# whose folder exists returns that folder itself.
            FileInfo fi = new FileInfo(outputFilepath);

            if(outputFilepath.Contains("[#") && fi.Directory.Exists)
            {
                return fi.Directory;
            }
            // Otherwise the folder is a dot-prefixed name beside the output: shot.mov with hash
            // ab12 gives .shot.mov_ab12_BossTMP_, and with no hash .shot.mov_BossTMP_.
            string finalDirName = "." + fi.Name + HashedTempPrefix;

            // With nullIfNotExisting false, IO.GetSubdir supplies the folder without the existence
            // check below.
            if (!nullIfNotExisting)
            {
                return IO.GetSubdir(fi.Directory, finalDirName);
            }

            // The name is used as a GetDirectories search pattern. The first match is returned, or
            // null when there is none, and a missing output folder makes GetDirectories throw.
            var dirs = fi.Directory.GetDirectories(finalDirName);
            if (dirs == null)
                return null;
            if (dirs.Length == 0) { 
                return null;
                }

            return dirs[0];
        }

        /// <summary>
        /// Deletes small unfinished temp frames and tries to remove their folders, which works only
        /// once a folder is empty.
        /// </summary>
        internal OutputFileCountResult deleteUnfinishedMMFrames()
        {
            return checkAllFrames(true, false, false, true);
        }

        /// <summary>
        /// Counts, and optionally deletes, unfinished frames for the video items assigned to this
        /// machine only. With no distributor, every item is checked.
        /// </summary>
        internal OutputFileCountResult countUnfinishedFramesForAssignedVideos(bool deleteUnfinishedFrames)
        {
            return checkAllFrames(deleteUnfinishedFrames, false, false, false, false, -1, -1, this.videoDistributor?.videosForThisMachine.ToArray());
        }
        /// <summary>
        /// Counts unfinished frames across all items; when asked, it deletes them and tries to
        /// remove their folders.
        /// </summary>
        internal OutputFileCountResult countUnfinishedFrames(bool deleteUnfinishedFrames)
        {
            return checkAllFrames(deleteUnfinishedFrames, false, false, true);
        }

        /// <summary>
        /// Counts the job's output files on disk and can delete some. For each item and output it
        /// checks whether a video file exists and, for frame sequences, lists frame files, counting
        /// files of 1024 bytes or less as unfinished. deleteMMFrames queues every listed frame, and
        /// deleteUnfinished queues the unfinished ones. maxFramesToDelete caps the deletes, with -1
        /// meaning all and 0 none; maxFramesToCheck stops listing once it is exceeded.
        /// </summary>
        internal OutputFileCountResult checkAllFrames(bool deleteUnfinished = false, bool deleteMMFrames = false, bool deleteOutputFrames = false, bool deleteContainingFolder = false,
            bool includeNonMMImageSequences = false, long maxFramesToCheck = -1, int maxFramesToDelete = -1, AERenderQueueItem[] itemsToCheck = null)
        {

            OutputFileCountResult result = new OutputFileCountResult();
            // The expected frame count is FramesMM plus FramesImg, so framesMissing reflects real
            // totals only after processRQIOutputs has run.
            result.totalFrames = this.FramesMM + this.FramesImg;

            
            try
            {
                // totalVideos counts items that are neither multi-machine frame sequences nor
                // frame patterns, across the whole enabled list, whatever itemsToCheck holds.
                foreach (AERenderQueueItem rqi in bossInfoLocal.renderQueueItems)
                {
                    string file = IO.UriToLocalPath(rqi.file);
                    if (!rqi.isMultimachineSeq && !file.Contains("[#"))
                        result.totalVideos++;
                }

            }
            catch (Exception e) { Logger.LogError(e, "Counting Total Videos"); }

            var toDelete = new List<AEFrame>();

            List <AERenderOutput> videosMissing = new List<AERenderOutput>();
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                //If chosen rqis, and isnt' in the list, skip
                if (itemsToCheck != null)
                {
                    // In multi-machine-on-render jobs, an item is checked when it is in the list
                    // itself. Otherwise it is checked when its linked video item is, so a list of
                    // video items selects their frame items.
                    if (bossInfoLocal.multimachinifyOnRender)
                    {
                        if (!itemsToCheck.Contains(rqi))
                            continue;
                    }
                    else
                    {
                        if (!itemsToCheck.Contains(rqi.matchingVideoRqi))
                            continue;
                    }
                }

                foreach (AERenderOutput output in rqi.outputs)
                {
                    var file = IO.UriToLocalPath(output.filepath);
                    var isSplitVideoShot = file.Contains("[#");
                        //if output is match for multimachinified frames
                        if (rqi.matchingFramesRqi != null || bossInfoLocal.multimachinifyOnRender)
                    {
                    

                        // Video existence is checked only for outputs that are not frame patterns:
                        // missing ones go to videosMissing, found ones raise videosFound.
                        if (output.filepath != null && !isSplitVideoShot)
                        {   //Check if found (or missing)

                            var videofi = new FileInfo(file);
                            LogDebug($"{rqi.rqIndex} - {file} is video - Exists: {videofi.Exists}");
                                
                            if (!videofi.Exists)
                            {
                                videosMissing.Add(output);
                            }
                            else
                                result.videosFound++;
                        }
                    }

                    //If we should check image sequences, or isn't image sequence
                    if ((rqi.skipExistingFrames && (rqi.isMultimachineSeq || includeNonMMImageSequences)) || bossInfoLocal.multimachinifyOnRender)
                    {
                        // minCreationTime ends as the latest write time among this output's
                        // unfinished frames, and AE temp files older than that are deleted
                        // afterwards. With no unfinished frames it stays at the earliest date, so
                        // no temp file qualifies.
                        DateTime minCreationTime = DateTime.MinValue;
                        string outputDir = new DirectoryInfo(file).Parent.FullName;
                        // URL-encoded brackets are turned back into [ and ], then any bracketed
                        // run of # becomes a wildcard: shot_[####].png is searched as shot_*.png,
                        // whatever the number of #.
                        string outputFilenameTemplate = new FileInfo(file).Name.Replace("%5B", "[").Replace("%5D", "]");
                        string filePattern = new System.Text.RegularExpressions.Regex(@"\[#{1,}\]").Replace(outputFilenameTemplate, "*");//Wildcard - Can check files without checking for differences in "[###}" length
                                                                                                                                         //Check for tempfiles if needed (MM)
                        if (bossInfoLocal.multimachinifyOnRender && !isSplitVideoShot)
                        {
                            filePattern = "."+ outputFilenameTemplate + this.HashedTempPrefix + @"\_BossTMP_*.*";
                        }

                            // If the output folder is missing, a new empty result is returned at
                            // once: counts gathered for earlier outputs are dropped and nothing is
                            // deleted.
                            if (!Directory.Exists(outputDir))
                                return new OutputFileCountResult();

                        string[] files = null;

                        // Multi-machine-on-render jobs list frame-pattern outputs in the output
                        // folder and other outputs in their temp frame folder, where a missing
                        // folder means no frames. Every other case lists the output folder with
                        // the wildcard pattern.
                        if(bossInfoLocal.multimachinifyOnRender)
                        {
                            if (isSplitVideoShot)
                            {
                                files = Directory.GetFiles(outputDir, filePattern);
                            }
                            else
                            {
                                var tempFramesDir = GetTempFramesDirForOutputPath(file);
                                if (tempFramesDir == null)
                                {
                                    files = new string[0];
                                }
                                else
                                {
                                    files = Directory.GetFiles(tempFramesDir.FullName);
                                }
                            }
                        }
                        if (files == null)
                        {
                            files = Directory.GetFiles(outputDir, filePattern);
                        }
                            

                        foreach (string outputFile in files)
                        {
                            // framesFound counts across all outputs and rises before the limit
                            // check. With maxFramesToCheck 10, listing stops at the eleventh file
                            // with framesFound at 11.
                            result.framesFound++;
                            var frameInfo = new AEFrame() { rqi = rqi, output = output, filepath = outputFile };

                            if (result.framesFound > maxFramesToCheck && maxFramesToCheck != -1)
                                break;

                            FileInfo imgOutputFile = new FileInfo(outputFile);

                            // With deleteMMFrames every listed frame is queued, except frames of
                            // frame-pattern outputs unless deleteOutputFrames is also set.
                            if (deleteMMFrames && (!isSplitVideoShot || deleteOutputFrames))
                            {
                                toDelete.Add(frameInfo);
                            }

                            // Files of 1024 bytes or less are taken as unfinished and listed in
                            // framesUnfinished. A frame already queued by deleteMMFrames is not
                            // queued twice.
                            if (imgOutputFile.Exists && imgOutputFile.Length <= 1024)
                            {   //Ignoring cached frames for this thread (they're never deleted; they're passed)
                                result.framesUnfinished.Add(frameInfo);
                                if (imgOutputFile.LastWriteTime.CompareTo(minCreationTime) == 1)
                                    minCreationTime = imgOutputFile.LastWriteTime;

                                if (deleteUnfinished)
                                {
                                    if(!toDelete.Contains(frameInfo))
                                        toDelete.Add(frameInfo);
                                }
                                else
                                    log("   Found Unfinished Frame " + imgOutputFile.Name + " (not deleted)", Logger.print_frameCounterDetails);
                            }
                        }

                        // Frames still expected are totalFrames minus the frames found so far,
                        // floored at 0, stored as a list of that many null entries. The value is
                        // recomputed after each output, so the last output checked sets it.
                        long framesMissing = result.totalFrames - result.framesFound;
                        if (framesMissing < 0)
                            framesMissing = 0;

                        result.framesMissing = new AEFrame[framesMissing].ToList();

                        //Scans for any \[(Before|After) Effects[^\]]+\]\ tempfiles
                        deleteAllAeTempFiles(outputDir, int.MaxValue, minCreationTime);


                    }
                }
            }

            result.videosMissing = videosMissing;

            // -1 means delete every queued frame; 0 skips deletion.
            if (maxFramesToDelete == -1)
            {
                maxFramesToDelete = toDelete.Count;
            }
            if (maxFramesToDelete > 0)
            {
                for(int n = 0; n < maxFramesToDelete && n < toDelete.Count; n++)
                {
                    var frameInfo = toDelete[n];
                    FileInfo imgOutputFile = new FileInfo(frameInfo.filepath);

                    long frameLength = 0;
                    if(imgOutputFile.Exists)
                        frameLength = imgOutputFile.Length;

                try
                    {
                        // Only files that existed before Delete are reported as deleted.
                        // FileInfo.Delete on a missing file does not throw, so those pass without
                        // a record.
                        bool exists = imgOutputFile.Exists;
                        imgOutputFile.Delete();
                        if (exists)
                        {
                            result.framesDeleted.Add(frameInfo);

                            log($"   Deleted frame {imgOutputFile.Name} ({frameLength})", Logger.print_frameCounterDetails);
                        }

                        // With deleteContainingFolder, removing the frame's folder is tried after
                        // each delete. Directory.Delete without recursion throws while files
                        // remain, and that error is ignored, so the folder goes only once it is
                        // empty.
                        if (deleteContainingFolder)
                            {
                                try
                                {
                                    imgOutputFile.Directory.Delete();
                                }
                                catch (Exception e) { }
                            }
                        }
                        catch (IOException e) { log($"   Couldn't delete frame {imgOutputFile.Name} ({frameLength}) - {e.Message}", Logger.print_frameCounterDetails); }
                }
            }

            return result;
        }
  
        /// <summary>
        /// Removes AE temp files in a folder that are older than maxWriteTime and have a matching
        /// frame file. The deletes run on a background thread, so the caller does not wait for
        /// them.
        /// </summary>
        internal void deleteAllAeTempFiles(string folder, int maxFilesToDelete, DateTime maxWriteTime)
        {
            var dirInfo = new DirectoryInfo(folder);
            if (!dirInfo.Exists)
                return;
            FileInfo[] files = dirInfo.GetFiles("AEtemp-*");

            var filesToDelete = new List<string>();

            foreach (FileInfo fi in files)
            {
                // Only files written strictly before maxWriteTime qualify; a file with an equal
                // time is kept.
                if (fi.LastWriteTime.CompareTo(maxWriteTime) != -1)
                    continue;
                // A temp file with no matching file is left in place.
                if (this.findAeTempFileMatch(fi) == string.Empty)
                    continue;

                filesToDelete.Add(fi.FullName);
            }

            new System.Threading.Thread(delegate ()
            {
                foreach (string path in filesToDelete)
                {
                    // Up to six delete attempts per file, sleeping 300 ms after each failure; the
                    // outcome for each file is logged.
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            File.Delete(path);
                            if (!File.Exists(path))
                                break;
                        }
                        catch (Exception e)
                        {
                            Thread.Sleep(300);
                        }
                    }
                    if (File.Exists(path))
                    {
                        log("    AEtemp File Found: " + path + ". Couldn't delete.", Logger.print_frameCounterDetails); }
                    else
                    {
                        log("    AEtemp File Found: " + path + ". Deleted.", Logger.print_frameCounterDetails);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Finds the file an AE temp file belongs to. The text after the first TMP_ in its name is
        /// the suffix, and the first non-temp file in the same folder that ends with that suffix
        /// and has the same extension is returned; AEtemp-xTMP_0001.png matches shot_0001.png. An
        /// empty string means no match, no TMP_ marker, or nothing after it.
        /// </summary>
        private string findAeTempFileMatch(FileInfo fi)
        {
            if (!fi.Exists)
                return string.Empty;

            if (fi.Name.StartsWith("AEtemp-", StringComparison.OrdinalIgnoreCase))
            {
                string marker = "TMP_";
                int indexPos = fi.Name.IndexOf(marker, StringComparison.Ordinal);
                if (indexPos == -1)
                    return string.Empty;

                indexPos += marker.Length;
                if (indexPos >= fi.Name.Length)
                    return string.Empty;

                //Matching output frame not full name, but last marker
                var suffix = fi.Name.Substring(indexPos);

                foreach (FileInfo matchingFile in fi.Directory.GetFiles("*" + suffix))
                {
                    if(matchingFile.Name.StartsWith("AEtemp-", StringComparison.OrdinalIgnoreCase)){
                        continue;
                    }

                    if (matchingFile.Extension == fi.Extension)
                        return matchingFile.FullName;
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Derives per-job data from the enabled items in one pass plus a linking step. It resolves
        /// needed media, sums frame totals by kind, estimates video time for multi-machine frames
        /// and collects effects. It also indexes outputs by path, links each multi-machine frame
        /// output to the video it feeds, and flags items that write to network folders.
        /// </summary>
        internal void processRQIOutputs()
        {
            if (this.renderQueueItems == null) 
                return;

            Dictionary<string, AERenderOutput> dictionary = new Dictionary<string, AERenderOutput>();
            long FramesMM = 0;
            long FramesImg = 0;
            long FramesVid = 0;
            long videoMillis = 0;
            Dictionary<string, AEEffect> effects = new Dictionary<string, AEEffect>();
            //pass 1
            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                processMediaNeeded(rqi);
                bool isMM = false;
                // Multi-machine-on-render jobs sort items by kind: video items add to FramesVid,
                // those needing temp frames also to FramesMM, and items without video add to
                // FramesImg. In other jobs only multi-machine frame sequences count, into
                // FramesMM.
                if (bossInfoLocal.multimachinifyOnRender)
                {
                    if (rqi.hasVideoOutputs)
                    {
                        FramesVid += rqi.durationFrames;
                        if (rqi.NeedsTempFrames)
                        {
                            FramesMM += rqi.durationFrames;
                            isMM = true;
                        }
                    }
                    else
                        FramesImg += rqi.durationFrames;
                }
                else if(rqi.isMultimachineSeq)
                {
                    FramesMM += rqi.durationFrames;
                    isMM = true;
                }


                // Multi-machine frame items add their estimated encode time, which gives the
                // per-frame average below.
                if (isMM)
                {
                    var size = rqi.frameHeight * rqi.frameWidth;
                    videoMillis += RenderBoss.VideoTelemetry.calculateMillisTimeFor(size, false) * rqi.durationFrames;
                    RQILastMM = rqi.rqIndex;
                }

                if (rqi.effects != null)
                {

                    foreach (AEEffect effect in rqi.effects)
                    {
                        // Effects are deduplicated by matchName: Dictionary.Add throws on a repeat
                        // and the throw is swallowed, so the first effect with each name is kept.
                        try { effects.Add(effect.matchName, effect); } catch (Exception e) { }
                    }
                }

                //Process outputs
                foreach (AERenderOutput ro in rqi.outputs)
                {
                    // Each output is tied to its item, and the item's writingToNetwork becomes
                    // true once any of its outputs is on a path QuaviBex.LANTools reports as
                    // networked.
                    ro.parent = rqi;
                    // Outputs are indexed by path, and a later output with the same path replaces
                    // the earlier one.
                    if (dictionary.ContainsKey(ro.filepath))
                        dictionary[ro.filepath] = ro;
                    else
                        dictionary.Add(ro.filepath, ro);

                    if (rqi.isMultimachineSeq && !string.IsNullOrEmpty(ro.filepath))
                    {

                        // A frame output's path holds the hashed temp prefix followed by a
                        // separator and _BossTMP_, and everything before that is the path of the
                        // video it feeds. With no hash, X_BossTMP_/_BossTMP_0001.png gives X. Both
                        // slash kinds are tried, and a match at position 0 is not used.
                        int index = ro.filepath.IndexOf(this.HashedTempPrefix + "/_BossTMP_", StringComparison.OrdinalIgnoreCase);
                        if (index == -1)
                            index = ro.filepath.IndexOf(this.HashedTempPrefix + "\\_BossTMP_", StringComparison.OrdinalIgnoreCase);
                        if (index > 0 && index < ro.filepath.Length)
                        {
                            ro.matchingVideoOutputFile = ro.filepath.Substring(0, index);

                            // The matching video is searched for in every item of the list, since
                            // the enabled items' positions need not follow their rqIndex.
                            for (int i = 0; i < this.renderQueueItems.Count; i++)
                            {
                                if (i < 0)
                                    i = 0;
                                AERenderQueueItem rqi2 = this.renderQueueItems[i];
                                foreach (AERenderOutput ro2 in rqi2.outputs)
                                {
                                    // The video output is matched by exact, case-sensitive path,
                                    // and the two items are linked both ways. The break ends the
                                    // search only within one item; later items are still searched.
                                    if (ro2.filepath.Equals(ro.matchingVideoOutputFile))
                                    {
                                        rqi.matchingVideoRqi = rqi2;
                                        rqi2.matchingFramesRqi = rqi;

                                        ro.matchingVideoOutput = ro2;
                                        ro.matchingVideoOutput.parent = rqi2;
                                        break;
                                    }
                                }
                            }
                        }   
                    }
                    //Check for network folders
                    rqi.writingToNetwork = rqi.writingToNetwork || QuaviBex.LANTools.IsNetworked(IO.UriToLocalPath(ro.filepath));
                }
            }


            //Populate Effects
            if (bossInfoLocal.effectsUsed == null || bossInfoLocal.effectsUsed.Length == 0)
            {
                // effectsUsed from the job info takes priority; the collected effects fill it only
                // when it is missing or empty.
                List<AEEffect> list = new List<AEEffect>();
                foreach (KeyValuePair<string, AEEffect> entry in effects)
                {
                    list.Add(entry.Value);
                }
                bossInfoLocal.effectsUsed = list.ToArray();
            }

            // Average estimated encode milliseconds per multi-machine frame, by integer division:
            // 3 frames totalling 100 ms give 33. It is not set when there are no such frames.
            if (currentStatus != null && FramesMM != 0)
                currentStatus.estimatedMillisPerVideoFrame = (videoMillis / FramesMM);

            // The totals replace the fields only after the pass completes.
            this.FramesMM = FramesMM;
            this.FramesImg = FramesImg;
            this.FramesVid = FramesVid;

            //Assign AE Outputs Matches
            foreach (AERenderOutput ro in this.getAllOutputs())
            {
                // Second linking step: outputs that named a video path get the output indexed
                // under that exact path. A path missing from the index is logged as an error and
                // leaves any earlier link in place.
                if (!string.IsNullOrEmpty(ro.matchingVideoOutputFile))
                {
                    try
                    {
                        ro.matchingVideoOutput = dictionary[ro.matchingVideoOutputFile];
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Couldn't find match for " + ro.matchingVideoOutputFile);
                    }
                }
            }
        }

        /// <summary>
        /// Returns all outputs of the enabled items, in list order, in a new list.
        /// </summary>
        internal List<AERenderOutput> getAllOutputs()
        {
            List<AERenderOutput> outputs = new List<AERenderOutput>();

            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                outputs.AddRange(rqi.outputs);
            }
            return outputs;
        }

        /// <summary>
        /// Writes this machine's status file on a new thread and returns at once. With
        /// applyToOtherMachines it also broadcasts the status and copies this machine's status file
        /// over the shared one. The copy is tried three times with random waits of 0.5 to 1.5
        /// seconds, and only the third failure is logged.
        /// </summary>
        internal void write(bool applyToOtherMachines)
        {
            new System.Threading.Thread(delegate ()
            {
                currentStatus.write();

                if (applyToOtherMachines)
                {
                    this.sendStatus_OtherMachines(currentStatus.status, currentStatus.reason);

                    for (int q = 0; q < 3; q++)
                    {
                        try
                        {
                            statusFileAllMachines.Delete();
                            statusFile.CopyTo(statusFileAllMachines.FullName);
                        }
                        catch (Exception e)
                        {
                            if (q == 2)
                                LogError(e, $"Copying status file for all machines.\n");
                            else
                            {
                                System.Threading.Thread.Sleep(new System.Random().Next(500, 1500));
                            }
                            continue;
                        }

                        break;
                    }
                }



            }).Start();


        }

        /// <summary>
        /// Broadcasts a status change through RenderBoss.Remote as one colon-separated command:
        /// command word, job name, status and reason.
        /// </summary>
        internal void sendStatus_OtherMachines(string newStatus, string newReason)
        {
            string command = RemoteActionsManager.CommandString[RemoteActionsManager.Command.ChangeRenderStatus] + ":" + this.getName() + ":" + newStatus + ":" + newReason;
            RenderBoss.Remote.sendAction(command);
        }

        /// <summary>
        /// True only when this job is the manager's current job and the manager reports this
        /// machine rendering.
        /// </summary>
        internal bool isRendering()
        {
            if (this.manager != null && this == this.manager.currentJob && this.manager.thisMachineIsRendering())
                return true;
            return false;
        }

        /// <summary>
        /// Responsibility of the owner to write it to disk
        /// </summary>
        /// <param name="newStatus"></param>
        /// <returns></returns>
        internal bool canChangeStatusTo_Dictionary(RenderJobStatus newStatus)
        {
            // No status can replace Rendering through this check.
            if (currentStatus.status == RenderJob.STATUS_Rendering)
                return false;

            // The candidate must be strictly newer by write time than the current status; an equal
            // or older one is refused before the status names are compared.
            var statusNewerIf = currentStatus;
            if (currentStatus.getWriteTime().CompareTo(newStatus.getWriteTime()) < 0)
                statusNewerIf = newStatus;
            //Same status diferent date...
            if (statusNewerIf == currentStatus)
                return false;

            // The same status, ignoring case, with a newer time is accepted. Other pairs come from
            // the table, and a status name missing from it is logged and refused.
            if (currentStatus.status.Equals(newStatus.status, StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                return RenderJob.StatusFromToDictionary[currentStatus.status][newStatus.status];
            }
            catch (Exception e) { Logger.LogError(e, "Trying to find in ChangeStatusDictionary (" + currentStatus?.status + " -> " + newStatus?.status); return false; }
        }


        /// <summary>
        /// The name is wrapped in a new status object whose writeTime is DateTime.MaxValue, then
        /// goes through the same freshness and table checks.
        /// </summary>
        internal bool canChangeStatusTo(string newStatus)
        {
            RenderJobStatus rjs = new RenderJobStatus();
            rjs.status = newStatus;
            rjs.writeTime = DateTime.MaxValue;
            return canChangeStatusTo(rjs);
        }
        internal bool canChangeStatusTo(RenderJobStatus newStatus)
        {
                return canChangeStatusTo_Dictionary(newStatus);
        }


        /// <summary>
        /// Threads in use summed over all status files at the last scan, and the highest such sum
        /// seen so far.
        /// </summary>
        internal int activeThreadsInAllMachines = 0;
        internal int maxThreadsUsedInAllMachines = 0;

        /// <summary>
        /// Scans the job folder for every machine's status file, refreshes the changed ones, groups
        /// them by status name and sums their threads in use. This machine's file is represented by
        /// currentStatus and is not read again. If the number of groups differs from the last scan
        /// while this machine renders the job, video assignments are renegotiated with the other
        /// machines and recomputed here.
        /// </summary>
        public void updateStatusFromAllMachines([System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            if (this.updatingStatusOtherMachines)
                return;

            this.updatingStatusOtherMachines = true;
            var mainFileInfo = new FileInfo(this.filepath);
            var mainDir = mainFileInfo.Directory;

            // shot.jboss gives the pattern shot*.machinestatus, and this machine's own file name
            // shot.NODE1.machinestatus.
            string searchTerm = mainFileInfo.Name.Replace(RenderJob.RENDER_FILETYPE, "*" + RenderJob.MACHINE_STATUS_FILETYPE);

            string thisMachineStatusFileName = searchTerm.Replace("*", "." + MachineManager.ThisMachineName);

            FileInfo[] fileInfos = null;
            try
            {
                // A listing failure clears the guard before returning, so later scans can still
                // run.
                fileInfos = mainDir.GetFiles(searchTerm);
            }
            catch (IOException e)
            {
                Logger.LogError(e, "Updating RenderJob Status from other machines | " + this.getName());
                this.updatingStatusOtherMachines = false;
                return;
            }

            // All seven status names start with an empty group, so lookups for them succeed even
            // when no machine holds that status; other names get a group added below.
            var statusByStatusType = new Dictionary<string, List<RenderJobStatus>>();
            statusByStatusType.Add(RenderJob.STATUS_Rendering, new List<RenderJobStatus>());
            statusByStatusType.Add(RenderJob.STATUS_Pending, new List<RenderJobStatus>());
            statusByStatusType.Add(RenderJob.STATUS_Error, new List<RenderJobStatus>());
            statusByStatusType.Add(RenderJob.STATUS_Skipped, new List<RenderJobStatus>());
            statusByStatusType.Add(RenderJob.STATUS_Stopped, new List<RenderJobStatus>());
            statusByStatusType.Add(RenderJob.STATUS_Success, new List<RenderJobStatus>());
            statusByStatusType.Add(RenderJob.STATUS_Warning, new List<RenderJobStatus>());

            int threadsActive = 0;

            foreach (FileInfo fi in fileInfos)
            {
                RenderJobStatus status = null;


                if (fi.Name.Equals(thisMachineStatusFileName, StringComparison.OrdinalIgnoreCase))
                {
                    status = this.currentStatus;
                    if(!statusOtherMachines.Contains(status))
                        this.statusOtherMachines.Add(status);
                }
                else
                {
                    try
                    {
                        // Other machines' records are cached per file path. A lookup miss throws
                        // and is ignored, leaving status null so that a new record is made from
                        // the file.
                        status = statusOtherMachinesByFile[fi.FullName];
                    }
                    catch (Exception e) { }
                    if (status == null)
                    {
                        status = new RenderJobStatus(fi, null, null);
                        statusOtherMachines.Add(status);
                        try
                        {
                            statusOtherMachinesByFile.Add(fi.FullName, status);
                        }
                        catch (Exception e) { }
                    }
                    else
                    {
                        DateTime lastFIWrite = fi.LastWriteTime;

                        // A cached record is read again only when its file was written after the
                        // record's last read; otherwise its writeTime is set to one second past
                        // the file's write time.
                        if (lastFIWrite.CompareTo(status.lastRead) > 0)
                        {//if files has been written after individual last read
                            Logger.Add(String.Format("Read {0} because it was written after the last time: {1} > {2} ", fi.Name, fi.LastWriteTime, status.writeTime), Logger.print_debug_renderJobStatus_readWrite);
                            status.read();

                        }
                        else
                        {
                            Logger.Add(String.Format("Didn't read {0} because it hasn't been written since the last time: {1} <= {2} ", fi.Name, fi.LastWriteTime, status.writeTime), Logger.print_debug_renderJobStatus_readWrite);
                            status.writeTime = fi.LastWriteTime.AddSeconds(1);
                        }
                    }
                }
                if (status != null)
                {
                    // Each record, this machine's included, adds its threads in use to the total.
                    threadsActive += status.threadsInUse;
                    List<RenderJobStatus> statList = null;
                    try
                    {
                        statList = statusByStatusType[status.status];
                    }
                    catch (Exception e) { }

                    if( statList == null)
                        try { statusByStatusType.Add(status.status, new List<RenderJobStatus>(new RenderJobStatus[] { status })); }
                        catch (Exception e) { }
                    else
                        try
                        {
                            statList.Add(status);
                        }
                        catch (Exception e) { }

                }
            }

            // This compares group counts, not machines. The count starts at seven and grows only
            // when a status name outside the seven appears, and the first scan compares against an
            // empty dictionary, so it reports a change.
            bool numberOfMachChanged = statusOtherMachinesByStatus.Count != statusByStatusType.Count;

            activeThreadsInAllMachines = threadsActive;
            if (activeThreadsInAllMachines > maxThreadsUsedInAllMachines)
                maxThreadsUsedInAllMachines = activeThreadsInAllMachines;

            statusOtherMachinesByStatus = statusByStatusType;
            this.updatingStatusOtherMachines = false;


            // The renegotiation request goes to the other machines before this machine's share is
            // recomputed.
            if(numberOfMachChanged && this.isRendering())
            {
                log("Reprocessing Video assignments because number of machines changed...");
                this.sendActionRenegotiateVideos();
                processVideoRenderAssignments();
            }
        }
        /// <summary>
        /// Runs the video distributor only while this machine renders the job, or
        /// bypassRenderingCheck is set, and fewer frames are rendered than the job's total. It does
        /// nothing once the final video is rendering. forceThisMachine is passed on to the
        /// distributor.
        /// </summary>
        internal void processVideoRenderAssignments(bool forceThisMachine = false, bool bypassRenderingCheck = false,
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            log(string.Format("Processing Video Assignments - {0}(...):{1}", caller, callerLine));
            if (this.localProgress.isRenderingFinalVideo)
            {
                log("Wanted to renegotiate videos assignments, but is already rendering final video.");
                return;
            }

            bool machineRendering = bypassRenderingCheck || this.isRendering();
            bool renderingFrames = this.RenderedFrames < this.bossInfoLocal.totalFrames;

            if (machineRendering && renderingFrames)
            {
                this.videoDistributor.execute(forceThisMachine, callerLine, caller);
            }
            else
            {
                SelfLogging.Log($"Not executing video distributor. Rendering: {machineRendering} Rendering Temp Frames:{renderingFrames} (Rendered Frames:{RenderedFrames} Total Frames:{bossInfoLocal.totalFrames})");
            }
        }

        /// <summary>
        /// Returns the Rendering group from the last scan; with update, a fresh scan runs first.
        /// </summary>
        public List<RenderJobStatus>  getAllMachinesRendering(bool update = false, [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            return getAllMachinesUsingFileByStatus(RenderJob.STATUS_Rendering, update, callerLine, caller);
        }
        /// <summary>
        /// Returns every record seen so far, including ones whose files are gone.
        /// </summary>
        public List<RenderJobStatus> getAllMachinesUsingFile(bool update)
        {
            if (update)
                updateStatusFromAllMachines();
            return statusOtherMachines;
        }
        /// <summary>
        /// Returns the group for one status from the last scan; an unknown status gives a new empty
        /// list rather than null.
        /// </summary>
        public List<RenderJobStatus> getAllMachinesUsingFileByStatus(string status, bool update = false, [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            if (update)
                updateStatusFromAllMachines();
            try
            {
                return this.statusOtherMachinesByStatus[status];
            }
            catch (Exception e) { return new List<RenderJobStatus>();}
        }

        /// <summary>
        /// Asks other machines to renegotiate video renders for this job, sending the command word
        /// and the job name joined by a semicolon.
        /// </summary>
        internal void sendActionRenegotiateVideos()
        {
            string action = RemoteActionsManager.CommandString[RemoteActionsManager.Command.RenegotiateVideoRenders];
            RenderBoss.Remote.sendAction(action + ";" + getName());
        }

        /// <summary>
        /// Builds the text for the job's status column. For example, Error with 2 errors reported
        /// by AE, reason x and one machine in Success gives 2 Error(s) - x (Succeeded on 1
        /// machine). Only the first machine-count suffix that applies is added, and the groups come
        /// from the last scan without refreshing.
        /// </summary>
        internal string getStatusForUI()
        {
            // With no status yet, the job shows as Pending.
            if (currentStatus == null)
                return RenderJob.STATUS_Pending;

              string status = currentStatus.status;

            if(currentStatus.status == STATUS_Error)
            {
                if (outputAnalysis.errorsReportedByAe > 0)
                    status = $"{outputAnalysis.errorsReportedByAe} Error(s)";
                else
                    status = "Errors";
            }
            if (currentStatus.status == STATUS_Warning)
            {
                status = "Finished with Warnings";
            }

            // A Stopped job is labelled as stopped for missing effects only when the job stops on
            // missing effects and some are listed.
            if(currentStatus.status == STATUS_Stopped && this.missingEffects.Count > 0 && this.bossInfoLocal.stopOnMissingEffects)
            {
                status += " (Missing Effects)";
            }

            if (!string.IsNullOrEmpty(currentStatus.reason))
                status += " - " + currentStatus.reason;
            
            var others = getAllMachinesUsingFileByStatus(currentStatus.status, false);
            var rendering = getAllMachinesUsingFileByStatus(RenderJob.STATUS_Rendering, false);
            var success = getAllMachinesUsingFileByStatus(RenderJob.STATUS_Success, false);
            var errors = getAllMachinesUsingFileByStatus(RenderJob.STATUS_Error, false);

            // Suffixes are tried in this order: Rendering on several machines; Error that
            // succeeded elsewhere; Success with errors elsewhere; any machine rendering, named
            // when there is one; otherwise the count of machines sharing the status, when above
            // one.
            if ((currentStatus.status == RenderJob.STATUS_Rendering) && others.Count > 1)
            {
                status += string.Format(" ({0} machines)", others.Count);
            }
            else if(currentStatus.status == RenderJob.STATUS_Error && success.Count > 0)
            {
                 status += string.Format(" (Succeeded on {0} machine{1})", success.Count, success.Count > 1 ? "s" : "");
            }
            else if(currentStatus.status == RenderJob.STATUS_Success && errors.Count > 0)
            {
                status += string.Format(" ({0} machine{1} with errors)", errors.Count, errors.Count > 1 ? "s" : "");
            }
            else if (rendering.Count > 0)
            {

                if (rendering.Count == 1)
                    status += " (Rendering on " + rendering[0].machineName + ")";
                else
                    status += string.Format(" (Rendering on {0} machines)", rendering.Count);
            }
            else if (others.Count > 1)
            {
                status += string.Format(" ({0} machines)", others.Count);
            }

            return status;
        }
        /// <summary>
        /// Tail-path search with the OS-wide search flag taken from isRemoteRender.
        /// </summary>
        internal string findLocalFileEquivalentFromMac(string sourceAep)
        {
            return findLocalFileEquivalentFromMac(sourceAep, this.isRemoteRender);
        }
        /// <summary>
        /// Looks for a file from another OS by trying ever shorter tail paths of the normalized
        /// path split at backslashes, and the first match wins. For segments A, B, C and file name
        /// f, it tries A\B\C\f, then B\C\f, then C\f, and finally f alone, the only try that passes
        /// osSearch. An empty string means nothing was found.
        /// </summary>
        internal string findLocalFileEquivalentFromMac(string sourceAep, bool osSearch)
        {
            sourceAep = IO.NormalizeDirSeparators(sourceAep);
            string[] subUris = sourceAep.Split('\\');
            int startSearchAt = 0;
            string res = string.Empty;
            for (int i = startSearchAt; i < subUris.Length - 1; i++)
            {
                if (subUris[i].Trim().Length > 0)
                {
                    string search = "";
                    for (int j = i; j < subUris.Length - 1; j++)
                    {
                        search += subUris[j] + "\\";
                    }
                    search += subUris[subUris.Length - 1];

                    log("Mac Search. Current: " + search, Logger.print_aepSearchData);
                    res = findAEProjectFile(search, null, false);
                    if (res != string.Empty)
                    {
                        return IO.NormalizeDirSeparators(res, '|');
                    }
                }
            }
            log("Mac Search. Last Search: " + subUris[subUris.Length - 1], Logger.print_aepSearchData);
            res = findAEProjectFile(subUris[subUris.Length - 1], null, osSearch);
            if (res != string.Empty)
                log("Found on the last search", Logger.print_aepSearchData);
            else
            {
                log("Didn't find file for mac", Logger.print_aepSearchData);
            }
            return IO.NormalizeDirSeparators(res, '|');
        }
        /// <summary>
        /// For multi-machine-on-render jobs, asks the sync ignore helpers in IO to ignore each
        /// output's temp frame folder. Paths containing the folder name checked below go to the
        /// first helper and all others to the second, and a false answer from the second is logged
        /// as skipped. An exception for one output is swallowed so the others still run.
        /// </summary>
        internal void setOutputDirsToIgnoreInSyncServices()
        {
            if (!this.bossInfoLocal.multimachinifyOnRender)
                return;

            foreach (var output in getAllOutputs())
            {
                try
                {
                    FileInfo fi = new FileInfo(output.filepath);
                    DirectoryInfo di = GetTempFramesDirForOutputPath(fi.FullName, true);
                    string before = "";
                    string after = null;

                    if (!di.Exists)
                    {
                        after = "Skipped setting to ignore";
                        before = " (Directory doesn't exists)";
                    }
                    string filepath = di.FullName;

                    if (after == null)
                    {
                        if (filepath.ToLower().Contains("\\dropbox"))
                        {
                            if (IO.IgnoreDropboxPath(filepath))
                            {
                                after = "Sucessfully set to ignore in Dropbox";
                            }
                        }
                        else
                        {
                            if (IO.AddEntriesToResilioSyncIgnoreFile(filepath))
                            {
                                after = "Sucessfully set to ignore in Resilio Sync";
                            }
                            else
                            {
                                after = "Skipped setting to ignore";
                                before = " (Folder is not in Dropbox nor Resilio)";
                            }
                        }
                    }


                    SelfLogging.Log(after + " folder '" + filepath + "' " + before);

                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Project search with the OS-wide search flag taken from isRemoteRender.
        /// </summary>
        internal string findAEProjectFile(string sourceAep)
        {
            return findAEProjectFile(sourceAep, null, this.isRemoteRender);
        }
        /// <summary>
        /// Tries in order to find the project on this machine: the path itself, after turning a
        /// leading ~ into the local user folder; the user-entered source-to-machine folder swap;
        /// each folder candidate plus the file name; the folder dictionary; then the same folders
        /// under every drive root. Returns the first path that exists, or an empty string.
        /// </summary>
        internal string findAEProjectFile(string sourceAep, string[] folderCandidates, bool osSearch)
        {
            // Every call searches, so each candidate of the Mac search is tried; aepFileSearched
            // records that a search was made.
            // The separator used to split the source path depends on this machine's OS.
            char winSep = '/';
            if (QuaviBex.Tools.IsOSWindows())
                winSep = '\\';

            {
                this.aepFileSearched = true;

                if (sourceAep.StartsWith("~"))
                {
                    sourceAep = QuaviBex.IO.TranslateMacUserFolderToLocalPath(sourceAep);
                }


                string originalAepNormalized = IO.NormalizeDirSeparators(sourceAep, winSep);


                if (File.Exists(originalAepNormalized))
                {
                    log("AE File Found directly " + originalAepNormalized, Logger.print_aepSearchData);
                    return originalAepNormalized;
                }

                log("Searching AE file '" + sourceAep + "' - Time Reset", Logger.print_aepSearchData);


                //Using AEP Source/Mac/Locations user typed
                if (this.bossInfoLocal.aepSourceFolder != string.Empty && this.bossInfoLocal.aepMachineFolder != string.Empty)
                {
                    // The whole source path is lowercased before the source folder is swapped for
                    // the machine folder, so the returned path is lowercase apart from the machine
                    // folder.
                    string newPath = sourceAep.ToLower().Replace(this.bossInfoLocal.aepSourceFolder.ToLower(), this.bossInfoLocal.aepMachineFolder);
                    log("   " + newPath, Logger.print_aepSearchData);
                    if (File.Exists(newPath))
                    {
                        log("Equivalent File found in User Specified folder " + newPath, Logger.print_aepSearchData);
                        return newPath;
                    }
                }

                string[] subUris = originalAepNormalized.Split(winSep);
                int startSearchAt = 0;
                string aeFilename = subUris[subUris.Length - 1];

                if (folderCandidates != null)
                {
                    foreach (string candidate in folderCandidates)
                    {
                        var candidateUrn = IO.NormalizeDir(candidate, '|') + aeFilename;
                        log("   " + candidateUrn, Logger.print_aepSearchDetails);
                        if (File.Exists(candidateUrn))
                        {
                            log("Equivalent File found in Folder Candidates " + candidateUrn, Logger.print_aepSearchData);
                            return candidateUrn;
                        }
                    }
                }

                DriveInfo[] directories = DriveInfo.GetDrives();
                log("Searching '" + sourceAep + "' in dictionary", Logger.print_aepSearchData);

                //Using Folder Dictionary
                var dictionaryCandidate = RenderBoss.folderDictionary.findLocalEquivalentInDictionary(sourceAep);

                // A dictionary hit counts only if the file exists at that path.
                if (dictionaryCandidate != null && File.Exists(dictionaryCandidate))
                {
                    log("Equivalent File found in Folder Dictionary folder (" + dictionaryCandidate + ")", Logger.print_aepSearchData);
                    return dictionaryCandidate;
                }

                //for Mac Source: Try to find files down the tree when the source folders doesn't match
                log("Trying Volume Swap (" + directories.Length + " drives)", Logger.print_aepSearchData);
                // Volume swap: the first path segment, a drive or the empty root, is dropped and
                // the rest is joined onto each drive root. On Windows, D:\Proj\Shots\a.aep becomes
                // E:\Proj\Shots\a.aep for drive E. On other systems, a path not under /Volumes/ is
                // also tried under it.
                foreach (DriveInfo drive in directories)
                {
                    string rootDrive = drive.RootDirectory.ToString();
                    char sep = '\\'; if (!QuaviBex.Tools.IsOSWindows()) sep = '/';
                    string candidateColon = rootDrive;

                    for (int x = startSearchAt + 1; x < subUris.Length - 1; x++)
                    {
                        candidateColon += subUris[x] + winSep;
                    }

                    //Last loop
                    string normalPath = IO.NormalizeFileInFolder(candidateColon, aeFilename, sep);

                    log("   " + normalPath, Logger.print_aepSearchDetails);

                    if (File.Exists(normalPath))
                    {
                        log("Equivalent File found via Volume Swap: " + normalPath, Logger.print_aepSearchData);
                        return normalPath;
                    }

                    if(sep == '/')//Add /Volumes to candidate if on Mac
                    {
                        if(!candidateColon.StartsWith("/volumes/", StringComparison.OrdinalIgnoreCase))
                        {
                            normalPath = IO.NormalizeFileInFolder("/Volumes/", normalPath, '/');
                            if (File.Exists(normalPath))
                            {
                                log("Equivalent File found via Volume Swap: " + normalPath, Logger.print_aepSearchData);
                                return normalPath;
                            }
                        }
                    }
                }
                
                log("No equivalent file found (Including OS search) for: " + sourceAep, Logger.print_aepSearchData);
                return string.Empty;

            }

        }

        /// <summary>
        /// Returns every needed file across the enabled items without duplicates, in first-seen
        /// order; a repeat makes Dictionary.Add throw, and that is what skips it.
        /// </summary>
        internal string[] getAllFilesNeeded()
        {
            Dictionary<string, bool> dict = new Dictionary<string, bool>();

            var list = new List<string>();

            foreach (AERenderQueueItem rqi in this.renderQueueItems)
            {
                foreach (string file in rqi.filesNeeded)
                {
                    try
                    {
                        dict.Add(file, true);
                        list.Add(file);
                    }
                    catch (Exception) { }
                }
            }

            return list.ToArray();
        }


        internal void setFinished(Boolean fin)
        {
            finished = fin;
        }

        internal bool isFinished()
        {
            return finished;
        }

        /// <summary>
        /// Stores the start time in the status and writes the status file at once.
        /// </summary>
        internal void setTimeStarted()
        {
            setTimeStarted(DateTime.Now);
        }
        internal void setTimeStarted(DateTime time)
        {
            currentStatus.timeStarted = time;
            currentStatus.write();
        }


        internal void setTimeFinished()
        {
            setTimeFinished(DateTime.Now);
        }


        /// <summary>
        /// Records the finish time and a Finished Rendering activity, then writes the status file.
        /// </summary>
        internal void setTimeFinished(DateTime time)
        {
            currentStatus.timeFinished = time;
            currentStatus.AddActivity(time, "Finished Rendering");
            currentStatus.write();
        }

        internal DateTime getTimeStarted()
        {
            return currentStatus.timeStarted;
        }
        internal DateTime getTimeFinished()
        {
            return currentStatus.timeFinished;
        }

        internal DateTime getTimeAdded()
        {
            return currentStatus.timeAdded;
        }

        
        internal void logInternal(string line)
        {
            internalLog.Add(line);
        }

        /// <summary>
        /// Writes internalLog and aeConsoleLog to two files in the app folder, replacing earlier
        /// copies. It returns both files whether or not the writes worked, and archiveFiles zips
        /// them.
        /// </summary>
        internal FileInfo[] writeInternalLog()
        {
            var fi = new FileInfo(IO.GetFileInAppFolder("render logs.txt", null));
            var aeLog = new FileInfo(IO.GetFileInAppFolder("AE Console.txt", null));

            var outFiles = new FileInfo[] { fi, aeLog };
            try
            {
                fi.Delete();
                File.WriteAllLines(fi.FullName, this.internalLog.ToArray());
            }
            catch (Exception e) { Logger.LogError(e, "Writing Internal log | " + this.getName()); }

            

            try
            {
                aeLog.Delete();
                File.WriteAllText(aeLog.FullName, this.aeConsoleLog);
            }
            catch (Exception e) { Logger.LogError(e, "Writing Console Log | " + this.getName()); }


            return outFiles;
        }
        /// <summary>
        /// Prunes render archive zips in the folder, passing filesToKeep to IO.DeleteOldFiles; the
        /// names it reports as deleted are logged, one per line.
        /// </summary>
        static internal void DeleteOldArchiveFiles(DirectoryInfo destinationDir = null, int filesToKeep = 30)
        {
            if (destinationDir == null)
                destinationDir = RenderArchiveFolder;

            var deleted = IO.DeleteOldFiles(destinationDir, "*.zip", filesToKeep);
            if (deleted == null)
                return;
            if(deleted.Length >0)
                Logger.Add(string.Join("\n       -", deleted));
        }
        /// <summary>
        /// Zips the job's files into the archive folder. The zip holds every file in the job folder
        /// sharing the job's base name, the two log files, and app-folder files matching the listed
        /// templates written at or after the job file's creation time. The zip is named after the
        /// job file without prefix plus a timestamp. Failures are logged, and so is the time taken.
        /// </summary>
        internal void archiveFiles(DirectoryInfo destinationDir = null, bool printAll = false)
        {
            var sw = Stopwatch.StartNew();
            if(destinationDir == null)
                destinationDir = RenderArchiveFolder;

            if (!destinationDir.Exists)
                IO.CreateAllDirs(destinationDir);

            var otherFiles = writeInternalLog();
            
            var filesToZip = new List<FileInfo>();
            // shot.jboss gives shot.*, which picks up the status, negotiation and other files
            // sharing the base name.
            string fileFilter = this.file.Name.Replace(this.file.Extension, ".*");
            filesToZip.AddRange(this.file.Directory.GetFiles(fileFilter));
            filesToZip.AddRange(otherFiles);
            var fileTemplates = new string[] { "*.jsx", "*.out", "*.cmd", "*.in", "max.th", "vid.rqi", "*.json" };
            var logger = new LocalLogger();
            var renderStart = this.file.CreationTime;
            try
            {
                var bossDir = IO.GetAppDirInUserFolder();
                foreach (var ft in fileTemplates)
                {
                    var tempFiles = bossDir.GetFiles(ft);
                    for (int i = 0; i < tempFiles.Length; i++)
                    {
                        if (tempFiles[i].LastWriteTime.CompareTo(renderStart) >= 0)
                        {
                            filesToZip.Add(tempFiles[i]);
                        }
                    }
                }
            }
            catch (Exception e) { Logger.LogError(e, "Adding Files to render archive. Render: " + this.getName() + " | Local Log:\n" + logger.ToString()); }
            if (printAll)
                Logger.Add(logger.ToString());

            logger = new LocalLogger();
            try
            {
                var destinationZip = IO.GetFileInDir(destinationDir, this.getFilename(true) + "_" + DateTimeTools.GetBareDateTime() + ".zip");
                var arr = new List<string>();
                for(int i =0; i < filesToZip.Count; i++)
                {
                    arr.Add(filesToZip[i].FullName);
                }

                IO.CompressFiles(arr.ToArray(), destinationZip.FullName);
            }
            catch (Exception e) { Logger.LogError(e, "Zipping Files to render archive. Render: " + this.getName() + " | Local Log:\n" + logger.ToString()); }
            if(printAll)
                Logger.Add(logger.ToString());
            Logger.Add(string.Format("{0} info archived in {1} millis", this.getName(), (int)sw.ElapsedMilliseconds));
        }


        /// <summary>
        /// Deletes every listed temp frame except frames of frame-pattern outputs, and tries to
        /// remove their folders.
        /// </summary>
        internal OutputFileCountResult deleteAllMMFrames()
        {
            return checkAllFrames(false, true, false, true);
        }

        /// <summary>
        /// Applies the job's stop settings: a missing asset stops the job only when its kind is set
        /// to stop it.
        /// </summary>
        internal bool shouldStopBecauseOfMissingAssets()
        {
            if (this.bossInfoLocal.stopOnMissingFonts && this.missingFonts)
                return true;
            if (this.bossInfoLocal.stopOnMissingFootage && this.missingFootage != null)
                return true;
            if (this.bossInfoLocal.stopOnMissingEffects && this.missingEffects.Count > 0)
                return true;
            
            return false;
        }
        /// <summary>
        /// Lists the missing asset kinds: all of them with includeAll, otherwise only those set to
        /// stop the job. The last two are joined with an ampersand, giving footage, fonts &amp;
        /// effects, or fonts &amp; effects, or just effects.
        /// </summary>
        internal string getShortMissingAssetList(bool includeAll)
        {
            var missingAssets = new List<string>();

            if (this.missingFootage != null)
            {
                if(includeAll || this.bossInfoLocal.stopOnMissingFootage)
                    missingAssets.Add("footage");
            }

            if (this.missingFonts)
            {
                if(includeAll || this.bossInfoLocal.stopOnMissingFonts)
                    missingAssets.Add("fonts");
            }

            if (this.missingEffects.Count > 0)
            {
                if(includeAll || this.bossInfoLocal.stopOnMissingEffects)
                    missingAssets.Add("effects");
            }

            var commaseparated = string.Join(", ", missingAssets);
            int lastcomma = commaseparated.LastIndexOf(',');
            if (lastcomma != -1 && lastcomma - 1 < commaseparated.Length)
                commaseparated = commaseparated.Substring(0, lastcomma) + " &" + commaseparated.Substring(lastcomma + 1);
            return commaseparated;
        }

        /// <summary>
        /// Checks that the AE executable named in the job exists, together with afterfx.com beside
        /// it. If not, or when forced, aeExeInUse is rebuilt from findAeInstallFolder and the
        /// executable's file name. A missing original is reported through AutoReporting with the
        /// paths checked; a forced path that differs from the original is only logged.
        /// </summary>
        internal void findAeExe(bool forceAeVersionPath)
        {
            var originalInfo = new FileInfo(this.bossInfoLocal.aeExe);
            // The sibling name comes from replacing aerender.exe in the path, and that replace is
            // case-sensitive.
            var originalInfoAfterFx = new FileInfo(this.bossInfoLocal.aeExe.Replace("aerender.exe", "afterfx.com"));

            bool aeFolderInvalid = !originalInfo.Exists || !originalInfo.Directory.Exists || !originalInfoAfterFx.Exists;

            if (aeFolderInvalid || forceAeVersionPath)
            {
                var infoOfflinePath = $"Original AE EXE: {this.bossInfoLocal.aeExe}<br>Exists: {originalInfo.Exists}<br>afterfx exists: {originalInfoAfterFx.Exists}<br>Folder Exists: {originalInfo.Directory.Exists}<br>";
                var infoOfflinePathLocal = this.bossInfoLocal.aeExe;

                FileInfo aeBossInfo = new FileInfo(this.bossInfoLocal.aeExe);
                this.bossInfoLocal.aeExeInUse = QuaviBex.IO.FileInFolder(findAeInstallFolder(), aeBossInfo.Name);
                var infoNewPath = this.bossInfoLocal.aeExeInUse;




                if (aeFolderInvalid)
                {

                    log("AE Folder not found in original location(" + infoOfflinePathLocal + "). New Location to use: " + infoNewPath);
                    AutoReporting.ReportIssueWithLog("AE Folder not found originally. (Found: " + infoNewPath + ")", infoOfflinePath);
                }
                else
                {
                    if (!infoOfflinePathLocal.Equals(infoNewPath, StringComparison.OrdinalIgnoreCase))
                    {
                        log("Original Location of AfterFX exists (" + infoOfflinePathLocal + "), but using manually-entered location: " + infoNewPath + ".");
                    }
                }
            }
            else
            {
                log("AfterFX exe found in location specified in BOSS file. - " + originalInfo.FullName);
            }
        }
        /// <summary>
        /// Status change with no source machine; it is forced by default.
        /// </summary>
        internal void setStatus(String newStatus, string reason = null, bool forceChange = true, bool appliesToAllMachines = false,
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            setStatus(newStatus, reason, null, forceChange, appliesToAllMachines, callerLine, caller);
        }
        /// <summary>
        /// Changes this machine's status, then writes it and refreshes the UI even when the change
        /// is refused. Forced changes apply as given; otherwise the transition check decides. A
        /// change to Pending resets the completion markers. With appliesToAllMachines, the
        /// requested status is broadcast here whether or not it applied locally, and write
        /// broadcasts the held status again and copies it to the shared file.
        /// </summary>
        internal void setStatus(string newStatus, string reason, string sourceMachine, bool forceChange, bool appliesToAllMachines,
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int callerLine = 0,
            [System.Runtime.CompilerServices.CallerMemberNameAttribute] string caller = "")
        {
            bool canChange = true;

            var rendering = isRendering();

            // Without force, the transition table is checked. A change that does not apply to all
            // machines may also move a Pending job to any status, and a change to Pending while
            // this machine renders is refused.
            if (!forceChange)
            {
                canChange = canChangeStatusTo(newStatus);
                if (!appliesToAllMachines)
                {
                    // For example, a Pending job can take Error even though the table forbids it,
                    // but while this machine renders the job, no request for Pending passes. A
                    // Success job asked for Error stays Success.
                    canChange = (canChange || currentStatus.status == RenderJob.STATUS_Pending) && (!rendering || newStatus != RenderJob.STATUS_Pending);
                }
            }
            else
            {
                canChange = true; //aka ForceThis
            }

            if (!canChange)
                Console.WriteLine("Not Changing this file status. From " + currentStatus.status + " to " + newStatus + " - Rendering: " + rendering );
            
            if (canChange)
            {
                log("Setting file status to " + newStatus);
                // When a source machine is given, the activity note names the sender.
                if(sourceMachine == null)
                    this.currentStatus.set(newStatus, reason);
                else
                    this.currentStatus.set(newStatus, reason, $"Status: {RenderJobStatus.StatusWithReason(newStatus, reason)} (sent by {sourceMachine})");
                if (newStatus == STATUS_Pending)
                {
                    resetCompletionMarkers();
                }
            }

            if (appliesToAllMachines)
            {
                this.sendStatus_OtherMachines(newStatus, reason);
            }

            // finished is cleared whenever the resulting status is Pending, even if this call
            // changed nothing.
            if(this.currentStatus.status == RenderJob.STATUS_Pending)
            {
                this.finished = false;
            }

            this.timeLastStatusChanged = DateTime.Now;
            write(applyToOtherMachines: appliesToAllMachines);

            RenderBoss.UI.updateJobQueueListView();
            RenderBoss.PopulateInfoWindow(this);
        }

     

        /// <summary>
        /// Returns the folder of aeExeInUse when both executable paths can be read, else an empty
        /// string. A null or invalid path throws before anything is added, and the error is logged.
        /// </summary>
        internal String findAeInstallFolder()
        {
            List<string> aeFoldersWithRanking = new List<string>();

            try
            {
                FileInfo fi = new FileInfo(this.bossInfoLocal.aeExe);
                FileInfo fi2 = new FileInfo(this.bossInfoLocal.aeExeInUse);
                aeFoldersWithRanking.Add(fi2.Directory.FullName);
                aeFoldersWithRanking.Add(fi.Directory.FullName);
            }
            catch (Exception e)
            {
                LogError(e, $"Trying Add Folder from JBOSS info - aeExe:{bossInfoLocal?.aeExe} aeExeInUse:{bossInfoLocal?.aeExeInUse} - (findAEInstallFolder()");

            }
          

            if (aeFoldersWithRanking.Count > 0)
                return aeFoldersWithRanking[0];
            else
                return string.Empty;
        }
    }
}
