/*
 * Advises how many render threads to run: the caller feeds fresh readings through updateData, and
 * getThreadChangeSuggestion turns them into a suggested change of +1, -1, -2 or 0 threads. start
 * must run at the beginning of each render, because it resets the timers, baselines and ramp-up
 * window and reapplies the current style's thresholds. changeManagementStyle fills the tuning
 * fields that the suggestion logic reads. isSafeToAddThread compares free RAM, free video RAM and
 * processor count against per-thread estimates and records which resource blocked the last check.
 */
using RenderBoss.Renders;
using System;

namespace RenderBoss
{
    /// <summary>
    /// Creates a report on the render system and advise thread management functions
    /// </summary>
    class RenderThreadAdvisor : SelfLogging
    {
        readonly RenderBoss boss;
        /// <summary>
        /// Global information on ram and cpu
        /// </summary>
        readonly PerformanceData perf;

        // Data variables /////
        public int totalRam = (int)PerformanceData.GetTotalRam();
        /// <summary>
        /// Placeholder until the first updateData call overwrites it; it is compared directly
        /// against ramPerThread, which is in megabytes.
        /// </summary>
        public int freeRam = 5000;
        public double cpuAverage = 0;
        public int ramBaseline = 5000;
        public int gpuFreeRam;
        public int gpuTotalRam;
        public int gpuRamBaseline;
        /// <summary>
        /// threadCount is the count reported by the last updateData; targetThreads is the count the
        /// ramp-up phase tries to reach.
        /// </summary>
        public int threadCount = 1;
        public int targetThreads = 1;
        /// <summary>
        /// Starts as "none"; isSafeToAddThread overwrites it with the last blocking resource, or
        /// with an empty string when nothing blocks, and the removal branches also set it.
        /// </summary>
        public string bottleneck = "none";
        ////

        /// <summary>
        /// If the system is manual, unmanaged or following cpu/ram guidelines
        /// </summary>
        int currentStyle = RenderThreadAdvisor.STYLE_MANUAL;

        /// <summary>
        /// changeManagementStyle handles only these five values; any other value leaves the tuning
        /// fields untouched.
        /// </summary>
        public const int STYLE_MANUAL = 0;
        public const int STYLE_CHILL = 1;
        public const int STYLE_BALANCED = 2;
        public const int STYLE_DEMANDING = 3;
        public const int STYLE_DICTATOR = 4;

        public const string BOTTLENECK_CPU = "cpu";
        public const string BOTTLENECK_GPU = "gpu";
        public const string BOTTLENECK_RAM = "ram";




        // Management Variables ////
        public bool aeBooted = false;
        public Renders.RenderJob currentRender;
        /// <summary>
        /// Reset to now whenever a suggestion changes the thread count, so every waiting period
        /// counts from the last suggestion, not from when the caller applied it.
        /// </summary>
        internal DateTime lastAddedRemovedThread = DateTime.Now;
        internal DateTime startTime = DateTime.Now;
        public double ramPerThread = 5000;
        public double gpuRamPerThread = 1000;

        public int minRamToAddThread = 6 * 1000;
        public int minRamToRemoveThread = 4 * 1000;
        /// <summary>
        /// Megabytes of free RAM below which removal is considered; the real threshold is this
        /// value times safetyMarginFactor, e.g. 600 × 1.4 = 840 under the balanced style.
        /// </summary>
        public int criticalRam = 600;
        public int gpuCriticalRam = 1000;
        /// <summary>
        /// Counters of consecutive low-memory readings; any reading that does not qualify resets
        /// the matching counter to zero.
        /// </summary>
        int criticalRamHits = 0;
        int gpuCriticalRamHits = 0;
        public int maxCriticalRamHits = 5;
        public int minSecondsToAddThread = 60; // Timer
        public int minSecondsToRemoveThread = 120; // Timer
        public int maxCpuReadings = 10;
        public double cpuMinAllowed = 80, cpuMaxAllowed = 99.5; // Percentage %
        public int averageRenderSecondsPerFrame = 1;

        /// <summary>
        /// Multiplier for ram needed to add/remove a thread
        /// </summary>
        public double safetyMarginFactor = 1.0;
        /// <summary>
        /// Defaults used until start recomputes them from the boot time: seconds between ramp-up
        /// additions, and the length of the whole ramp-up window.
        /// </summary>
        int initialThreadAddingInterval = 15;
        int initialThreadPeriodDuration = 30;

