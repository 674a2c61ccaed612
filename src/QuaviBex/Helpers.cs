/*
 * Holds a polling change watcher and a set of macOS helpers. FileChangeDetector runs a loop on its
 * own thread. Each pass lists the directory's files for each filter, hands the ones written since
 * the last check to onFileChange, and sleeps Interval milliseconds; a stop is signalled by a
 * per-thread flag. MacTools runs shell commands through /bin/bash or a direct process start,
 * creates directories with mkdir permission modes, looks for a file under several mount locations,
 * and opens or reveals files through NSWorkspace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Encoding = System.Text.Encoding;

namespace QuaviBex
{

    public class FileChangeDetector
    {
        DirectoryInfo dir;

        /// <summary>
        /// Receives the changed files on the checker thread; the loop ignores its string return
        /// value.
        /// </summary>
        public Func<List<FileInfo>, string> onFileChange;
        Thread checkerThread = null;

        /// <summary>
        /// Setting true calls Start, while setting false only requests a stop; reading reports
        /// whether the checker thread is alive, which can stay true until the current scan or sleep
        /// ends.
        /// </summary>
        public bool EnableRaisingEvents { get { return isRunning; } set { if (value) { Start(); } else { Stop(); } } }

        public int Interval { get; set; } = 1000;
        /// <summary>
        /// Reads and writes the flag for whichever thread is currently in checkerThread; with no
        /// thread, reading gives false and writing does nothing.
        /// </summary>
        public bool stopping { get { return isThreadStopping(checkerThread); } set { setThreadStopping(checkerThread, value); } }

        /// <summary>
        /// Keyed by thread, so each loop keeps its own flag even after a new thread replaces it; no
        /// entries are ever removed.
        /// </summary>
        public Dictionary<Thread, bool> threadIsStopping = new Dictionary<Thread, bool>();

        public bool isThreadStopping(Thread th)
        {
            // With no thread there is nothing to stop.
            if (th == null) return false;
            if (threadIsStopping.TryGetValue(th, out bool b))
            {
                return b;
            }
            return false;
        }

        public void setThreadStopping(Thread th, bool value)
        {
            if (th == null) return;
            // TryAdd fails when the thread already has an entry, and the existing value is then
            // overwritten.
            if (!threadIsStopping.TryAdd(th, value))
            {
                try
                {
                    threadIsStopping[th] = value;
                }
                catch (Exception) { }
            }
        }

        public bool isRunning { get { if (checkerThread != null && checkerThread.IsAlive) { return true; } return false; } }

        public string path { get { if (dir == null) { return null; } return dir.FullName; } set { dir = new DirectoryInfo(value); } }

        public string[] filters = new string[] { "*.*" };

        public FileChangeDetector(string path)
        {
            this.path = path;
        }

        public FileChangeDetector(DirectoryInfo directory)
        {
            dir = directory;
        }

        public void Start(Func<List<FileInfo>, string> action = null, int intervalMillis = 0)
        {
            // A live thread that has been asked to stop does not block a restart: a new thread is
            // created while the old one finishes its current cycle and exits on its own flag.
            if (isRunning && !stopping) { return; }
            if (intervalMillis > 0) { Interval = intervalMillis; }
            if (action != null)
            {
                onFileChange = action;
            }
            checkerThread = new Thread(() =>
            {
                // Runs inside the new thread after checkerThread already points to it, so this
                // resets the new thread's own entry.
                stopping = false;
                // The loop checks its captured thread, not the field, so a later Start that
                // replaces checkerThread does not change which flag this loop obeys.
                var localThread = checkerThread;
                while (!isThreadStopping(localThread))
                {
                    List<FileInfo> changedFiles = getFilesThatChanged();
                    if (changedFiles?.Count > 0)
                    {
                        onFileChange?.Invoke(changedFiles);
                    }
                    // Skips the sleep when a stop arrived during the scan or callback, so the
                    // thread exits without waiting another Interval.
                    if (!isThreadStopping(localThread))
                    {
                        Thread.Sleep(Interval);
                    }
                }
                // A Start made since then has put its own thread in the field, which stays.
                Interlocked.CompareExchange(ref checkerThread, null, localThread);
            });

            checkerThread.Start();
        }

        public void Stop()
        {
            // Only sets the flag; the loop notices it after its current scan, callback or sleep,
            // so Stop does not wait for the thread to end.
            stopping = true;
        }

        internal void setFilter(string filter)
        {
            filters = new string[] { filter };
        }

        internal void setFilters(params string[] filterArray)
        {
            filters = filterArray;
        }

        /// <summary>
        /// Shared baseline for hasChanged and getFilesThatChanged; calling either one advances it,
        /// so the other misses changes already seen. Starting at MinValue makes the first check
        /// report every matching file.
        /// </summary>
        DateTime latestChanged = DateTime.MinValue;
        public bool hasChanged()
        {
            if (dir == null)
            {
                return false;
            }
            if (!dir.Exists)
            {
                return false;
            }
            List<FileInfo> files = new List<FileInfo>();
            // A file matching more than one filter is listed once per filter.
            foreach (string f in filters)
            {
                files.AddRange(dir.GetFiles(f));
            }
            DateTime tmpTime = DateTime.MinValue;
            foreach (FileInfo fi in files)
            {
                if (tmpTime < fi.LastWriteTime) { tmpTime = fi.LastWriteTime; }
            }
            // Unlike getFilesThatChanged, this resets the baseline to the newest time found, which
            // can move it backwards when the newest file is deleted; with no files it returns to
            // MinValue.
            bool changed = tmpTime > latestChanged;
            latestChanged = tmpTime;

            return changed;
        }

        public List<FileInfo> getFilesThatChanged()
        {
            if (dir == null)
            {
                return null;
            }
            if (!dir.Exists)
            {
                return null;
            }
            List<FileInfo> files = new List<FileInfo>();
            foreach (string f in filters)
            {
                files.AddRange(dir.GetFiles(f));
            }
            // Starting from the old baseline keeps it from moving backwards; e.g. a baseline of
            // 10:02 with files at 10:00 and 10:05 returns only the 10:05 file and moves the
            // baseline to 10:05.
            DateTime tmpTime = latestChanged;
            List<FileInfo> changedFiles = new List<FileInfo>();
            foreach (FileInfo fi in files)
            {
                DateTime write = fi.LastWriteTime;
                if (write > latestChanged)
                {
                    changedFiles.Add(fi);
                }
                if (write > tmpTime) { tmpTime = write; }
            }
            latestChanged = tmpTime;

            return changedFiles;
        }
    }

#pragma warning disable CA1416
#pragma warning disable CS8602

    public static class MacTools
    {
        public static string ExecuteOnTerminal(string command)
        {
            // Everything before the first space becomes the program and the rest becomes its
            // arguments, e.g. "ls -la /tmp" runs ls with "-la /tmp"; no shell is involved, so
            // pipes and redirections are not interpreted.
            string[] commandParts = command.Split(' ');

            var processInfo = new ProcessStartInfo(command)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            if (commandParts.Length > 0)
            {
                var program = commandParts[0];
                processInfo.FileName = program;
                processInfo.Arguments = command.Substring(program.Length).Trim();
            }

            var process = Process.Start(processInfo);

            // Output is read to the end before WaitForExit, so a full stdout pipe cannot block the
            // child while this call waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return output;
        }

        /// <summary>
        /// Each access digit becomes one octal mode digit, so 7, 5, 5 produces mkdir -m755; missing
        /// parents are created first by recursion with the same modes, stopping at the directory
        /// just below the root.
        /// </summary>
        public static Result CreateDirectoryWithPermissions(DirectoryInfo directory, bool createParentDirs = true, int accessOwner = 7, int accessGroup = 7, int accessEveryone = 7)
        {
            if (directory == null) { return new Result(false, "Directory is null"); }
            bool createdParent = false;

            if (createParentDirs)
            {
                DirectoryInfo parentDir = directory.Parent;
                if (!parentDir.FullName.Equals(directory.Root.FullName))
                {
                    if (!parentDir.Exists)
                    {
                        CreateDirectoryWithPermissions(parentDir, createParentDirs, accessOwner, accessGroup, accessEveryone);
                        createdParent = true;
                    }
                }
            }

            // Wraps the path in single quotes and turns each embedded quote into '\'' so the shell
            // keeps it literal; e.g. /tmp/it's becomes '/tmp/it'\''s'.
            string quotedPath = "'" + directory.FullName.Replace("'", "'\\''") + "'";
            string cmd = $"mkdir -m{accessOwner}{accessGroup}{accessEveryone} {quotedPath}";

            string otherErrors = string.Empty;
            try
            {
                Bash(cmd);
            }
            catch (Exception e)
            {
                otherErrors = "Error Type:" + e.GetType().ToString() + " Message:" + e.Message;
            }
            // Success is judged by whether the directory exists afterwards, not by mkdir's output,
            // so a directory that already existed also counts as success.
            Result result = new Result(directory.Exists);

            // The reason names a missing parent and appends any exception text from running bash,
            // separated by |.
            if (!result.result)
            {
                if (!directory.Parent.Exists)
                {
                    result.reason = string.Format("Parent directory doesn't exist. Attempted to create: {0}", createdParent);
                }
                if (otherErrors != string.Empty)
                {
                    result.reason += " | " + otherErrors;
                }
            }

            return result;
        }

        public static string Bash(string cmd)
        {
            // Only double quotes are escaped because the command sits inside double quotes after
            // -c; bash still expands $ and backticks there. Standard error is not redirected, so
            // only stdout is returned.
            var escapedArgs = cmd.Replace("\"", "\\\"");

            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"" + escapedArgs + "\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };

            process.Start();
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return result;
        }

        /// <summary>
        /// Builds, but does not start, a process for the applet executable inside an app bundle; a
        /// path that is not an existing directory is first resolved through IO.GetFileInUserFolder.
        /// </summary>
        public static Process GetAppProcess(string appPath)
        {
            if (!Directory.Exists(appPath))
            {
                appPath = IO.GetFileInUserFolder(appPath);
            }
            appPath += "/Contents/MacOS/applet";
            appPath = IO.NormalizeDirSeparators(appPath, '/');

            return new Process { StartInfo = { FileName = appPath } };
        }

        public static AppKit.NSColor NSColorFromColor(Color source)
        {
            return AppKit.NSColor.FromRgba(source.R, source.G, source.B, source.A);
        }

        /// <summary>
        /// Returns the first existing path among: the original with forward slashes, the
        /// IO.GetMacPath form, the path under /Volumes, an smb:/ form, and the path under /Volumes
        /// with its first segment dropped. If none exists, the slash-normalized original is
        /// returned.
        /// </summary>
        internal static string SearchFile(string originalFilepath)
        {
            if (originalFilepath == null)
            {
                return null;
            }
            List<string> options = new List<string>();
            originalFilepath = originalFilepath.Replace('\\', '/');
            options.Add(originalFilepath);

            options.Add(IO.GetMacPath(originalFilepath));

            options.Add(IO.FileInFolder("/Volumes", originalFilepath));

            options.Add("smb:/" + IO.FileInFolder("/", originalFilepath));

            // For //server/share/dir/f.txt the segments are server, share, dir and f.txt, so the
            // last option is built from share/dir/f.txt.
            string[] firstFolders = originalFilepath.Split('/', StringSplitOptions.RemoveEmptyEntries);

            options.Add(IO.FileInFolder("/Volumes/", string.Join('/', firstFolders, 1, firstFolders.Length - 1)));


            foreach (string option in options)
            {
                if (File.Exists(option))
                {
                    return option;
                }
            }
            return originalFilepath;
        }

        /// <summary>
        /// A leading ; means reveal: the rest of the path becomes a file URL that is selected in
        /// the file viewer. Any other path is opened with its default application.
        /// </summary>
        internal static void OpenFile(string path)
        {
            if (path.StartsWith(";"))
            {
                using Foundation.NSUrl url = new Foundation.NSUrl("file", "localhost", path.Substring(1));
                if (path.StartsWith(";"))
                {
                    AppKit.NSWorkspace.SharedWorkspace.ActivateFileViewer(new Foundation.NSUrl[] { url });
                }
            }
            else
            {
                AppKit.NSWorkspace.SharedWorkspace.OpenFile(path);
            }
        }
    }
#pragma warning restore CA1416
#pragma warning restore CS8602
}
