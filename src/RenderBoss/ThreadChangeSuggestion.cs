/*
 * Carries one thread count proposed by BossAI, with a reason text and a trend direction; the other
 * fields default to empty or zero.
 */
namespace RenderBoss {
	//Leave open, to add suggestion to add/remove processes
	class ThreadChangeSuggestion {
		public int threadCount;
		public string reason = "";
		public string additionalInfo = "";
		public string bottleneck = "";
		public int trending = 0; //1 or -1
		public int delta = 0;
		public object dataSource;
		public ThreadChangeSuggestion(int change, string reason, int trending = 0, int delta = 0) {threadCount = change; this.reason = reason; this.trending = trending; this.delta = delta;}
	}
}
