using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// Render Boss in a process of its own, started as a user starts it (through the test harness, which adds
	/// the command checkWorkFolderForNextRender) with its own HOME, and driven through standard input.
	/// </summary>
	sealed class ProgramRun : IDisposable
	{
		public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(ProgramRun).Assembly.CodeBase).LocalPath);
		public static readonly string StandInAE = Path.GetFullPath(Path.Combine(Folder, "../../../../stubs/AfterEffects"));

		readonly Process process;
		readonly StringBuilder output = new StringBuilder(), errors = new StringBuilder();
		public readonly string Home;
		readonly bool ownsHome;
		public readonly string WorkFolder;

		public string AppFolder => Path.Combine(Home, "Render Boss");
		public string RenderItems => Path.Combine(WorkFolder, "Render Items");
		public string Nodes => Path.Combine(WorkFolder, "Nodes");
		public string Output { get { lock (output) return output.ToString(); } }
		public string Log => File.Exists(Path.Combine(AppFolder, "Log.txt")) ? ReadShared(Path.Combine(AppFolder, "Log.txt")) : "";

		/// <summary>
		/// settings are written as the settings file (info.jat), which the program reads as plain JSON too;
		/// program is a copy of the program's folder to start instead.
		/// </summary>
		public ProgramRun(string home = null, object settings = null, string hostname = null, string workFolder = null, string temp = null, string program = null)
		{
			ownsHome = home == null;
			Home = home ?? NewFolder();
			WorkFolder = workFolder ?? Path.Combine(AppFolder, "Work Folder");
			Directory.CreateDirectory(RenderItems);
			Directory.CreateDirectory(AppFolder);
			if (settings != null)
				File.WriteAllText(Path.Combine(AppFolder, "info.jat"), JsonConvert.SerializeObject(settings));
			string harness = Path.Combine(program ?? Folder, "RenderBoss.TestHarness.exe");
			var start = hostname == null ? new ProcessStartInfo("mono", $"\"{harness}\"")
				: new ProcessStartInfo("unshare", $"--uts --net sh -c \"ip link set lo up; hostname {hostname} && exec mono '{harness}'\"");
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			start.EnvironmentVariables["HOME"] = Home;
			if (temp != null) start.EnvironmentVariables["TMPDIR"] = temp;
			process = Process.Start(start);
			process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			WaitFor(() => File.Exists(Path.Combine(Nodes, (hostname ?? Environment.MachineName) + ".rbn.json")), "the program's start");
		}

		/// <summary>
		/// A copy of the After Effects stand-in, which Render Boss installs its scripts in: give it as the
		/// settings' aeInstallationPath and the jobs' aeExe folder.
		/// </summary>
		public static string NewAE()
		{
			string folder = NewFolder();
			File.Copy(Path.Combine(StandInAE, "aerender"), Path.Combine(folder, "aerender"));
			new DirectoryInfo(Path.Combine(StandInAE, "Plug-ins")).GetFiles().ToList().ForEach(f => { Directory.CreateDirectory(Path.Combine(folder, "Plug-ins")); f.CopyTo(Path.Combine(folder, "Plug-ins", f.Name)); });
			Process.Start("chmod", $"+x \"{Path.Combine(folder, "aerender")}\"").WaitForExit();
			return folder;
		}

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "rb-" + Guid.NewGuid().ToString("N").Substring(0, 10));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string ReadShared(string file)
		{
			using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
				return reader.ReadToEnd();
		}

		public void Send(params string[] lines)
		{
			if (process.HasExited) Assert.Fail($"The program ended. Output:\n{Tail(Output)}\nErrors:\n{Tail(errors.ToString())}");
			foreach (string line in lines) process.StandardInput.WriteLine(line);
			process.StandardInput.Flush();
		}

		/// <summary>
		/// What "print" shows of the front window.
		/// </summary>
		public string Print()
		{
			int from = Output.Length;
			Send("print", "end-of-print");
			string printed = null;
			WaitFor(() => (printed = Output.Substring(from)).Contains("Unknown command: end-of-print"), "print");
			printed = printed.Substring(printed.IndexOf("== "));
			return printed.Substring(0, printed.IndexOf("Unknown command: end-of-print"));
		}

		/// <summary>
		/// Prints until the front window shows the pattern; gives the match.
		/// </summary>
		public Match PrintUntil(string pattern, int seconds = 30)
		{
			Match match = null;
			WaitFor(() => (match = Regex.Match(Print(), pattern)).Success, "the window to show " + pattern, seconds);
			return match;
		}

		/// <summary>
		/// Selects that machine in the machines table.
		/// </summary>
		public void SelectMachine(string name)
		{
			string table = PrintUntil($@"(?s)MachinesTable: selected \[.*?\]\n(  \|.*\n)*?  \| {name} \|").Value;
			Send("select MachinesTable " + table.Replace("\r", "").Split('\n').Where(l => l.StartsWith("  | ")).Skip(1).ToList().FindIndex(l => l.StartsWith($"  | {name} |")));
		}

		public void WaitFor(Func<bool> condition, string what, int seconds = 30)
		{
			DateTime until = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > until || process.HasExited)
					Assert.Fail($"Timed out waiting for {what}. Output:\n{Tail(Output)}\nErrors:\n{Tail(errors.ToString())}");
				Thread.Sleep(250);
			}
		}

		static string Tail(string text)
		{
			return text.Length > 6000 ? text.Substring(0, 3000) + "\n...\n" + text.Substring(text.Length - 3000) : text;
		}

		/// <summary>
		/// Writes a job as After Effects' side does, with its project (the After Effects stand-in's JSON) beside
		/// its outputs. Gives the .jboss file.
		/// </summary>
		public string AddJob(string name, Job job)
		{
			File.WriteAllText(job.aepFilepath, JsonConvert.SerializeObject(new { job.renderQueueItems }));
			string file = Path.Combine(RenderItems, name + ".jboss");
			File.WriteAllText(file, JsonConvert.SerializeObject(job));
			return file;
		}

		public void Dispose()
		{
			try
			{
				if (!process.HasExited)
				{
					Send("quit");
					if (!process.WaitForExit(10000)) process.Kill();
				}
				foreach (var pid in Directory.Exists(AppFolder) && File.Exists(Path.Combine(AppFolder, "pid.out")) ? File.ReadAllLines(Path.Combine(AppFolder, "pid.out")) : new string[0])
					try { Process.GetProcessById(int.Parse(pid.Split(';')[0])).Kill(); } catch (Exception) { }
				if (ownsHome) Directory.Delete(Home, true);
			}
			catch (Exception) { }
		}
	}

	/// <summary>
	/// A .jboss file's contents, as After Effects' side writes them.
	/// </summary>
	class Job
	{
		public string scriptVersion = "1.1.45", sourceMachine = Environment.MachineName, targetMachine = "", aeExe, name, aeVersion = "23.2",
			sourceOs = "mac", targetOs = "all", aepFilepath, originalAepUri, sourceAepFilepath, sourceAepUri, outputHash = "";
		public double aeMemoryUse = 100;
		public object[] effectsUsed = new object[0];
		public bool multimachinifyOnRender = true;
		public long totalFrames;
		public int outputCount = 1, finalVideoProcessing = 0;
		public Rqi[] renderQueueItems;

		/// <summary>
		/// One render queue item of that many frames, into outputFolder: an image sequence, or a video
		/// rendered from temp frames.
		/// </summary>
		public static Job Make(string name, string outputFolder, int frames, bool video = false, string aeExe = null)
		{
			string output = Path.Combine(outputFolder, video ? name + ".mov" : name + "_[####].png");
			return new Job
			{
				name = name, aeExe = aeExe ?? Path.Combine(ProgramRun.StandInAE, "aerender"), totalFrames = frames,
				aepFilepath = Path.Combine(outputFolder, name + ".aep"), originalAepUri = Path.Combine(outputFolder, name + ".aep"),
				sourceAepFilepath = Path.Combine(outputFolder, name + ".aep"), sourceAepUri = Path.Combine(outputFolder, name + ".aep"),
				renderQueueItems = new[] { new Rqi { name = "Comp " + name, file = output, durationFrames = frames, endFrame = frames - 1, hasVideoOutputs = video, NeedsTempFrames = video, skipExistingFrames = !video,
					outputs = new[] { new { filepath = output, name = Path.GetFileName(output), index = 1 } } } },
			};
		}
	}

	class Rqi
	{
		public int rqIndex = 1, frameWidth = 1920, frameHeight = 1080;
		public string name, file;
		public bool enabled = true, enableCanChange = true, skipExistingFrames, hasVideoOutputs, NeedsTempFrames;
		public long durationFrames, startFrame = 0, endFrame;
		public object[] outputs;
	}
}
