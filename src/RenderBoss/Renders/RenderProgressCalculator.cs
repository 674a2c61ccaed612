using System;
using System.Collections.Generic;
using System.Linq;
using QuaviBex;

namespace RenderBoss.Renders
{
    /// <summary>
    /// Turns frame reports from one render job into per-frame snapshots, a remaining-time estimate
    /// and a percentage done. It writes RenderedFrames, localProgress.percentageDone and
    /// currentStatus.mmEta back onto the job, so it assumes it is the only writer of those fields.
    /// </summary>
    internal class RenderProgressCalculator : SelfLogging
    {
        private RenderJob currentRender;
        private long lastFrameTimeStamp = 0;
        private long startTimestamp;
        private long combinedMillisPerFrame;
        private long etaForVideo = 0;
        private long _totalNonVideoFrames = 0;
        /// <summary>
        /// Cached lazily: the sum is taken on the first read that finds a job, and again on any
        /// read while the cache is still zero or below. Once it is positive it is never refreshed,
        /// so later changes to FramesMM or FramesImg on the job are not picked up.
        /// </summary>
        private long totalNonVideoFrames {
            get {
                if (_totalNonVideoFrames <= 0 && currentRender != null)
                {
                    _totalNonVideoFrames = currentRender.FramesMM + currentRender.FramesImg;
                }
                return _totalNonVideoFrames;
            }
        }
        /// <summary>
        /// Reads as zero once final video processing has started, which moves
        /// calculatePercentageDone into its non-video branch at that point.
        /// </summary>
        private long totalVideoFrames {
            get { 

                if (currentRender?.bossInfoLocal == null) return 0;

                if (currentRender.bossInfoLocal.finalVideoProcessing > 0) return 0;

                return currentRender.FramesVid;
            }
        }
        private long totalFrames { get {
                if (currentRender?.bossInfoLocal == null) return 0;

                return currentRender.bossInfoLocal.totalFrames;
            }
        }

        private long millisElapsedTotal;
        private long millisElapsedCurrentFrame;
        private long millisPerFrame_overall;
        private long millisPerFrame_recentFrames;

        public List<FrameTelemetrySnapshot> frameSamples { get; private set; } = new List<FrameTelemetrySnapshot>();
        private List<long> frameMillisSamples { get; set; } = new List<long>();
        private int maxSamples = 10;
        private bool useMedianForEta = true;

        /// <summary>
        /// The useMedianForEta argument is never stored, so the field keeps its initial value of
        /// true whatever the caller passes.
        /// </summary>
        internal RenderProgressCalculator(RenderJob render, bool useMedianForEta)
        {
            currentRender = render;
        }

        /// <summary>
        /// Both timestamps must be seeded here before the first frame arrives. Otherwise the total
        /// elapsed time is measured from zero, and the jump handling below measures a zero
        /// interval.
        /// </summary>
        internal void setRenderStart(AECommPacket entry)
        {
            lastFrameTimeStamp = entry.timestamp;
            startTimestamp = entry.timestamp;
        }

        private static string Secs(long millis)
        {
            return ((double)millis / 1000).ToString("0.00");
        }

