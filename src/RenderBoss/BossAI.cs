/*
 * Suggests how many render threads the current job should use, from per-thread-count frame timings
 * in its telemetry. recalculateAll runs one guarded pass: it lowers maxSafeThreads after an unsafe
 * close, asks calculateCanChangeThreads whether the current count has settled, ranks all tested
 * counts in calculateInfoForAllThreads, picks a target in calculateNewSuggestion and throttles it
 * in decideBetweenSuggestions. Fields such as searchingForFastest, maxSafeThreads and the
 * remembered snapshots carry state from one pass to the next.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using RenderBoss.Renders;
using QuaviBex;

namespace RenderBoss {


	internal class BossAI : SelfLogging {
		internal BossAIProfile profile = new BossAIProfile();
		/// <summary>
		/// Starts at the core count, is lowered after flagUnsafeClosedThread, and caps both the
		/// fastest ranking and the final suggestion.
		/// </summary>
		internal int maxSafeThreads = PerformanceData.CpuCoreCount;
		bool threadClosedUnsafely = false, threadTestingIncreasesCount = true, searchingForFastest = true;
		/// <summary>
		/// Multiplier for the sample threshold in calculateCanChangeThreads; 2 while exploring, 4
		/// once the search ends, and not set back to 2 anywhere in this class.
		/// </summary>
		int dynamicMinSamplesMultiple = 2;
		internal RenderJob currentJob;
		/// <summary>
		/// Floor of 3, so a profile asking for 1 still needs 3 eligible thread counts before the
		/// search ends.
		/// </summary>
		public int MinThreadSamples { get {return Math.Max(3, profile.minThreadSamples); } }
		FrameTelemetry telemetry {get {return currentJob?.telemetry;} }
		public bool canChangeThreads {get; private set;}
		public double lastStandardDeviation {get; private set;}
		/// <summary>
		/// The eligible count with the lowest last-sample time, the last entry enumerated, and how
		/// many entries were eligible.
		/// </summary>
		struct ThreadCountResults {
			public FrameGroupStats fastestThreadCount, lastEntry;
			public int validTestedThreadCounts;
		}
		/// <summary>
		/// Re-entry guard: a call made while a pass runs returns null and leaves canChangeThreads
		/// as it was.
		/// </summary>
		bool running = false;

		/// <summary>
		/// The last accepted suggestion and its snapshot, which decideBetweenSuggestions uses to
		/// space suggestions out and to hold them until reached.
		/// </summary>
		ThreadChangeSuggestion lastSuggestion = null;
		FrameTelemetrySnapshot snapOfLastSuggestion = null;
		FrameTelemetrySnapshot snapLastTestedToChange = null;

		public BossAI(RenderJob job, BossAIProfile aiProfile = null) {
			this.currentJob = job;
			if (aiProfile == null) setAIProfile(new BossAIProfile());
			else setAIProfile(aiProfile);
		}

		/// <summary>
		/// Index 1 builds a profile at 50 percent of cores, 2 at 75, and 3 or any other index at
		/// 100.
		/// </summary>
		public static BossAIProfile GetProfileForThreadManagementStyle(int ind){
			switch (ind){
				case 1 : return new BossAIProfile(50); //Half (1)
				case 2 : return new BossAIProfile(75); //Three Quarters (2)
				case 3 : return new BossAIProfile(100); //Max, (3) default
				default : return new BossAIProfile(100);
			}
		}

		public void setAIProfile(BossAIProfile newProfile){
			profile = newProfile;
			// Only a zero maxThreads is derived from the percentage, truncating: 6 cores at 75
			// percent give 450/100 = 4.
			if (profile.maxThreads == 0) profile.maxThreads = (profile.maxThreadsAsPercentageOfCores*PerformanceData.CpuCoreCount)/100;
		}

		public void flagUnsafeClosedThread() {
			threadClosedUnsafely = true;
		}

		/// <summary>
		/// Recalculates the suggested thread count from the telemetry of the current job.
		/// </summary>
		/// <returns>The thread change suggestion, or null if no change can be suggested.</returns>
		public ThreadChangeSuggestion recalculateAll() {
		if (running) return null;
		if (telemetry?.AllSamples == null) {canChangeThreads = false; return null; }
		if (telemetry.AllSamples.Count == 0) {canChangeThreads = false; return null;}

		running = true;
		// Every way out clears running, an exception included, so later recalculations are not locked out.
		try {

		FrameTelemetrySnapshot snap = telemetry.lastSnap;

		if (threadClosedUnsafely) {
			// The cap becomes the larger of the active and rendering counts at the last snapshot,
			// at least 1; clearing the flag limits this to the first pass after a close is
			// flagged.
			maxSafeThreads = Math.Max(snap.ActiveThreadCount, snap.RenderingThreadCount);
			if (maxSafeThreads < 1) maxSafeThreads = 1;
			RenderBoss.UI.setCurrentThreadsText(maxSafeThreads.ToString());
			Log($"Max Safe threads changed to {maxSafeThreads}");
			threadClosedUnsafely = false;
		}

		FrameGroupStats threadCountStats = null;
		// A missing entry throws on lookup; the empty catch turns that into null, ending the pass
		// with canChangeThreads false.
		try {threadCountStats = telemetry.StatsPerThreadCount[snap.RenderingThreadCount];}catch (Exception){}

		if (threadCountStats == null) {
			canChangeThreads = false;
			return null;
		}

		lastStandardDeviation = threadCountStats.standardDeviation;
		int samples = threadCountStats.samples.Count;

		// Counts whose last per-thread frame time is at or below this are left out of the fastest
		// ranking.
		long theoreticalMillisPerVideoFrame = RenderBoss.VideoTelemetry.calculateMillisTimeFor(snap.PixelsPerFrame, true);

		canChangeThreads = calculateCanChangeThreads(snap, threadCountStats, theoreticalMillisPerVideoFrame);

		if (!canChangeThreads) {
			return null;
		}

		ThreadCountResults threadCountInfo = calculateInfoForAllThreads(theoreticalMillisPerVideoFrame);

		ThreadChangeSuggestion newSuggestion = calculateNewSuggestion(snap, threadCountInfo);

		// Only a change of count is throttled; a suggestion to keep the current count is returned
		// directly and does not replace lastSuggestion.
		if (snap.RenderingThreadCount != newSuggestion.threadCount) {
			newSuggestion = decideBetweenSuggestions(snap, newSuggestion);
		}

		return newSuggestion;
		} finally { running = false; }
		}

		/// <summary>
		/// Tested means more than threadCount+1 and more than 5 samples, so 8 threads need 10 and 2
		/// threads need 6; a missing entry gives false.
		/// </summary>
		bool hasTestedThreadCount(int threadCount){
		try {
			FrameGroupStats prevCount = telemetry.StatsPerThreadCount[threadCount];
			return prevCount.samples.Count > (threadCount + 1) && prevCount.samples.Count > 5;
		} catch (Exception) {return false;}
		}
		int getDirection(FrameGroupStats threadGroup) {return getDirection(threadGroup.isFasterThanPrevious, threadGroup.isFasterThanNext);}
		/// <summary>
		/// Faster than both neighbours marks a local best (0), faster than only the previous means
		/// go up (1), and every other case, faster than only the next included, means go down (-1).
		/// </summary>
		int getDirection(bool fasterThanPrev, bool fasterThanNext) {
		if (fasterThanPrev && fasterThanNext) return 0;
		if (fasterThanPrev) return 1;
		return -1;
		}
		int getDirection(int source, int dest){
		if (source > dest) return -1;
		if (source < dest) return 1;
		return 0;
		}

		ThreadCountResults calculateInfoForAllThreads(long theoreticalMillisPerVideoFrame){
		Log($"Calculating info for all thread counts ({telemetry.StatsPerThreadCount.Count()})...");
		FrameGroupStats fastestThreadCount = null, lastEntry = null;
		int validTestedThreadCounts = 0;

		// 3.2.1 Get direction of each sample
		List<FrameGroupStats> validFastestCandidates = new List<FrameGroupStats>();
		foreach (var kvp in telemetry.StatsPerThreadCount) {
			FrameGroupStats tstats = kvp.Value;
			long millisPerFrame = tstats.lastSample.AverageMillisPerFramePerLocalThread;
			// End-of-range defaults; the pairwise comparison below overwrites isFasterThanPrevious
			// whenever a previous entry exists and isFasterThanNext once a later one arrives, so
			// these forced values last only on the first and last entries enumerated.
			if (tstats.id == 1 && !tstats.isFasterThanPrevious) tstats.isFasterThanPrevious = true;
			if (tstats.id == profile.maxThreads) tstats.isFasterThanNext = true;
			if (tstats.id == maxSafeThreads) tstats.isFasterThanNext = true;
			if (tstats.id > maxSafeThreads) tstats.isFasterThanNext = false;

			if (lastEntry != null) {
				long lastMillisPerFrame = lastEntry.lastSample.AverageMillisPerFramePerLocalThread;

				// Lower time is faster: 4 threads at 800 and 5 at 900 make entry 4 faster than
				// next and entry 5 not faster than previous.
				lastEntry.isFasterThanNext = millisPerFrame > lastMillisPerFrame;
				tstats.isFasterThanPrevious = millisPerFrame < lastMillisPerFrame;

				lastEntry.trendingDirection = getDirection(lastEntry);
				tstats.trendingDirection = getDirection(tstats);
			}

			// Set before the eligibility check, so skipped counts still act as neighbours and
			// lastEntry ends as the last entry enumerated.
			lastEntry = kvp.Value;

			//Can't be faster if the thread count is higher than what we have tested as stable,
			//Or the profile's maximum
			//Or it doesn't take longer than the theoretical time of the video frame.
			if (tstats.id > maxSafeThreads || tstats.id > profile.maxThreads || millisPerFrame <= theoreticalMillisPerVideoFrame)
			{
				Log($" Thread {tstats.id} does not qualify for fastest thread - Max (Safe, Profile):({maxSafeThreads},{profile.maxThreads}) Millis/Frame:{millisPerFrame} (video frame:{theoreticalMillisPerVideoFrame})");
				continue;
			} else {
				// Counts eligible entries, not samples: within both caps and slower per frame than
				// the theoretical video frame.
				validTestedThreadCounts++;
			}

			//Gather the fastest candidates
			if (fastestThreadCount == null || millisPerFrame < fastestThreadCount.lastSample.AverageMillisPerFramePerLocalThread) fastestThreadCount = tstats;
			validFastestCandidates.Add(tstats);
		}

		//Log Fastest results		
		foreach (FrameGroupStats fgs in validFastestCandidates)
			Log($" Threads: {fgs.id} Millis:{fgs.lastSample.AverageMillisPerFramePerLocalThread}  Direction:{fgs.trendingDirection}  Faster than (previous, next): {fgs.isFasterThanPrevious.ToString().ToUpper()}, {fgs.isFasterThanNext.ToString().ToUpper()}");

		//Load into return type
		return new ThreadCountResults() {fastestThreadCount = fastestThreadCount, lastEntry = lastEntry, validTestedThreadCounts = validTestedThreadCounts};
		}

		/// <summary>
		/// Ready when samples since the last count change exceed the threshold, the deviation lies
		/// strictly between 0 and the profile threshold, the thread manager has reached its target
		/// and the job isn't yielding; it also refreshes a dynamic threshold and stores the
		/// snapshot for the next call.
		/// </summary>
		bool calculateCanChangeThreads(FrameTelemetrySnapshot snap, FrameGroupStats threadCountStats, long theoreticalMillisPerVideoFrame){
		int samples = threadCountStats.samples.Count;

		long theSnapsMillisPerFrame = snap.AverageMillisPerFramePerLocalThread;

		if (profile.standardDeviationThresholdisDynamic) {
			// Example: 2000 millis per frame at factor 0.2 gives a threshold of 400.
			profile.standardDeviationThreshold = theSnapsMillisPerFrame * profile.dynamicThresholdFactor;
		}

		int runningThreads = RenderBoss.ThreadManager.getRunningThreadCount();
		bool threadManagerBusy = !(RenderBoss.ThreadManager.targetThreads == runningThreads);
		bool jobHasYielded = currentJob.localProgress.HasYielded;

		bool threadCountChanged = snapLastTestedToChange != null && snapLastTestedToChange.RenderingThreadCount != snap.RenderingThreadCount;
		// Samples covering the boot time: multiple 2, averageAeBootTime 10 and 2000 millis per
		// frame give 2*1000*10/2000 = 10.
		int testSamples = (int)(dynamicMinSamplesMultiple * 1000 * RenderBoss.Settings.averageAeBootTime / snap.AverageMillisPerFramePerLocalThread);
		if (threadCountChanged) {
			Log("Thread count changed"); threadCountStats.sampleCountOffset = samples;
		}
		// While searching at least 5 past the offset: testSamples 10 with offset 30 needs over 40
		// samples; after the search only 2 past the offset are needed.
		int testOffset = Math.Max(testSamples, 5) + threadCountStats.sampleCountOffset;
		if (!searchingForFastest) testOffset = threadCountStats.sampleCountOffset + 2;

		canChangeThreads = samples > testOffset
			&& lastStandardDeviation > 0
			&& lastStandardDeviation < profile.standardDeviationThreshold
			&& !threadManagerBusy
			&& !jobHasYielded;

		string logText = $"Threads: {snap.RenderingThreadCount} (Max {(maxSafeThreads > 0? $"safe:{maxSafeThreads} " : "")}Profile:{profile.maxThreads}) - " +
			$"Samples:{samples}/{testOffset}  " +
			$"Std Dev:{(int)lastStandardDeviation}/{profile.standardDeviationThreshold}  " +
			$"Millis: {snap.MillisPerFrame}/{theoreticalMillisPerVideoFrame})" +
			(threadManagerBusy? "(Thread Manager Busy) " : " ") + (jobHasYielded? "(Frames Yielding)" : "");
		if (canChangeThreads) Log($" ----- Boss AI considering thread change (frame {snap.FrameNumber}) -----");
		Log(logText);
		snapLastTestedToChange = snap;

		return canChangeThreads;
		}

		/// <summary>
		/// While searching it steps to an untested neighbour of the current count; afterwards it
		/// aims one step past the fastest count along its trend, stops at the first gap on the way,
		/// and stays put when the gain is under 3 percent or below the switching cost. The result
		/// is clamped between 1 and the lower cap.
		/// </summary>
		ThreadChangeSuggestion calculateNewSuggestion(FrameTelemetrySnapshot snap, ThreadCountResults threadCountInfo){
		// 3.2.1 Determine next thread
		// The idea is to go up or down from lastUsed, depending on trend.
		// if lastUsed is not the fastest, go to direction of fastest. 

		FrameGroupStats lastUsedStats = threadCountInfo.lastEntry;
		// Prefers the current count's stats; a failed lookup is logged and the last enumerated
		// entry stands in.
		try{lastUsedStats = telemetry.StatsPerThreadCount[snap.RenderingThreadCount];}catch(Exception e) {LogError(e, $"Trying to get the current thread from statsPerThreadCount[{snap.RenderingThreadCount}]");}

		FrameGroupStats fgs = threadCountInfo.fastestThreadCount;
		int validTestedThreadCounts = Math.Min(telemetry.StatsPerThreadCount.Count, threadCountInfo.validTestedThreadCounts);

		if (fgs == null) {
			Log("No faster thread found.");
			fgs = lastUsedStats;
		}

		Log(
			$"Can change threads | Thread Counts tested: {validTestedThreadCounts} Std Dev: {lastStandardDeviation}");
		Log($"Fastest count: {fgs.id} | Faster than (previous, next): {fgs.isFasterThanPrevious.ToString().ToUpper()}, {fgs.isFasterThanNext.ToString().ToUpper()}");

		currentJob.currentStatus.fastestThreadCount = fgs.id;
		currentJob.currentStatus.fastestThreadCountMillisPerThread = fgs.averageMillisPerFramePerThread;

		int lastUsed = lastUsedStats.id;
		int direction = getDirection(lastUsed, fgs.id);

		// 2 eligible counts with a minimum of 3 still searches; reaching the profile maximum below
		// also ends it.
		searchingForFastest = validTestedThreadCounts < MinThreadSamples;

		if (searchingForFastest && validTestedThreadCounts >= profile.maxThreads && profile.maxThreads > 0) {
			Log($"Turned off Search for fastest because validTestedThreadCounts >= profile.maxThreads ({validTestedThreadCounts} >= {profile.maxThreads})");
			searchingForFastest = false;
		}


		Log($"Still searching for fastest thread:{searchingForFastest}");
		if (!searchingForFastest) dynamicMinSamplesMultiple = 4;

		// Exploration prefers an untested count above, then one below when above 1, and only
		// otherwise keeps the direction toward the fastest: from 4 threads with 5 untested it goes
		// up.
		if (searchingForFastest) {
			int previousDirection = direction;
			//4.2.1 Check if the next stop is untested (if tested trust the results vs the estimate?)
			//This should make it advance towards limits slowly, giving it a chance to test what it wants, not just go the estimated fastest on the first try!
			if (!hasTestedThreadCount(lastUsed + 1)) direction = 1;
			else if (lastUsed > 1 && !hasTestedThreadCount(lastUsed - 1)) direction = -1;
			
			Log($"Less than {MinThreadSamples} thread counts tested ({validTestedThreadCounts})"+(previousDirection != direction? $". Direction changed from {previousDirection} to {direction}" : ""));
		} 

		// Stays when the current count is the fastest, is a local best, and the search is over.
		if ((lastUsedStats.trendingDirection == 0) && direction == 0 && !searchingForFastest) {
			return new ThreadChangeSuggestion(lastUsed, "Fastest thread found");
		}
		if (direction == 0) direction = lastUsedStats.trendingDirection; // Keep same direction if direction is neutral
		int change = lastUsed + direction;

		//If there has only been one thread, it's safe to assume it can change. Otherwise there won't be progress at all
		if (searchingForFastest && direction == 0 && lastUsed == 1) { change = 3;}

		//Stabilization and targetting best count starts here 
		//If we have stabilized, or are not searching for fastest

		//No need to worry about direction if we aren't testing anymore
		if (!searchingForFastest) {
			// Fastest 6 trending up targets 7; a fastest count at a local best targets itself.
			change = fgs.id + fgs.trendingDirection;
			int difference = Math.Abs(change - snap.RenderingThreadCount);

			Log($"Target set to fastest thread count: {fgs.id} + {fgs.trendingDirection}");
			bool searchFoundMissingSteps = false;

			// Walks from the current count by direction, stopping at the target, 0 or either cap;
			// the first count with fewer than i+1 samples, or no entry at all, becomes the target.
			if (difference > 1) { //Check for holes in the middle
				Log($"Gap between current threads and fastest is {difference}. Making sure there are no untested thread counts in between ({lastUsed} -> {change} in increments of {direction}");
				for (int i = lastUsed; i > 0 && i != change && i < maxSafeThreads && i < profile.maxThreads && direction != 0; i += direction) {
					try {
						int sampleCount = telemetry.StatsPerThreadCount[i].samples.Count;
						if (sampleCount < (i+1)) {
							change = i;
							Log($"Thread Count {i} does not have enough samples. Setting as target");
							searchFoundMissingSteps = true;
							break;
						}
					} catch (KeyNotFoundException) {
						Log($"Thread Count {i} has not been tested. Setting as target");
						change = i;
						searchFoundMissingSteps = true;
						break;
					} catch (Exception e) {
						LogError(e, $"Other exception found checking for gaps between current thread and fastest thread count (current:{i} direction {direction})");
					}
				}
			}

			//If there are no untested steps in between
			if (!searchFoundMissingSteps && lastUsed != fgs.id) {
				try {
					Log($"Calculating if it's worth changing threads");
					long remainingFrames = currentJob.FramesMM - currentJob.globalProgress.RenderedFrames;
					//This is the one calculating percentage different to pick or leave fastest thread
					double fastestDifference = 100d - 100d * fgs.lastSample.AverageMillisPerFramePerLocalThread
																						/ lastUsedStats.lastSample.AverageMillisPerFramePerLocalThread;
					// Fastest 950 against current 1000 saves 5 percent; anything under 3, negative
					// included, keeps the current count.
					if (fastestDifference < 3) {
						Log($"Not worth changings thread because speed difference is {fastestDifference:0.00}%");
						change = lastUsed;
					}
					else if (remainingFrames > snap.RenderingThreadCount) {
						long timeOnFastest = remainingFrames * fgs.lastSample.AverageMillisPerFramePerLocalThread;
						long timeOnCurrent = remainingFrames * lastUsedStats.lastSample.AverageMillisPerFramePerLocalThread;
						int threadDelta = Math.Max(fgs.id - lastUsedStats.id + 1, 1);
						int minShouldGain = (int)(1000 * RenderBoss.Settings.averageAeBootTime * threadDelta)
																+ Math.Max((int)lastUsedStats.lastSample.AverageMillisPerFramePerLocalThread, (int)lastUsedStats.lastSample.AverageMillisPerFramePerLocalThread)*fgs.id*2;
						long timeGained = timeOnCurrent - timeOnFastest;
						bool worthIt = timeGained > minShouldGain;
						if (!worthIt) change = lastUsed;

						Log($"Is worth changing thread: {worthIt}. Estimated gains: {DateTimeTools.MillisToHumanReadable(timeGained)}  Min. gains worth it: {DateTimeTools.MillisToHumanReadable(minShouldGain)} (Fastest ETA:{timeOnFastest/1000} vs Current ETA:{timeOnCurrent/1000})");
					}
				} catch (Exception e){LogError(e, "Calculating if it's worth switching threads");}
			}
		}

		//Don't allow crazy numbers And log
		if (change > profile.maxThreads || change > maxSafeThreads) {
			int was = change;
			// A target of 9 with profile 8 and safe 6 becomes 6.
			change = Math.Min(profile.maxThreads, maxSafeThreads);
			Log($"New target adjusted because it was higher than the max amount of threads permitted (Profile Max:{profile.maxThreads} Safe Max:{maxSafeThreads}). Reduced from {was} to {change}.");
		}
		if (change < 1) {Log($"New target adjusted from {change} to 1"); change = 1;}

		//Return the number for Boss to change.
		return new ThreadChangeSuggestion(change, "Looking for fastest thread count", direction);
		}

		/// <summary>
		/// Returns the previous suggestion until max(rendering count, 5) frames have passed since
		/// it was accepted and the running count has reached it: at 8 threads, accepted at frame
		/// 100 and now at 105, 5 &lt; 8 keeps it. Only then is the new one remembered.
		/// </summary>
		ThreadChangeSuggestion decideBetweenSuggestions(FrameTelemetrySnapshot snap, ThreadChangeSuggestion newSuggestion){
		bool isNew = lastSuggestion == null || (lastSuggestion.threadCount != newSuggestion.threadCount);

		int minimumFrameCount = 5;

		//Is this is a new suggestion? enforce time interval
		if (snapOfLastSuggestion != null) {
			int framesBetweenSuggestions = (snap.FrameNumber-snapOfLastSuggestion.FrameNumber);

			int framesBetweenCountChanges = snap.RenderingThreadCount;
			if (framesBetweenCountChanges < minimumFrameCount)
				framesBetweenCountChanges = minimumFrameCount;

			if (framesBetweenSuggestions < framesBetweenCountChanges) {
				if (isNew) Log($"Waiting until enough frames ({framesBetweenSuggestions}/{framesBetweenCountChanges}) have passed between the last recommendation ({lastSuggestion.threadCount}) before issuing a new one ({newSuggestion.threadCount})");
				running = false;
				return lastSuggestion; //will stay on what it was
			}
		}


		//Is the count equal to the last suggestion?
		if (lastSuggestion != null && lastSuggestion.threadCount != snap.RenderingThreadCount) {
			if (isNew) Log($"Waiting until threads reach the last recommendation ({lastSuggestion.threadCount}) before issuing a new one ({newSuggestion.threadCount})");
			running = false;
			return lastSuggestion; //will stay on what it was
		}

		if (isNew) Log($"New thread suggestion: {newSuggestion.threadCount} ({newSuggestion.trending})");
		lastSuggestion = newSuggestion;
		snapOfLastSuggestion = snap;

		return newSuggestion;

		}
	}
}
