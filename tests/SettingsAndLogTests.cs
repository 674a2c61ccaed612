using System;
using System.IO;
using System.Text;
using QuaviBex;
using Xunit;

namespace RenderBoss.Tests
{
	/// <summary>
	/// The options saved to info.jat and read back, the legacy config.dat, the log file, and the readable
	/// sizes and durations that the tables show.
	/// </summary>
	public class SettingsAndLogTests
	{
		[Fact]
		public void OptionsAreSavedEncryptedAndReadBackAtTheNextStart()
		{
			string home = ProgramRun.NewFolder();
			using (var app = new ProgramRun(home))
			{
				app.Send("set AEConsoleScrollToBottomCheck off", "SaveOptionsClick:");
				app.WaitFor(() => File.Exists(Path.Combine(app.AppFolder, "info.jat")), "info.jat");
			}
			string saved = File.ReadAllText(Path.Combine(home, "Render Boss", "info.jat"));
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
			string folder = ProgramRun.NewFolder() + "/";
			Directory.CreateDirectory(Path.Combine(home, "Render Boss"));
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
		public void AutoDecodeTextReadsEachEncodingAndFallsBackToTheRawText()
		{
			string json = "{\"playSounds\":false}";
			Assert.Equal(json, Settings.AutoDecodeText(Encryption.Encrypt_v2(json)));
			Assert.Equal(json, Settings.AutoDecodeText(Convert.ToBase64String(Encoding.UTF8.GetBytes(json))));
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("FOLDER>/x/")) + "\"}")).TrimEnd('=');
			Assert.Equal("FOLDER>/x/", Settings.AutoDecodeText("eyJhbGciOiJIUzI1NiJ9." + payload + ".sig"));
			Assert.Equal(json, Settings.AutoDecodeText(json));
			Assert.Throws<System.Security.Cryptography.CryptographicException>(() => Encryption.Decrypt_v2(Convert.ToBase64String(new byte[48])));
		}

		[Fact]
		public void SizesAndDurationsReadAsTheTablesShowThem()
		{
			Assert.Equal("23 GB", (23L * 1024 * 1024 * 1024).BytesToHumanReadable(0));
			Assert.Equal("1.5 KB", Tools.BytesToHumanReadable(1536, 1));
			Assert.Equal("512 B", Tools.BytesToHumanReadable(512, 0));
			Assert.Equal("1d 2h 3m 4s", DateTimeTools.SecondsToHumanReadable(93784));
			Assert.Equal("1d 2h", DateTimeTools.SecondsToHumanReadable(93784, 2));
			Assert.Equal("3s", DateTimeTools.SecondsToHumanReadable(3));
			Assert.Equal("26:03:04", DateTimeTools.GetStringFromSeconds(93784));
			Assert.Equal("250ms", DateTimeTools.MillisToHumanReadable(250));
		}
	}
}
