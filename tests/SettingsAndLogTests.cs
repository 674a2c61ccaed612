using System;
using System.IO;
using System.Text;
using QuaviBex;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// The options saved to info.jat and read back, the legacy config.dat, and the log file.
	/// </summary>
	public class SettingsAndLogTests
	{
		[Fact]
		public void OptionsAreSavedEncryptedAndReadBackAtTheNextStart()
		{
			string home = ProgramRun.NewFolder();
			// Both runs share one home, so the second run reads the info.jat the first one saved.
			using (var app = new ProgramRun(home))
			{
				app.Send("set AEConsoleScrollToBottomCheck off", "SaveOptionsClick:");
				app.WaitFor(() => File.Exists(Path.Combine(app.AppFolder, "info.jat")), "info.jat");
			}
			string saved = File.ReadAllText(Path.Combine(home, "Render Boss", "info.jat"));
			// The saved file is encrypted, so the setting's name does not appear in plain text.
			Assert.DoesNotContain("scrollToBottom", saved);
			using (var app = new ProgramRun(home))
			{
				Assert.Contains("AEConsoleScrollToBottomCheck: off", app.Print());
				Assert.Contains("Encoding: Current", app.Log);
			}
		}

		[Fact]
		public void TheLegacyConfigDatIsReadWhenNoInfoJatExists()
		{
			string home = ProgramRun.NewFolder();
			// The trailing '/' lets the label be compared with the folder exactly as it was
			// written.
			string folder = ProgramRun.NewFolder() + "/";
			Directory.CreateDirectory(Path.Combine(home, "Render Boss"));
			// Entries are KEY>value pairs separated by ';'.
			File.WriteAllText(Path.Combine(home, "Render Boss", "config.dat"), $"FOLDER>{folder};SCROLLTOBOTTOM>False");
			using (var app = new ProgramRun(home, workFolder: folder))
			{
				string window = app.Print();
				Assert.Contains("WorkFolderLabel: " + folder, window);
				Assert.Contains("AEConsoleScrollToBottomCheck: off", window);
			}
		}

		[Fact]
		public void TheLogIsWrittenToOneFileInTheAppFolder()
		{
			using (var app = new ProgramRun())
			{
				Assert.Contains("Render Boss 1.2.0.85x started", app.Log);
			}
		}

		[Fact]
		public void AnInstallWhoseAppInfoNamesNoReleaseTrackStarts()
		{
			string program = ProgramRun.NewFolder();
			// The copy lets app.info be rewritten without touching the shared program folder.
			foreach (string file in Directory.GetFiles(ProgramRun.Folder))
				File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
			// app.info names no release track, so the log shows an empty track.
			File.WriteAllText(Path.Combine(program, "app.info"), "AppName;Render Boss\nAppVersion;1.2.0.85x\n");
			using (var app = new ProgramRun(program: program))
			{
				Assert.Contains("Track:  (", app.Log);
			}
			// The program has exited by now because its run was disposed, so the copy can be
			// deleted.
			Directory.Delete(program, true);
		}

		[Fact]
		public void AutoDecodeTextReadsEachEncodingAndFallsBackToTheRawText()
		{
			string json = "{\"playSounds\":false}";
			// This one input is v2-encrypted; the next is plain base64, then three dot-separated
			// segments, then raw JSON returned as it is.
			Assert.Equal(json, Settings.AutoDecodeText(Encryption.Encrypt_v2(json)));
			Assert.Equal(json, Settings.AutoDecodeText(Convert.ToBase64String(Encoding.UTF8.GetBytes(json))));
			// The segment is base64 with its '=' padding trimmed. Its payload field is base64 in
			// turn.
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("FOLDER>/x/")) + "\"}")).TrimEnd('=');
			Assert.Equal("FOLDER>/x/", Settings.AutoDecodeText("eyJhbGciOiJIUzI1NiJ9." + payload + ".sig"));
			Assert.Equal(json, Settings.AutoDecodeText(json));
		}
	}
}