        /// <summary>
        /// Stores the owner; no readings are taken until updateData is called.
        /// </summary>
        public RenderThreadAdvisor(RenderBoss main){
            boss = main;
            log("Starting Thread Advisor");
        }

        public void updateData(int threadCount, long ramUsage)
        {
            // Integer division, so 3,221,225,472 bytes becomes 3072 MB and any remainder is
            // dropped.
            ramUsage = ramUsage / 1024 / 1024; // Convert to MB

            cpuAverage = PerformanceData.GetCpuAverage();
            freeRam = (int)PerformanceData.GetFreeRam();
            gpuFreeRam = (int)PerformanceData.GetGpuFreeRam();
            this.threadCount = threadCount;

            // Keeps the highest free video RAM seen since start, so the drop from it approximates
            // what the running threads use.
            if(gpuFreeRam > gpuRamBaseline)gpuRamBaseline = gpuFreeRam;
            
            // ramUsage is a long and threadCount an int, so the division truncates before the
            // result is stored as a double: 5000 MB over 3 threads gives 1666. With zero threads
            // the whole usage counts as one thread.
            if (threadCount > 0) ramPerThread = ramUsage/threadCount; // Manage by the ram Usage
            else ramPerThread = ramUsage;

            // Example: a baseline of 8000 MB with 5000 MB now free and 2 threads gives 1500 MB per
            // thread.
            if (threadCount > 0) gpuRamPerThread = (gpuRamBaseline - gpuFreeRam) / threadCount; // Manage by the gpu Usage
            else gpuRamPerThread = (gpuRamBaseline - gpuFreeRam);
        }
        internal string getBottleneck(){
            return bottleneck;
        }

        public void start(RenderJob rendering, int targetTh, double averageBootTime)
        {
            ramBaseline = (int)PerformanceData.GetFreeRam();

            lastAddedRemovedThread = DateTime.Now;
            startTime = DateTime.Now;
            currentRender = rendering;
            aeBooted = false;
            targetThreads = targetTh;
            // Takes the last value read by updateData, so calling updateData before start gives a
            // current baseline.
            gpuRamBaseline = gpuFreeRam;
            gpuTotalRam = (int)PerformanceData.GpuTotalRam;

            // Must run before the interval below, because it sets the safetyMarginFactor that
            // scales it.
            changeManagementStyle(currentStyle);

            // Example: a 30 s boot time under the balanced style gives (int)(30 × 0.66 × 1.4) = 27
            // s between additions; with 4 target threads the window is 27 × 2 × 4 = 216 s.
            initialThreadAddingInterval = (int)(averageBootTime * 0.66 * safetyMarginFactor);
            initialThreadPeriodDuration = initialThreadAddingInterval * 2 * targetThreads;
        }

        /// <summary>
        /// If there's still enough ram to add another thread
        /// </summary>
        public bool isSafeToAddThread()
        {
            // Uses the style's full margin, unlike ramp-up, which passes a reduced one.
            return isSafeToAddThread(safetyMarginFactor);
        }

        /// <summary>
        /// If there's still enough ram to add another thread. With extra margin safety
        /// </summary>
        public bool isSafeToAddThread(double safetyFactor)
        {
            // The render, frame and video-only checks return early without touching bottleneck.
            if (currentRender == null) return false;
            if (currentRender.RenderedFrames > currentRender.FramesMM)
            {
                log("Not adding threads because renderedFrames > mmFrames");
                return false;
            }
            if (currentRender.bossInfoLocal.videoOnly)
            {
                log("Not adding threads because is video only");
                return false;
            }

            // Each later check overwrites this, so when several resources block, CPU wins over GPU
            // and GPU wins over RAM.
            string _bottleneck = "";
            bool safeForSure = true;

            // Ram
            if ((ramPerThread) * safetyFactor >= freeRam)
            {
                // Reached when the estimated need is at least the free RAM: 2000 MB × 1.4 = 2800
                // MB blocks the addition if 2500 MB are free.
                _bottleneck = BOTTLENECK_RAM;
                log("Not adding threads because there's too little ram ("+freeRam+ " Necessary to be safe: " + (safetyFactor*ramPerThread) + "  | Ram x thread:" + ramPerThread);
                safeForSure = false;
            }

            // GPU
            if ((gpuFreeRam < (gpuRamPerThread * safetyFactor)) && (gpuFreeRam > -1))
            {
                // A negative free video RAM reading skips this check entirely.
                _bottleneck = BOTTLENECK_GPU;
                log("Not adding threads because there's too little video ram (" + gpuFreeRam + " Necessary to be safe: " + (safetyFactor * gpuRamPerThread) + "  | Ram x thread:" + gpuRamPerThread);
                safeForSure = false;
            }

            // CPU
            if (threadCount >= Environment.ProcessorCount)
            {
                // Reached once there are as many threads as logical processors.
                _bottleneck = BOTTLENECK_CPU;
                log("Not adding threads because there are too many threads for the amount of processors");
                safeForSure = false;
            }

            // Logs only when the value changes; a check that finds nothing blocking resets the
            // field to an empty string.
            if(_bottleneck != bottleneck)
            {
                bottleneck = _bottleneck;
                log("Bottleneck changed to: "+_bottleneck);
            }
                

            if(safeForSure)
                log("Safe to add threads. Trying to reach target.");
                

            return safeForSure;
        }

