/*
 * Holds one render job's status as read from, or written to, a JSON file: the shared status file
 * or a per-machine .machinestatus file. The constructor and read load the file with retries and
 * copy the parsed values onto this instance, while set and AddActivity update the status and its
 * activity log, which write serializes back. read skips this machine's own file unless forced, and
 * when another machine's file cannot be parsed it asks that machine to refresh it. threadsInUse
 * and videoRenderPolicy prefer live values from this process over stored ones.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using IOPath = System.IO.Path;
using QuaviBex;

namespace RenderBoss.Renders
{
    public class RenderJobStatus : SelfLogging
    {
        /// <summary>
        /// Set only by the file constructor, so instances created by JSON deserialization leave
        /// parent, machine and file null.
        /// </summary>
        internal RenderJob parent;
        internal RenderMachine machine;
        internal FileInfo file;
        /// <summary>
        /// Null whenever file is null, as on instances built with the parameterless constructor.
        /// </summary>
        internal string filepath { get { return file?.FullName; } }
        public DateTime writeTime { get; set; }
        public DateTime timeStarted { get; set; } = DateTime.MinValue;
        public DateTime timeAdded { get; set; } = DateTime.Now;
        public DateTime timeFinished { get; set; } = DateTime.MinValue;
        readonly List<string> activityList = new List<string>();

        /// <summary>
        /// Defaults to now, so a new status lets the cleaner accept the job at once; the cleaner
        /// pushes it forward to delay re-adding.
        /// </summary>
        public DateTime nextCleanupTime { get; set; } = DateTime.Now;
        public int mmEta { get; set; } = -1;
        /// <summary>
        /// The cleaner compares this against the literal strings "Pending", "Success", "Error" and
        /// "Stopped".
        /// </summary>
        public string status { get; set; } = "Pending";
        public string reason { get; set; } = "";
        public string machineName { get; set; } = Environment.MachineName;

        private int _savedThreadNumber;

        /// <summary>
        /// Returns the live running-thread count when this process has a thread manager; otherwise
        /// it returns the stored value, such as the one set by deserialization.
        /// </summary>
        public int threadsInUse
        {
            get
            {
                if (RenderBoss.ThreadManager != null)
                {
                    return RenderBoss.ThreadManager.getRunningThreadCount();
                }
                else
                {
                    return _savedThreadNumber;
                }
            }
            set { _savedThreadNumber = value; }
        }

        public long fastestThreadCountMillisPerThread { get; set; }

        public int fastestThreadCount { get; set; }

        public long estimatedMillisPerVideoFrame { get; set; }

        public List<string> errorLines = new List<string>();
        public List<string> warningLines = new List<string>();


        public List<string> missingEffectWarnings = new List<string>();
        public List<AEEffect> missingEffects = new List<AEEffect>();



        /// <summary>
        /// Write time of the file, captured just before the last read that got non-blank text; it
        /// is set even when that text could not be parsed.
        /// </summary>
        internal DateTime lastRead = DateTime.MinValue;


        /// <summary>
        /// Reads always return a copy, and an empty array when there are no entries. The setter
        /// replaces the list, so reading a status again does not repeat its entries.
        /// </summary>
        public string[] activity
        {
            get
            {
                if (activityList == null)
                {
                    return new string[0];
                }

                if (activityList.Count == 0)
                {
                    return new string[0]; 
                }

                return activityList.ToArray(); 
            }
            set
            {
                activityList.Clear();
                activityList.AddRange(value);
            }
        }

        /// <summary>
        /// Used by JsonConvert to create instances; parent, machine and file stay null.
        /// </summary>
        public RenderJobStatus() { }

        public RenderJobStatus(FileInfo file, RenderJob parent, RenderMachine machine = null)
        {
            this.parent = parent;
            this.machine = machine;
            initialize(file);
        }

        private void initialize(FileInfo file)
        {
            this.file = file;
            string readText = null;

            if (file.Exists)
            {
                LogDebug($"Initializing from {file.Length} chars in {file.FullName}");
                if (file.Length > 0)
                {
                    // Up to 20 reads, 25 ms apart, until the text is non-blank. If the first two
                    // reads return empty, the third is tried after about 50 ms.
                    for (int ii = 0; ii < 20; ii ++)
                    {
                        readText = readFile();
                        if (!string.IsNullOrWhiteSpace(readText))
                        {
                            break;
                        }
                        Thread.Sleep(25);
                    }

                    LogDebug($"  Initialized {file.Length} chars in {file.Name}");
                }
                else
                {
                    LogDebug($"  Couldn't initialize {file.Name}. Exists: {file.Exists}");
                }
            }

            if (!string.IsNullOrWhiteSpace(readText))
            {
                // Any failure in the fallback parse leaves the default values in place.
                try
                {
                    RenderJobStatus readStatus = null;
                    try
                    {
                        readStatus = JsonConvert.DeserializeObject<RenderJobStatus>(readText);
                    }
                    catch (Newtonsoft.Json.JsonReaderException)
                    {
                        // readFile has already URL-decoded once, so this fallback decodes a second
                        // time before parsing again.
                        readStatus = JsonConvert.DeserializeObject<RenderJobStatus>(TextTools.UrlDecode(readText));
                    }

                    if (readStatus != null)
                    {
                        Tools.CopyPropertiesT(readStatus, this);
                        // The four lists are public fields, so they are assigned explicitly after
                        // the property copy.
                        warningLines = readStatus.warningLines;
                        errorLines = readStatus.errorLines;
                        missingEffects = readStatus.missingEffects;
                        missingEffectWarnings = readStatus.missingEffectWarnings;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public DateTime getWriteTime()
        {
            return writeTime;
        }

        public void AddActivity(string name)
        {
            AddActivity(DateTime.Now, name);
        }

        public void AddActivity(DateTime time, string name)
        {
            // Each entry is a Zulu-formatted timestamp, a fixed separator and the text.
            activityList.Add(DateTimeTools.ZuluTime(time) + "    |   " + name);
        }

        public static string StatusWithReason(string status, string reason)
        {
            string sReason = "";
            if (!string.IsNullOrWhiteSpace(reason))
            {
                sReason = "(" + reason + ")";
            }
            // An empty reason leaves a trailing space: "Error" with "Timeout" gives "Error
            // (Timeout)", while "Success" with "" gives "Success ".
            return status + " " + sReason;
        }

        public void copyStatusFrom(RenderJobStatus origin)
        {
            // Adopts another machine's status and reason, and logs them as set by that machine
            // while this one was offline.
            string log = "Status " + StatusWithReason(origin.status, origin.reason) + " (set by " + origin.machineName + " while this machine was offline)";
            set(origin.status, origin.reason, log);
        }

        public void set(string status, string reason)
        {
            set(status, reason, null);
        }
        public void set(string status, string reason, string activityLog)
        {
            // An activity entry is added only when the status or reason changes; setting the same
            // pair again just reassigns it.
            if (status != this.status || reason != this.reason)
            {
                if (activityLog == null)
                {
                    AddActivity("Status: " + StatusWithReason(status, reason));
                }
                else
                {
                    AddActivity(activityLog);
                }
            }

            this.status = status;
            this.reason = reason;
        }

        public bool write()
        {
            // Paths ending in .status are not written and return false, so only other paths, such
            // as .machinestatus files, get written.
            if (filepath.EndsWith(".status"))
            {
                return false;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();

            var fle = new FlexFile(filepath);
            if (fle.Directory != null)
            {
                if (!fle.Directory.Exists)
                {
                    IO.CreateAllDirs(fle.Directory);
                }
            }

            string json = "";
            json = JsonConvert.SerializeObject(this);
            try
            {
                fle.write(json);
            }
            catch (Exception e)
            {
                Logger.Add(e, "Writing RenderJobStatus to " + filepath);
            }

            LogDebug($"Status written in {watch.ElapsedMilliseconds} millis");
            return true;
        }




        public string readFile()
        {
            if (filepath == null)
            {
                return null;
            }
            var fle = new FlexFile(filepath);
            string readText = fle.readText();
            // The returned text is already URL-decoded, so callers that decode again apply a
            // second decode.
            return TextTools.UrlDecode(readText);
        }


        /// <summary>
        /// Cuts the JSON at the activity array and closes it as an empty array, so a damaged
        /// activity list does not stop parsing. For example, {"status":"Error","activity":["x
        /// becomes {"status":"Error","activity":[]}. A missing token or null text makes Substring
        /// throw, and null is returned.
        /// </summary>
        public string truncateActivityFromJson(string readText)
        {
            try
            {
                var token = "\"activity\":[";
                var index1 = readText.IndexOf(token);
                return readText.Substring(0, index1) + token + "]}";
            }
            catch (Exception ) { }

            return null;
        }


        public void read()
        {
            read(false);
        }

        /// <summary>
        /// Makes up to 10 reads, pausing a random 20 to 99 ms between them, and tries four parse
        /// variants on each read: decoded, decoded with activity truncated, raw, and raw with
        /// activity truncated. The first variant that parses wins.
        /// </summary>
        public void read(bool force)
        {
            string machineRead = null;
            // For Job1.PC7.machinestatus the part before the extension is Job1.PC7, so machineRead
            // becomes PC7, the machine that owns the file.
            var r = filepath.LastIndexOf(".machinestatus");
            if (r != -1)
            {
                var fname = filepath.Substring(0, r);
                r = fname.LastIndexOf('.');
                if (r != -1)
                {
                    if (r + 1 < fname.Length)
                    {
                        machineRead = fname.Substring(r + 1);
                    }
                }
            }

            if (!force)
            {
                // Unforced reads skip this machine's own machinestatus file and keep the in-memory
                // values.
                if (filepath.EndsWith("." + Environment.MachineName + ".machinestatus"))
                {
                    return; 
                }
            }

            var fileInfo = file;
            fileInfo.Refresh();
            if (!fileInfo.Exists)
            {
                return;
            }

            LogDebug($"Reading {fileInfo.Length} chars in {fileInfo.Name}");
            var lastFileWriteTime = fileInfo.LastWriteTime;
            string readText = "";
            RenderJobStatus readStatus = null;

            string[] readmethods = new string[] 
            {
                "URL Decoded",
                "URL Decoded (truncated activity)",
                "Read directly",
                "Read Directly (truncated activity)"
            };
            for (int ii = 0; ii < 10; ii ++)
            {
                readText = readFile();
                if (!string.IsNullOrWhiteSpace(readText))
                {
                    for (int jj = 0; jj < 4; jj++)
                    {
                        string textToRead = null;

                        switch (jj)
                        {
                            case 0:
                                textToRead = TextTools.UrlDecode(readText);
                                break;
                            case 1:
                                textToRead = truncateActivityFromJson(TextTools.UrlDecode(readText));
                                break;
                            case 2:
                                textToRead = readText;
                                break;
                            case 3:
                                textToRead = truncateActivityFromJson(readText);
                                break;
                        }

                        if (textToRead != null)
                        {
                            try
                            {
                                readStatus = JsonConvert.DeserializeObject<RenderJobStatus>(textToRead);
                                if (jj > 0 || ii > 0)
                                {
                                    SelfLogging.Log($"Read Status JSON ({readmethods[jj]}, attempt {ii+1})");
                                }
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            // A successful parse ends the variant loop; a failed parse continues
                            // with the next variant.
                            break;
                        }
                    }
                }
                if (readStatus != null) { break;  }
                Thread.Sleep(new Random().Next(20, 100));
            }


            // Only blank text from the last read ends the method here, leaving lastRead unchanged.
            if (string.IsNullOrWhiteSpace(readText))
            {
                LogDebug("   Status JSON file was null or empty");
                return;
            }

            LogDebug($"   Read. JSON is valid: {readStatus != null} | {fileInfo.Name}");
            if (readStatus != null)
            {
                Tools.CopyPropertiesT(readStatus, this);
            }
            else
            {
                if (machineRead != null)
                {
                    // When another machine's file cannot be parsed, that machine is sent a refresh
                    // action naming the job.
                    RenderBoss.Remote.sendActionToMachine("refresh render status;" + parent?.getName(), machineRead);
                    SelfLogging.Log("Error Converting JSON (RenderJobStatus) (asked machine '" + machineRead + "' to refresh)" + "\nFile:" + filepath + "\nRead Text:\n" + readText);
                }
                else
                {
                    SelfLogging.Log("Converting JSON (RenderJobStatus)" + "\nFile:" + filepath + "\nRead Text:\n" + readText);
                }
            }

            lastRead = lastFileWriteTime;
        }

        /// <summary>
        /// Changes whenever the status, the reason or any of the three timestamps change.
        /// </summary>
        internal string statusSumForHash { get { return status + reason + timeAdded + timeStarted + timeFinished; } private set { } }

        /// <summary>
        /// Priority order is the job's machine, then the stored value (another machine's, read from
        /// its file), then this machine.
        /// </summary>
        public int videoRenderPolicy
        {
            get
            {
                if (machine != null)
                {
                    return machine.VideoRenderPolicy;
                }
                if (_videoRenderPolicy == -1 && RenderBoss.thisMachine != null)
                {
                    return RenderBoss.thisMachine.VideoRenderPolicy;
                }

                return _videoRenderPolicy;
            }
            set { _videoRenderPolicy = value; }
        }
        /// <summary>
        /// -1 means no stored value, so the getter falls back to this machine's policy when one
        /// exists.
        /// </summary>
        int _videoRenderPolicy = -1;

        /// <summary>
        /// "Error" with reason "Timeout" gives "Error - Timeout"; an empty reason gives just the
        /// status.
        /// </summary>
        public string getStatusForUI()
        {
            string statusText = status;
            if (!String.IsNullOrEmpty(reason))
            {
                statusText = statusText + " - " + reason;
            }

            return statusText;
        }
    }
}
