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
	/// This machine, or another machine of the work folder as its machine file in Nodes/ tells it. The file
	/// of machine NAME is "NAME.rbn.json" (or the legacy "NAME.rbn" when READS_WRITES_LEGACY_FILES is set),
	/// and it holds a MachineSharedInfo as JSON. Its status is ready, paused, rendering, offline or unlicensed.
	/// </summary>
	public class RenderMachine
	{
		public static bool READS_WRITES_LEGACY_FILES = false;

		/// <summary>
		/// A machine whose file has not been written for this long is taken as offline.
		/// </summary>
		const int MINUTES_UNTIL_OFFLINE = 5;

		readonly bool isThisMachine;
		readonly string filepath;

		public string Name { get; set; }
		public string Status { get; set; } = "paused";
		public string StatusDetails { get; set; } = string.Empty;
		public string RenderName { get; set; } = string.Empty;
		public string IP { get; set; } = string.Empty;
		public string LocalIP { get; set; } = string.Empty;
		public string OS { get; set; } = string.Empty;
		public string AppVersion { get; set; } = string.Empty;
		public int VideoRenderPolicy { get; set; }
		public int Threads { get; set; }
		public int CpuUsage { get; set; } = -1;
		public long FreeRam { get; set; } = -1;
		public DateTime LastSeen { get; set; } = DateTime.MinValue;
		public string[] Macs { get; set; } = new string[0];

		string statusUI, shortStatusUI, writtenChecksum;

		/// <summary>
		/// The status text for the UI, e.g. "Rendering job 45% - Remaining: 00:02:10"; the status when unset.
		/// </summary>
		public string StatusUI { get => statusUI ?? Status; set => statusUI = value; }

		/// <summary>
		/// The short status text for the machines table; the status when unset.
		/// </summary>
		public string ShortStatusUI { get => shortStatusUI ?? Status; set => shortStatusUI = value; }

		internal List<string> Names { get; } = new List<string>();
		internal RenderJob currentRender { get; set; }
		internal DateTime lastUpdatedByRemote { get; set; } = DateTime.MinValue;

		/// <summary>
		/// Set by RenderMachineList.UpdateMachineInfo when the machine is updated from its file.
		/// </summary>
		internal bool propertiesChanged { get; set; }

		/// <summary>
		/// A machine that reaches the internet through another address than this machine: another network.
		/// </summary>
		internal bool isRemote => !string.IsNullOrEmpty(IP) && !IP.Equals(RenderBoss.publicIP);

		/// <summary>
		/// The legacy machine file; the current one is this path plus ".json".
		/// </summary>
		public string Filepath => !isThisMachine ? filepath : RenderBoss.GetMachinesDir() is DirectoryInfo dir ? IO.FileInFolder(dir.FullName, Name + RenderMachineList.MACHINE_FILETYPE) : null;

		/// <summary>
		/// Changes when anything but the time of writing changes.
		/// </summary>
		public string Checksum
		{
			get
			{
				MachineSharedInfo info = ToSharedInfo();
				info.lastWriteTime = null;
				return Encryption.CalculateMD5Hash(JsonConvert.SerializeObject(info));
			}
		}

		/// <summary>
		/// This machine.
		/// </summary>
		public RenderMachine(RenderBoss boss)
		{
			isThisMachine = true;
			Name = Tools.ThisMachineName();
			Names.Add(Name);
			OS = Tools.GetOSId();
			AppVersion = RenderBoss.Info.Version;
			VideoRenderPolicy = RenderBoss.Settings?.videoRenderPolicy ?? 0;
			try
			{
				Macs = LANTools.GetAllMacAddresses();
			}
			catch (Exception e)
			{
				Logger.LogError(e, "Reading this machine's MAC addresses", false);
			}
		}

		/// <summary>
		/// Another machine, read from its machine file (the legacy .rbn path).
		/// </summary>
		public RenderMachine(RenderBoss boss, FileInfo machineFile)
		{
			filepath = machineFile.FullName;
			string jsonFile = filepath + RenderMachineList.JSON_MACHINE_FILETYPE;
			string file = File.Exists(jsonFile) || !READS_WRITES_LEGACY_FILES ? jsonFile : filepath;
			FromSharedInfo(JsonConvert.DeserializeObject<MachineSharedInfo>(File.ReadAllText(file)));
			if (string.IsNullOrEmpty(Name)) Name = Path.GetFileNameWithoutExtension(filepath);
			AddName(Name);
		}

		public void AddName(string name)
		{
			if (!string.IsNullOrWhiteSpace(name) && !HasName(name, true)) Names.Add(name);
		}

		/// <summary>
		/// Compares the name in any case; otherNames also takes the names the machine had before.
		/// </summary>
		public bool HasName(string name, bool otherNames = false)
		{
			if (name == null) return false;
			if (name.Equals(Name, StringComparison.OrdinalIgnoreCase)) return true;
			return otherNames && Names.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		public bool IsSameMachine(RenderMachine machine)
		{
			return machine != null && (machine == this || HasName(machine.Name, true) || containsMac(machine.Macs));
		}

		/// <summary>
		/// A name, or "name:mac:mac" as getMachineByName takes it.
		/// </summary>
		public bool IsSameMachine(string machineName)
		{
			if (machineName == null) return false;
			string[] parts = machineName.Split(':');
			return HasName(parts[0], true) || containsMac(parts.Skip(1).ToArray());
		}

		public bool containsMac(string[] macs)
		{
			return macs != null && Macs.Any(m => macs.Any(other => m.Equals(other, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>
		/// Another machine whose file is older than MINUTES_UNTIL_OFFLINE.
		/// </summary>
		bool isStale => !isThisMachine && (DateTime.Now - LastSeen).TotalMinutes > MINUTES_UNTIL_OFFLINE;

		/// <summary>
		/// The status; "offline" for a stale machine, as it is when read from a stale file.
		/// </summary>
		public string getMachineStatus()
		{
			if (isStale) return "offline";
			return Status;
		}

		public string getStatusForUI()
		{
			return getMachineStatus() == "offline" ? "offline" : StatusUI;
		}

		/// <summary>
		/// A null uiText keeps the UI text. The file is written when anything in it changed since it was last
		/// written (the video policy too), or when forceWrite.
		/// </summary>
		public void setStatus(string status, string uiText, string details = "", bool forceWrite = false)
		{
			Status = status;
			StatusDetails = details;
			if (uiText != null) StatusUI = uiText;
			if (forceWrite || Checksum != writtenChecksum) write();
		}

		public string videoRenderPolicyText()
		{
			switch (VideoRenderPolicy)
			{
				case 0: return "always";
				case 1: return "when needed";
				default: return "never";
			}
		}

		/// <summary>
		/// Writes the machine file. For this machine it first reads its current threads, CPU, RAM and
		/// addresses, and stamps the time, which tells the others it is alive.
		/// </summary>
		public void write(object caller = null)
		{
			if (isThisMachine)
			{
				LastSeen = DateTime.Now;
				IP = RenderBoss.publicIP;
				LocalIP = LANTools.GetLocalIPv4();
				Threads = RenderBoss.ThreadManager?.getRunningThreadCount() ?? 0;
				CpuUsage = (int)PerformanceData.GetCpuUsage();
				FreeRam = PerformanceData.GetFreeRam();
			}
			string file = Filepath;
			// The Nodes folder is made in a work folder that exists; an unreachable work folder is left alone.
			if (file == null || !Directory.Exists(Path.GetDirectoryName(Path.GetDirectoryName(file)))) return;
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			string json = JsonConvert.SerializeObject(ToSharedInfo(), Formatting.Indented);
			writtenChecksum = Checksum;
			File.WriteAllText(file + RenderMachineList.JSON_MACHINE_FILETYPE, json);
			if (READS_WRITES_LEGACY_FILES) File.WriteAllText(file, json);
		}

		public void deleteFiles()
		{
			File.Delete(Filepath + RenderMachineList.JSON_MACHINE_FILETYPE);
			File.Delete(Filepath);
		}

		MachineSharedInfo ToSharedInfo()
		{
			return new MachineSharedInfo
			{
				name = Name,
				os = OS,
				status = Status,
				rendering = RenderName,
				frames = shortStatusUI,
				label = statusUI,
				lastWriteTime = DateTimeTools.ZuluTime(LastSeen),
				ip = IP,
				localIp = LocalIP,
				version = AppVersion,
				videoPolicy = VideoRenderPolicy,
				threads = Threads,
				cpu = CpuUsage,
				ram = FreeRam,
				macs = Macs,
			};
		}

		void FromSharedInfo(MachineSharedInfo info)
		{
			Name = info.name;
			OS = info.os ?? string.Empty;
			LastSeen = DateTime.TryParse(info.lastWriteTime, out DateTime seen) ? seen : DateTime.MinValue;
			bool stale = isStale;
			Status = stale ? "offline" : info.status ?? "offline";
			RenderName = info.rendering ?? string.Empty;
			shortStatusUI = stale ? null : info.frames;
			statusUI = stale ? null : info.label;
			IP = info.ip ?? string.Empty;
			LocalIP = info.localIp ?? string.Empty;
			AppVersion = info.version ?? string.Empty;
			VideoRenderPolicy = info.videoPolicy;
			Threads = info.threads;
			CpuUsage = info.cpu;
			FreeRam = info.ram;
			Macs = info.macs ?? new string[0];
		}
	}
}