        /// <summary>
        /// Gets a suggestion on how to change the number of threads based on the data from updateData()
        /// </summary>
        public ThreadChangeSuggestion getThreadChangeSuggestion()
        {
            double secondsSinceLastThread = (DateTime.Now - lastAddedRemovedThread).TotalSeconds;
            double secondsSinceStart = (DateTime.Now - startTime).TotalSeconds;

            if (currentRender == null) log("Can't suggest thread action. CurrentRender is null");




            // Defaults to a delta of 0 for the current thread count. The checks below run in order
            // and the first one that fires returns, so ramp-up and additions take precedence over
            // removals.
            ThreadChangeSuggestion suggestion = new ThreadChangeSuggestion(threadCount, "", 0, 0);

            // Create initial threads faster to get render speed before
            if (secondsSinceStart <= initialThreadPeriodDuration 
                && threadCount < targetThreads && secondsSinceLastThread >= initialThreadAddingInterval
                && ((int)secondsSinceStart % initialThreadAddingInterval) < (initialThreadAddingInterval/2)
                )
            {
                // Ramp-up fires only inside the initial window, below target, at least one
                // interval after the last change, and in the first half of each interval slot:
                // with a 27 s interval, when secondsSinceStart mod 27 is 0 to 12. It accepts a
                // smaller margin than normal additions.
                double minimumSafety = safetyMarginFactor * 0.75;
                if(currentStyle == RenderThreadAdvisor.STYLE_DICTATOR)minimumSafety = safetyMarginFactor * 0.66;
                
                if (isSafeToAddThread(minimumSafety)){
                    if (aeBooted){
                        lastAddedRemovedThread = DateTime.Now;
                        suggestion.reason = "(Trying to reach Target Threads)";
                        suggestion.delta = 1;
                        return suggestion;
                    }
                    else{
                        // Resources allow another thread but the render application has not booted
                        // yet, so the window grows by one interval instead of running out while
                        // waiting.
                        initialThreadPeriodDuration += initialThreadAddingInterval;
                    }
                }
                    
            }


            // Normal growth needs the full margin, CPU below cpuMinAllowed, fewer threads than
            // processors, and minSecondsToAddThread elapsed since the last change.
            if ((secondsSinceLastThread > minSecondsToAddThread 
                && currentRender != null
                && !currentRender.bossInfoLocal.videoOnly 
                && isSafeToAddThread() && (cpuAverage < cpuMinAllowed))
                && threadCount < Environment.ProcessorCount)
            {
                lastAddedRemovedThread = DateTime.Now;
                suggestion.reason = "";
                suggestion.delta = 1;
                return suggestion;
            }


            // NOT ENOUGH RAM
            if (freeRam < (criticalRam*safetyMarginFactor) && secondsSinceLastThread > 10)
            {
                // Under the balanced limit of 15, the counter reaches 16 on the 17th consecutive
                // low reading, which triggers removal. Below criticalRam/10 (60 MB) the limit
                // drops to 15/5 = 3, so the 5th reading is enough. A reading taken within 10 s of
                // the last change resets the counter.
                if (criticalRamHits > maxCriticalRamHits || (freeRam < criticalRam/10 && criticalRamHits > maxCriticalRamHits/5))
                {
                    criticalRamHits = 0;
                    lastAddedRemovedThread = DateTime.Now;
                    suggestion.reason = "RAM is too low";
                    // RAM pressure removes two threads at once, while GPU and CPU pressure each
                    // remove one.
                    suggestion.delta = -2;

                    this.bottleneck = BOTTLENECK_RAM;
                    suggestion.bottleneck = bottleneck;
                    return suggestion;
                }
                else
                {
                    criticalRamHits = criticalRamHits + 1;
                }
                
            }
            else
            {
                criticalRamHits = 0;
            }



            // NOT ENOUGH VIDEO RAM
            if (gpuFreeRam < (gpuCriticalRam * safetyMarginFactor) && secondsSinceLastThread > 10 && gpuTotalRam > 0)
            {
                // Only checked when the GPU total is known (above zero); with the balanced limit,
                // 15/2 = 7 in integer math, so the 9th consecutive low reading removes a thread.
                if(gpuCriticalRamHits > (maxCriticalRamHits/2))
                {
                    gpuCriticalRamHits = 0;
                    lastAddedRemovedThread = DateTime.Now;
                    suggestion.reason = "GPU is low on memory";
                    suggestion.delta = -1;

                    this.bottleneck = BOTTLENECK_GPU;
                    suggestion.bottleneck = bottleneck;
                    return suggestion;
                }
                else
                {
                    gpuCriticalRamHits = gpuCriticalRamHits + 1;
                }
               
            }
            else
            {
                gpuCriticalRamHits = 0;
            }





            // CPU TOO HIGH
            if (secondsSinceLastThread > minSecondsToRemoveThread && threadCount > 1 && (cpuAverage > cpuMaxAllowed))
            {
                // Removal for CPU never takes the count below one thread and waits
                // minSecondsToRemoveThread after the last change.
                lastAddedRemovedThread = DateTime.Now;
                suggestion.delta = -1;
                suggestion.reason = "";
                if (cpuAverage > cpuMaxAllowed) suggestion.reason = "CPU Usage too high";
                        
                this.bottleneck = BOTTLENECK_CPU;
                suggestion.bottleneck = bottleneck;
                return suggestion;
            }


            // Nothing fired, so the suggestion keeps delta 0.
            return suggestion;
        }

