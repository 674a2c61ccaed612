using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss.Renders;

namespace RenderBoss
{
	/// <summary>
	/// Commands and notifications between the machines of a work folder. An action is a file
	/// Actions/action_*.rba holding an ActionFile as JSON. Each running machine carries out, once, each
	/// action addressed to it that appeared after it started watching the folder; RenderBoss.CleanupOldActionFiles
	/// deletes the files after 120 minutes.
	/// </summary>
	public class RemoteActionsManager : SelfLogging
	{
		/// <summary>
		/// Each command's text is in CommandString, and carryOut finds the command from that text,
		/// so a new member needs an entry there and a case in the Command switch.
		/// </summary>
		public enum Command
		{
			ChangeRenderStatus, CleanupNow, CopyLogs, ExitApp, KillRender, RecheckLicense, RefreshStatus, RemoveJob,
			RenegotiateVideoRenders, ResetLicense, ResetLogs, RestartApp, RestartSystem, SetVideos_Always, SetVideos_Never,
			SetVideos_WhenNeeded, ShutdownSystem, StopFile, StopQueue, StopQueueNow, StopRender, StopRenderNow, TurnOff,
			TurnOn, UpdateApp, UpdateFileQueue
		}

		/// <summary>
		/// The text sent for each command. Its arguments follow it after ':' or ';'.
		/// </summary>
		public static readonly Dictionary<Command, string> CommandString = new Dictionary<Command, string>
		{
			{ Command.ChangeRenderStatus, "change render status" },
			{ Command.CleanupNow, "cleanup now" },
			{ Command.CopyLogs, "copy logs" },
			{ Command.ExitApp, "exit app" },
			{ Command.KillRender, "kill render" },
			{ Command.RecheckLicense, "action;recheck license" },
			{ Command.RefreshStatus, "refresh render status" },
			{ Command.RemoveJob, "remove job" },
			{ Command.RenegotiateVideoRenders, "renegotiate video renders" },
			{ Command.ResetLicense, "reset license" },
			{ Command.ResetLogs, "reset logs" },
			{ Command.RestartApp, "restart app" },
			{ Command.RestartSystem, "restart system" },
			{ Command.SetVideos_Always, "set videos always" },
			{ Command.SetVideos_Never, "set videos never" },
			{ Command.SetVideos_WhenNeeded, "set videos when needed" },
			{ Command.ShutdownSystem, "shutdown system" },
			{ Command.StopFile, "stop file" },
			{ Command.StopQueue, "stop queue" },
			{ Command.StopQueueNow, "stop queue now" },
			{ Command.StopRender, "stop render" },
			{ Command.StopRenderNow, "stop render now" },
			{ Command.TurnOff, "turn off" },
			{ Command.TurnOn, "turn on" },
			{ Command.UpdateApp, "update app" },
			{ Command.UpdateFileQueue, "update file queue" },
		};

		/// <summary>
		/// These four have no Command; carryOut handles them itself, and isAccepted judges them by
		/// the options alone.
		/// </summary>
		const string RemoveCleanupAction = "remove cleanup";
		const string UploadSupportFilesAction = "action;upload support files";
		const string PlaySoundAction = "play sound";
		const string NotificationAction = "notification";
		public static readonly string RenderFinishedSoundAction = PlaySoundAction + ";Render Finished.wav";
		public static readonly string RenderErrorSoundAction = PlaySoundAction + ";Render Error.wav";
		public static readonly string RenderWarningSoundAction = PlaySoundAction + ";Render Warning.wav";

		/// <summary>
		/// An action file's contents. Null targets means every machine.
		/// </summary>
		class ActionFile
		{
			public string sender;
			public string action;
			public string[] targets;
			public bool includesSender;
			public NotificationInfo notification;
			public string sent;
		}

		/// <summary>
		/// Names of files already handled, compared in any case, so each action runs at most once.
		/// </summary>
		readonly HashSet<string> seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		string watchedDir;
		/// <summary>
		/// Files last written before this time are skipped; it starts at construction and moves
		/// only when the work folder changes.
		/// </summary>
		DateTime watchingSince = DateTime.UtcNow;

		public RemoteActionsManager(RenderBoss boss)
		{
		}

		public static string Comm(Command command)
		{
			return CommandString[command];
		}

		#region Sending

		/// <summary>
		/// To the named machines, or to all (null). onlyMachinesOnline addresses the machines online now.
		/// </summary>
		public void sendAction(string action, string[] targetMachines = null, bool includeThisMachine = true, bool onlyMachinesOnline = false)
		{
			// Fills in only when no names were given; named targets are kept even when offline.
			// The list is taken now, so a machine coming online later does not get the action.
			if (onlyMachinesOnline && targetMachines == null)
				targetMachines = RenderBoss.Machines.machineList.getMachinesOnline().Select(m => m.Name).ToArray();
			write(new ActionFile { action = action, targets = targetMachines, includesSender = includeThisMachine });
		}

