using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// Commands and notifications between two machines that share a work folder: this one, and "node2" in a
	/// host and network namespace of its own.
	/// </summary>
	public class RemoteActionsTests
	{
		sealed class TwoMachines : IDisposable
		{
			/// <summary>
			/// Both machines share this work folder and this After Effects copy.
			/// </summary>
			public readonly string WorkFolder = ProgramRun.NewFolder(), AE = ProgramRun.NewAE();
			public readonly ProgramRun Here, Node2;

			public TwoMachines()
			{
				var settings = new { workfolder = WorkFolder, autoUpdate = false, aeInstallationPath = AE };
				Here = new ProgramRun(settings: settings, workFolder: WorkFolder);
				// Its own host name gives node2 a machine file and status files of its own.
				Node2 = new ProgramRun(settings: settings, workFolder: WorkFolder, hostname: "node2");
			}

			public void Dispose()
			{
				Here.Dispose();
				Node2.Dispose();
			}
		}

		static void AddJob(TwoMachines machines, string name, int frames = 4, string source = null)
		{
			var job = Job.Make(name, ProgramRun.NewFolder(), frames, aeExe: Path.Combine(machines.AE, "aerender"));
			if (source != null) job.sourceMachine = source;
			machines.Here.AddJob(name, job);
			// Both machines must list the job before a test acts on it.
			machines.Here.PrintUntil($@"\| {name} \| Pending");
			machines.Node2.PrintUntil($@"\| {name} \| Pending");
		}

		[Fact]
		public void SkippingAJobOnAllMachinesSkipsItOnTheOther()
		{
			using (var machines = new TwoMachines())
			{
				AddJob(machines, "Everywhere");
				machines.Here.Send("select RenderJobsTable 0", "JobContextClick_SkipOnAllMachines:");
				machines.Node2.PrintUntil(@"\| Everywhere \| Skipped");
				// The status is kept per machine in the shared Render Items folder.
				Assert.Contains("\"status\":\"Skipped\"", ProgramRun.ReadShared(Path.Combine(machines.Here.RenderItems, "Everywhere.node2.machinestatus")));
			}
		}

		[Fact]
		public void StoppingTheQueueStopsTheOthersRender()
		{
			using (var machines = new TwoMachines())
			{
				// 400 frames keep the render going until it is stopped.
				AddJob(machines, "Long", 400);
				// Goes past node2's licence gate, which would keep it from rendering.
				machines.Node2.Send("checkWorkFolderForNextRender");
				machines.Node2.PrintUntil(@"\| Long \| Rendering", 60);
				machines.Here.SelectMachine("node2");
				machines.Here.Send("StopQueueForceStopClick:");
				// Any of these ends shows the render was stopped.
				machines.Node2.PrintUntil(@"\| Long \| (Stopped|Skipped|Error)", 60);
				Assert.Contains("'stop queue now'", machines.Node2.Log);
			}
		}

		[Fact]
		public void AutoStartIsTurnedOffOnTheOtherAndTurningItOnMeetsItsLicenceGate()
		{
			using (var machines = new TwoMachines())
			{
				machines.Here.SelectMachine("node2");
				machines.Here.Send("ToggleAutoStartOnClick:");
				// node2 turns Auto-Start on only through its licence gate, which refuses it.
				machines.Node2.PrintUntil("StatusLabel: Can't Turn On: .+");
				machines.Here.Send("ToggleAutoStartOffClick:");
				machines.Node2.WaitFor(() => machines.Node2.Log.Contains("'turn off'"), "the other to turn Auto-Start off");
				Assert.Contains("AutoStartCheckbox: off", machines.Node2.Print());
			}
		}

		[Fact]
		public void TheOtherCopiesItsLogToTheWorkFolder()
		{
			using (var machines = new TwoMachines())
			{
				machines.Here.SelectMachine("node2");
				machines.Here.Send("SendCopyLogToWorkFolderClick:");
				string copy = Path.Combine(machines.WorkFolder, "Log node2.txt");
				machines.Here.WaitFor(() => File.Exists(copy), "node2's log in the work folder");
				Assert.Contains("[RenderBoss] --- Machine: node2", File.ReadAllText(copy));
				// Only the selected machine copies its log.
				Assert.False(File.Exists(Path.Combine(machines.WorkFolder, "Log " + Environment.MachineName + ".txt")));
			}
		}

		[Fact]
		public void TheOthersVideoPolicyIsSet()
		{
			using (var machines = new TwoMachines())
			{
				machines.Here.SelectMachine("node2");
				machines.Here.Send("ProcessVideoClick_Never:");
				machines.Here.PrintUntil(@"\| node2 \|.*\| Never \|");
				Assert.Contains("\"videoPolicy\": 2", ProgramRun.ReadShared(Path.Combine(machines.WorkFolder, "Nodes", "node2.rbn.json")));
			}
		}

		[Fact]
		public void TheMachineThatRendersAJobNotifiesTheMachineThatSentIt()
		{
			using (var machines = new TwoMachines())
			{
				// Names this machine as the sender, so node2 notifies it.
				AddJob(machines, "Sent", 3, Environment.MachineName);
				machines.Node2.Send("checkWorkFolderForNextRender");
				machines.Here.WaitFor(() => Regex.IsMatch(machines.Here.Output, @"\[notification\] .*Sent"), "the notification", 60);
				machines.Here.WaitFor(() => machines.Here.Output.Contains("[play] ") && machines.Here.Output.Contains("Render Finished.wav"), "its sound");
				// The machine that rendered shows no notification itself.
				Assert.DoesNotContain("[notification]", machines.Node2.Output);
			}
		}

		[Fact]
		public void RemovingAJobFromAllMachinesRemovesItOnTheOther()
		{
			using (var machines = new TwoMachines())
			{
				AddJob(machines, "Removed");
				machines.Here.Send("select RenderJobsTable 0", "JobContextClick_RemoveFromAllMachines:");
				machines.Node2.WaitFor(() => !machines.Node2.Print().Contains("| Removed |"), "the job to leave the other's table");
				Assert.Contains("'remove job:Removed'", machines.Node2.Log);
			}
		}
	}
}
