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
			var frames = new AERenderQueueItem { rqIndex = 1, durationFrames = 100, NeedsTempFrames = true, hasVideoOutputs = true };
			var stills = new AERenderQueueItem { rqIndex = 2, durationFrames = 50 };
			var last = new AERenderQueueItem { rqIndex = 3, durationFrames = 30, NeedsTempFrames = true, hasVideoOutputs = true };
			var job = new RenderJob { bossInfoLocal = new BossFileInfo { renderQueueItems = new System.Collections.Generic.List<AERenderQueueItem> { frames, stills, last } } };

			// Temp frames count only the items that need them; the still images are counted apart.
			Assert.Equal(105, job.getTotalFramesFinishedByRQI(last, 5));
			Assert.Equal(-1, job.getTotalFramesFinishedByRQI(stills, 5));

			// Videos count on from all the frames.
			job.isRenderingVideos = true;
			job.FramesMM = 130;
			job.FramesImg = 50;
			Assert.Equal(130 + 50 + 100 + 5, job.getTotalFramesFinishedByRQI(last, 5));
		}
	
		[Fact]
		public void VideoTimeIsFittedThroughTheTwoStoredResolutionsNearestThePixelCount()
		{
			var telemetry = new VideoTelemetry();
			telemetry.averageMillisPerVideoFrame[1280 * 720] = new MillisPerVideoFrameSample(1280, 720, 50);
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
			Assert.Equal("Error", StatusOf(true, true, false));
			Assert.Equal("Warning", StatusOf(false, true, false));
			Assert.Equal("Stopped", StatusOf(true, true, true));
			Assert.Equal("Success", StatusOf(false, false, false));
		}
	}
}