		public void sendAction(Command command)
		{
			sendAction(Comm(command));
		}

		/// <summary>
		/// To the machines selected in the machines table, this one too when it is selected.
		/// </summary>
		public void sendActionToSelectedMachines(Command command)
		{
			// An empty selection gives an empty array, which no machine matches; only null means
			// every machine.
			sendAction(Comm(command), RenderBoss.GetSelectedMachines().Select(m => m.Name).ToArray());
		}

		public void sendActionToAllMachinesOnline(Command command)
		{
			sendAction(Comm(command), null, true, true);
		}

		public void sendActionToMachine(string action, string machineName)
		{
			// A blank name sends to every machine.
			sendAction(action, string.IsNullOrWhiteSpace(machineName) ? null : new[] { machineName });
		}

		/// <summary>
		/// To the notification's target machine, or to all when it names none.
		/// </summary>
		public void sendNotification(NotificationInfo notification)
		{
			string target = notification.target;
			// includesSender lets the sending machine show the notification too, when it is the
			// target or no target is named.
			write(new ActionFile { action = NotificationAction, notification = notification, targets = string.IsNullOrWhiteSpace(target) ? null : new[] { target }, includesSender = true });
		}

		public void sendNotification(string targetMachine, string message, string title = null)
		{
			sendNotification(new NotificationInfo { target = targetMachine, message = message, title = title });
		}

		/// <summary>
		/// A command for the other machines (by default). The flags narrow who receives it: the machines
		/// online, those in this network, those rendering, or the named ones.
		/// </summary>
		public void sendRemoteCommand(string command, bool includeThisMachine = false, bool onlyMachinesOnline = false, bool includeOtherMachines = true,
			bool onlyThisNetwork = false, string[] targetMachines = null, bool onlyRenderingMachines = false, bool logAction = true)
		{
			IEnumerable<RenderMachine> machines = RenderBoss.Machines.machineList.machines;
			if (onlyMachinesOnline) machines = RenderBoss.Machines.machineList.getMachinesOnline();
			if (onlyThisNetwork) machines = machines.Where(m => !m.isRemote);
			if (onlyRenderingMachines) machines = machines.Where(m => m.Status.StartsWith("rendering"));
			if (!includeOtherMachines) machines = machines.Where(m => RenderBoss.thisMachine.IsSameMachine(m));
			if (targetMachines != null) machines = machines.Where(m => targetMachines.Any(t => m.HasName(t, true)));
			// Without a filter the targets stay null, so machines that join later also receive it;
			// with one, the names are fixed now and an empty result reaches no machine.
			bool filtered = onlyMachinesOnline || onlyThisNetwork || onlyRenderingMachines || !includeOtherMachines || targetMachines != null;
			if (logAction) log($"Sending '{command}'");
			write(new ActionFile { action = command, targets = filtered ? machines.Select(m => m.Name).ToArray() : null, includesSender = includeThisMachine });
		}

		void write(ActionFile file)
		{
			try
			{
				DirectoryInfo dir = RenderBoss.GetActionsDir();
				if (dir == null) return;
				dir.Create();
				// Sender and time are always set here, over whatever the caller put in.
				file.sender = MachineManager.ThisMachineName;
				file.sent = DateTimeTools.NowZulu();
				// Sender, local time to the millisecond and 8 hex digits of a GUID, so two actions
				// sent in the same millisecond get different names.
				string name = $"action_{file.sender}_{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
				// Written as .tmp and then renamed, so a reader matching action_*.rba never picks
				// up a half-written file.
				string tmp = IO.FileInFolder(dir.FullName, name + ".tmp");
				File.WriteAllText(tmp, JsonConvert.SerializeObject(file));
				File.Move(tmp, IO.FileInFolder(dir.FullName, name + ".rba"));
				Logger.Add($"Action sent: '{file.action}' to {(file.targets == null ? "all machines" : string.Join(", ", file.targets))}", nameof(RemoteActionsManager));
			}
			catch (Exception e)
			{
				// Failures are only logged; the caller cannot tell the action was not sent.
				LogError(e, "Sending action '" + file.action + "'");
			}
		}

		#endregion

		#region Receiving

