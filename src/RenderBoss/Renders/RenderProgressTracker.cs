using System;
using System.Collections.Generic;
using System.Text;
using QuaviBex;

namespace RenderBoss.Renders
{
    /// <summary>
    /// Similar to RenderJobProgress, but created for Child machines so they can track their own progress and send info to Masters
    /// </summary>
    public class RenderProgressTracker
    {
        /// <summary>
        /// Progress state a child machine keeps for itself and reports to the coordinating machine.
        /// A tracker built with no arguments has no thread manager, so its snapshots record zero
        /// for thread memory.
        /// </summary>
        public string jobName { get; set; }
        public AERenderQueueItem currentOutput { get; set; }
        internal long RenderedFrames { get; set; } = 0;
        public bool mainThreadLaunched = false;
        public bool finished = false;
        public bool softErrors = false;
        public DateTime etaUTC { get; set; } = DateTime.UtcNow;
        public int etaInSeconds { get; set; } = 0;
        public int aeFinishedLineCount { get; set; } = 0;
        internal bool HasYielded { get; set; } = false;
        internal List<RenderProgressSnapshot> snapshots = new List<RenderProgressSnapshot>();
        public bool stopped = false; //When User hits Stop
        public bool finishing = false; //When Final Video is happening!
        public bool stoppedByUser = false; //When User hits Stop

        /// <summary>
        /// Which machine name we are on
        /// </summary>
        public string source
        {
            get { return _source; }
            set
            {
                _source = value;
            }
        }
        /// <summary>
        /// Defaults to the name of the machine that creates this object.
        /// </summary>
        private string _source = Tools.ThisMachineName();

        // The Video Encoding phase (~90-100%) tends to be where you hit problems.
        //If a job is 90% done, the estimated time is wrong because videos are early frames are very fast renders and may not be the highest frame length.
        //For example 4 videos out of 90% frames complete will estimate a 90% render time as 36 minutes left. When really it is being blocked by other videos.
        //Much better to separate the time trackings of frame renders vs videos
        public int percentageDone { get; set; } = 0;
        public bool isRenderingFinalVideo = false;

        private RenderThreadManager threadManager;
        private RenderJob currentRender;

        public RenderProgressTracker()
        {
        }

        /// <summary>
        /// The job name is taken only when a job is given. A null thread manager is allowed.
        /// </summary>
        public RenderProgressTracker(RenderJob renderJob, RenderThreadManager threadMgr)
        {
            if (renderJob != null)
            {
                jobName = renderJob?.getName();
            }

            threadManager = threadMgr;
            currentRender = renderJob;
        }

        /// <summary>
        /// Appends a reading every time it is called, and the list is never trimmed. The timestamp
        /// is in Unix milliseconds UTC, and free RAM is scaled by 1024*1024, which turns megabytes
        /// into bytes.
        /// </summary>
        public void takeSnapshot()
        {

            long threadsMem = 0;
            if (threadManager != null) threadsMem = threadManager.totalMemoryUsage;
            RenderProgressSnapshot snapshot = new RenderProgressSnapshot()
            {
                cpuUsage = PerformanceData.UpdateCpuUsage(),
                freeRam = (long)PerformanceData.GetFreeRam() * 1024 * 1024,
                threadsRamUsage = threadsMem,
                timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds,
                framesRendered = RenderedFrames,
                percentageDone = percentageDone
            };

            snapshots.Add(snapshot);
        }
    }

    /// <summary>
    /// Progress and resource figures at one moment in time. The units are those used by
    /// RenderProgressTracker.takeSnapshot.
    /// </summary>
    public class RenderProgressSnapshot
    {
        public int percentageDone { get; set; }
        public float cpuUsage { get; set; }
        public long threadsRamUsage { get; set; }
        public long freeRam { get; set; }
        public long timestamp { get; set; }
        public long framesRendered { get; set; }
    }
}
