/*
 * Checks a server for a newer version, downloads its installer and offers to run it. checkUpdates
 * blocks overlapping checks through a static flag and calls checkKPUpdates, which posts license
 * details, release track, version and machine name through checkKPUpdatesAzure and reads back an
 * UpdateResult. An allowed update is downloaded into a temp folder; a user-requested check asks on
 * the main thread, while a silent one queues an action that runs at exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using AppKit;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss.Renders;

namespace RenderBoss {
	class VersionData {
		public string version, changelog, customKey;
		public string[] tracks, usersAllowed, usersNotAllowed;
		public bool forceDownVersion, isCustomVersion;
		public int percentageAllowed = 100;
		public List<Url> urls;
		internal string getUrl(string urlName){
			// Returns the first url whose name matches case-insensitively, or null when there is
			// no list or no match.
			if(urls == null) return null; foreach (Url u in urls){ if (u.name.Equals(urlName, StringComparison.OrdinalIgnoreCase)) return u.url; } return null;
		}
	}
		class UpdateRequest{
		public string name, email, key, track, urlName, currentVersion, machineName;
		public bool isMac, isCustomVersion, fromArchive;
	}
	class UpdateResult {
		public bool allowed = false;
		public string reason = "";
		public VersionData version = null;
	}


	public class BossUpdater : SelfLogging {
		QuaviBex.AppInfo Info {get {return RenderBoss.Info;}}
		/// <summary>
		/// Static, so shared by every BossUpdater; checkingForUpdates makes a second call return
		/// null while a check is in progress.
		/// </summary>
		static bool forceCheckUpdate = false, checkingForUpdates = false;
		static DateTime lastCheckedForUpdate = DateTime.Now, lastUserInteraction = DateTime.Now; 
		public BossUpdater(){}

		public string checkUpdates(bool requestedByUser = false, bool restart = false, bool customVersion = false, bool forceCheck = false) {
		if (checkingForUpdates) return null;


		if (forceCheck) forceCheckUpdate = true;

		double hours = (DateTime.Now - Info.InstallDate).TotalHours;
		Log($"Checking updates. Requested by User: {requestedByUser} | Restart:{restart} | ClickOnce:{Info.isClickOnce} | Already Checking for Updates:{checkingForUpdates} | Hours since last update: {hours} | Min between updates: {Info.MinHoursBetweenUpdates} | Minutes Since Last User Interaction: {(DateTime.Now - lastUserInteraction).TotalMinutes}");

		checkingForUpdates = true;

		string result = checkKPUpdates(requestedByUser, restart, customVersion);
		checkingForUpdates = false;
		lastCheckedForUpdate = DateTime.Now;
		return result;
		}
		System.IO.DirectoryInfo GetUpdateDir(){
		return new System.IO.DirectoryInfo(IO.FileInFolder(System.IO.Path.GetTempPath(), "Render Boss Updates\\"));
		}

		internal UpdateResult checkKPUpdatesAzure(bool isCustomVersion = false, string releaseTrack = null) {
		string url = AppInfo.GetAzureUrl();
		License license = RenderBoss.Licensing.getActiveLicense();
		if (releaseTrack == null) releaseTrack = RenderBoss.Settings.releaseTrack;
		// The track falls back to the settings value, then to stable.
		if (releaseTrack == null) releaseTrack = "stable";

		UpdateRequest request = new UpdateRequest() {
			email = license?.email,
			track = releaseTrack,
			currentVersion = RenderBoss.Info.Version,
			isCustomVersion = isCustomVersion,
			key = license?.key,
			machineName = System.Environment.MachineName
		};

		string json = JsonConvert.SerializeObject(request);
		string s = WebTools.Post(url, json, 20000, false);
		// An empty reply, a reply starting with "::" and an unparsable reply all become refusals;
		// the parse failure's reason starts with EXCEPTION, which the refusal dialog replaces with
		// a generic no-update message.
		if (string.IsNullOrWhiteSpace(s)) { return new UpdateResult() {allowed = false, reason = "No response from server. You can try the Downloads link from the Help menu."}; }
		if (s.StartsWith("::")) { return new UpdateResult() {allowed = false, reason = s.Replace(":::", "").Trim()}; }
		try {
			return JsonConvert.DeserializeObject<UpdateResult>(s);
		} catch (Exception ex) { return new UpdateResult() {allowed = false, reason = "EXCEPTION " + ex.GetType() + ": Couldn't parse response: " + ex.Message}; }
		}

		/// <summary>
		/// Returns a deferred action: with no question it opens the file, with a question it opens
		/// it on Yes, and on No it deletes the file when deleteFileIfNotRun is set; the action
		/// always returns null.
		/// </summary>
		Func<string> GetRunUpdateFunction(string fileToUse, string messageToAsk = null, bool deleteFileIfNotRun = false){
		Func<string> runUpdateFunction = () => {
			if ((messageToAsk != null && MessageBox.Show(messageToAsk, Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Information) == MessageBox.Result.Yes) || messageToAsk == null){
				MacTools.OpenFile(fileToUse);
			} else if (deleteFileIfNotRun){
				IO.TryDeleteFile(fileToUse);
			}
			return null;
		};
		return runUpdateFunction;
		}

		public string checkKPUpdates(bool showMessages, bool restart, bool checkCustomVersion = false) {
		var info = checkKPUpdatesAzure(checkCustomVersion);

		if (info.allowed) {
			VersionData nowVersion = info.version;
			Log("New Version detected online (" + nowVersion.version + ")");
			var dir = GetUpdateDir();
			dir.Create();

			// Fixed name, so each download overwrites the previous installer in the same folder.
			string updateExe = IO.FileInFolder(dir.FullName, "renderboss.dmg");

			string[] urlNames = new string[]{info.version.getUrl("download")};
			if (showMessages) RenderBoss.UI.setStatusLabel("Downloading update (" + nowVersion.version + ")...");
			using (WebClient wc = new WebClient()) {
			bool downloaded = false;
			// Tries each url in turn and stops at the first successful download; failures are
			// logged and skipped.
			foreach (string url in urlNames) {
				if (!string.IsNullOrEmpty(url)) {
					try {
					wc.DownloadFile(url, updateExe);
					Log($"Downloaded {url} to {updateExe}");
					downloaded = true;
					break;
					} catch (Exception ex) {Log($"Couldn't download {url}: " + ex.Message);}
				}
			}

			if (showMessages){
				// User-requested check: after a download, Yes opens the installer and exits the
				// app, while No queues an exit action that asks again and deletes the file if
				// declined; without a download the user is offered the download page.
				RenderBoss.UI.view.InvokeOnMainThread(() => {
				if (downloaded) {

					MessageBox.Result a = MessageBox.Show("New version available! \n\nInstalled: " + RenderBoss.Info.Version + "\nNew Available:" + info.version.version + " \n\nWould you like to install it now?\n(closes Render Boss, and opens the installer)", Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Information);
					if (a == MessageBox.Result.Yes) {
					RenderBoss.UI.setStatusLabel("Opening update files (" + nowVersion.version + ")...");
					Func<string> openFunc = GetRunUpdateFunction(updateExe);
					openFunc();
					RenderBoss.Exit("offline");
					} else try  {
					Func<string> openFunc = GetRunUpdateFunction(updateExe, "Would you like to update to the newest version now?", true);
					RenderBoss.ExitFunctions.Add("Open Downloaded Update", openFunc);
					} catch(Exception e){LogError(e, "Adding Open Downloaded Update to ExitFunctions");}

				} else {
					MessageBox.Result a = MessageBox.Show("It looks like there is a new version available, but it could not be downloaded automatically.\n\nWould you like to visit the download page to get it?", Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Information);
					if (a == MessageBox.Result.Yes) WebTools.OpenLink("Download");
				}

					return;
				});
			} else {
				//if silent - queue download for exit only
				if (downloaded) {
				// Silent check: nothing is shown now; the exit action asks before opening the
				// installer or the download page.
				Func<string> openFunc = GetRunUpdateFunction(updateExe, "There is a new version available.\n\nWould you like to install it now?", true);
				RenderBoss.ExitFunctions.Add("Open Downloaded Update", openFunc);
				Log("Open Updater Added to Exit Functions");
				} else {
				Func<string> openDownloadPage = () => {
					MessageBox.Result a = MessageBox.Show("There is a new version available.\n\nWould like to visit the download page?", Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Information);
					if (a == MessageBox.Result.Yes) WebTools.OpenLink("Download");
					return null;
				};
				RenderBoss.ExitFunctions.Add("Open Downloaded Update", openDownloadPage);
				Log("Open Updater Added to Exit Functions - Not downloaded, so it will go to website");
				}
			}
			}
		} else {
			Log("Update not allowed: " + info.reason);
			if (showMessages) {
			RenderBoss.UI.view.InvokeOnMainThread(() => {
				bool handled = false;
				// A refusal whose version equals the installed one is reported as already up to
				// date instead of showing the server's reason.
				if (info.version?.version != null && info.version.version.Equals(RenderBoss.Info.Version)) {
				MessageBox.Show("You already have the latest version available.", RenderBoss.Info.Name, MessageBox.Buttons.OK, MessageBox.Icons.Information);
				handled = true;
				}

				if (!handled) {
				if (info.reason.Contains("EXCEPTION", StringComparison.OrdinalIgnoreCase))
					MessageBox.Show("No update available.", RenderBoss.Info.Name, MessageBox.Buttons.OK, MessageBox.Icons.Information);
				else MessageBox.Show(info.reason, RenderBoss.Info.Name, MessageBox.Buttons.OK, MessageBox.Icons.Information);
				}
				return;
			});
			}

			return null;
		}

		// Reached for allowed updates whether or not the download succeeded; refusals returned
		// null above.
		return info?.version.version;
		}
	}
}
