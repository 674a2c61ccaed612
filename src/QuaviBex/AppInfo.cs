using QuaviBex.Web;
using Newtonsoft.Json;
using RenderBoss;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static QuaviBex.WebTools;

namespace QuaviBex
{
	/// <summary>
	/// Install record backed by two text files in one folder: "app.info" holds "Key;Value" lines,
	/// "app.files" holds one "Name;Hash" line per file.
	/// </summary>
	public class AppInfo
	{

		//AUX
		public string Name;
		public string Version;
		public string ReleaseTrack;
		public string InstallSourceLocation;

		//Other
		public string MainExe;
		public string InstallationDir;
		public string BinFilesHash;
		public long BinTotalSize;

		//Lists
		public string location;
		public bool isClickOnce;
		public bool parsed = false;
		public float MinHoursBetweenUpdates = 24;
		public bool isFirstRun = true;
		public bool webInstallation;

		public AppFile[] files;
		public List<string> CustomLines = new List<string>();
		public DateTime InstallDate = DateTime.MinValue;
		public DateTime FirstRun = DateTime.MinValue;

		public AppInfo(string name, string version, string location)
		{
			this.Name = name;
			this.Version = version;
			this.location = location;

			// Defaults the install folder to a subfolder named after the app inside the app
			// folder.
			InstallationDir = IO.GetFileInAppFolder(name + "\\");
		}

		public AppInfo() { }

		public AppInfo(string location)
		{
			Load(location);
		}

		public AppInfo(string location, bool clickOnceDefault)
		{
			this.isClickOnce = clickOnceDefault;
			Load(location);
		}

		private void setDirectory(string newDir)
		{
			this.location = newDir;
		}

		public bool isLocationWeb()
		{
			// Any location starting with "http", in any case, counts as a server location and is
			// never written to.
			return location.Trim().ToLower().StartsWith("http");
		}

		/// <summary>
		/// A null directory means the folder in location; app.info is written before app.files.
		/// </summary>
		public void Save(string directory)
		{
			if (isLocationWeb()) return; //Can't save to a server
			FileInfo infoFile, filesFile;

			//Save to directory Specified or to app location
			if (directory == null)
			{
				DirectoryInfo dir = new DirectoryInfo(location);
				infoFile = new FileInfo(IO.FileInFolder(dir.FullName, "app.info"));
				filesFile = new FileInfo(IO.FileInFolder(dir.FullName, "app.files"));
			}
			else
			{
				infoFile = new FileInfo(IO.FileInFolder(directory, "app.info"));
				filesFile = new FileInfo(IO.FileInFolder(directory, "app.files"));
			}

			//Save Info and Files
			SaveInfo(infoFile.FullName);
			if (this.files != null) SaveFiles(filesFile.FullName);			
		}

		private void SaveInfo(string file)
		{
			// Keys written here must match the keys read in LoadFromLines, or the value is lost on
			// the next load.
			List<string> lines = new List<string>();
			lines.AddRange(new string[]
			{
					"AppName;" + this.Name,
					"AppVersion;" + this.Version,
					string.Format("ClickOnce;{0}", this.isClickOnce),
					string.Format("WebInstall;{0}", this.webInstallation),
			});
			// Size and Files are written only when a file list exists; LoadFromLines never reads
			// them back.
			if (this.files != null)
			{
				lines.AddRange(new string[]
				{
						string.Format("Size;{0}", this.BinTotalSize),
						string.Format("Files;{0}", this.files.Length),
				});
			}
			if (this.BinFilesHash != null)
			{
				lines.Add("Hash;" + this.BinFilesHash);
			}
			if (this.ReleaseTrack != null)
			{
				lines.Add("ReleaseTrack;" + this.ReleaseTrack);
			}
			if (this.InstallSourceLocation != null)
			{
				lines.Add("InstallSource;" + this.InstallSourceLocation);
			}
			if (this.MainExe != null)
			{
				lines.Add("MainExe;" + this.MainExe);
			}
			if (this.InstallDate != DateTime.MinValue)
			{
				// InstallDate and FirstRun are written only when set, since DateTime.MinValue is
				// used to mean "never set".
				lines.Add("InstallDate;" + DateTimeTools.ZuluTime(this.InstallDate));
			}
			if (this.FirstRun != DateTime.MinValue)
			{
				lines.Add("FirstRun;" + DateTimeTools.ZuluTime(this.FirstRun));
			}
			// Custom lines go last, unchanged; LoadFromLines ignores any key it does not know.
			lines.AddRange(this.CustomLines);
			System.IO.File.WriteAllLines(file, lines.ToArray());
		}

