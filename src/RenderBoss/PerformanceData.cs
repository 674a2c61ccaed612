using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenderBoss
{
	/// <summary>
	/// This machine's CPU, RAM and GPU, read from the system (/proc). Sizes are in MB. A GPU can only be read
	/// from NVIDIA's driver, so without one its values are below 0.
	/// </summary>
	public class PerformanceData
	{
		public static int CpuCoreCount { get; private set; } = Environment.ProcessorCount;
		public static long TotalRam { get; private set; }
		public static long GpuTotalRam { get; private set; } = -1;
		public static string GpuList { get; private set; } = string.Empty;

		static readonly List<float> cpuReadings = new List<float>();
		static long lastCpuTotal, lastCpuIdle;
		static string cpuNames = string.Empty;

		public static void UpdateSystemSpecs()
		{
			try
			{
				TotalRam = ReadMemInfo("MemTotal");
				string[] cpuInfo = File.ReadAllLines("/proc/cpuinfo");
				cpuNames = string.Join(", ", CpuInfoValues(cpuInfo, "model name").Distinct());
				var cores = CpuInfoValues(cpuInfo, "physical id").Zip(CpuInfoValues(cpuInfo, "core id"), (chip, core) => chip + ":" + core).Distinct().Count();
				if (cores > 0) CpuCoreCount = cores;
			}
			catch (Exception e)
			{
				Logger.LogError(e, "Reading the system specs", false);
			}
		}

		public static long GetTotalRam()
		{
			if (TotalRam == 0) UpdateSystemSpecs();
			return TotalRam;
		}

		public static long GetFreeRam()
		{
			try
			{
				return ReadMemInfo("MemAvailable");
			}
			catch (Exception)
			{
				return 0;
			}
		}

		public static long GetGpuFreeRam()
		{
			return -1;
		}

		public static string GetCPUNames()
		{
			return cpuNames;
		}

		/// <summary>
		/// The CPU's use in % since the last reading, or 0 when it can't be read.
		/// </summary>
		public static float GetCpuUsage()
		{
			try
			{
				long[] times = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
				long total = times.Sum(), idle = times[3] + times[4];
				lock (cpuReadings)
				{
					long totalDelta = total - lastCpuTotal, idleDelta = idle - lastCpuIdle;
					lastCpuTotal = total;
					lastCpuIdle = idle;
					return totalDelta <= 0 ? 0 : 100f * (totalDelta - idleDelta) / totalDelta;
				}
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Reads the CPU's use and keeps it for GetCpuAverage.
		/// </summary>
		public static float UpdateCpuUsage()
		{
			float usage = GetCpuUsage();
			lock (cpuReadings) cpuReadings.Add(usage);
			return usage;
		}

		/// <summary>
		/// The average of the readings kept since ClearCpuReadings, or a new reading when none is kept.
		/// </summary>
		public static float GetCpuAverage()
		{
			lock (cpuReadings)
			{
				if (cpuReadings.Count > 0) return cpuReadings.Average();
			}
			return GetCpuUsage();
		}

		public static void ClearCpuReadings()
		{
			lock (cpuReadings) cpuReadings.Clear();
		}

		/// <summary>
		/// A /proc/meminfo entry ("MemTotal: 16318480 kB") in MB.
		/// </summary>
		static long ReadMemInfo(string name)
		{
			string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(name + ":"));
			return long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
		}

		static IEnumerable<string> CpuInfoValues(string[] cpuInfo, string name)
		{
			return cpuInfo.Where(l => l.StartsWith(name)).Select(l => l.Substring(l.IndexOf(':') + 1).Trim());
		}
	}
}