        /// <summary>
        /// Returns null when there is no current output, no packet, or no progress beyond
        /// RenderedFrames. On success it advances RenderedFrames and lastFrameTimeStamp, so each
        /// report is counted only once.
        /// </summary>
        internal FrameTelemetrySnapshot calculateCurrentFrameData(AECommPacket entry)
        {
            if (currentRender?.currentRqi == null || entry == null) return null;

            long calculatedFrame = currentRender.getTotalFramesFinishedByRQI(currentRender.currentRqi, entry.frameNumber);

            // If a single report claims at least the output's length minus the active thread count
            // beyond what is already counted, the frame number is distrusted. The count is then
            // taken again as if frame 0 had been reported. Example: with 100 frames and 4 threads,
            // a jump of 96 or more triggers this. An output no longer than the thread count gives
            // no such threshold.
            if (currentRender?.currentRqi != null && currentRender.currentRqi.durationFrames > currentRender.activeThreadsInAllMachines
                && calculatedFrame - currentRender.RenderedFrames >= currentRender.currentRqi.durationFrames - currentRender.activeThreadsInAllMachines)
            {
                log(string.Format("Calculated Frame corrected. OG: {0} -> {1} ", currentRender.RenderedFrames, calculatedFrame), Logger.print_debug_ETA);
                //Then the Calculated frame is wrong because of a MM glitch
                calculatedFrame = currentRender.getTotalFramesFinishedByRQI(currentRender.currentRqi, 0);
                log(string.Format(" Now: {0} -> {1} | Delta: {2} - Comp Frames: {3} Threads: {4}", currentRender.RenderedFrames, calculatedFrame, calculatedFrame - currentRender.RenderedFrames , currentRender.currentRqi.durationFrames, currentRender.activeThreadsInAllMachines), Logger.print_debug_ETA);
            }

            if (calculatedFrame >= 0 && entry.frameNumber >= 0)
            {
                string isVid = "";
                if (currentRender.isRenderingVideos) isVid = "(vid)";
                Logger.Add(string.Format("RQI: {0}{1} Calculated Frame: {2} Rendered: {3} | Output: {4} Frame: {5}", currentRender?.currentRqi.rqIndex, isVid, calculatedFrame, currentRender.RenderedFrames, currentRender.currentRqi?.file, entry.frameNumber), Logger.print_debug_ETA);
            }

            if (calculatedFrame <= currentRender.RenderedFrames) return null; //if nothing is new, then don't bother returning

            FrameTelemetrySnapshot snap = new FrameTelemetrySnapshot();

            long frameDelta = calculatedFrame - currentRender.RenderedFrames;

            millisElapsedCurrentFrame = entry.elapsed;

            //We've jumped (only happens on first frame rendered on a Render job where rendering original frames - video only in output) (May only happen if Frame Delta > 1)
            // Ex: Frames 0-7, but wrote only frame 7 to disk. The Millis elapsed is only 7, and would be an inaccurately fast time.
            if (frameDelta > 1)
            {
                //Pseudocode: AEpacket.ElapsedTime = (now - LastFrameTimestamp) / (frameDelta)
                long delta = 0;
                // If either timestamp is missing, delta stays zero, so the per-frame time for a
                // jump is reported as zero rather than an inflated figure.
                if(lastFrameTimeStamp != 0 && entry.timestamp != 0)
                {
                    delta = entry.timestamp - lastFrameTimeStamp;
                }
                // Spreads the wall time since the last report evenly over the skipped frames.
                // Example: 8000 ms across a jump of 4 frames gives 2000 ms per frame.
                millisElapsedCurrentFrame = (delta / frameDelta);
                Logger.Add(string.Format(" Frame Delta: {0}  Millis Per Frame {1}   Millis Delta: {2} ", frameDelta, millisElapsedCurrentFrame, delta), Logger.print_debug_ETA);
            }
            //Overall averages minus yield times

            millisElapsedTotal = entry.timestamp - startTimestamp;

            // The overall average is seeded with the full elapsed time, so the ETA has a non-zero
            // seed. The recent-frames average is taken from the last maxSamples frame times.
            if (millisPerFrame_overall == 0) millisPerFrame_overall = millisElapsedTotal;
            frameMillisSamples.Add(millisElapsedCurrentFrame);
            if (frameMillisSamples.Count > maxSamples) frameMillisSamples.RemoveAt(0);
            millisPerFrame_recentFrames = useMedianForEta ? frameMillisSamples.OrderBy(m => m).ElementAt(frameMillisSamples.Count / 2) : (long)frameMillisSamples.Average();

            if (currentRender.RenderedFrames > 0)
            { //This is reset by RenderJob on localChildYields
                // Uses RenderedFrames from before this report is counted, so this average trails
                // the new frame by one report.
                millisPerFrame_overall = millisElapsedTotal / currentRender.RenderedFrames;
            }

            snap.frameDelta = frameDelta;
            snap.OwnerThread = entry.threadNumber;
            snap.MillisPerFrame = (int)millisElapsedCurrentFrame;
            snap.FrameElapsedMillis = entry.elapsed;
            snap.FrameNumber = (int)calculatedFrame;
            snap.CpuUsage = PerformanceData.GetCpuAverage();
            snap.RamUsageTotal = PerformanceData.TotalRam - PerformanceData.GetFreeRam();
            snap.RamUsageThread = entry.memoryInUse;
            snap.FrameWidth = currentRender.currentRqi.frameWidth;
            snap.FrameHeight = currentRender.currentRqi.frameHeight;
            snap.PixelsPerFrame = snap.FrameWidth * snap.FrameHeight;
            snap.Timestamp = DateTime.Now;

            long timestamp = entry.timestamp;
            try
            {
                if (timestamp > 0)
                {
                    // A failed conversion is logged and the snapshot keeps the local clock time
                    // set above, so a bad timestamp never drops the snapshot.
                    snap.Timestamp = timestamp.FromUnixTime();
                }
            }
            catch (Exception ex)
            {
                LogError(ex, string.Format("Setting timestamp - {0}", timestamp), true);
            }
    
            snap.Rqi = currentRender.currentRqi;
            snap.millisElapsedTotal = millisElapsedTotal;
            snap.yielded = currentRender.localProgress.HasYielded;
            snap.stopped = currentRender.localProgress.stopped;
            snap.stoppedByUser = currentRender.localProgress.stoppedByUser;

            lastFrameTimeStamp = entry.timestamp;
            currentRender.RenderedFrames = calculatedFrame;

            return snap;
        }