		private void SaveFiles(string file)
		{
			System.IO.File.WriteAllLines(file, AppFile.ConvertToSaveLines(this.files));


		}


		public void Load(string location)
		{

			this.location = location;

			// Same "http" test as isLocationWeb; a web location never loads a file list.
			if (location.Trim().ToLower().StartsWith("http")) //Load from website
			{
				// Any http location containing "azurewebsites" goes to the JSON update service;
				// other http locations expect a plain app.info text file.
				if (location.Contains("azurewebsites"))
				{
					LoadFromWebUsingUpdateHandler(location);
				}
				else
				{
					//Deprecated -- Load from a web url
					LoadFromWeb(location);
				}
			}
			else
			{
				//Load from a Folder
				LoadFromDir(new DirectoryInfo(location));
			}
		}

		public static string GetAzureUrl()
		{
			string url = "https://updatehandler.azurewebsites.example/api/UpdateChecker?code=YOUR_FUNCTION_KEY";
			if (RenderBoss.RenderBoss.Settings?.useLocalHost == true) url = "http://localhost:7071/api/UpdateChecker?";
			// Non-Windows clients add "&mac=true" so the service can answer with the matching
			// build.
			if(!Tools.IsOSWindows()) url += "&mac=true";
			return url;
		}

		public static string GetWebUrl_DEPRECATED()
		{
			return "http://downloads.example/software/downloads/renderboss/bin/app.info";
		}

		/// <summary>
		/// Uses the Update Handler in Azure to check for the latest version
		/// </summary>
		/// <param name="url">Location of software to check</param>
		public void LoadFromWebUsingUpdateHandler(string url = null)
		{
			if(url == null)
			{
				url = GetAzureUrl();
			}

			// On any failure the error is logged and Version keeps its previous value, so callers
			// cannot tell a failed check from an unchanged version.
			try
			{
				var result = JsonConvert.DeserializeObject<UpdateResult>(WebTools.Get(url));
				this.Version = result.version.version;
			}
			catch(Exception ex)
			{
				Logger.LogError(ex,"Checking for latest version in server", true);
			}


		}

