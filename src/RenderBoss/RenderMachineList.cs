/*
 * Keeps an in-memory list of render machines in step with the machine files in the machines folder
 * and answers lookups, filtered views and sorted copies of it. A refresh guards against re-entry,
 * gathers the .rbn and .json files in last-write order and, for each file not skipped, builds a
 * RenderMachine, matches it to a tracked machine by file path or IsSameMachine, and either adds it
 * or merges it through UpdateMachineInfo. A per-pass processed list stops one machine being
 * applied twice. Lookups, filters, sorting and the checksum all read the shared machines list or a
 * copy of it.
 */
using QuaviBex;
using RenderBoss.Tables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenderBoss
{
    /// <summary>
    /// Class RenderMachineList.
    /// Implements the <see cref="RenderBoss.SelfLogging" />
    /// </summary>
    /// <seealso cref="RenderBoss.SelfLogging" />
    internal class RenderMachineList : SelfLogging
    {
        /// <summary>
        /// Gets the current checksum.
        /// </summary>
        /// <value>The current checksum.</value>
        internal string CurrentChecksum
        {
            get
            {
                // Each machine adds its name, status, details, video render policy, current
                // render, IP, threads, render name and a staleness flag, in list order, so the
                // hash changes when any of these change, when machines are added, removed or
                // reordered, or when a machine passes five minutes unseen. Example: a machine last
                // seen six minutes ago contributes "True" instead of "False".
                string fullString = "";
                foreach (RenderMachine machine in machines)
                {
                    bool isOld = (DateTime.Now - machine.LastSeen).TotalMinutes > 5;
                    fullString += $"{machine.Name}{machine.Status}{machine.StatusDetails}{machine.VideoRenderPolicy}{machine.currentRender}{machine.IP}{machine.Threads}{machine.RenderName}{isOld}";
                }
                Console.WriteLine(fullString);
                // Only the hash is returned, so callers can compare list states without handling
                // the concatenated text.
                return Encryption.CalculateMD5Hash(fullString);
            }
        }
        /// <summary>
        /// The boss
        /// </summary>
        private RenderBoss boss;
        /// <summary>
        /// The machines
        /// </summary>
        internal List<RenderMachine> machines = new List<RenderMachine>();
        /// <summary>
        /// The machines online
        /// </summary>
        private List<RenderMachine> machines_Online = new List<RenderMachine>();
        /// <summary>
        /// Gets or sets a value indicating whether [refresh machine files].
        /// </summary>
        /// <value><c>true</c> if [refresh machine files]; otherwise, <c>false</c>.</value>
        internal bool refreshMachineFiles { get; set; } = true;
        /// <summary>
        /// The machine filetype
        /// </summary>
        public const string MACHINE_FILETYPE = ".rbn";
        /// <summary>
        /// The json machine filetype
        /// </summary>
        public const string JSON_MACHINE_FILETYPE = ".json";

        /// <summary>
        /// The saved checksum
        /// </summary>
        internal string SavedChecksum = "";
        /// <summary>
        /// The updating from files
        /// </summary>
        private bool updatingFromFiles = false;
        /// <summary>
        /// Initializes a new instance of the <see cref="RenderMachineList"/> class.
        /// </summary>
        /// <param name="main">The main.</param>
        internal RenderMachineList(RenderBoss main)
        {
            // The owner is kept only to pass into each RenderMachine this list builds from a file.
            this.boss = main;
        }

        /// <summary>
        /// Returns a sorted copy and leaves the shared list untouched; column 1 sorts by status
        /// text, 2 by current render name, 3 by video render policy, 4 by app version, and any
        /// other value leaves compared at zero so the copy keeps its original order.
        /// </summary>
        internal List<RenderMachine> getSortedMachineList(int valueToSortFor, bool ascendent)
        {
            List<RenderMachine> newlist = new List<RenderMachine>();
            newlist.AddRange(machines);
            // One pass per machine over every adjacent pair, like a bubble sort, so the work grows
            // with the square of the machine count; a pass moves an item at most one place towards
            // the front, which is why Count passes are needed.
            for (int i = 0; i < newlist.Count; i++)
            {
                for (int k = 0; k < newlist.Count - 1; k++)
                {
                    RenderMachine machine1 = newlist[k];
                    RenderMachine machine2 = newlist[k + 1];
                    // For descending order the pair is read reversed, so the same positive test
                    // finds pairs whose later machine belongs first. Example: descending policies
                    // 1 then 3 compare 3 with 1, giving a positive result and a swap.
                    if (!ascendent)
                    {
                        machine1 = newlist[k + 1];
                        machine2 = newlist[k];
                    }
                    int compared = 0;
                    try
                    {
                        switch (valueToSortFor)
                        {
                            case 1:
                                string status1 = machine1.getMachineStatus();
                                string status2 = machine2.getMachineStatus();
                                compared = String.Compare(status1, status2, StringComparison.OrdinalIgnoreCase);
                                break;
                            case 2:
                                // A machine with no current render yields null, and String.Compare
                                // orders null before any text, so such machines come first
                                // ascending and last descending.
                                string render1 = machine1.currentRender?.getName();
                                string render2 = machine2.currentRender?.getName();
                                compared = String.Compare(render1, render2, StringComparison.OrdinalIgnoreCase);
                                break;
                            case 3:
                                int p1 = machine1.VideoRenderPolicy;
                                int p2 = machine2.VideoRenderPolicy;
                                // Policies compare as integers, so 10 sorts after 9 rather than
                                // before it as text would.
                                compared = p1.CompareTo(p2);
                                break;
                            case 4:
                                string v1 = machine1.AppVersion;
                                string v2 = machine2.AppVersion;
                                // Versions go through Versioning.CompareVersions instead of a text
                                // compare; only the sign of its result matters here.
                                compared = Versioning.CompareVersions(v1, v2);
                                break;
                        }
                        // A pair out of order for the direction moves the later machine in front;
                        // any positive value from the comparer counts.
                        if (compared > 0)
                        {
                            RenderMachine temp = machine2;
                            if (!ascendent)
                            {
                                // When descending, machine1 is the element at k + 1, so it is the
                                // one that must move forward.
                                temp = machine1;
                            }
                            // Removing and reinserting at k moves the later machine in front of
                            // its neighbour; the outer loop repeats passes until the order
                            // settles.
                            newlist.Remove(temp);
                            newlist.Insert(k, temp);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing comparison is logged and that pair keeps its order; the sort
                        // carries on, and the same failure is logged again on each later pass.
                        LogError(e, $"Error sorting machines by column {valueToSortFor}");
                    }
                }
            }
            return newlist;
        }

        /// <summary>
        /// Updates from files.
        /// </summary>
        /// <param name="clearBeforeUpdating">if set to <c>true</c> [clear before updating].</param>
        internal void updateFromFiles(bool clearBeforeUpdating = false)
        {
            // The flag makes a call that arrives while a refresh is running return at once without
            // reading any files.
            if (updatingFromFiles)
            {
                return;
            }
            try
            {
                updatingFromFiles = true;
                if (clearBeforeUpdating)
                {
                    // Clearing first lets machines whose files are gone drop out; without it,
                    // tracked machines stay even when their file no longer exists.
                    machines.Clear();
                }
                updateFromFilesNoMultiProcessValidation();
            }
            catch (UnauthorizedAccessException e)
            {
                LogError(e, "Machines Folder Access Error", false);
            }
            catch (Exception e)
            {
                LogError(e, "Updating From Machine Files");
            }
            // Both catch blocks together take every exception and the flag is reset after them, so
            // a failed refresh does not block later ones.
            updatingFromFiles = false;
        }
        /// <summary>
        /// Updates from files no multi process validation.
        /// </summary>
        private void updateFromFilesNoMultiProcessValidation()
        {
            // A dedicated logger is created for this pass with printing switched off for its
            // channel, and it is passed along to each updateMachineFromFile call.
            Logger machineFileUpdateTracker = new Logger("Machine files Update");
            Logger.setPrintChannel(machineFileUpdateTracker.channel, false);
            DirectoryInfo machinesDir = RenderBoss.GetMachinesDir();
            // A null or missing machines folder returns without touching the list.
            if (machinesDir == null)
            {
                return;
            }
            if (!machinesDir.Exists)
            {
                return;
            }
            try
            {
                List<FileInfo> sheets = new List<FileInfo>();
                // Legacy .rbn files and .json files are gathered into one list before ordering.
                sheets.AddRange(machinesDir.GetFiles($"*{MACHINE_FILETYPE}"));
                sheets.AddRange(machinesDir.GetFiles($"*{JSON_MACHINE_FILETYPE}"));
                // Each machine read in this pass is recorded here so updateMachineFromFile can
                // skip later files for a machine already applied, such as a .rbn and its
                // .rbn.json.
                List<RenderMachine> machinesProcessed = new List<RenderMachine>();
                // The last-write ordering decides which file wins when several describe the same
                // machine, because later ones are skipped.
                foreach (FileInfo file in QuaviBex.IO.SortFilesByLastWrite(sheets, false))
                {
                    try
                    {
                        updateMachineFromFile(file, machinesProcessed, machineFileUpdateTracker);
                    }
                    catch (Exception e)
                    {
                        // One unreadable file is logged and skipped so the remaining files still
                        // load.
                        SelfLogging.LogError(e, $"Reading Machine file '{file}'");
                    }
                }
            }
            catch (Exception e)
            {
                // The exact-type test sends only UnauthorizedAccessException itself, not a
                // subclass, to the access-error notification; every other failure is logged.
                if (e.GetType() == new UnauthorizedAccessException().GetType())
                {
                    RenderBoss.NotifyAboutAccessError(e);
                }
                else
                {
                    Logger.LogError(e, "Updating Machine List from files");
                }
            }
        }
        /// <summary>
        /// Updates the machine from file.
        /// </summary>
        /// <param name="foundFile">The found file.</param>
        /// <param name="machinesProcessed">The machines processed.</param>
        /// <param name="logger">The logger.</param>
        internal void updateMachineFromFile(FileInfo foundFile, List<RenderMachine> machinesProcessed = null, Logger logger = null)
        {
            // Looks up the tracked machine by path first; for a .json file this also finds a
            // machine stored under the matching .rbn path, as getMachineByFile allows.
            RenderMachine existingMachine = getMachineByFile(foundFile.FullName);
            RenderMachine newMachine = null;
            // Both early exits apply only when machinesProcessed is supplied, as in a full pass; a
            // direct call with null skips these checks.
            if (existingMachine != null && machinesProcessed != null)
            {
                if (ListContainsMachine(machinesProcessed, existingMachine))
                {
                    return;
                }
                else if (existingMachine.lastUpdatedByRemote != DateTime.MinValue)
                {
                    TimeSpan span = DateTime.Now - existingMachine.lastUpdatedByRemote;
                    if (span.TotalMinutes < 10) // not older than 10 minutes
                    {
                        return;
                    }
                }
            }

            FileInfo machineFile;
            int index;
            if (foundFile.FullName.EndsWith(JSON_MACHINE_FILETYPE, StringComparison.OrdinalIgnoreCase))
            {
                // The .rbn path is rebuilt by cutting just after the last ".rbn". Example:
                // machines\pc1.rbn.json finds ".rbn" and keeps up to index + 4, giving
                // machines\pc1.rbn, which is the path handed to the RenderMachine constructor.
                index = foundFile.FullName.LastIndexOf(MACHINE_FILETYPE);
                machineFile = new FileInfo(foundFile.FullName.Substring(0, index + MACHINE_FILETYPE.Length));
            }
            else if (!RenderMachine.READS_WRITES_LEGACY_FILES)
            {
                return;
            }
            else
            {
                machineFile = foundFile;
            }
            RenderMachine machineFromFile = new RenderMachine(boss, machineFile);
            // A match by IsSameMachine overrides the path match, so a machine already tracked
            // under another file path is merged instead of added twice.
            RenderMachine existingMachineFromFile = getMachine(machineFromFile);
            if (existingMachineFromFile != null)
            {
                existingMachine = existingMachineFromFile;
            }
            if (existingMachine == null)
            {
                newMachine = machineFromFile;
            }
            if (machinesProcessed != null)
            {
                // The fresh instance from the file is what gets recorded; ListContainsMachine
                // still recognises the tracked machine later through IsSameMachine.
                machinesProcessed.Add(machineFromFile);
            }
            if (newMachine != null)
            {
                machines.Add(newMachine);
                existingMachine = newMachine;
            }
            else
            {
                UpdateMachineInfo(existingMachine, machineFromFile);
                LogDebug($"Updated {existingMachine.Name} from file.");
            }
            // Only the exact status "offline" removes a machine from machines_Online; any other
            // status adds it once.
            if (existingMachine.Status == "offline")
            {
                machines_Online.Remove(existingMachine);
            }
            else
            {
                if (!machines_Online.Contains(existingMachine))
                {
                    machines_Online.Add(existingMachine);
                }
            }
        }

        /// <summary>
        /// Updates the machine information.
        /// </summary>
        /// <param name="existingMachine">The existing machine.</param>
        /// <param name="machineFromFile">The machine from file.</param>
        /// <returns>RenderMachine.</returns>
        public static RenderMachine UpdateMachineInfo(RenderMachine existingMachine, RenderMachine machineFromFile)
        {
            // The checksum is taken before merging so the change flag reflects this merge alone.
            string checksum = existingMachine.Checksum;
            List<string> unaddedNames = new List<string>();
            // The side seen more recently supplies the data. If the file is newer its properties
            // are copied onto the tracked machine and the tracked machine's earlier names plus the
            // file's name are added back afterwards, so no known name is lost; otherwise only the
            // file's names are added.
            if (existingMachine.LastSeen < machineFromFile.LastSeen)
            {
                unaddedNames.AddRange(existingMachine.Names);
                unaddedNames.Add(machineFromFile.Name);
                Tools.CopyPropertiesT(machineFromFile, existingMachine);
            }
            else
            {
                unaddedNames.Add(machineFromFile.Name);
                unaddedNames.AddRange(machineFromFile.Names);
            }
            if (unaddedNames != null)
            {
                foreach (string name in unaddedNames)
                {
                    existingMachine.AddName(name);
                }
            }
            // This is true when the checksum changed.
            existingMachine.propertiesChanged = !existingMachine.Checksum.Equals(checksum);
            // The same tracked instance is returned, so callers already holding it see the merged
            // state.
            return existingMachine;
        }
        /// <summary>
        /// Gets the machines online.
        /// </summary>
        /// <param name="update">if set to <c>true</c> [update].</param>
        /// <returns>List&lt;RenderMachine&gt;.</returns>
        public List<RenderMachine> getMachinesOnline(bool update = false)
        {

            // Matching is by prefix, so a status such as "rendering frame 5" counts as online.
            return filterMachinesByStatus(new[] { "paused", "ready", "rendering" }, update);
        }
        /// <summary>
        /// Filters the machines by status.
        /// </summary>
        /// <param name="statusAllowed">The statuses.</param>
        /// <param name="update">if set to <c>true</c> [update].</param>
        /// <returns>List&lt;RenderMachine&gt;.</returns>
        public List<RenderMachine> filterMachinesByStatus(string[] statusAllowed, bool update = false)
        {
            // With update set the list is refreshed first; if a refresh is already running, that
            // call returns at once and the filter sees the list as it stands.
            if (update)
            {
                updateFromFiles();
            }
            List<RenderMachine> online = new List<RenderMachine>();
            int i = 0;

            for (i = 0; i < machines.Count; i++)
            {
                // Statuses match as case-sensitive prefixes, the break adds each machine at most
                // once even when several statuses match, and list order is kept; an empty
                // statusAllowed gives an empty list.
                foreach (string status in statusAllowed)
                {
                    if (machines[i].Status.StartsWith(status))
                    {
                        online.Add(machines[i]);
                        break;
                    }
                }
            }
            return online;
        }
        /// <summary>
        /// Gets the active machines only.
        /// </summary>
        /// <param name="update">if set to <c>true</c> [update].</param>
        /// <param name="removeSelf">if set to <c>true</c> [remove self].</param>
        /// <returns>List&lt;RenderMachine&gt;.</returns>
        public List<RenderMachine> getActiveMachinesOnly(bool update = false, bool removeSelf = false)
        {
            if (update)
            {
                updateFromFiles();
            }
            int i = 0;

            // Works on a copy so the removals below leave the shared machines list unchanged.
            List<RenderMachine> online = new List<RenderMachine>();
            online.AddRange(machines);
            RenderMachine local = RenderBoss.thisMachine;
            SelfLogging.Log($"Started checking for Active Machines Only (active machines: {online?.Count}  this machine is null: {local == null})");
            for (i = 0; i < online.Count; i++)
            {
                bool isTheSameMachine = false;
                // With no local machine nothing counts as self, so removeSelf has no effect.
                if (local != null)
                {
                    isTheSameMachine = RenderBoss.thisMachine.IsSameMachine(online[i]);
                }
                // A machine is dropped when it is this machine and removeSelf is set, when its
                // status starts with offline, paused or unlicensed, or when it was last seen over
                // an hour ago. Example: last seen 10:00 at 11:30 gives 11:00, earlier than now, so
                // CompareTo returns -1 and it is removed.
                if ((removeSelf && isTheSameMachine) || online[i].Status.StartsWith("offline") || online[i].Status.StartsWith("paused") || online[i].Status.StartsWith("unlicensed") || online[i].LastSeen.AddHours(1).CompareTo(DateTime.Now) == -1)
                {
                    online.Remove(online[i]);
                    // Stepping back keeps the next machine, which has shifted into index i, from
                    // being skipped.
                    i--;
                }
            }
            SelfLogging.Log($"Finished checking for Active Machines Only (Final total: {online?.Count}");
            return online;
        }

        /// <summary>
        /// Adds the machine.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>RenderMachine.</returns>
        internal RenderMachine addMachine(FileInfo file)
        {

            // A file that does not exist yields null and nothing is added.
            if (!file.Exists)
            {
                return null;
            }
            // An already tracked file returns its existing machine unchanged, with nothing written
            // or added.
            RenderMachine m = getMachineByFile(file.FullName);
            if (m != null)
            {
                return m;
            }

            m = new RenderMachine(boss, file);
            m.write();
            machines.Add(m);
            return m;
        }
        /// <summary>
        /// Adds the machine.
        /// </summary>
        /// <param name="newMachine">The new machine.</param>
        /// <returns>RenderMachine.</returns>
        internal RenderMachine addMachine(RenderMachine newMachine)
        {
            if (newMachine == null)
            {
                return null;
            }
            // A machine that getMachineByName finds for the same name is replaced by the new
            // instance, which goes to the end of the list; only that first match is removed.
            RenderMachine existingMachine = getMachineByName(newMachine.Name);
            if (existingMachine != null)
            {
                machines.Remove(existingMachine);
            }
            machines.Add(newMachine);
            return newMachine;
        }

        /// <summary>
        /// Lists the contains machine.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="machine">The machine.</param>
        /// <returns><c>true</c> if the list contains the machine, <c>false</c> otherwise.</returns>
        public static bool ListContainsMachine(List<RenderMachine> list, RenderMachine machine)
        {
            if (list == null || machine == null)
            {
                return false;
            }
            // The Equals-based Contains check runs first; the IsSameMachine scan then catches a
            // different instance describing the same machine.
            if (list.Contains(machine))
            {
                return true;
            }
            foreach (RenderMachine mach in list)
            {
                if (mach.IsSameMachine(machine))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the machine by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>RenderMachine.</returns>
        internal RenderMachine getMachineByName(String name)
        {
            // A name with a colon is read as a name followed by MAC addresses: the text before the
            // first colon becomes the name and the rest, split on colons, gives the candidates.
            // Example: pc1:m1:m2 tries candidates including m1 and m2 first, then falls back to
            // the name pc1.
            if (name.Contains(':'))
            {
                int tempIndex = name.IndexOf(':');
                if (tempIndex >= 0)
                {
                    string temp = name;
                    name = temp.Substring(0, tempIndex);
                    temp = temp.Substring(tempIndex);
                    string[] machineWithMac = temp.Split(':');
                    RenderMachine macMatch = getMachineByMacAddresses(machineWithMac);
                    if (macMatch != null)
                    {
                        return macMatch;
                    }
                }
            }
            // Otherwise the first machine whose HasName accepts the name is returned, or null when
            // none does.
            foreach (RenderMachine machine in machines)
            {
                if (machine.HasName(name, true))
                {
                    return machine;
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the machine by file.
        /// </summary>
        /// <param name="filepath">The filepath.</param>
        /// <returns>RenderMachine.</returns>
        internal RenderMachine getMachineByFile(string filepath)
        {
            // A path matches exactly ignoring case, or, for a path ending in .json, when it begins
            // with the machine's stored path; that second test uses the default case-sensitive
            // comparisons. Example: stored machines\pc1.rbn matches machines\pc1.rbn.json.
            foreach (RenderMachine machine in machines)
            {
                if (machine.Filepath != null && filepath != null)
                {
                    if (machine.Filepath.Equals(filepath, StringComparison.OrdinalIgnoreCase))
                    {
                        return machine;
                    }
                    if (filepath.EndsWith(RenderMachineList.JSON_MACHINE_FILETYPE) && filepath.StartsWith(machine.Filepath))
                    {
                        return machine;
                    }
                }
            }
            return null;
        }

        internal RenderMachine getMachineByMacAddress(string mac)
        {
            // Wraps the single address in an array so it goes through the same containsMac search.
            return getMachineByMacAddresses(new string[] { mac });
        }
        internal RenderMachine getMachine(RenderMachine machine)
        {
            // Returns the first tracked machine that IsSameMachine matches, or null for a null
            // argument or no match.
            if (machine == null)
                return null;
            foreach (RenderMachine machineInList in machines)
            {
                if (machineInList.IsSameMachine(machine))
                    return machineInList;
            }
            return null;
        }
        /// <summary>
        /// Gets the machine by mac addresses.
        /// </summary>
        /// <param name="macs">The macs.</param>
        /// <returns>RenderMachine.</returns>
        internal RenderMachine getMachineByMacAddresses(string[] macs)
        {
            // A null array returns null; otherwise the first machine in list order whose
            // containsMac accepts the array is returned.
            if (macs == null)
            {
                return null;
            }
            foreach (RenderMachine machine in machines)
            {
                if (machine.containsMac(macs))
                {
                    return machine;
                }
            }
            return null;
        }

        internal TableForUI getTableForUI()
        {
            return new TableForUI();
        }
        /// <summary>
        /// Gets the list view items.
        /// </summary>
        /// <param name="sortColumn">The sort column.</param>
        /// <param name="ascendent">if set to <c>true</c> [ascendent].</param>
        /// <returns>Tuple&lt;List&lt;UpdatedListViewItem&gt;, System.String&gt;.</returns>
        internal Tuple<List<global::RenderBoss.Tables.UpdatedListViewItem>, string> getListViewItems(int sortColumn, bool ascendent)
        {
            return null;
        }
    }
}