        internal void saveFrameSample(FrameTelemetrySnapshot snap)
        {
            frameSamples.Add(snap);
            currentRender.telemetry.AddSnapshot_SortedByRqi(snap);
        }

        internal StatsPanelInfo GetInfoForUI(FrameTelemetrySnapshot snap)
        {
            StatsPanelInfo info = new StatsPanelInfo();

            info.LastFrameTime = Secs(millisElapsedCurrentFrame);
            // This overwrites the line above, so the panel shows the packet's own elapsed time and
            // not the value computed for a frame jump.
            info.LastFrameTime = Secs(snap.FrameElapsedMillis);
            info.AvgSecsPerFramePerThreadTime = Secs(snap.AverageMillisPerFramePerLocalThread);
            info.OverallSecsPerFrame = Secs(snap.AverageMillisPerFrameGlobal);
            info.frameNumber = snap.FrameNumber;
            info.threadCount = snap.RenderingThreadCount;
            info.averageSecsPerThread = (double)snap.AverageMillisPerFramePerLocalThread / 1000;
            info.isRenderingVideo = snap.Rqi.renderingVideo;

            // Video-only jobs, and jobs with no MM frames and no multimachinify, count against the
            // job's full total. All other jobs count only non-video frames, and the display is
            // capped at that total.
            if (currentRender.bossInfoLocal.videoOnly || (currentRender.FramesMM == 0 && currentRender.bossInfoLocal.multimachinifyOnRender == false))
            {
                info.FrameCount = string.Format("{0}/{1}", currentRender.RenderedFrames, currentRender.bossInfoLocal.totalFrames);
            }
            else
            {
                info.FrameCount = string.Format("{0}/{1}", Math.Min(currentRender.RenderedFrames, totalNonVideoFrames), totalNonVideoFrames);
            }

            return info;
        }

