using System.Collections.Generic;

namespace RenderBoss {
	/// <summary>
	/// One item of After Effects' render queue, as a .jboss file's renderQueueItems hold it. The internal
	/// members are worked out while the job renders, and Newtonsoft.Json leaves them out.
	/// </summary>
	public class AERenderQueueItem{
		public int rqIndex;
		public string name;
		public string file;
		public bool enabled;
		public bool enableCanChange;
		public long durationFrames;
		public long startFrame;
		public long endFrame;
		public int frameWidth;
		public int frameHeight;
		public bool skipExistingFrames;
		public bool isMultimachineSeq;
		public bool hasVideoOutputs;
		public bool NeedsTempFrames;
		public bool hasVideoLayers;
		public AEEffect[] effects = new AEEffect[0];
		public string[] filesNeeded = new string[0];
		public string[] fonts = new string[0];
		public AERenderOutput[] outputs = new AERenderOutput[0];

		internal long totalPixels => durationFrames * frameWidth * frameHeight;
		internal string finalRenderMachine = string.Empty;
		internal List<string> missingFiles = new List<string>();
		internal long absoluteFrameStart;
		internal long absoluteVideoFrameStart = -1;
		internal long cachedVideoMillis = -1;
		internal bool renderingVideo;
		internal bool writingToNetwork;
		internal bool errorsInFiles;
		internal bool wasOutputFolderEmpty;
		internal AERenderQueueItem matchingFramesRqi;
		internal AERenderQueueItem matchingVideoRqi;
	}

	/// <summary>
	/// An effect that a render queue item uses; a matchName starting "BOSSFX_" is one of Render Boss's own.
	/// </summary>
	public class AEEffect{
		public string matchName;
		public string name;
	}
}
