using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// The job queue and the machines table, filled from the work folder, and what the user does with them.
	/// </summary>
	public class QueueAndMachinesTests
	{
		/// <summary>
		/// One status file per job and machine: job.machine.machinestatus.
		/// </summary>
		static string StatusFile(ProgramRun app, string job) => Path.Combine(app.RenderItems, job + "." + Environment.MachineName + ".machinestatus");

		static void WriteStatus(ProgramRun app, string job, string status, DateTime finished)
		{
			// Both times are set to the finish time.
			File.WriteAllText(StatusFile(app, job), JsonConvert.SerializeObject(new { status, timeFinished = finished, nextCleanupTime = finished }));
		}

		[Fact]
		public void JobsInRenderItemsAppearWithTheirStatusAndAMissingProjectShowsTheError()
		{
			using (var app = new ProgramRun())
			{
				string output = ProgramRun.NewFolder();
				// A job file still being written is left out until it can be read.
				File.WriteAllText(Path.Combine(app.RenderItems, "Late.jboss"), "");
				app.AddJob("Ready", Job.Make("Ready", output, 4));
				var missing = Job.Make("Missing", output, 4);
				// Written without AddJob, so no project file exists for it.
				File.WriteAllText(Path.Combine(app.RenderItems, "Missing.jboss"), JsonConvert.SerializeObject(missing));
				// A finished job keeps its status when its project is gone, and a job aimed at another
				// machine stays skipped here whatever status the machines share.
				WriteStatus(app, "Done", "Success", DateTime.Now);
				File.WriteAllText(Path.Combine(app.RenderItems, "Done.jboss"), JsonConvert.SerializeObject(Job.Make("Done", output, 4)));
				var aimed = Job.Make("Aimed", output, 4);
				aimed.targetMachine = "elsewhere";
				File.WriteAllText(Path.Combine(app.RenderItems, "Aimed.status"), JsonConvert.SerializeObject(new { status = "Pending" }));
				app.AddJob("Aimed", aimed);
				app.PrintUntil(@"\| Ready \| Pending \| " + Environment.MachineName);
				app.PrintUntil(@"\| Missing \| Errors - No AE file found \|");
				app.PrintUntil(@"\| Aimed \| Skipped");
				// Matches any status, so that a wrong one shows in the failed assertion.
				Assert.Contains("| Done | Success", app.PrintUntil(@"\| Done \| \w+").Value);
				// Overwrites the empty Late.jboss with a readable job.
				app.AddJob("Late", Job.Make("Late", output, 4));
				app.PrintUntil(@"\| Late \| Pending \|");
			}
		}

		[Fact]
		public void TheMachinesTableListsThisMachineAndEachMachineFileWithItsStatus()
		{
			using (var app = new ProgramRun(settings: new { videoRenderPolicy = 2 }))
			{
				File.WriteAllText(Path.Combine(app.Nodes, "other.rbn.json"), JsonConvert.SerializeObject(new { name = "other", os = "win", status = "rendering",
					rendering = "Shot 9", frames = "Rendering 45%", lastWriteTime = DateTime.UtcNow.ToString("s") + "Z", version = "1.2.0.80", videoPolicy = 1 }));
				File.WriteAllText(Path.Combine(app.Nodes, "gone.rbn.json"), JsonConvert.SerializeObject(new { name = "gone", os = "mac", status = "ready",
					lastWriteTime = "2020-01-01T00:00:00Z", version = "1.0", videoPolicy = 2 }));
				// Reads the new machine files now.
				app.Send("RefreshMachinesTableClick:");
				app.PrintUntil(@"\| other \| Rendering 45%  \| Shot 9 \| When needed \| 1\.2\.0\.80 \| Win");
				app.PrintUntil(@"\| gone \| Offline  \|  \| Never \| 1\.0 \| Mac");
				app.SelectMachine("gone");
				app.Send("RemoveSelectedMachinesClick:");
				app.WaitFor(() => !app.Print().Contains("| gone |"), "the removed machine's row to go");
				// This machine stays; its status depends on whether a licence is held.
				app.PrintUntil(@"\| " + Environment.MachineName + @" \| (Paused|Unlicensed)  \| CPU: \d+% Free RAM: [\d.]+ [KMGT]?B \|  \| Never \| 1\.2\.0\.85x \| Mac");
			}
		}

		[Fact]
		public void RenderAndSkipOnThisMachineChangeItsStatusFile()
		{
			using (var app = new ProgramRun())
			{
				app.AddJob("Shot", Job.Make("Shot", ProgramRun.NewFolder(), 4));
				app.PrintUntil(@"\| Shot \| Pending \|");
				app.Send("select RenderJobsTable 0", "JobContextClick_SkipOnThisMachine:");
				app.PrintUntil(@"\| Shot \| Skipped \|");
				Assert.Contains("\"status\":\"Skipped\"", ProgramRun.ReadShared(StatusFile(app, "Shot")));
				app.Send("JobContextClick_RenderOnThisMachine:");
				app.PrintUntil(@"\| Shot \| Pending \|");
				Assert.Contains("\"status\":\"Pending\"", ProgramRun.ReadShared(StatusFile(app, "Shot")));
			}
		}

		[Fact]
		public void RemovingAJobDeletesItsFilesAndItsRow()
		{
			using (var app = new ProgramRun())
			{
				string output = ProgramRun.NewFolder();
				string file = app.AddJob("Gone", Job.Make("Gone", output, 4));
				app.AddJob("Kept", Job.Make("Kept", output, 4));
				app.PrintUntil(@"\| Kept \| Pending");
				app.Send("select RenderJobsTable 0", "JobContextClick_RemoveFromAllMachines:");
				app.WaitFor(() => !File.Exists(file) && !File.Exists(Path.Combine(output, "Gone.aep")), "the job's files to go");
				// Both prints must lack the removed row.
				Assert.DoesNotContain("| Gone |", app.PrintUntil(@"\| Kept \| Pending").Value + app.Print());
				Assert.True(File.Exists(Path.Combine(output, "Kept.aep")));
			}
		}

		[Fact]
		public void ClearSuccessfulLeavesTheOthersAndClearAllRemovesEveryJob()
		{
			using (var app = new ProgramRun())
			{
				string output = ProgramRun.NewFolder();
				string done = app.AddJob("Done", Job.Make("Done", output, 4));
				string waiting = app.AddJob("Waiting", Job.Make("Waiting", output, 4));
				WriteStatus(app, "Done", "Success", DateTime.Now);
				app.PrintUntil(@"\| Done \| Success");
				app.Send("ClearSuccessfulClick:");
				app.WaitFor(() => !File.Exists(done), "the successful job to go");
				Assert.True(File.Exists(waiting));
				app.Send("ClearAllClick:");
				app.WaitFor(() => !File.Exists(waiting), "every job to go");
			}
		}

		[Fact]
		public void ClearingTempFramesDeletesThemForAllJobsAndForTheSelectedOne()
		{
			using (var app = new ProgramRun())
			{
				string output = ProgramRun.NewFolder();
				app.AddJob("ShotA", Job.Make("ShotA", output, 3, video: true));
				app.AddJob("ShotB", Job.Make("ShotB", output, 3, video: true));
				// Temp frames live in a hidden folder named after the video output.
				string FramesOf(string job) => Path.Combine(output, "." + job + ".mov_BossTMP_");
				foreach (string job in new[] { "ShotA", "ShotB" })
				{
					Directory.CreateDirectory(FramesOf(job));
					// Three 2048-byte frames per job, _BossTMP_00001.png to _BossTMP_00003.png.
					for (int i = 1; i <= 3; i++) File.WriteAllBytes(Path.Combine(FramesOf(job), $"_BossTMP_{i:00000}.png"), new byte[2048]);
				}
				app.PrintUntil(@"\| ShotB \| Pending");
				// Row 0 is ShotA, as the checks below show.
				app.Send("select RenderJobsTable 0", "DeleteTempFramesFromSelectedJobClick:");
				app.PrintUntil("StatusLabel: Deleted 3 frames");
				// Holds whether the folder is gone or only emptied.
				Assert.False(Directory.Exists(FramesOf("ShotA")) && Directory.GetFiles(FramesOf("ShotA")).Length > 0);
				Assert.Equal(3, Directory.GetFiles(FramesOf("ShotB")).Length);
				app.Send("DeleteAllTempFramesClick:");
				// By now only ShotB's 3 frames remain, yet the label names both jobs.
				app.PrintUntil("StatusLabel: Deleted 3 frames from 2 jobs");
				Assert.False(Directory.Exists(FramesOf("ShotB")) && Directory.GetFiles(FramesOf("ShotB")).Length > 0);
			}
		}

		[Fact]
		public void AutomaticCleanupDeletesFinishedJobsByItsPolicy()
		{
			// A cleanup every 2 s keeps the waits short.
			using (var app = new ProgramRun(settings: new { secsBetweenAutoCleanups = 2, cleanupPolicy = 0, autoUpdate = false }))
			{
				string output = ProgramRun.NewFolder();
				string old = app.AddJob("OldDone", Job.Make("OldDone", output, 4));
				string recent = app.AddJob("RecentDone", Job.Make("RecentDone", output, 4));
				string pending = app.AddJob("NotYet", Job.Make("NotYet", output, 4));
				// Finished an hour ago against just now, so the first policy removes only the
				// older one.
				WriteStatus(app, "OldDone", "Success", DateTime.Now.AddHours(-1));
				WriteStatus(app, "RecentDone", "Success", DateTime.Now);
				app.WaitFor(() => !File.Exists(old), "the job finished an hour ago to be cleaned up", 60);
				Assert.True(File.Exists(recent) && File.Exists(pending));
				string failed = app.AddJob("Failed", Job.Make("Failed", output, 4));
				WriteStatus(app, "Failed", "Error", DateTime.Now.AddHours(-1));
				// Under item 2 the recent success goes while the failed job stays, as the waits
				// below check.
				app.Send("show OptionsView", "set Dropdown_TempFilePolicy 2", "Click_OK:");
				app.WaitFor(() => !File.Exists(recent), "the successful job to be cleaned up while the failed one is kept", 60);
				Assert.True(File.Exists(failed));
				app.Send("show OptionsView", "set Dropdown_TempFilePolicy 3", "Click_OK:");
				// Under item 3 the failed job's files are moved to the Finished folders, not
				// deleted.
				app.WaitFor(() => File.Exists(Path.Combine(app.WorkFolder, "Finished After Effects Files", "Failed.aep")), "the failed job to be archived", 60);
				Assert.True(File.Exists(Path.Combine(app.WorkFolder, "Finished Boss Files", "Failed.jboss")));
			}
		}

		[Fact]
		public void TheWorkFolderChangesToAWritableFolderAndAnUnwritableOneIsRefused()
		{
			using (var app = new ProgramRun())
			{
				string folder = ProgramRun.NewFolder();
				// The folder is sent as the next line, as the chooser's answer.
				app.Send("ChangeWorkFolderClick:", folder);
				app.PrintUntil("WorkFolderLabel: " + folder);
				string machineFile = Path.Combine(folder, "Nodes", Environment.MachineName + ".rbn.json");
				// The machine file is written indented, hence the space after the colon.
				app.WaitFor(() => File.Exists(machineFile) && ProgramRun.ReadShared(machineFile).Contains("\"status\": \"paused\""), "this machine in the new work folder");

				string file = Path.Combine(folder, "a file");
				File.WriteAllText(file, "");
				// A folder under a file cannot be made, so the change must be refused.
				app.Send("ChangeWorkFolderClick:", Path.Combine(file, "Work Folder"));
				app.PrintUntil("StatusLabel: Was not able to change the Work Folder: .+");
				// The trailing newline makes sure the label is exactly the old folder.
				Assert.Contains("WorkFolderLabel: " + folder + "\n", app.Print().Replace("\r", ""));
			}
		}

		[Fact]
		public void OptionsAreKeptRestoredToTheirDefaultsAndRestoredFromSaved()
		{
			using (var app = new ProgramRun())
			{
				// Showing OptionsView again prints the values just saved.
				app.Send("show OptionsView", "set Text_AEInstallation /opt/ae", "set Dropdown_TempFilePolicy 5", "Click_OK:", "show OptionsView");
				app.PrintUntil(@"(?s)== OptionsView ==.*Dropdown_TempFilePolicy: item 5.*Text_AEInstallation: /opt/ae");
				app.Send("Click_RestoreDefaults:");
				app.PrintUntil(@"(?s)== OptionsView ==.*Dropdown_TempFilePolicy: item 0.*Text_AEInstallation: \(auto\)");
				// Cancel drops the restored defaults; the checkbox turned off without saving comes
				// back on from the saved options.
				app.Send("Click_Cancel:", "set AEConsoleScrollToBottomCheck off", "RestoreFromSavedClick:");
				app.PrintUntil("AEConsoleScrollToBottomCheck: on");
			}
		}

		[Fact]
		public void FolderDictionaryEntriesAreAddedDeletedExportedAndImported()
		{
			// A dictionary file cut short, as by an interrupted save, is read as an empty dictionary.
			string home = ProgramRun.NewFolder();
			Directory.CreateDirectory(Path.Combine(home, "Render Boss"));
			File.WriteAllText(Path.Combine(home, "Render Boss", "folder.dict"), "{\"/Volumes/Old/\": \"/mnt/");
			using (var app = new ProgramRun(home))
			{
				string export = Path.Combine(ProgramRun.NewFolder(), "paths.rbdict");
				app.Send("show FolderDictionaryView", "set IncomingPathText /Volumes/Projects/", "set LocalPathText /mnt/projects/", "AddUpdateEntryClick:");
				app.PrintUntil(@"\| /Volumes/Projects/ \| /mnt/projects/");
				// An added entry is saved to folder.dict at once.
				Assert.Contains("/mnt/projects/", File.ReadAllText(Path.Combine(app.AppFolder, "folder.dict")));
				app.Send("ExportClick:", export);
				app.WaitFor(() => File.Exists(export), "the export");
				app.Send("DeleteAllClick:");
				app.WaitFor(() => !app.Print().Contains("| /mnt/projects/"), "the entries to go");
				app.Send("ImportClick:", export);
				app.PrintUntil(@"\| /Volumes/Projects/ \| /mnt/projects/");
				app.Send("select EntriesTableView 0", "DeleteSelectedClick:");
				app.WaitFor(() => !app.Print().Contains("/Volumes/Projects/ |"), "the selected entry to go");
			}
		}

		[Fact]
		public void RelinkingPointsTheJobAtTheProjectInTheNewFolder()
		{
			using (var app = new ProgramRun())
			{
				string moved = ProgramRun.NewFolder();
				var job = Job.Make("Moved", ProgramRun.NewFolder(), 4);
				app.AddJob("Moved", job);
				// Moving the project away gives the job an error until it is relinked.
				File.Move(job.aepFilepath, Path.Combine(moved, "Moved.aep"));
				app.PrintUntil(@"\| Moved \| Errors - No AE file found");
				app.Send("select RenderJobsTable 0", "show RelinkAEPView", "set NewPathText " + moved, "ChangeClick:");
				app.PrintUntil(@"\| Moved \| Pending");
			}
		}

		[Fact]
		public void TheJobInfoViewShowsTheSelectedJob()
		{
			using (var app = new ProgramRun())
			{
				app.AddJob("Info Shot", Job.Make("Info Shot", ProgramRun.NewFolder(), 12));
				app.PrintUntil(@"\| Info Shot \| Pending");
				app.Send("select RenderJobsTable 0", "show JobInfoView");
				string html = app.PrintUntil("(?s)HtmlView:.*<h3>Info Shot</h3>.*").Value;
				Assert.Contains("Frames to render: 12", html);
				Assert.Contains("First Added", html);
			}
		}

		[Fact]
		public void AutoStartIsRefusedWithoutALicenceAndSaysWhy()
		{
			using (var app = new ProgramRun())
			{
				app.Send("PlayButtonClick:");
				app.PrintUntil("StatusLabel: Can't Turn On: .+");
				Assert.Contains("AutoStartCheckbox: off", app.Print());
				Assert.DoesNotContain("\"status\":\"ready\"", File.ReadAllText(Path.Combine(app.Nodes, Environment.MachineName + ".rbn.json")));
			}
		}
	}
}
