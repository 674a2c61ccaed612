using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RenderBoss.Renders;

namespace RenderBoss
{
    /// <summary>
    /// One rendered frame as the progress calculator saw it, completed with the averages and the ETA.
    /// </summary>
    public class FrameTelemetrySnapshot
    {
        public int FrameNumber;
        public int RenderingThreadCount;
        public int ActiveThreadCount;
        public int OwnerThread;
        public int MillisPerFrame;
        public int FrameWidth;
        public int FrameHeight;
        public int SampleSizeUsedForLocalThread;
        public long PixelsPerFrame;
        public long AverageMillisPerFramePerLocalThread;
        public long AverageMillisPerFrameGlobal;
        public long EstimatedMillisRemaining;
        public long FrameElapsedMillis;
        public long millisElapsedTotal;
        public long frameDelta;
        public long RamUsageThread;
        public long RamUsageTotal;
        public float CpuUsage;
        public DateTime Timestamp;
        public bool yielded;
        public bool stopped;
        public bool stoppedByUser;

        [JsonIgnore]
        public AERenderQueueItem Rqi;

        public int RqIndex => Rqi?.rqIndex ?? -1;
    }

    /// <summary>
    /// The samples taken while one thread count rendered, and how they compare with the next counts.
    /// </summary>
    public class FrameGroupStats
    {
        public int id;
        public List<FrameTelemetrySnapshot> samples = new List<FrameTelemetrySnapshot>();
        public FrameTelemetrySnapshot lastSample;

        /// <summary>
        /// Of the samples' average milliseconds a frame a thread: small when the times have settled.
        /// </summary>
        public double standardDeviation;
        public long averageMillisPerFramePerThread;
        public int sampleCountOffset { get; set; }
        public bool isFasterThanPrevious { get; set; }
        public bool isFasterThanNext { get; set; }
        public int trendingDirection { get; set; }

        internal void Add(FrameTelemetrySnapshot snap)
        {
            samples.Add(snap);
            lastSample = snap;
            double mean = samples.Average(s => s.AverageMillisPerFramePerLocalThread);
            averageMillisPerFramePerThread = (long)mean;
            standardDeviation = Math.Sqrt(samples.Average(s => Math.Pow(s.AverageMillisPerFramePerLocalThread - mean, 2)));
        }
    }

    /// <summary>
    /// A job's frame samples: by render queue item for the ETA, by thread count for Boss AI.
    /// </summary>
    public class FrameTelemetry
    {
        readonly RenderJob job;
        readonly Dictionary<int, List<FrameTelemetrySnapshot>> samplesPerRqi = new Dictionary<int, List<FrameTelemetrySnapshot>>();
        readonly List<FrameTelemetrySnapshot> samplesByThreadCount = new List<FrameTelemetrySnapshot>();

        public List<FrameTelemetrySnapshot> AllSamples { get; } = new List<FrameTelemetrySnapshot>();
        public FrameTelemetrySnapshot lastSnap { get; private set; }
        public SortedDictionary<int, FrameGroupStats> StatsPerThreadCount { get; } = new SortedDictionary<int, FrameGroupStats>();

        public FrameTelemetry(RenderJob job)
        {
            this.job = job;
        }

        public void AddSnapshot_SortedByRqi(FrameTelemetrySnapshot snap)
        {
            lock (AllSamples)
            {
                if (!samplesPerRqi.TryGetValue(snap.RqIndex, out var list)) samplesPerRqi[snap.RqIndex] = list = new List<FrameTelemetrySnapshot>();
                list.Add(snap);
                AllSamples.Add(snap);
                lastSnap = snap;
            }
        }

        /// <summary>
        /// Keeps the finished snapshots ordered by thread count, for the export.
        /// </summary>
        public void AddSnapshot_SortedByThreadCount(FrameTelemetrySnapshot snap)
        {
            lock (AllSamples)
            {
                int index = samplesByThreadCount.FindLastIndex(s => s.RenderingThreadCount <= snap.RenderingThreadCount) + 1;
                samplesByThreadCount.Insert(index, snap);
            }
        }

        public void AddSnapshot_ThreadCountDictionary(FrameTelemetrySnapshot snap)
        {
            lock (AllSamples)
            {
                if (!StatsPerThreadCount.TryGetValue(snap.RenderingThreadCount, out FrameGroupStats stats))
                    StatsPerThreadCount[snap.RenderingThreadCount] = stats = new FrameGroupStats { id = snap.RenderingThreadCount };
                stats.Add(snap);
            }
        }

        /// <summary>
        /// The average milliseconds a frame of the snapshot's render queue item, or 0 without samples.
        /// </summary>
        public long getRqiAverageMillis(FrameTelemetrySnapshot snap)
        {
            lock (AllSamples)
            {
                if (!samplesPerRqi.TryGetValue(snap.RqIndex, out var list) || list.Count == 0) return 0;
                return (long)list.Average(s => s.MillisPerFrame);
            }
        }

        /// <summary>
        /// Writes the samples, ordered by thread count, into the app folder: "&lt;job&gt;.jboss.telemetry".
        /// </summary>
        public void export()
        {
            try
            {
                string json;
                lock (AllSamples) json = JsonConvert.SerializeObject(new { job = job.getName(), machine = MachineManager.ThisMachineName, samples = samplesByThreadCount }, Formatting.Indented);
                File.WriteAllText(QuaviBex.IO.GetFileInAppFolder(job.file.Name + ".telemetry"), json);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Exporting the frame telemetry of " + job.getName());
            }
        }
    }
}