		/// <summary>
		/// Deprecated.
		/// Uses a text file ending in app.info
		/// </summary>
		/// <param name="url">Location of software to check</param>
		public void LoadFromWeb(string url = null)
		{
			if (url == null)
			{
				url = GetWebUrl_DEPRECATED();
			}
			// A folder url gets "app.info" appended, e.g. ".../bin" becomes ".../bin/app.info".
			if(!url.ToLower().EndsWith("app.info"))
			{
				url = IO.NormalizeDir(url, '/') + "app.info";
			}
			// location becomes the folder url, so later file paths resolve next to app.info.
			this.location = url.Replace("app.info", "");


			// Splitting on both '\r' and '\n' leaves an empty entry between each CRLF pair; the
			// loop below drops those.
			List<string> lines = WebTools.Get(url).Split('\n', '\r').ToList();
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].Length == 0)
				{
					lines.RemoveAt(i);
					// Step back so the entry shifted into index i is checked as well.
					i--;
				}
			}
			LoadFromLines(lines.ToArray());
		}

		private void LoadFromDir(DirectoryInfo dir)
		{

			// A "bin" subfolder, if present, becomes the install source and is the fallback place
			// to look for both files.
			string locationBin = IO.FileInFolder(dir.FullName, "bin\\");
			if (Directory.Exists(locationBin))
			{
				this.InstallSourceLocation = locationBin;
			}

			FileInfo file = new FileInfo(IO.FileInFolder(dir.FullName, "app.info"));
			FileInfo files = new FileInfo(IO.FileInFolder(dir.FullName, "app.files"));

			if (!file.Exists)
			{
				file = new FileInfo(IO.FileInFolder(locationBin, "app.info"));
			}
			if (!files.Exists)
			{
				files = new FileInfo(IO.FileInFolder(locationBin, "app.files"));
			}

			// Set before parsing; a stored FirstRun line overwrites it and clears isFirstRun.
			FirstRun = DateTime.Now;


			if (files.Exists)
			{
				try
				{
					string[] lines = System.IO.File.ReadAllLines(files.FullName);
					// File paths resolve against dir, not the bin fallback, even when app.files
					// was found in bin.
					this.files = AppFile.ConvertArrayFromString(lines, dir.FullName);

				}
				catch (Exception ex)
				{
				}
			}

			// With no app.info, parsed stays false and the first-run stamp is never written.
			if (!file.Exists) return;



			string[] infoLines = System.IO.File.ReadAllLines(file.FullName);
			LoadFromLines(infoLines);
			// Only when app.info had no FirstRun line, so the first-run time is written once and
			// kept on later loads.
			if (isFirstRun)
			{
				try
				{
					SaveInfo(file.FullName); //Save a first run history to it.
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Parses the lines of an installation info file.
		/// </summary>
		/// <param name="lines">Lines from an Installation file</param>
		public void LoadFromLines(string[] lines)
		{
			foreach (string line in lines)
			{
				string[] splits = line.Split(';');
				// Lines without a ';' are skipped; only the text up to a second ';' is taken as
				// the value.
				if (splits.Length > 1)
				{
					// A bad value, such as an unparsable bool or date, skips only that line.
					try
					{
						switch (splits[0])
						{
							case "AppName":
								this.Name = splits[1];
								break;
							case "AppVersion":
								this.Version = splits[1];
								break;
							case "InstallSource":
								this.InstallSourceLocation = splits[1];
								break;
							case "MainExe":
								this.MainExe = splits[1];
								break;
							case "ClickOnce":
								isClickOnce = bool.Parse(splits[1]);
								break;
							case "FirstRun":
								FirstRun = DateTime.Parse(splits[1]);
								isFirstRun = false;
								break;
							case "InstallDate":
								InstallDate = DateTime.Parse(splits[1]);
								break;
							case "ReleaseTrack":
								ReleaseTrack = splits[1];
								break;
							case "Hash":
								BinFilesHash = splits[1];
								break;
						}
					}
					catch (Exception ex)
					{
					}
				}
			}
			// Set even when no line matched, so it records that parsing ran, not that the data was
			// valid.
			parsed = true;
		}
	}

	/// <summary>
	/// One installed file; Location is the folder and Name is the path relative to it.
	/// </summary>
	public class AppFile
	{
		public string Name;
		public string Location;
		public string Hash;

		public AppFile(string file, string hash, string location)
		{
			this.Location = location;
			this.Name = file;
			this.Hash = hash;
		}

		public AppFile(string file, string location)
		{
			this.Location = location;
			this.Name = file;
			// With no stored hash, the file on disk is hashed now, so it must exist.
			this.Hash = IO.GetFileChecksum(IO.FileInFolder(location, file), 2);
		}

		public string FullName()
		{
			return IO.FileInFolder(Location, Name);
		}

		public static string[] GetFileNameList(AppFile[] files)
		{
			if (files == null) return null;
			string[] names = new string[files.Length];
			for (int i = 0; i < files.Length; i++)
			{
				names[i] = files[i].Name;
			}
			return names;
		}

		public static AppFile[] ChangeFolder(AppFile[] files, string folder)
		{
			if (files == null) return null;
			for (int i = 0; i < files.Length; i++)
			{
				// Changes the given objects in place and returns the same array.
				files[i].Location = folder;
			}
			return files;
		}

		public static AppFile[] ConvertArrayFromString(string[] files, string folder)
		{
			if (files == null) return null;
			AppFile[] newFiles = new AppFile[files.Length];
			for (int i = 0; i < files.Length; i++)
			{

				string[] splits = files[i].Split(';');
				if (splits.Length > 1)
				{
					newFiles[i] = new AppFile(splits[0], splits[1], folder);
				}
				else
				{
					// A line without ';' is treated as a bare name and hashed from disk.
					newFiles[i] = new AppFile(files[i], folder);
				}
			}
			return newFiles;
		}

		public static string[] ConvertToSaveLines(AppFile[] files)
		{
			// A null list gives null; Save writes no app.files without a file list.
			if (files == null) return null;
			string[] stringFiles= new string[files.Length];
			for (int i = 0; i < files.Length; i++)
			{
				stringFiles[i] = files[i].Name + ";" + files[i].Hash;
			}
			return stringFiles;
		}
	}

}