		/// <summary>
		/// Carries out the new actions addressed to this machine: those written since the program started,
		/// or since the work folder changed. Older files are old news.
		/// </summary>
		public void checkForNewActionFiles()
		{
			DirectoryInfo dir = RenderBoss.GetActionsDir();
			if (dir == null || !dir.Exists) return;
			// Also true on the first call, when watchedDir is null; watchingSince then keeps its
			// construction time.
			if (!dir.FullName.Equals(watchedDir, StringComparison.OrdinalIgnoreCase))
			{
				if (watchedDir != null) watchingSince = DateTime.UtcNow;
				watchedDir = dir.FullName;
				seenFiles.Clear();
			}
			// Sorted by name, which is by sender first and then by the sender's time, so one
			// sender's actions run in the order sent.
			FileInfo[] files = dir.GetFiles("action_*.rba").OrderBy(f => f.Name).ToArray();
			foreach (FileInfo file in files)
			{
				if (seenFiles.Contains(file.Name)) continue;
				// File.Move keeps the .tmp's write time, so this is when the sender wrote it.
				if (file.LastWriteTimeUtc < watchingSince)
				{
					seenFiles.Add(file.Name);
					continue;
				}
				ActionFile action;
				try
				{
					action = JsonConvert.DeserializeObject<ActionFile>(File.ReadAllText(file.FullName));
				}
				catch (Exception e)
				{
					// Still being written or unreadable: tried again on the next change.
					LogError(e, "Reading action file " + file.Name, false);
					continue;
				}
				// Marked seen before being carried out, so an action that fails is not repeated.
				seenFiles.Add(file.Name);
				if (isAddressedToThisMachine(action)) carryOut(action);
			}
			// Forgets the names of deleted files, so the set never holds more names than the
			// folder has files.
			seenFiles.IntersectWith(files.Select(f => f.Name));
		}

		static bool isAddressedToThisMachine(ActionFile action)
		{
			RenderMachine me = RenderBoss.thisMachine;
			// With includesSender false the sender ignores its own action even when it names
			// itself.
			if (!action.includesSender && me.IsSameMachine(action.sender)) return false;
			return action.targets == null || action.targets.Any(t => me.IsSameMachine(t));
		}

