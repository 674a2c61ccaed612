using RenderBoss.Renders;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// The rules the render pipeline counts with.
	/// </summary>
	public class RenderRulesTests
	{
		[Fact]
		public void FramesAreCountedAcrossTheItemsOfTheKindBeingRendered()
		{
			// The first and last items need temp frames and have video outputs. The middle one
			// does not, so the temp-frame count passes over its 50 frames.
			var frames = new AERenderQueueItem { rqIndex = 1, durationFrames = 100, NeedsTempFrames = true, hasVideoOutputs = true };
			var stills = new AERenderQueueItem { rqIndex = 2, durationFrames = 50 };
			var last = new AERenderQueueItem { rqIndex = 3, durationFrames = 30, NeedsTempFrames = true, hasVideoOutputs = true };
			// With 5 frames done in the last item, the count is the first item's 100 temp frames
			// plus those 5, giving 105.
			var job = new RenderJob { bossInfoLocal = new BossFileInfo { renderQueueItems = new System.Collections.Generic.List<AERenderQueueItem> { frames, stills, last } } };

			// Temp frames count only the items that need them; the still images are counted apart.
			Assert.Equal(105, job.getTotalFramesFinishedByRQI(last, 5));
			// An item that needs no temp frames gives -1 while the job is not rendering videos.
			Assert.Equal(-1, job.getTotalFramesFinishedByRQI(stills, 5));

			// Videos count on from all the frames.
			job.isRenderingVideos = true;
			job.FramesMM = 130;
			job.FramesImg = 50;
			// Once videos render, the count starts from FramesMM and FramesImg: 130 + 50, then the
			// 100 temp frames ahead of last, then its 5 done, for 285.
			Assert.Equal(130 + 50 + 100 + 5, job.getTotalFramesFinishedByRQI(last, 5));

			// A job file's enabled items keep their render order.
			var first = new AERenderQueueItem { durationFrames = 100, enabled = true };
			// setBossInfo replaces the info set above. The middle item is not enabled, so it never
			// counts.
			job.setBossInfo(new BossFileInfo { renderQueueItems = new System.Collections.Generic.List<AERenderQueueItem> { first, new AERenderQueueItem { durationFrames = 10 },
				new AERenderQueueItem { durationFrames = 50, enabled = true } } });
			// The first enabled item's 100 frames already reach frame 50, so the later enabled
			// item is not returned.
			Assert.Equal(new[] { first }, job.getRQIsUpToFrame(50));
		}
	
		[Fact]
		public void AnAfterEffectsErrorIsIgnoredOnlyForTheKindOfRenderItsEntryNames()
		{
			// Process_AELineWarningsAndErrors reads the current job through the static
			// RenderBoss.Jobs, so a job with a blank info and status has to be set there first.
			RenderBoss.Jobs = new JobManager(null) { currentJob = new RenderJob { bossInfoLocal = new BossFileInfo(), currentStatus = new RenderJobStatus() } };
			// The frame synchronization entry applies to video renders only.
			Assert.Equal(1, AdobeOps.Process_AELineWarningsAndErrors("After Effects error: (3 :: 6) frame sync"));
			// The same line gives 1 while frames render, and -1 after the switch to videos, where
			// the entry ignores it.
			RenderBoss.Jobs.currentJob.isRenderingVideos = true;
			Assert.Equal(-1, AdobeOps.Process_AELineWarningsAndErrors("After Effects error: (3 :: 6) frame sync"));
		}

		[Fact]
		public void AStatusFileIsReadAgainAsItIsNowAndAJobFileThatIsNotAJobEndsItsLoad()
		{
			string folder = ProgramRun.NewFolder();
			var file = new System.IO.FileInfo(System.IO.Path.Combine(folder, "Shot.other.machinestatus"));
			var status = new RenderJobStatus(file, null);
			// The file is written after the status object exists, so read has to take what is on
			// disk at that moment.
			System.IO.File.WriteAllText(file.FullName, "{\"status\":\"Success\",\"activity\":[\"First Added\"]}");
			status.read();
			// A second read must leave the single activity entry as it is, not add it again.
			status.read();
			Assert.Equal("Success", status.status);
			Assert.Equal(new[] { "First Added" }, status.activity);

			// Plain text in a .jboss file has to end the load with loading false, not leave the
			// job loading.
			System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Text.jboss"), "this is not a job file at all");
			var job = new RenderJob();
			job.initialize(new System.IO.FileInfo(System.IO.Path.Combine(folder, "Text.jboss")), null);
			Assert.False(job.loading);
		}

		[Fact]
		public void VideoTimeIsFittedThroughTheTwoStoredResolutionsNearestThePixelCount()
		{
			var telemetry = new VideoTelemetry();
			telemetry.averageMillisPerVideoFrame[1280 * 720] = new MillisPerVideoFrameSample(1280, 720, 50);
			// Only the 1280x720 sample at 50 is set here. The expected slope runs to 200 at
			// 1920x1080, which is 150 / (2073600 - 921600) = 150 / 1152000, about 0.00013021.
			telemetry.calculateSlopeAndOffset(1920 * 1080 + 1, out double slope, out double offset);
			Assert.Equal((200 - 50) / (double)(1920 * 1080 - 1280 * 720), slope, 12);
		}

		[Fact]
		public void AnEndedRenderIsAnErrorBeforeAWarningAndAStopBeforeEither()
		{
			string StatusOf(bool error, bool warning, bool stopped)
			{
				var job = new RenderJob { bossInfoLocal = new BossFileInfo { notifyErrors = false, notifyRenderDone = false }, currentStatus = new RenderJobStatus(),
					aeExecuted = true, isLastMachineRendering = true, stopped = stopped };
				job.outputAnalysis = new RenderOutputAnalyzer(job, false) { results = new OutputFileCountResult() };
				if (error) job.linesWithErrors.Add("After Effects error: out of memory");
				if (warning) job.linesWithWarnings.Add("After Effects warning: missing font");
				return new EndOfRenderStatusCalculator(job).calculateAll().status;
			}
			// Precedence: a stop outranks an error, an error outranks a warning, and with neither
			// the render is a Success.
			Assert.Equal("Error", StatusOf(true, true, false));
			Assert.Equal("Warning", StatusOf(false, true, false));
			Assert.Equal("Stopped", StatusOf(true, true, true));
			Assert.Equal("Success", StatusOf(false, false, false));

			// Frames that found no machine for their video stop the render, also when the output
			// analysis failed.
			var noVideo = new RenderJob { bossInfoLocal = new BossFileInfo { notifyErrors = false, notifyRenderDone = false, outputCount = 1, sourceMachine = "other" }, currentStatus = new RenderJobStatus(),
				aeExecuted = true, isLastMachineRendering = true, FramesMM = 10, file = new System.IO.FileInfo("Shot.jboss") };
			// No results are set, which is how a failed output analysis looks here.
			noVideo.outputAnalysis = new RenderOutputAnalyzer(noVideo, false);
			// No machine answered for the video, and with 10 frames in FramesMM the render ends
			// Stopped.
			noVideo.videoDistributor = new VideoMachineDistributor(noVideo) { allResults = new string[0] };
			Assert.Equal("Stopped", new EndOfRenderStatusCalculator(noVideo).calculateAll().status);

			// Results merged from several machines count the videos of each.
			var merged = new OutputFileCountResult { totalVideos = 1, videosFound = 1 };
			// Add sums both counts, 1 + 1 found of 1 + 1 total, so the summary reads 2/2.
			merged.Add(new OutputFileCountResult { totalVideos = 1, videosFound = 1 });
			Assert.StartsWith("Videos Found: 2/2", merged.getSummary());
		}
	}
}
