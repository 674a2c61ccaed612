using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss.Renders;

namespace RenderBoss
{
    /// <summary>
    /// The After Effects installed on this machine: their versions and effects, the project's scripts
    /// in their Scripts folders, and the readers of their messages.
    /// </summary>
    public static class AdobeTools
    {
        /// <summary>
        /// The project's render script, which RenderProcess has After Effects run.
        /// </summary>
        public const string RenderScriptName = "Render Boss.jsx";

        /// <summary>
        /// Console text of After Effects when it couldn't read a frame back.
        /// </summary>
        public static readonly IEnumerable<string> AEReadErrorFlags = new[] { "error reading frame", "couldn't read", "could not read", "unable to read" };

        static readonly Dictionary<string, string> versionsByFolder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, HashSet<string>> effectsPerVersion;

        static string AerenderName => Tools.IsOSWindows() ? "aerender.exe" : "aerender";
        static string EffectsFile => IO.GetFileInAppFolder("AE Effects.json");
        static string RenderEngineDir => IO.GetFileInAppFolder("Render Engine");

        internal static string GetRenderScript(string aeExe)
        {
            return IO.FileInFolder(IO.FileInFolder(Path.GetDirectoryName(aeExe), "Scripts"), RenderScriptName);
        }

        /// <summary>
        /// Version by installation folder: the folder set in the options, then the standard places. A
        /// folder counts when its aerender answers "-version".
        /// </summary>
        public static Dictionary<string, string> InstalledAEVersions()
        {
            var folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(RenderBoss.Settings?.aeInstallationPath)) folders.Add(RenderBoss.Settings.aeInstallationPath);
            string standardPlace = Tools.IsOSWindows() ? @"C:\Program Files\Adobe" : "/Applications";
            if (Directory.Exists(standardPlace))
                folders.AddRange(Directory.GetDirectories(standardPlace, "Adobe After Effects*").Select(d => Tools.IsOSWindows() ? IO.FileInFolder(d, "Support Files") : d));

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders.Distinct())
            {
                string version = readVersion(folder);
                if (version != null) result[folder] = version;
            }
            return result;
        }

        static string readVersion(string folder)
        {
            lock (versionsByFolder)
            {
                if (versionsByFolder.TryGetValue(folder, out string known)) return known;
                string aerender = IO.FileInFolder(folder, AerenderName);
                if (!File.Exists(aerender)) return null;
                try
                {
                    var process = Process.Start(new ProcessStartInfo(aerender, "-version") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Match match = Regex.Match(output, @"aerender version (\d+(\.\d+)*)", RegexOptions.IgnoreCase);
                    return versionsByFolder[folder] = match.Success ? match.Groups[1].Value : null;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Reading the After Effects version in " + folder, false);
                    return null;
                }
            }
        }

        public static IEnumerable<int> InstalledAEVersionYears()
        {
            return InstalledAEVersions().Values.Select(FindAeYearByVersion).Distinct();
        }

        /// <summary>
        /// The year in After Effects' name for a version: "23.2" is 2023, "17.5.1" is 2020. 0 when unknown.
        /// </summary>
        public static int FindAeYearByVersion(string aeVersion)
        {
            int major;
            if (aeVersion == null || !int.TryParse(aeVersion.Split('.')[0], out major)) return 0;
            if (major >= 22) return 2000 + major;
            switch (major)
            {
                case 18: return 2021;
                case 17: return 2020;
                case 16: return 2019;
                case 15: return 2018;
                case 14: return 2017;
                case 13: return 2015;
                case 12: return 2014;
                default: return 0;
            }
        }

        /// <summary>
        /// Reads the effects of each installed version, their match names being the plug-in names in its
        /// Plug-ins folder, and saves them. Gives how many were found.
        /// </summary>
        public static int UpdateEffectsListAE()
        {
            var lists = new Dictionary<string, HashSet<string>>();
            foreach (var install in InstalledAEVersions())
            {
                var plugins = new DirectoryInfo(IO.FileInFolder(install.Key, "Plug-ins"));
                if (!plugins.Exists) continue;
                lists[install.Value] = new HashSet<string>(plugins.GetFileSystemInfos("*", SearchOption.AllDirectories)
                    .Where(p => p.Extension.Equals(".plugin", StringComparison.OrdinalIgnoreCase) || p.Extension.Equals(".aex", StringComparison.OrdinalIgnoreCase))
                    .Select(p => Path.GetFileNameWithoutExtension(p.Name)));
            }
            effectsPerVersion = lists;
            File.WriteAllText(EffectsFile, JsonConvert.SerializeObject(lists));
            return lists.Values.Sum(l => l.Count);
        }

        /// <summary>
        /// The match names of the effects of that version: "17.5.1" exactly, "17*" any 17.x, "*" any. Null
        /// when no list is known for it.
        /// </summary>
        public static ICollection<string> GetAEEffectsList(string aeVersion)
        {
            if (effectsPerVersion == null && File.Exists(EffectsFile))
                effectsPerVersion = JsonConvert.DeserializeObject<Dictionary<string, HashSet<string>>>(File.ReadAllText(EffectsFile));
            if (effectsPerVersion == null || aeVersion == null) return null;
            string prefix = aeVersion.TrimEnd('*');
            var lists = effectsPerVersion.Where(l => aeVersion.EndsWith("*") ? l.Key.StartsWith(prefix) && (prefix.Length == 0 || l.Key.Length == prefix.Length || l.Key[prefix.Length] == '.') : l.Key == aeVersion).ToList();
            if (lists.Count == 0) return null;
            return lists.SelectMany(l => l.Value).Distinct().ToList();
        }

        /// <summary>
        /// Unpacks the After Effects side's files (RenderEngine.zip, beside the program) into the app folder.
        /// </summary>
        public static string UncompressRenderEngineAppFiles()
        {
            string zip = IO.GetPathInResourcesDirectory("RenderEngine.zip");
            if (!File.Exists(zip)) return "No render engine files found (" + zip + ")";
            Directory.CreateDirectory(RenderEngineDir);
            return IO.UncompressFile(zip, RenderEngineDir);
        }

        /// <summary>
        /// Copies the project's scripts into the Scripts folder of each installed After Effects, or
        /// removes them. Gives the result as text for the user.
        /// </summary>
        public static string AutoInstallAEScriptsInUserFolder(bool install = true)
        {
            if (install && !Directory.Exists(RenderEngineDir)) UncompressRenderEngineAppFiles();
            FileInfo[] scripts = Directory.Exists(RenderEngineDir) ? new DirectoryInfo(RenderEngineDir).GetFiles() : new FileInfo[0];
            var installs = InstalledAEVersions();
            if (installs.Count == 0) return "No After Effects installation was found.";
            if (scripts.Length == 0) return "The Render Boss scripts were not found (" + RenderEngineDir + ").";

            var lines = new List<string>();
            foreach (var ae in installs)
            {
                string scriptsDir = IO.FileInFolder(ae.Key, "Scripts");
                try
                {
                    Directory.CreateDirectory(scriptsDir);
                    foreach (FileInfo script in scripts)
                    {
                        string target = IO.FileInFolder(scriptsDir, script.Name);
                        if (install) script.CopyTo(target, true);
                        else File.Delete(target);
                    }
                    lines.Add($"{(install ? "Installed in" : "Removed from")} After Effects {FindAeYearByVersion(ae.Value)} ({scriptsDir})");
                }
                catch (Exception e)
                {
                    lines.Add($"Couldn't {(install ? "install in" : "remove from")} {scriptsDir}: {e.Message}");
                }
            }
            string result = string.Join("\n", lines);
            Logger.Add(result, nameof(AdobeTools));
            return result;
        }

        /// <summary>
        /// The file that tells the After Effects side that this machine only renders.
        /// </summary>
        public static void PlaceRenderNodeFile(bool place)
        {
            string file = IO.GetFileInAppFolder("render only.node");
            if (place) File.WriteAllText(file, MachineManager.ThisMachineName);
            else IO.TryDeleteFile(file);
        }

        /// <summary>
        /// True when Adobe Media Encoder's logs tell that every video output of the job was encoded.
        /// </summary>
        public static bool WasRenderFileRenderedInAME(RenderJob job)
        {
            var videos = job.bossInfoLocal?.renderQueueItems?.SelectMany(r => r.outputs).Select(o => o.filepath).Where(f => f != null && !f.Contains("[#")).ToList();
            var logsDir = new DirectoryInfo(IO.FileInFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Adobe/Adobe Media Encoder"));
            if (videos == null || videos.Count == 0 || !logsDir.Exists) return false;
            string logs = string.Join("\n", logsDir.GetFiles("AMEEncodingLog.txt", SearchOption.AllDirectories).Select(f => File.ReadAllText(f.FullName)));
            // Each entry names its output file and ends with the encoding's result.
            return videos.All(video => Regex.IsMatch(logs, "Output File: " + Regex.Escape(IO.UriToLocalPath(video)) + "[^\n]*\n(?:(?!Output File:)[\\s\\S])*?File Successfully Encoded"));
        }

        /// <summary>
        /// The file that an After Effects read error names: its path, or a bare file name (Item2 true).
        /// Null when the line names none.
        /// </summary>
        public static Tuple<string, bool> ExtractFilepathFromReadError(string line)
        {
            Match match = Regex.Match(line ?? "", "[\"'“‘]([^\"'”’]+)[\"'”’]");
            if (!match.Success) return null;
            string path = match.Groups[1].Value.Trim();
            return new Tuple<string, bool>(path, !path.Contains('/') && !path.Contains('\\'));
        }
    }
}