        /// <summary>
        /// Returns the snapshot with EstimatedMillisRemaining filled in, together with a one-line
        /// text that gives the thread count, the finish time, the time left and the elapsed time.
        /// </summary>
        internal Tuple<FrameTelemetrySnapshot, string> calculateETA(FrameTelemetrySnapshot snap, bool usePixelsToCalculateEta)
        {
            long averageMillisPerFrameRqi = currentRender.telemetry.getRqiAverageMillis(snap);
            string etaLine = string.Format("TH:{0} ", snap.RenderingThreadCount);

            //it's very hard to tell where a video begins.

            //1) Simple - averageMillisPerFrameRqi
            //2) More complicated - Mult by RQi duration (both work on frame 1)
            //3) Based on AME resolutions

            //For each frame render during ETA, start with temp averages that weight the iner frame more

            if (currentRender.RenderedFrames == 1)
            {
                combinedMillisPerFrame = millisElapsedCurrentFrame;
            }
            else if (currentRender.RenderedFrames > 1)
            {
                //permilliseconds
                int overallWeight = 2; //Per Frame overall
                int recentWeight = 3; //Per Frame in recent frames
                int outputWeight = 1; //Per Frame in current RQI

                //If Avg RQI is 0 then remove it from calc
                if (averageMillisPerFrameRqi == 0) outputWeight = 0;

                // Weighted mean of recent:overall:output averages in the ratio 3:2:1. The output
                // average is dropped when it is zero. Example: 1200, 1000 and 900 ms give
                // (3600+2000+900)/6 = 1083 ms.
                combinedMillisPerFrame = ((millisPerFrame_recentFrames * recentWeight) + (millisPerFrame_overall * overallWeight) + (averageMillisPerFrameRqi * outputWeight)) / (overallWeight + recentWeight + outputWeight);
            }

            long millisEstimated = 0;
            
            if(currentRender.RenderedFrames < totalNonVideoFrames)
            {
                string id = string.Format("Frame {0}/{1} Video: {2}", currentRender.RenderedFrames, totalNonVideoFrames, currentRender.FramesVid);

                if (combinedMillisPerFrame > 0 && currentRender.currentRqi?.totalPixels > 0 && usePixelsToCalculateEta)
                {
                    //Use this to figure out accurate time of video
                    double pixelsPerMillis = (double)snap.PixelsPerFrame / combinedMillisPerFrame;
                    long pixelsLeft = currentRender.totalPixels - currentRender.calculatePixelsRendered();
                    // Pixels left over the pixels of one frame per millisecond gives the time for
                    // all that is left.
                    millisEstimated = (long)(pixelsLeft / pixelsPerMillis);

                    Logger.Add(string.Format("{0} - ETA in millis (using px): {1} | Pixels Left: {2} | Pixels Per Millis: {3}", id, millisEstimated, pixelsLeft, pixelsPerMillis), Logger.print_debug_ETA);
                }
                else
                {
                    //During first half of frame rendering, but bias the ETA
                    long halfWayPoint = totalNonVideoFrames / 2;
                    if (currentRender.RenderedFrames < halfWayPoint)
                    {
                        double adjustedBias = 0.6; //60% slower than avg, since AME takes a while to get moving
                        // The multiplier falls linearly from 0.4 at frame 0 to 1.0 at the halfway
                        // point. Example: 100 frames, so halfway is 50; at frame 10 the multiplier
                        // is 1 - 40*0.6/50 = 0.52.
                        double adjMultiplier = 1 - (halfWayPoint - currentRender.RenderedFrames) * (adjustedBias / halfWayPoint);
                        millisEstimated = (long)((totalNonVideoFrames - currentRender.RenderedFrames) * adjMultiplier * combinedMillisPerFrame);
                        Logger.Add(string.Format("{0} - ETA in millis: {1} (Adjusted, factor: {2}) | Output Average: {3}", id, millisEstimated, adjMultiplier, averageMillisPerFrameRqi), Logger.print_debug_ETA);
                    }
                    else
                    {
                        millisEstimated = ((totalNonVideoFrames - currentRender.RenderedFrames) * combinedMillisPerFrame);
                        Logger.Add(string.Format("{0} - ETA in millis: {1} | Output Average: {2}", id, millisEstimated, averageMillisPerFrameRqi), Logger.print_debug_ETA);
                    }

                }
            }
            

            //Add lastly because these simple methods don't put a value out there any time soon.
            if (millisEstimated < 0) millisEstimated = 0;
            // mmEta stores whole seconds for frame rendering only, taken before the remaining
            // video time is added below.
            currentRender.currentStatus.mmEta = (int)(millisEstimated / 1000);

            var res = currentRender.calculateVideoMillisAndFrames();
            int videoCountRemaining = res.Item1;
            long videoMillisRemaining = res.Item3;
            // The video time is added even when all frames are done, so the ETA then reflects
            // video work alone.
            millisEstimated += videoMillisRemaining;

            //Just load this in because currently video seconds is hard to monitor
            currentRender.VideoFramesToRender = totalVideoFrames;

            string timeLeft = QuaviBex.DateTimeTools.MillisToHumanReadable(millisEstimated);
            string elapsed = QuaviBex.DateTimeTools.SecondsToHumanReadable((int)(DateTime.Now - currentRender.getTimeStarted()).TotalSeconds);

            DateTime eta = DateTime.Now.AddMilliseconds(millisEstimated);
            etaLine += "  ETA: " + eta.ToLongTimeString() + " | " + timeLeft + " | Elapsed: " + elapsed;

            //UI Update
            snap.EstimatedMillisRemaining = millisEstimated;
            return new Tuple<FrameTelemetrySnapshot, string>(snap, etaLine);
        }