		void carryOut(ActionFile file)
		{
			string action = file.action ?? string.Empty;
			// The longest command text the action starts with; its arguments follow.
			string command = CommandString.Values.Concat(new[] { RemoveCleanupAction, UploadSupportFilesAction, PlaySoundAction, NotificationAction })
				.Where(c => action.StartsWith(c, StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c.Length).FirstOrDefault();
			if (command == null)
			{
				log($"Unknown action '{action}' from {file.sender}");
				return;
			}
			// "change render status:Job A;error:details" gives ["Job A", "error", "details"]; with
			// nothing after the command the result is [""], so args[0] always exists.
			string[] args = action.Substring(command.Length).TrimStart(':', ';', '|').Split(':', ';', '|');
			// Null for the four actions outside CommandString.
			Command? known = CommandString.Where(c => c.Value == command).Select(c => (Command?)c.Key).FirstOrDefault();
			if (!isAccepted(command, known))
			{
				log($"Refused action '{action}' from {file.sender} (not accepted in the options)");
				return;
			}
			log($"Action received from {file.sender}: '{action}'");
			try
			{
				if (command == NotificationAction) RenderBoss.UI.trayMessage(file.notification.message, file.notification.title ?? RenderBoss.Info.Name, RenderBossUI.Icons[file.notification.icon]);
				else if (command == PlaySoundAction) RenderBossUI.PlaySound(args[0]);
				else if (command == RemoveCleanupAction) RenderBoss.Jobs.cleaner.RemoveRender(args[0], DateTime.Now.AddMinutes(RenderBoss.Settings.minBeforeCleaningRenders));
				else if (command == UploadSupportFilesAction) uploadSupportFiles(args[0]);
				else carryOut(known.Value, args, file.sender);
			}
			catch (Exception e)
			{
				LogError(e, $"Carrying out action '{action}'");
			}
		}

		/// <summary>
		/// Adds this machine's logs to the support request that another machine sent.
		/// </summary>
		static void uploadSupportFiles(string blobName)
		{
			var support = new SupportRequestSender(blobName);
			string machine = MachineManager.ThisMachineName;
			// Cleared when the send ends, whether it succeeded or failed.
			support.Send(machine, "", "Logs of " + machine, "", "", true, null).ContinueWith(sent => support.clear());
		}

		static bool isAccepted(string command, Command? known)
		{
			Settings settings = RenderBoss.Settings;
			// Notifications and sounds depend only on this option, even when remote actions are
			// refused.
			if (command == NotificationAction || command == PlaySoundAction) return settings.acceptRemoteNotifications;
			if (!settings.acceptRemoteActions) return false;
			switch (known)
			{
				case Command.ExitApp:
				case Command.RestartApp:
				case Command.RestartSystem:
				case Command.ShutdownSystem:
					return settings.acceptSystemCommands;
				case Command.TurnOn:
				case Command.TurnOff:
				case Command.SetVideos_Always:
				case Command.SetVideos_WhenNeeded:
				case Command.SetVideos_Never:
				case Command.ResetLicense:
				case Command.ResetLogs:
					return settings.acceptSettings;
				case Command.UpdateApp:
					return settings.acceptUpdates;
				// Also covers remove cleanup and upload support files, which have no Command.
				default:
					return true;
			}
		}

		void carryOut(Command command, string[] args, string sender)
		{
			JobManager jobs = RenderBoss.Jobs;
			// Every command looks up a job by its first argument; one without arguments has
			// args[0] "" and gets no job.
			RenderJob job = args[0].Length > 0 ? jobs.renderJobQueue.searchJobByName(args[0]) : null;
			// Kill and stop file act only on the job this machine is rendering now.
			bool renderingThisJob = job != null && RenderBoss.ThisMachineIsRendering() && jobs.currentJob == job;
			switch (command)
			{
				case Command.ChangeRenderStatus:
					// The details are the arguments from the third on, joined with ':', so a ';'
					// or '|' in them comes back as ':'.
					job?.setStatus(args[1], string.Join(":", args.Skip(2)), sender, true, false);
					break;
				case Command.CleanupNow:
					if (job != null) jobs.cleaner.ForceCleanup(job);
					break;
				case Command.RemoveJob:
					if (job != null) RenderBoss.RemoveJob(job, false);
					break;
				case Command.KillRender:
					if (renderingThisJob) jobs.stopRender(false, false, false, false, false);
					break;
				case Command.StopFile:
					// The third argument is false only when args[1] reads "true" in any case, e.g.
					// "stop file:Job:true".
					if (renderingThisJob) jobs.stopRender(false, false, !(args.Length > 1 && bool.TryParse(args[1], out bool force) && force), false);
					break;
				case Command.StopRender:
				case Command.StopRenderNow:
					// StopRender passes true and StopRenderNow false; the stop queue pair does the
					// same, with the second argument true.
					if (RenderBoss.ThisMachineIsRendering()) jobs.stopRender(false, false, command == Command.StopRender, false);
					break;
				case Command.StopQueue:
				case Command.StopQueueNow:
					if (RenderBoss.ThisMachineIsRendering()) jobs.stopRender(false, true, command == Command.StopQueue, false);
					// Auto start is turned off even when this machine was not rendering.
					RenderBoss.ToggleAutoStart(false, "Queue stopped by " + sender);
					break;
				case Command.TurnOn:
				case Command.TurnOff:
					RenderBoss.ToggleAutoStart(command == Command.TurnOn);
					break;
				case Command.UpdateFileQueue:
					RenderBoss.BgWorker.updateNeeded_RenderJobQueue = true;
					RenderBoss.UI.setJobQueueToUpdate();
					break;
				case Command.RefreshStatus:
					if (job != null) job.write(false);
					else RenderBoss.autoSetMachineStatus(true, true);
					RenderBoss.BgWorker.updateNeeded_RenderJobQueue = true;
					break;
				case Command.RenegotiateVideoRenders:
					job?.processVideoRenderAssignments();
					break;
				case Command.SetVideos_Always:
					// 0, 1 and 2 are the policies that RenderMachine.videoRenderPolicyText names
					// always, when needed and never.
					RenderBoss.SetVideoPolicy(0);
					break;
				case Command.SetVideos_WhenNeeded:
					RenderBoss.SetVideoPolicy(1);
					break;
				case Command.SetVideos_Never:
					RenderBoss.SetVideoPolicy(2);
					break;
				case Command.RecheckLicense:
					RenderBoss.Licensing.recheckSavedLicense();
					break;
				case Command.ResetLicense:
					RenderBoss.Licensing.clearLicense(null, false);
					break;
				case Command.CopyLogs:
					log(AutoReporting.copyLogToWorkFolder());
					break;
				case Command.ResetLogs:
					IO.TryDeleteFile(Logger.GetLogFile());
					break;
				case Command.UpdateApp:
					RenderBoss.Updater.checkUpdates();
					break;
				case Command.ExitApp:
				case Command.RestartApp:
					RenderBoss.Exit(startAgain: command == Command.RestartApp);
					break;
				case Command.RestartSystem:
					// Runs through osascript, so these two work only on macOS.
					MacTools.Bash("osascript -e 'tell app \"System Events\" to restart'");
					break;
				case Command.ShutdownSystem:
					MacTools.Bash("osascript -e 'tell app \"System Events\" to shut down'");
					break;
			}
		}

		#endregion
	}
}
