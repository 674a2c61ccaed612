using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// Rendering with the After Effects stand-in, behind the licence gate: each test starts the next job as
	/// Auto-Start would, through checkWorkFolderForNextRender.
	/// </summary>
	public class RenderTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own After Effects
		/// folder and output folder.
		/// </summary>
		readonly string ae = ProgramRun.NewAE(), output = ProgramRun.NewFolder();

		ProgramRun Start(string workFolder = null, string hostname = null, int threadStyle = 0, string executeAfterRender = "", string executeAfterRenderArgs = "", int videoRenderPolicy = 0)
		{
			var settings = new { aeInstallationPath = ae, autoUpdate = false, threadManagementPolicy = threadStyle, averageAeBootTime = 1, executeAfterRender, executeAfterRenderArgs,
				workfolder = workFolder, videoRenderPolicy };
			return new ProgramRun(settings: settings, hostname: hostname, workFolder: workFolder);
		}

		Job MakeJob(string name, int frames, bool video = false)
		{
			return Job.Make(name, output, frames, video, Path.Combine(ae, "aerender"));
		}

		/// <summary>
		/// Adds the job and, once it shows as pending, starts the next job as Auto-Start would.
		/// </summary>
		static void QueueAndStart(ProgramRun app, string name, Job job)
		{
			app.AddJob(name, job);
			// PrintUntil matches a regular expression, so the table's bars are escaped.
			app.PrintUntil($@"\| {name} \| Pending");
			// The check runs only once the job shows as pending, since before that there would be
			// nothing to start.
			app.Send("checkWorkFolderForNextRender");
		}

		/// <summary>
		/// Directory.GetFiles throws on a missing folder, so a folder that was never made counts as
		/// no frames.
		/// </summary>
		static string[] Frames(string folder, string pattern) => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];

		[Fact]
		public void AQueuedJobRendersItsFramesAndFinishesWithItsReportAndArchive()
		{
			string ran = Path.Combine(output, "post-render ran");
			// The post-render program touches a file, and that file existing is the proof it ran.
			using (var app = Start(executeAfterRender: "/bin/sh", executeAfterRenderArgs: $"-c \"touch '{ran}'\""))
			{
				QueueAndStart(app, "Frames", MakeJob("Frames", 6));
				app.PrintUntil(@"\| Frames \| Success \|", 60);
				// The machine file can still name the job after the table shows Success, so the
				// outputs are checked only once it drops the job.
				app.WaitFor(() => !ProgramRun.ReadShared(Path.Combine(app.Nodes, Environment.MachineName + ".rbn.json")).Contains("Frames"), "the machine file to stop naming the job");
				Assert.Equal(6, Frames(output, "Frames_*.png").Length);
				Assert.All(Frames(output, "Frames_*.png"), f => Assert.Equal(2048, new FileInfo(f).Length));
				Assert.True(File.Exists(Path.Combine(app.RenderItems, "Frames.jboss." + Environment.MachineName + ".outputResults")));
				Assert.Contains("Starting composition", File.ReadAllText(Path.Combine(app.AppFolder, "AE Console.txt")));
				// Single fails on no archive as well as on more than one.
				var archive = Directory.GetFiles(Path.Combine(app.AppFolder, "Render Archives"), "Frames_*.zip").Single();
				using (var zip = ZipFile.OpenRead(archive))
				{
					Assert.Contains(zip.Entries, e => e.Name == "Frames.jboss");
					Assert.Contains(zip.Entries, e => e.Name == "ae1.out");
				}
				// The post-render program runs on its own, so this waits for it instead of
				// asserting at once.
				app.WaitFor(() => File.Exists(ran), "the post-render program");
			}
		}

		[Fact]
		public void TheConsoleProgressEtaAndStatsFillWhileItRenders()
		{
			using (var app = Start())
			{
				app.AddJob("Shot", MakeJob("Shot", 60, video: true));
				app.PrintUntil(@"\| Shot \| Pending");
				app.Send("ShowHideBottomPanelClick:", "checkWorkFolderForNextRender");
				// (?s) lets .* cross lines. [1-8]\d requires a progress of 10 to 89 percent.
				app.PrintUntil(@"(?s)RenderProgressBar: [1-8]\d.*StatusLabel: Rendering \d+% - +Remaining: \d\d:\d\d:\d\d", 60);
				string window = app.Print();
				Assert.Matches(@"THREAD 1: .* \(\d+\): \d+ Seconds", window);
				Assert.Matches(@"stats_Frames: \d+/60", window);
				Assert.Matches(@"stats_Remaining: \d", window);
				app.PrintUntil(@"\| Shot \| Success \|", 60);
				Assert.True(File.Exists(Path.Combine(output, "Shot.mov")));
				// Opening a file shows up in the output as "[open]" followed by the path.
				app.Send("select RenderJobsTable 0", "JobListAction:", "click JobContext_OpenRenderedFileMenu");
				app.WaitFor(() => app.Output.Contains("[open] " + Path.Combine(output, "Shot.mov")), "the rendered file to open");
			}
		}

		[Fact]
		public void ThreadsAreAddedAsFarAsTheCoresAllowAndRemoved()
		{
			using (var app = Start())
			{
				QueueAndStart(app, "Threads", MakeJob("Threads", 200, video: true));
				app.PrintUntil(@"\| Threads \| Rendering", 60);
				app.PrintUntil(@"RenderProgressBar: [1-9]", 60);
				app.Send("AddThreadClick:");
				// The target shows 2 either way. With 2 processors the limit is 1 and the thread
				// is refused; with 4 the limit is 3 and it starts.
				app.PrintUntil("TargetThreadsText: 2");
				// A thread is added only while the target stays below the processor count less one.
				if (Environment.ProcessorCount > 2)
					app.WaitFor(() => File.Exists(Path.Combine(app.AppFolder, "ae2.out")), "a second render thread");
				else
					app.WaitFor(() => app.Log.Contains("Couldn't add new thread"), "the refusal of a second thread");
				app.Send("RemoveThreadClick:");
				app.PrintUntil("TargetThreadsText: 1");
				// After the removal, the target written to maxTh.in is back to 1.
				Assert.StartsWith("1", File.ReadAllText(Path.Combine(app.AppFolder, "maxTh.in")));
			}
		}

		[Fact]
		public void BossAIAsksForAnotherThreadCountWhenTheThreadStyleIsNotManual()
		{
			using (var app = Start(threadStyle: 3))
			{
				QueueAndStart(app, "Auto", MakeJob("Auto", 200, video: true));
				// The request must name a target of 2 to 9 threads, within 90 seconds.
				app.WaitFor(() => Regex.IsMatch(app.Log, @"Requested thread change \(Current Threads:1 New Target:[2-9]"), "Boss AI's request", 90);
				// The suggestion keeps the direction it was made in.
				Assert.Matches(@"New thread suggestion: \d+ \(-?1\)", app.Log);
			}
		}

		[Fact]
		public void StoppingAfterTheCurrentFrameAndAtOnceBothEndTheRenderStopped()
		{
			using (var app = Start())
			{
				// Stopping also skips the jobs still pending, so each job is added once the one before is stopped.
				foreach (string name in new[] { "Soft", "Hard" })
				{
					QueueAndStart(app, name, MakeJob(name, 200, video: true));
					app.PrintUntil($@"\| {name} \| Rendering", 60);
					app.PrintUntil(@"RenderProgressBar: [1-9]", 60);
					// ForceStopCheck off stops after the current frame; on stops at once.
					app.Send("set ForceStopCheck " + (name == "Hard" ? "on" : "off"), "StopRenderClick:");
					app.PrintUntil($@"\| {name} \| Stopped", 60);
					// A hard stop kills the renderer, which so never writes its finishing lines.
					int pid = int.Parse(File.ReadAllLines(Path.Combine(app.AppFolder, "pid.out")).Last().Split(';')[0]);
					// The renderer must have exited before ae1.out is read, so its last lines are
					// already written.
					app.WaitFor(() => !Process.GetProcesses().Any(p => p.Id == pid), "the renderer to end");
					Assert.Equal(name == "Soft", ProgramRun.ReadShared(Path.Combine(app.AppFolder, "ae1.out")).Contains("finishNow"));
					// Fewer than all 200 temp frames shows the stop came before the end.
					Assert.True(Frames(Path.Combine(output, "." + name + ".mov_BossTMP_"), "*.png").Length < 200);
				}
			}
		}

		[Fact]
		public void AJobWhoseFramesCannotBeWrittenEndsInError()
		{
			using (var app = Start())
			{
				var job = MakeJob("Blocked", 4);
				string blocked = Path.Combine(output, "blocked");
				// A file standing where the output folder should be makes the writes of all 4
				// frames fail.
				File.WriteAllText(blocked, "a file where the output folder should be");
				job.renderQueueItems[0].file = Path.Combine(blocked, "Blocked_[####].png");
				job.renderQueueItems[0].outputs = new[] { new { filepath = job.renderQueueItems[0].file, name = "Blocked_[####].png", index = 1 } };
				QueueAndStart(app, "Blocked", job);
				// The 4 render errors are reported as a single error.
				app.PrintUntil(@"\| Blocked \| 1 Error\(s\) - Render had 4 errors \|", 60);
				// The output analysis lists each missing frame once.
				Assert.Contains("Blocked_0000.png", ProgramRun.ReadShared(Path.Combine(app.RenderItems, "Blocked.jboss." + Environment.MachineName + ".outputResults")));
			}
		}

		[Fact]
		public void AKilledRenderThreadIsReportedAsCrashed()
		{
			using (var app = Start())
			{
				QueueAndStart(app, "Crash", MakeJob("Crash", 200, video: true));
				app.PrintUntil(@"RenderProgressBar: [1-9]", 60);
				// The last line of pid.out is the newest renderer, and its pid is the first field
				// before ';'.
				string pid = File.ReadAllLines(Path.Combine(app.AppFolder, "pid.out")).Last().Split(';')[0];
				Process.GetProcessById(int.Parse(pid)).Kill();
				app.PrintUntil("ThreadCrashNoticeLabel: Thread 1 crashed", 30);
			}
		}

		[Fact]
		public void TwoMachinesShareTheFramesAndOneRendersTheVideo()
		{
			string workFolder = ProgramRun.NewFolder();
			using (var here = Start(workFolder))
			using (var node2 = Start(workFolder, "node2", videoRenderPolicy: 2))
			{
				var job = MakeJob("Both", 40, video: true);
				here.AddJob("Both", job);
				here.PrintUntil(@"\| Both \| Pending");
				node2.PrintUntil(@"\| Both \| Pending");
				// Both machines see the job as pending before either starts, so both take frames.
				here.Send("checkWorkFolderForNextRender");
				node2.Send("checkWorkFolderForNextRender");
				here.PrintUntil(@"\| Both \| Success", 90);
				node2.PrintUntil(@"\| Both \| Success", 90);
				Assert.True(File.Exists(Path.Combine(here.RenderItems, "Both.rbneg")));
				Assert.True(File.Exists(Path.Combine(output, "Both.mov")));
				string framesHere = ProgramRun.ReadShared(Path.Combine(here.AppFolder, "ae1.out")), framesThere = ProgramRun.ReadShared(Path.Combine(node2.AppFolder, "ae1.out"));
				// The negotiation gives the video to the machine whose policy allows it.
				Assert.Contains("\"renderingVideo\":true", framesHere);
				Assert.DoesNotContain("\"renderingVideo\":true", framesThere);
				Assert.Contains("\"frameNumber\"", framesHere);
				Assert.Contains("\"frameNumber\"", framesThere);
			}
		}

		[Fact]
		public void TheScriptsAreInstalledInAndRemovedFromAfterEffects()
		{
			using (var app = Start())
			{
				string script = Path.Combine(ae, "Scripts", "Render Boss.jsx");
				app.WaitFor(() => File.Exists(script), "the scripts installed at the start");
				app.Send("RemoveAEExtensionClick:");
				app.WaitFor(() => !File.Exists(script), "the scripts removed");
				Assert.Contains("Removed from After Effects 2023", app.Output);
				app.Send("InstallAEExtensionClick:");
				app.WaitFor(() => File.Exists(script), "the scripts installed");
				Assert.Contains("Installed in After Effects 2023", app.Output);
			}
		}
	}
}
