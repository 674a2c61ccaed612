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
	}
}
