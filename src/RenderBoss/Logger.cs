using System;
using System.Collections.Generic;
using System.IO;
using QuaviBex;

namespace RenderBoss
{
	/// <summary>
	/// The program's one log. Each line is written to the log file in the app folder (Log.txt) and to the
	/// error console, unless its channel's printing is turned off. SelfLogging and the Logger instances
	/// (one per channel) write through here.
	/// </summary>
	public class Logger
	{
		public const string print_Adobe_StdError = "Adobe StdError";
		public const string print_Adobe_StdOut = "Adobe StdOut";
		public const string print_LicenseParsing = "License Parsing";
		public const string print_RenderProgressSummary = "Render Progress Summary";
		public const string print_aeNotification = "AE Notification";
		public const string print_aeOutputInfo = "AE Output Info";
		public const string print_aeStartingThreadInfo = "AE Starting Thread Info";
		public const string print_aepSearchData = "AEP Search Data";
		public const string print_aepSearchDetails = "AEP Search Details";
		public const string print_debug_ETA = "Debug ETA";
		public const string print_debug_UI = "Debug UI";
		public const string print_debug_cleanup = "Debug Cleanup";
		public const string print_debug_license = "Debug License";
		public const string print_debug_masterLoop = "Debug Master Loop";
		public const string print_debug_outputAnalysis = "Debug Output Analysis";
		public const string print_debug_percentDone = "Debug Percent Done";
		public const string print_debug_renderJobStatus = "Debug Render Job Status";
		public const string print_debug_renderJobStatus_readWrite = "Debug Render Job Status Read Write";
		public const string print_debug_renderMachineList = "Debug Render Machine List";
		public const string print_debug_threads = "Debug Threads";
		public const string print_etaDetails = "ETA Details";
		public const string print_etaVideoDetails = "ETA Video Details";
		public const string print_frameCounterDetails = "Frame Counter Details";
		public const string print_outputAnalysis = "Output Analysis";
		public const string print_renderErrors = "Render Errors";
		public const string print_renderFinish = "Render Finish";
		public const string print_renderStartInfo = "Render Start Info";
		public const string print_threadInfo = "Thread Info";

		const string defaultChannel = "Render Boss";
		static readonly object fileLock = new object();
		static readonly HashSet<string> mutedChannels = new HashSet<string>();

		/// <summary>
		/// Characters written to the log file since the start.
		/// </summary>
		public static long CurrentLen { get; private set; }

		/// <summary>
		/// CurrentLen when the log was last read back.
		/// </summary>
		public static long PreviousLen { get; set; }

		/// <summary>
		/// The log file's text as last read back by ReadFromFile.
		/// </summary>
		public static string Text { get; private set; } = string.Empty;

		public string channel { get; }

		public Logger(string channel)
		{
			this.channel = channel;
		}

		public static string GetLogFile()
		{
			return IO.GetFileInAppFolder("Log.txt");
		}

		public static void ReadFromFile()
		{
			lock (fileLock)
			{
				Text = File.Exists(GetLogFile()) ? File.ReadAllText(GetLogFile()) : string.Empty;
			}
		}

		/// <summary>
		/// Turns a channel's console output off or on; its lines still go to the log file.
		/// </summary>
		public static void setPrintChannel(string channel, bool enabled)
		{
			lock (mutedChannels)
			{
				if (enabled) mutedChannels.Remove(channel);
				else mutedChannels.Add(channel);
			}
		}

		public static void Add(string txt, string channel = null)
		{
			channel = channel ?? defaultChannel;
			string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{channel}] {txt}";
			bool muted;
			lock (mutedChannels) muted = mutedChannels.Contains(channel);
			if (!muted) Console.Error.WriteLine(line);
			try
			{
				lock (fileLock)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(GetLogFile()));
					File.AppendAllText(GetLogFile(), line + Environment.NewLine);
					CurrentLen += line.Length + Environment.NewLine.Length;
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Couldn't write to the log file: " + e.Message);
			}
		}

		/// <summary>
		/// isError marks the line as an error; otherwise it is a warning.
		/// </summary>
		public static void Add(Exception e, string txt, bool printTrace = true, bool isError = true)
		{
			Add(e, txt, defaultChannel, printTrace, isError);
		}

		public static void Add(Exception e, string txt, string channel, bool printTrace, bool isError = true)
		{
			Add($"{(isError ? "ERROR" : "WARNING")} {txt}: {(printTrace ? e?.ToString() : e?.Message)}", channel);
		}

		public static void LogError(Exception e, string txt, bool printTrace = true)
		{
			Add(e, txt, printTrace);
		}

		public void add(string txt, string channel = null)
		{
			Add(txt, channel ?? this.channel);
		}

		public void add(Exception e, string txt, bool printTrace = true, bool isError = true)
		{
			Add(e, txt, channel, printTrace, isError);
		}

		public void logError(Exception e, string txt)
		{
			Add(e, txt, channel, true);
		}
	}
}
