using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// The jobs that call the maker's web functions, here the functions host stand-in on 127.0.0.1:7071,
	/// which the program calls when its setting useLocalHost is on. The tests of this class run one at a time,
	/// since they share that port.
	/// </summary>
	public class WebFunctionsTests : IDisposable
	{
		/// <summary>
		/// Every test instance gets its own versions file, upload folder and temp folder.
		/// </summary>
		readonly string versions = Path.Combine(ProgramRun.NewFolder(), "versions.json"), uploads = ProgramRun.NewFolder(), updates = ProgramRun.NewFolder();
		Process server;

		void StartServer(string offeredVersion)
		{
			File.WriteAllText(versions, JsonConvert.SerializeObject(new { version = offeredVersion, changelog = "Faster frames" }));
			var start = new ProcessStartInfo("node", $"\"{Path.Combine(ProgramRun.StandInAE, "../FunctionsHost/server.js")}\" --versions \"{versions}\" --storage \"{uploads}\"")
				{ UseShellExecute = false, RedirectStandardOutput = true };
			server = Process.Start(start);
			// ReadLine blocks until the host prints its first line, so requests wait until it is
			// up.
			Assert.StartsWith("Functions host stand-in on", server.StandardOutput.ReadLine());
		}

		ProgramRun Start()
		{
			// temp points at updates, so downloads land in "Render Boss Updates" under it.
			return new ProgramRun(settings: new { useLocalHost = true, autoUpdate = false }, temp: updates);
		}

		public void Dispose()
		{
			// xUnit disposes the instance after each test. server stays null in tests that never
			// start it.
			if (server != null && !server.HasExited) server.Kill();
		}

		[Fact]
		public void ANewerVersionIsDownloadedIntoTheUpdatesFolderAndOfferedForInstalling()
		{
			StartServer("1.2.1.0");
			using (var app = Start())
			{
				app.Send("CheckForUpdatesClick:");
				app.WaitFor(() => app.Output.Contains("New version available!"), "the offer to install");
				Assert.Contains("New Available:1.2.1.0", app.Output);
				Assert.Equal("Render Boss 1.2.1.0 installer (stand-in)\n", File.ReadAllText(Path.Combine(updates, "Render Boss Updates", "renderboss.dmg")));
				app.WaitFor(() => app.Output.Contains("[open] " + Path.Combine(updates, "Render Boss Updates", "renderboss.dmg")), "the installer to open");
			}
		}

		[Fact]
		public void TheSameVersionIsTheLatestAndAStoppedServerShowsTheError()
		{
			StartServer("1.2.0.85x");
			using (var app = Start())
			{
				app.Send("show AboutView", "CheckForUpdatesClick:");
				app.WaitFor(() => app.Output.Contains("You already have the latest version available."), "the answer");
				server.Kill();
				// Waiting for the exit makes sure the next check finds no server.
				server.WaitForExit();
				app.Send("CheckForUpdatesClick:");
				app.WaitFor(() => app.Output.Contains("No response from server."), "the error");
				// A failed check must not create the updates folder.
				Assert.False(Directory.Exists(Path.Combine(updates, "Render Boss Updates")));
			}
		}

		[Fact]
		public void ASupportRequestArrivesWithTheLogs()
		{
			StartServer("1.2.0.85x");
			using (var app = Start())
			{
				app.Send("show SupportRequestView", "set NameText Jane Doe", "set EmailText jane@example.com", "set SubjectText Stops at frame 12",
					"set DescriptionText The render stops at frame 12 every time.", "SendRequestClick:");
				// Each upload lands in a folder of its own, so the search covers subfolders.
				app.WaitFor(() => Directory.GetFiles(uploads, "*logs.zip", SearchOption.AllDirectories).Any(), "the upload", 40);
				string blob = Directory.GetDirectories(uploads).Single();
				string request = File.ReadAllText(Path.Combine(blob, $"request {Environment.MachineName}.json"));
				Assert.Contains("The render stops at frame 12 every time.", request);
				Assert.Contains("jane@example.com", request);
				using (var zip = ZipFile.OpenRead(Path.Combine(blob, Environment.MachineName + " logs.zip"))) Assert.Contains(zip.Entries, e => e.Name == "Log.txt");
				app.WaitFor(() => app.Log.Contains("Support upload of"), "the program's record of it");
			}
		}

		[Fact]
		public void TheSupportFormRefusesAShortNameAndABadEmail()
		{
			// No server is started: all three refusals come from the form's own checks, in the
			// order name, email, description.
			using (var app = Start())
			{
				app.Send("show SupportRequestView", "set NameText Jo", "set EmailText jane@example.com", "set DescriptionText The render stops at frame 12.", "SendRequestClick:");
				app.PrintUntil("StatusLabel: Please enter your name.");
				app.Send("set NameText Jane Doe", "set EmailText jane@", "SendRequestClick:");
				app.PrintUntil("StatusLabel: Please enter a valid email address.");
				app.Send("set EmailText jane@example.com", "set DescriptionText short", "SendRequestClick:");
				app.PrintUntil("StatusLabel: Please describe the issue in a few more words.");
			}
		}

		[Fact]
		public void AMadeUpKeyIsRefusedAndClearingTheLicenceLeavesThisMachineUnlicensed()
		{
			StartServer("1.2.0.85x");
			using (var app = Start())
			{
				app.Send("show LicenseView", "set NameText Jane Doe", "set EmailText jane@example.com", "set KeyText ABCD-EFGH-IJKL-MNOP-QRST-UVWX", "SubmitClick:");
				app.PrintUntil("StatusLabel: Key validation failed.", 90);
				app.Send("close");
				// A refused key leaves Auto-Start off.
				Assert.Contains("AutoStartCheckbox: off", app.Print());
				// Lets the status write that follows a refused key land first.
				System.Threading.Thread.Sleep(3000);
				app.Send("show LicenseView", "ClearClick:");
				string machineFile = Path.Combine(app.Nodes, Environment.MachineName + ".rbn.json");
				app.WaitFor(() => ProgramRun.ReadShared(machineFile).Contains("\"status\": \"unlicensed\""), "this machine unlicensed");
			}
		}

		[Fact]
		public void ALicenceWithEmptyFieldsIsRefusedWithItsReason()
		{
			string reason = null;
			// The callback keeps the reason text so the test can compare it.
			Func<License, string, string> refresh = (license, text) => { reason = text; return null; };
			// The name and the key are both empty, and the reason names both fields.
			Assert.False(new License("", "jane@example.com", "", false).validateKey(refresh));
			Assert.Equal("'Name' and 'Key' fields cannot be empty.", reason);
		}
	}
}
