using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace RenderBoss
{
    class ThreadRecorder : SelfLogging
    {
        string logChannel = typeof(ThreadRecorder).Name;

        List<SavedThread> threads = new List<SavedThread>();

        public ThreadRecorder()
        {
        }

        /// <summary>
        /// Records every process named "AE Render Boss" plus the current process, all marked isAE =
        /// false, so they can be told apart from render processes.
        /// </summary>
        internal void addSelf()
        {
            List<Process> processes = new List<Process>();
            processes.AddRange(Process.GetProcessesByName("AE Render Boss"));
            Process self = Process.GetCurrentProcess();
            if (!processes.Contains(self)) processes.Add(self);

            foreach (Process p in processes)
            {
                SavedThread th = new SavedThread();
                th.id = p.Id;
                th.name = p.ProcessName;
                th.isAE = false;
                this.add(th);
            }
        }


        FileInfo _thSaveFile;
        FileInfo threadSaveFile
        {
            get
            {
                if (_thSaveFile == null) _thSaveFile = new FileInfo(QuaviBex.IO.GetFileInAppFolder("AE Threads.json"));
                return _thSaveFile;
            }
        }

        /// <summary>
        /// Check if a thread already exists by its process ID
        /// </summary>
        internal bool exists(int id)
        {
            foreach (SavedThread th in threads)
                if (th.id == id)
                    return true;
            return false;
        }

        /// <summary>
        /// Add a thread by using the thread from an automationThread
        /// </summary>
        internal void add(RenderProcess thread)
        {
            // Reading Id or ProcessName throws when the process has not started yet. In that case
            // the same add is deferred through onStart and runs again once the process starts.
            try
            {
                SavedThread t = new SavedThread();
                t.id = thread.Id;
                t.name = thread.ProcessName;
                this.add(t);
            }
            catch (Exception)
            {
                Func<RenderProcess, string> func = new Func<RenderProcess, string>((proc) =>
                {
                    this.add(proc);
                    return null;
                });
                thread.onStart = func;
            }
        }

        /// <summary>
        /// Add a new Thread to the list and saves the file
        /// </summary>
        /// <param name="thread"></param>
        internal void add(SavedThread thread)
        {
            // Duplicate ids are ignored, but the file is rewritten on every call anyway.
            if (!exists(thread.id)) threads.Add(thread);
            save();
        }

        /// <summary>
        /// Save thread list as a json to a file
        /// </summary>
        internal void save()
        {

            try
            {
                Logger.Add("Saving Threads", logChannel);
                string json = JsonConvert.SerializeObject(this.threads);
                // The whole list is written each time, replacing any previous file; failures are
                // logged and swallowed, leaving the in-memory list unchanged.
                threadSaveFile.Delete();
                File.WriteAllText(threadSaveFile.FullName, json);
            }
            catch (Exception e) { Logger.LogError(e, "Trying to Save Thread File"); }
        }

        internal void load()
        {
            threads = this.getFromFile();
        }

        /// <summary>
        ///  Reads the Threads from the saved json on app data file and gives you a list of thread objects
        /// </summary>
        internal List<SavedThread> getFromFile()
        {
            // A missing file yields an empty list, so load() never leaves threads null for that
            // case.
            if (!threadSaveFile.Exists)
            {
                return new List<SavedThread>();
            }

            return JsonConvert.DeserializeObject<List<SavedThread>>(File.ReadAllText(threadSaveFile.FullName));
        }

    }

    public class SavedThread
    {
        public int id;
        public string name;
        public bool isAE = true;
    }

}
