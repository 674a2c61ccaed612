using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuaviBex
{
	/// <summary>
	/// Times and durations as text, Unix times and the clock offset found against a server.
	/// </summary>
	public static class DateTimeTools
	{
		/// <summary>
		/// The server's time less this computer's; NowZulu adds it.
		/// </summary>
		public static TimeSpan Offset { get; set; }

		/// <summary>
		/// 93784 gives "1d 2h 3m 4s". maxUnits keeps only that many of the largest units (0 keeps all), so
		/// 93784 with 2 gives "1d 2h".
		/// </summary>
		public static string SecondsToHumanReadable(long seconds, int maxUnits = 0)
		{
			TimeSpan span = TimeSpan.FromSeconds(Math.Abs(seconds));
			var parts = new List<string>();
			if (span.Days > 0) parts.Add(span.Days + "d");
			if (span.Hours > 0 || parts.Count > 0) parts.Add(span.Hours + "h");
			if (span.Minutes > 0 || parts.Count > 0) parts.Add(span.Minutes + "m");
			parts.Add(span.Seconds + "s");
			if (maxUnits > 0) parts = parts.Take(maxUnits).ToList();
			return (seconds < 0 ? "-" : "") + string.Join(" ", parts);
		}

		/// <summary>
		/// Below a second "250ms"; otherwise as SecondsToHumanReadable.
		/// </summary>
		public static string MillisToHumanReadable(long millis)
		{
			if (Math.Abs(millis) < 1000) return millis + "ms";
			return SecondsToHumanReadable(millis / 1000);
		}

		/// <summary>
		/// A clock-like "hh:mm:ss", with the days counted in the hours: 93784 gives "26:03:04".
		/// </summary>
		public static string GetStringFromSeconds(long seconds)
		{
			TimeSpan span = TimeSpan.FromSeconds(Math.Abs(seconds));
			return string.Format("{0}{1:00}:{2:00}:{3:00}", seconds < 0 ? "-" : "", (int)span.TotalHours, span.Minutes, span.Seconds);
		}

		public static string NowZulu()
		{
			return ZuluTime(DateTime.UtcNow + Offset);
		}

		public static string ZuluTime(DateTime time)
		{
			return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
		}

		public static DateTime FromUnixTime(this long unixMillis)
		{
			return DateTimeOffset.FromUnixTimeMilliseconds(unixMillis).LocalDateTime;
		}

		/// <summary>
		/// Milliseconds since 1970, as FromUnixTime reads them.
		/// </summary>
		public static long UnixTime()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		/// <summary>
		/// The local time for a file name, e.g. "20261213_104409".
		/// </summary>
		public static string GetBareDateTime()
		{
			return DateTime.Now.ToString("yyyyMMdd_HHmmss");
		}

		/// <summary>
		/// Seconds since the longest-running process of that name started, or 0 when none runs.
		/// </summary>
		public static double SecsProcessHasBeenRunning(string processName)
		{
			double seconds = 0;
			foreach (Process process in Process.GetProcessesByName(processName))
			{
				try
				{
					seconds = Math.Max(seconds, (DateTime.Now - process.StartTime).TotalSeconds);
				}
				catch (Exception)
				{
				}
			}
			return seconds;
		}
	}
}
