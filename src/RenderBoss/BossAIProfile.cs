namespace RenderBoss {
	/// <summary>
	/// Limits and thresholds used when choosing the number of render threads.
	/// </summary>
	public class BossAIProfile : SelfLogging {

		/// <summary>
		/// Overwritten on each check when the dynamic threshold is on.
		/// </summary>
		public double standardDeviationThreshold {get; set;} = 1000;
		public bool standardDeviationThresholdisDynamic {get; set;}
		public double dynamicThresholdFactor {get; set;} = 0.2;
		public int minThreadSamples {get; set;} = 3;		//How many thread counts to test?
		public int maxThreads {get; set;} = PerformanceData.CpuCoreCount;
		public int maxThreadsAsPercentageOfCores {get; set;} = 100;

		/// <summary>
		/// maxThreads is a share of the cores with a floor of 2. For example, 50% of 3 cores gives
		/// 1, which is raised to 2.
		/// </summary>
		public BossAIProfile(int threadsAsPercentageOfCores = 100){
			this.maxThreadsAsPercentageOfCores = threadsAsPercentageOfCores;
			int max = (PerformanceData.CpuCoreCount * threadsAsPercentageOfCores)/100;
			if (max < 2) max = 2;
			this.maxThreads = max;
		}

	}
}