        internal int calculatePercentageDone(FrameTelemetrySnapshot snap)
        {
            log(string.Format("Total Frames: {0} | Non-Video Frames: {1} (MM {2} + IMG {3}) | Video Frames: {4}", totalFrames, totalNonVideoFrames, currentRender.FramesMM, currentRender.FramesImg, totalVideoFrames), Logger.print_debug_percentDone);
            int percentageNew = 0;
            
            if (totalFrames > 0)
            {
                if (!currentRender.bossInfoLocal.multimachinifyOnRender)
                {
                    // Without multimachinify, progress is simply rendered frames over the job's
                    // total frames.
                    percentageNew = (int)(100L * currentRender.RenderedFrames / currentRender.bossInfoLocal.totalFrames);
                    log(string.Format("No MM on Render. % = 100 * {0} / {1} = {2}%", currentRender.RenderedFrames, totalFrames, percentageNew), Logger.print_debug_percentDone);
                }
                else if (currentRender.bossInfoLocal.finalVideoProcessing > 0 || totalVideoFrames == 0)
                {
                    // A job with no frames outside its videos has no share to count here.
                    if (totalNonVideoFrames > 0)
                        percentageNew = (int)(100L * currentRender.RenderedFrames / totalNonVideoFrames);
                    log(string.Format("Rendering in AME. % = 100 * {0} / {1} = {2}%", currentRender.RenderedFrames, totalNonVideoFrames, percentageNew), Logger.print_debug_percentDone);
                }
                else if (currentRender.RenderedFrames > totalNonVideoFrames)
                {
                    //Now Rendering videos after frames
                    int numVideoFramesRend = (int)(currentRender.RenderedFrames - totalNonVideoFrames);
                    // Frames make up 0-90% and videos the last 10%. Example: 20 of 40 video frames
                    // done gives 95%.
                    percentageNew = 90 + (int)(10 * numVideoFramesRend / totalVideoFrames);
                    log(string.Format("Rendering Videos. % = 90 + (10 * {0} / {1}) = {2}%", numVideoFramesRend, totalVideoFrames, percentageNew), Logger.print_debug_percentDone);
                }
                else
                {
                    percentageNew = (int)(90L * currentRender.RenderedFrames / totalNonVideoFrames);
                    log(string.Format("Rendering Frames. % = 90 * {0} / {1} = {2}%", currentRender.RenderedFrames, totalNonVideoFrames, percentageNew), Logger.print_debug_percentDone);
                }
            }

            // The percentage only ever rises and is capped at 100, so a lower recount never moves
            // the display backwards.
            if (percentageNew > currentRender.localProgress.percentageDone)
            {
                currentRender.localProgress.percentageDone = percentageNew;
            }

            if (currentRender.localProgress.percentageDone > 100)
            {
                currentRender.localProgress.percentageDone = 100;
            }

            // Snapshots go into the thread-count statistics only while non-video frames are still
            // rendering.
            if (currentRender.RenderedFrames < totalNonVideoFrames)
            {
                currentRender.telemetry.AddSnapshot_ThreadCountDictionary(snap);
            }

            return currentRender.localProgress.percentageDone;
        }
    }
}