        public void printProfileInfo()
        {
        }

        public void changeManagementStyle(int newStyle)
        {
            // Stored so start can reapply it and ramp-up can relax the margin further for the
            // dictator style.
            currentStyle = newStyle;

            switch (newStyle)
            {
                // Manual keeps whatever tuning values are currently set.
                case STYLE_MANUAL:
               
                    break;

                case STYLE_CHILL:
                    // Larger factors demand more free memory per added thread and raise the
                    // critical-RAM threshold; across the styles the factor runs from 1.75 down to
                    // 0.9.
                    safetyMarginFactor = 1.75;

                    // CPU
                    maxCpuReadings = 200;
                    maxCriticalRamHits = 6;
                    cpuMinAllowed = 70;
                    cpuMaxAllowed = 95;

                    // Time
                    minSecondsToAddThread = 120;
                    minSecondsToRemoveThread = 300;

                    minRamToAddThread = 7000;
                    minRamToRemoveThread = 6000;

                    break;

                case STYLE_BALANCED:
                    safetyMarginFactor = 1.4;
                    maxCriticalRamHits = 15;
                    maxCpuReadings = 60;
                    cpuMinAllowed = 85;
                    cpuMaxAllowed = 99;
                    minSecondsToAddThread = 120;
                    minSecondsToRemoveThread = 360;
                    minRamToAddThread = 6000;
                    minRamToRemoveThread = 5000;
                    break;

                case STYLE_DEMANDING:
                    safetyMarginFactor = 1.1;
                    maxCriticalRamHits = 30;
                    maxCpuReadings = 30;
                    cpuMinAllowed = 90;
                    cpuMaxAllowed = 99.5;
                    minSecondsToAddThread = 90;
                    minSecondsToRemoveThread = 400;
                    minRamToAddThread = 4000;
                    minRamToRemoveThread = 1800;
                    break;

                case STYLE_DICTATOR:
                    // With a factor below one, an addition passes once free RAM exceeds 90% of the
                    // per-thread estimate, and the critical-RAM threshold falls to 540 MB.
                    safetyMarginFactor = 0.9;
                    maxCriticalRamHits = 60;
                    maxCpuReadings = 15;
                    cpuMinAllowed = 92;
                    cpuMaxAllowed = 100;
                    minSecondsToAddThread = 90;
                    minSecondsToRemoveThread = 900;
                    minRamToAddThread = 5000;
                    minRamToRemoveThread = 3000;
                    break;
            }
        }
    }
}
