using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuaviBex;
using RenderBoss.Renders;

namespace RenderBoss
{
    /// <summary>
    /// One After Effects render thread. It launches the job's After Effects (aeExeInUse) with the project's
    /// render script and the variables file that RenderJob.exportVariables has just written. That launcher
    /// exits once the renderer runs, and RenderThreadManager adopts the renderer (subProcess) from pid.out.
    /// </summary>
    public class RenderProcess : Process
    {
        /// <summary>
        /// A launcher that exited this long ago without a renderer being adopted counts as exited.
        /// </summary>
        const int SECONDS_TO_ADOPT_RENDERER = 3;

        public int threadNumber;
        public int swapNumber { get; set; }
        public bool toBeKilledSoon;
        public bool closedCorrectly;
        public long adobeRamUsage { get; set; }
        public Process subProcess { get; set; }
        public bool started { get; private set; }

        /// <summary>
        /// Called once the process has started, when its Id can be read.
        /// </summary>
        public Func<RenderProcess, string> onStart { private get; set; }

        DateTime startTime;
        DateTime? executedTime;

        /// <summary>
        /// Set when After Effects' first message arrives from this thread.
        /// </summary>
        public bool aeExecuted
        {
            get => executedTime != null;
            set => executedTime = value ? executedTime ?? DateTime.Now : (DateTime?)null;
        }

        /// <summary>
        /// Seconds from the launch until After Effects executed (or until now, if it has not).
        /// </summary>
        public int secsToExecute => (int)((executedTime ?? DateTime.Now) - startTime).TotalSeconds;

        /// <summary>
        /// True once the launcher and the renderer it started have both exited.
        /// </summary>
        public bool HaveAllExited
        {
            get
            {
                if (!started) return true;
                if (!HasExited) return false;
                if (subProcess != null) return subProcess.HasExited;
                return (DateTime.Now - ExitTime).TotalSeconds > SECONDS_TO_ADOPT_RENDERER;
            }
        }

        public RenderProcess(int threadNumber, BossFileInfo info, bool hideWindow)
        {
            this.threadNumber = threadNumber;
            string variablesFile = new DirectoryInfo(IO.GetFileInAppFolder("")).GetFiles("var_*.in").Where(f => !f.Name.Contains("_archive"))
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
            StartInfo.FileName = info.aeExeInUse;
            StartInfo.Arguments = $"-r \"{AdobeTools.GetRenderScript(info.aeExeInUse)}\" \"{variablesFile}\"";
            StartInfo.UseShellExecute = false;
            StartInfo.CreateNoWindow = hideWindow;
            StartInfo.RedirectStandardOutput = true;
            StartInfo.RedirectStandardError = true;
            EnableRaisingEvents = true;
        }

        public new bool Start()
        {
            startTime = DateTime.Now;
            started = base.Start();
            if (started)
            {
                BeginOutputReadLine();
                BeginErrorReadLine();
                onStart?.Invoke(this);
            }
            return started;
        }
    }
}
