/*
 * Describes one output of a render queue item: its file path, an equivalent local path, name,
 * index and untyped settings, linked back to its parent item.
 */
using Newtonsoft.Json;
using RenderBoss;

namespace RenderBoss {
	// https://helpx.adobe.com/after-effects/using/automated-rendering-network-rendering.html
	public class AERenderOutput{
		public string filepath;
		public string equivalentLocalFilepath;
		public string name;
		public int index;

		internal AERenderQueueItem parent;

		internal AERenderOutput matchingVideoOutput{
			get; set;
		}

		internal string matchingVideoOutputFile{
			get; set;
		}

		public object settings;
	}
}
