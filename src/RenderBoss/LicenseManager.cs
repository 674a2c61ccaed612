/*
 * Combines the license kept on this machine with license files that other machines write into a
 * shared machines folder, checks the result against how many machines are active, and reports to
 * an online license service. revalidateAll is the main path: it validates the saved license, uses
 * it directly when it allows unlimited machines or merges it with shared files in
 * updatedCombinedLicense, publishes this machine's shared file, then compares the allowed count
 * with active machines and may start online revalidation. savedLicense, unifiedLicense and the
 * processingOnlineAction marker are state shared by these methods and the background threads they
 * start. saveAndExit and removeLicense close the online session and remove or rewrite the files
 * that the save methods produce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using QuaviBex;
using Newtonsoft.Json;

namespace RenderBoss
{
    /// <summary>
    /// Holds the license state for the running app; the constructor receives the app object but
    /// keeps only a logger.
    /// </summary>
    internal class LicenseManager
    {
        /// <summary>
        /// The license the app acts on: savedLicense itself when it allows unlimited machines, or
        /// the merged copy built by updatedCombinedLicense; null until a revalidation finds one.
        /// </summary>
        public License unifiedLicense;
        /// <summary>
        /// Read by getMaxMachines and isNetLicense; this class does not assign it.
        /// </summary>
        public License netLicense;
        /// <summary>
        /// License entered by the user, loaded from file, or adopted from a shared file that allows
        /// copies; it is the one written locally and to the shared folder.
        /// </summary>
        public License savedLicense;
        public ValidationResult lastValidationResult;
        private Thread licTh;
        /// <summary>
        /// Reentrancy guard for revalidateAll; set before the main work and reset on each of its
        /// return paths after that point.
        /// </summary>
        internal bool isValidating;
        internal bool loaded;
        private int maxAllowedMachines;
        private FileStream netLicenseFS;
        private readonly Logger log;
        /// <summary>
        /// Reads false again once the exit thread finishes, because that thread clears
        /// ClosingThread as its last step.
        /// </summary>
        public bool isClosing => ClosingThread?.IsAlive == true;
        public Thread ClosingThread;
        internal bool useLocalHost => RenderBoss.Settings.useLocalHost;
        /// <summary>
        /// Non-null while an onlineAction request is in progress; holds the start time and caller
        /// for logging and doubles as the busy flag.
        /// </summary>
        private string processingOnlineAction;
        /// <summary>
        /// Latest action requested, including ones turned away as busy; the follow-up thread in
        /// onlineAction reads it to decide whether to resend.
        /// </summary>
        private int _lastOnlineActionToTake;
        internal readonly static string LICENSE_FILETYPE = "lic";

        internal bool testedOnline { get; set; }

        private Settings settings => RenderBoss.Settings;
        private string workFolder => RenderBoss.Settings.workfolder;
        /// <summary>
        /// Path of this machine's own license file, "local.lic" in the app folder.
        /// </summary>
        private string saveFile = IO.GetFileInAppFolder($"local.{LICENSE_FILETYPE}");

        internal LicenseManager(RenderBoss boss)
        {
            log = new Logger("License Manager");
        }

        /// <summary>
        /// With no unified license this reports not expired; a missing license is detected through
        /// hasValidLicense instead.
        /// </summary>
        internal bool expired()
        {
            if (unifiedLicense == null) return false;
            return unifiedLicense.isExpired();
        }

        /// <summary>
        /// Returns 0 without a license and -1 (unlimited) when the unified or net license is
        /// unlimited; otherwise the unified count plus the net and legacy licenses when each is a
        /// different, valid license with another key. Example: unified 2, valid net license with
        /// another key 3, legacy with the unified key → 2 + 3 = 5. The result is also cached in
        /// maxAllowedMachines.
        /// </summary>
        internal int getMaxMachines()
        {
            if(unifiedLicense == null)
            {
                return 0;
            }

            if(unifiedLicense.machinesAllowed == -1)
            {
                return -1;
            }

            if(netLicense != null && netLicense.machinesAllowed == -1)
            {
                return -1;
            }

            int max = unifiedLicense.machinesAllowed;

            // The reference check and the case-insensitive key comparison keep one license from
            // being counted twice.
            if (netLicense != null && netLicense != unifiedLicense && netLicense.valid && !netLicense.key.Equals(unifiedLicense.key, StringComparison.OrdinalIgnoreCase))
            {
                max += netLicense.machinesAllowed;
            }

            if(settings.license_legacy != null && settings.license_legacy != unifiedLicense && settings.license_legacy.valid && !settings.license_legacy.key.Equals(unifiedLicense.key, StringComparison.OrdinalIgnoreCase))
            {
                max+= settings.license_legacy.machinesAllowed;
            }

            maxAllowedMachines = max;
            return max;

        }

        internal string getNetworkLicenseFile() => IO.FileInFolder(RenderBoss.GetMachinesDir().FullName, "shared.lic1");
        
        /// <summary>
        /// Reference comparison, so it is also true when both fields are null.
        /// </summary>
        internal bool isNetLicense()
        {
            return unifiedLicense == netLicense;
        }

        internal bool hasValidLicense()
        {
            return isLicenseValid(unifiedLicense);
        }

        /// <summary>
        /// A null license counts as invalid.
        /// </summary>
        private bool isLicenseValid(License lic)
        {
            bool valid = false;
            if (lic != null && lic.valid)
            {
                valid = true;
            }
            return valid;
        }

        /// <summary>
        /// Refreshes the legacy license with the current public IP and machine list before
        /// validate(), so its validity reflects the machines present now; returns that validity.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TestSavedLicense()
        {
            if (settings.license_legacy == null)
            {
                log.add("No Saved License.", GetType().Name);
                return false;
            }

            Log("Opening Saved License...");
            settings.license_legacy.publicIP = RenderBoss.publicIP;
            settings.license_legacy.machines = RenderBoss.Machines.machineList.machines;
            settings.license_legacy.validate();

            Log("Internet: " + settings.license_legacy.internetConnection + "   Last Connected:" + settings.license_legacy.lastCheckedOnline + " Days: " + (DateTime.Now - settings.license_legacy.lastCheckedOnline).TotalDays);

            if (settings.license_legacy.valid)
            {
                log.add("Saved license Valid  - " + settings.license_legacy.name + " " + settings.license_legacy.email, Logger.print_debug_license);
                return true;
            }
            else
            {
                log.add("Saved License not valid", Logger.print_debug_license);
                return false;
            }
        }

        /// <summary>
        /// Prefers the merged license and falls back to savedLicense, which may itself be null.
        /// </summary>
        internal License getActiveLicense()
        {
            if (unifiedLicense != null)
            {
                return unifiedLicense;
            }
            else
            {
                return savedLicense;
            }
        }

        internal License getSavedLicense()
        {
            return savedLicense;
        }

        /// <summary>
        /// Runs three steps on a new thread, each in its own try so one failure does not skip the
        /// rest: close the online session (action -1), write the local file, and delete this
        /// machine's shared file without rewriting it. isClosing reflects this thread.
        /// </summary>
        internal void saveAndExit()
        {
            ClosingThread = new Thread(() =>
            {
                Logger log = new Logger("Exit Sequence");
                try
                {
                    onlineAction(-1);
                    log.add("Closed Online Session");
                }
                catch (Exception e)
                {
                    log.logError(e, "Closing Online Session");
                }

                try
                {
                    SaveLocalLicense();
                    log.add("Saved Local License");
                }
                catch (Exception e)
                {
                    log.logError(e,"Saving Local License");
                }

                try
                {
                    saveSharedLicense(false);
                    log.add("Saved Shared License");
                }
                catch (Exception e)
                {
                    log.logError(e, "Saving Shared License");
                }

                ClosingThread = null;
            });
            ClosingThread.Start();

        }

        /// <summary>
        /// Defaults to saveFile and savedLicense, refusing when there is no saved license or its
        /// key is blank. Stamps the object passed in with this machine's name and the save time,
        /// serializes it to JSON, encodes it with Settings.Encode and replaces the file;
        /// loadFromFile reverses these steps. Any exception yields false.
        /// </summary>
        internal bool SaveLocalLicense(string destinationFile = null, License licenseToSave = null)
        {

            if (destinationFile == null) destinationFile = saveFile;

            if (licenseToSave == null)
            {
                if (savedLicense == null)
                {
                    Log("No license to save.");
                    return false;
                }
                licenseToSave = savedLicense;

                if (string.IsNullOrWhiteSpace(licenseToSave?.key))
                {
                    Log("Can't save a local license with no key.");
                    return false;
                }
            }

            if(licenseToSave == null)
            {
                Log($"Couldn't save local license because object was null (destination: {destinationFile} | licenseToSave == savedLicense: {licenseToSave == savedLicense})");
                licenseToSave = getActiveLicense();
            }

            try
            {
                licenseToSave.owner = Environment.MachineName;
                licenseToSave.lastSaved = DateTime.Now;

                string toSave = Newtonsoft.Json.JsonConvert.SerializeObject(licenseToSave);
                toSave = Settings.Encode(toSave);

                // File.Delete does not throw for a missing file, so the first save also works.
                File.Delete(destinationFile);
                File.WriteAllText(destinationFile, toSave, Encoding.UTF8);
                Log($"Saved Local License - " + destinationFile);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.LogError(e, $"No access to save License to {destinationFile}.",false);
                return false;
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Saving License to {destinationFile}");
                return false;
            }
        }

        /// <summary>
        /// Without an argument it reads saveFile and marks the result as not a network license; a
        /// file passed in, such as one from the shared folder, keeps the flag as stored. Returns
        /// null for a missing path, a missing file or any read, decode or JSON error.
        /// </summary>
        internal License loadFromFile(FileInfo file = null)
        {
            bool loadedFromLocal = false;
            if (file == null)
            {
                if (saveFile == null)
                {
                    Log("Couldn't load local license because save filepath was null");
                    return null;
                }
                try
                {
                    file = new FileInfo(saveFile);
                    loadedFromLocal = true;
                }
                catch (Exception e)
                {
                    Logger.Add(e, "Couldn't load local license because save filepath was null");
                    return null;
                }
            }

            if (!file.Exists)
            {
                Log($"Couldn't load local license because save file does not exist ({file.FullName}).");
                return null;
            }

            try
            {
                string toUnseal = File.ReadAllText(file.FullName, Encoding.UTF8);

                toUnseal = Settings.AutoDecodeText(toUnseal);

                License lic = JsonConvert.DeserializeObject<License>(toUnseal);
                if (lic != null && loadedFromLocal) lic.isNetworkLicense = false;

                return lic;
            }
            catch(Exception e)
            {
                Logger.LogError(e, "Loading Local License");
            }

            return null;
        }

        internal void setSavedLicense(License lic)
        {
            savedLicense = lic;
        }

        /// <summary>
        /// Loads every license file in the machines folder into a dictionary keyed by license key;
        /// when two files share a key, the later one replaces the earlier. A missing folder gives
        /// an empty dictionary.
        /// </summary>
        internal Dictionary<string, License> getLocalNetLicenses()
        {
            DirectoryInfo netDir = RenderBoss.GetMachinesDir();
            Dictionary<string, License> netLicenses = new Dictionary<string, License>();

            if (netDir == null) return netLicenses;

            if (!netDir.Exists) return netLicenses;

            // This includes this machine's own shared file; updatedCombinedLicense filters it out
            // by key and owner.
            FileInfo[] files = netDir.GetFiles($"*.{LICENSE_FILETYPE}");

            Dictionary<string, License> lics = new Dictionary<string, License>();

            License lic;
            foreach (FileInfo file in files)
            {
                lic = loadFromFile(file);
                if (lic != null)
                {
                    try
                    {
                        // A null key makes Add throw ArgumentNullException, which derives from
                        // ArgumentException, so the indexer retry throws as well and that file is
                        // skipped without logging.
                        lics.Add(lic.key, lic);
                    }
                    catch (ArgumentException)
                    {
                        try
                        {
                            lics[lic.key] = lic;
                        }
                        catch(Exception)
                        {

                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Add(e,"Getting Local Nets", true, false);
                    }
                }
            }

            return lics;

        }

        /// <summary>
        /// Posts the license data, this machine and all active machines to the license service and
        /// returns its decision. Returns null when there is no license, when a request is already
        /// in progress, or on a network failure without a saved license; a response that fails to
        /// parse also leaves the result null. Action -1 is the one sent when closing or removing
        /// the license.
        /// </summary>
        internal LicenseServer.ConnectionResult onlineAction(int action = 0, [CallerMemberName] string caller = "", [CallerLineNumber] int callerLine = 0, int timeout = 10000)
        {
            if (unifiedLicense == null && savedLicense == null)
                return null; //Nothing to validate

            // While busy, only the requested action is recorded, so the follow-up thread of the
            // running call can send it.
            if (processingOnlineAction != null)
            {
                Log(" - - - - - Already processing Online Action: " + processingOnlineAction);
                _lastOnlineActionToTake = action;
                return null;
            }

            // Marks the call as busy before any network work begins.
            processingOnlineAction = $"{DateTimeTools.NowZulu()} {caller}:{callerLine}";
            _lastOnlineActionToTake = action; //Internet Connections may take a while so the action might have been overrided if a remote call arrived in the meantime.

            Log($"Validating Online: {action} | {caller}():{callerLine}{(useLocalHost? " | (Local)" : "")}");

            List<RenderMachine> validMachines = RenderBoss.Machines.machineList.getActiveMachinesOnly(true, false);
            string url = "https://license-server.example/api/LicenseAction?code=LICENSE_SERVER_FUNCTION_KEY";

            if (useLocalHost)
            {
                url = "http://localhost:7071/api/LicenseAction";
            }

            LicenseServer.ConnectionResult connectionResult = null;

            LicenseServer.ConnectionInput input = new LicenseServer.ConnectionInput();
            input.license = new LicenseServer.LicenseInfo();

            // The merged license is preferred as the source of the data sent; the saved license is
            // used only when no merged one exists.
            if(unifiedLicense != null)
            {
                Tools.CopyPropertiesT(unifiedLicense, input.license, log.logError);
            }
            else if(savedLicense != null)
            {
                Tools.CopyPropertiesT(savedLicense, input.license, log.logError);
            }

            string thisMachineName = Tools.ThisMachineName();

            input.action = action;
            input.machine = new LicenseServer.ConnectionMachine(thisMachineName, RenderBoss.publicIP);
            input.allMachines = new LicenseServer.ConnectionMachine[validMachines.Count];
            input.workFolder = RenderBoss.Settings.workfolder;

            // A machine whose entry fails to build leaves a null slot in the array instead of
            // stopping the request.
            for (int i = 0; i < input.allMachines.Length; i++)
            {
                try
                {
                    input.allMachines[i] = new LicenseServer.ConnectionMachine(validMachines[i].Name, validMachines[i].IP);
                }
                catch(Exception)
                {

                }
            }

            string input_serialized = JsonConvert.SerializeObject(input);

            string output = null;

            try
            {
                output = WebTools.Post(url, input_serialized,timeout, true);

                try
                {
                    connectionResult = JsonConvert.DeserializeObject<LicenseServer.ConnectionResult>(output);
                    Log($"Response: {(connectionResult.allowed ? "Allowed" : $"Not allowed ({connectionResult.reason})")} | Machines Connected: {connectionResult.machinesConnected}");

                    // The server's answer updates the saved license's deactivated flag,
                    // last-online time and time offset, which the offline fallback below relies
                    // on.
                    if(savedLicense != null)
                    {
                        savedLicense.deactivated = connectionResult.deactivated;
                        savedLicense.updateLastCheckedOnline();
                        savedLicense.updateTimeOffset(connectionResult.timestamp.ToUniversalTime());
                    }
                }
                catch(Exception e)
                {
                    Logger.Add(e, $"Parsing response from License Action server -- {connectionResult} --");
                }
            }
            catch (WebException e)
            {
                Logger.LogError(e, $"Getting response from Licensing server...");
                if (savedLicense == null)
                {
                    processingOnlineAction = null;
                    return null;
                }

                    //Handle License Server unavailable

                    int lastOnlineConnectionMaxDays = 20;

                    // Offline grace: days are measured with the license's own Now() against its
                    // last online check. Example: last check 25 days ago → 25 > 20, not allowed; 3
                    // days ago → allowed with a warning.
                    TimeSpan sinceLastOnline = savedLicense.Now() - savedLicense.lastCheckedOnline;
                    double daysOffline = sinceLastOnline.TotalDays;
                    connectionResult = new LicenseServer.ConnectionResult();

                    // A deactivated license is refused even inside the grace period.
                    if(daysOffline > lastOnlineConnectionMaxDays || savedLicense.deactivated)
                    {
                        connectionResult.allowed = false;
                        connectionResult.reason = $"Render Boss needs to have access to the internet at least once every {lastOnlineConnectionMaxDays} days.";
                    }
                    else
                    {
                        connectionResult.allowed = true;
                        Log($"No internet connection detected for {DateTimeTools.SecondsToHumanReadable((long)(DateTime.Now - savedLicense.lastCheckedOnline).TotalSeconds, 1)} (since {savedLicense.lastCheckedOnline})");
                        connectionResult.reason = $"Warning, no internet connection for {daysOffline} days.";
                    }

                    processingOnlineAction = null;

                    return connectionResult;
                
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Checking license online (connecting)");
            }

            // On paths that do not return early, the busy marker is cleared only after 2 seconds,
            // so calls in that window are turned away. Afterwards, if the setting is on, the
            // latest requested action is sent when it is non-zero and differs from this one.
            new Thread(() =>
            {
                Thread.Sleep(2000);
                processingOnlineAction = null;

                if (RenderBoss.Settings.sendNewOnlineActionAfterFinishing && _lastOnlineActionToTake != 0 && _lastOnlineActionToTake != action)
                {
                    onlineAction(_lastOnlineActionToTake);
                }
            }).Start();

            return connectionResult;
        }

        /// <summary>
        /// Starts from a copy of savedLicense and adds shared licenses from other machines that are
        /// unexpired, not deactivated and owned by a machine in one of the four listed statuses.
        /// Machine counts are summed, any -1 makes the total unlimited, and network counts take the
        /// maximum. Example: saved 2 plus shared files with 1 and 3 → 6. Returns null, leaving
        /// unifiedLicense unchanged, when there is neither a saved nor a qualifying shared license.
        /// </summary>
        internal License updatedCombinedLicense(List<RenderMachine> validMachines = null, bool update = true)
        {
            List<string> allValid = new List<string>();

            if (validMachines == null)
            {
                try
                {
                    validMachines = RenderBoss.Machines.machineList.filterMachinesByStatus(new string[] { "paused", "ready", "rendering", "unlicensed" }, update);
                }
                catch(Exception)
                {

                }
            }

            if (validMachines != null)
            {
                foreach (RenderMachine machine in validMachines)
                {
                    allValid.Add(machine.Name);
                }
            }

            //Get machines on network with license
            Dictionary<string, License> localLicenses = getLocalNetLicenses();
            License unified = new License(savedLicense);
            License copyLicense = null;
            License anyLicense = null;
            foreach (KeyValuePair<string, License> entry in localLicenses)
            {
                License lic = entry.Value;

                if (lic != null)
                {
                    //if not the savedLicense, or if not the same serialCode (not the same file to be true)
                    if (savedLicense == null || !lic.key.Equals(savedLicense.key, StringComparison.OrdinalIgnoreCase) && !lic.owner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!lic.isExpired() && !lic.deactivated && allValid.Contains(lic.owner))
                        {
                            if (anyLicense == null)
                                anyLicense = lic;

                            // Adding first and then checking for -1 keeps unlimited absorbing: 2 +
                            // (-1) gives 1, which is then overwritten with -1, and once -1 the
                            // total is never added to again.
                            if (unified.machinesAllowed != -1)
                            {
                                unified.machinesAllowed += lic.machinesAllowed;
                                if (lic.machinesAllowed == -1)
                                    unified.machinesAllowed = -1; //Unlimmited!
                            }

                            if (unified.networksAllowed != -1)
                            {
                                // Network allowance takes the largest value instead of a sum.
                                unified.networksAllowed = Math.Max(unified.networksAllowed, lic.networksAllowed);

                                if (lic.networksAllowed == -1)
                                    unified.networksAllowed = -1; //Unlimmited
                            }

                            // With no saved license, the first shared license that allows copies
                            // becomes the copy candidate and is re-owned by this machine; a later
                            // license replaces it only by allowing more total machines than the
                            // current best.
                            if (savedLicense == null)
                            {
                                if (lic.allowCopies)
                                {
                                    bool firstCopy = copyLicense == null;
                                    if (copyLicense != null)
                                        firstCopy = !copyLicense.allowCopies;

                                    if (firstCopy)
                                    {
                                        copyLicense = lic;
                                        copyLicense.isNetworkLicense = false;
                                        copyLicense.owner = Environment.MachineName;
                                    }
                                }

                                if (anyLicense.totalMachinesAllowed < lic.totalMachinesAllowed)
                                {
                                    anyLicense = lic;
                                    if (lic.allowCopies)
                                        copyLicense = lic;
                                }
                            }
                        }
                    }
                }
            }

            // Adopting the copy makes it this machine's savedLicense, so later saves write it
            // locally and to the shared folder.
            if (copyLicense != null && savedLicense == null)
            {
                savedLicense = copyLicense;
            }


            // With a saved license its name, email and key identify the merged license; a merged
            // license built only from shared files gets an empty key and the network flag, which
            // makes the view blank the key field.
            if (savedLicense != null)
            {
                unified.name = savedLicense.name;
                unified.email = savedLicense.email;
                unified.key = savedLicense.key;
                unified.isNetworkLicense = false;
            }
            else if (anyLicense != null)
            {
                unified.name = anyLicense.name;
                unified.email = anyLicense.email;
                unified.owner = anyLicense.owner;
                unified.key = "";
                unified.isNetworkLicense = true;
            }
            else
            {
                return null;
            }


            unifiedLicense = unified;

            return unified;
        }

        /// <summary>
        /// This machine's shared file, "&lt;machine name&gt;.lic" in the machines folder, which is
        /// among the files getLocalNetLicenses reads on every machine.
        /// </summary>
        internal FileInfo LocalNetFile => IO.GetFileInDir(RenderBoss.GetMachinesDir(), Environment.MachineName + $".{LICENSE_FILETYPE}");

        /// <summary>
        /// Does nothing without a saved license. Otherwise it first deletes this machine's shared
        /// file; with set false it stops there, and with true it writes a copy of savedLicense
        /// flagged as a network license through SaveLocalLicense, which stamps this machine as
        /// owner. Errors are ignored.
        /// </summary>
        internal void saveSharedLicense(bool set = true)
        {
            if(savedLicense == null)
            {
                return;
            }

            try
            {
                FileInfo toSave = LocalNetFile;
                if (toSave.Exists)
                {
                    toSave.Delete();
                }

                if (!set)
                {
                    return;
                }

                License tempsaved = new License(savedLicense);
                tempsaved.isNetworkLicense = true;
                SaveLocalLicense(toSave.FullName, tempsaved);
            }
            catch (Exception e)
            {

            }

        }

        /// <summary>
        /// Returns null when a validation is already running or the work folder fails its check; an
        /// exception during that check is only logged. Otherwise it settles savedLicense, builds
        /// unifiedLicense, publishes the shared file, then checks expiry and machine count.
        /// </summary>
        internal ValidationResult revalidateAll(License userInput = null, Func<License, string, string> refreshUI = null, bool onlineValidation = true)
        {
            if (isValidating) return null;


            try
            {
                if (!RenderBoss.ValidateWorkFolder().result)
                {
                    Log("Did not revalidate License because Work Folder is not valid, or has no read/write permissions.");
                    return null;
                }
            }
            catch(Exception e)
            {
                Logger.LogError(e,"Validating Work Folder");
            }

            isValidating = true;

            bool revalidated = false;

            // User input replaces the saved license only when its key validates; otherwise the
            // existing saved license is kept.
            if (userInput != null && userInput.validateKey(refreshUI))
            {
                savedLicense = userInput;
                revalidated = true;
            }


            if (savedLicense != null)
            {
                // The key is rechecked only when it was not already tested offline or is invalid,
                // and not just validated from user input.
                if (!savedLicense.testedOffline || !savedLicense.valid)
                {
                    if (!revalidated)
                    {
                        savedLicense.validateKey();
                    }
                }
            }

            bool combined = true;

            if (savedLicense != null)
            {
                // An unlimited saved license is used as is, so merging shared licenses is skipped.
                if (savedLicense.machinesAllowed == -1)
                {
                    Log("Unlimited Machines");
                    unifiedLicense = savedLicense;
                    combined = false;
                }
                else
                {
                    Log($"Machines Allowed in Saved License: {savedLicense.machinesAllowed}");
                }
            }

            if (combined)
            {
                updatedCombinedLicense();
            }

            // Republished on every run so other machines can merge this machine's license.
            if (savedLicense != null)
            {
                saveSharedLicense(true);
            }

            if (unifiedLicense == null)
            {
                isValidating = false;
                return new ValidationResult { validLicense = false, reason = "No valid license found", canRender = false };
            }

            if (onlineValidation)
            {
                testedOnline = false;
            }

            if (unifiedLicense.isExpired())
            {
                isValidating = false;
                return new ValidationResult { validLicense = false, reason = "License is expired.", canRender = false };
            }

            // Uses the merged count, not getMaxMachines.
            int maxMachines = unifiedLicense.machinesAllowed;

            List<RenderMachine> machinesOn;
            int machinesOnCount = 0;
            bool activeMachinesException = false;
            try
            {
                machinesOn = RenderBoss.Machines.machineList?.getActiveMachinesOnly(true, true);

                if(machinesOn != null)
                {
                    machinesOnCount = machinesOn.Count;
                }
            }
            catch(Exception e)
            {
                // If the machine list throws, the count falls back to 1 when the work folder is
                // watched and 0 otherwise.
                Logger.Add(e, "Getting List of Machines with Auto-Start On");
                machinesOn = new List<RenderMachine>();
                if (RenderBoss.Settings.watchWorkFolder)
                {
                    machinesOnCount = 1;
                }
                activeMachinesException = true;
            }

            try
            {
                Log("Checking if render will be allowed.");

                // Rendering is allowed when the allowance exceeds the active machine count or is
                // unlimited. Example: 2 allowed with 2 active → false; with 1 active → true.
                bool canRender = ((maxMachines > machinesOnCount) || maxMachines == -1) ? true : false;

                ValidationResult res = new ValidationResult { validLicense = true, canRender = canRender };

                Log($"Res created. Render allowed: {canRender}");

                if (!canRender)
                {
                    // Example: 1 active → "one machine is already on. Turn off the other
                    // machine…"; 3 active → "3 machines are already on. Turn off another
                    // machine…".
                    res.reason = (machinesOnCount > 1 ? $"{machinesOnCount}" : "one") + " machine" + ((machinesOnCount > 1) ? "s are" : " is") + " already on. Turn off " + ((machinesOnCount > 1) ? "another machine" : "the other machine") + ", or purchase an additional license (they can be combined).";
                }

                Log($"About to revalidate online - OnlineValidation:{onlineValidation} && canRender:{res.canRender}");

                // The online check is started only when the local count already allows rendering.
                if (onlineValidation && res.canRender)
                {
                    RenderBoss.RevalidateLicenseOnlineAndTakeAction();
                }

                Log($"About to invoke refreshUI. Is null:{refreshUI == null}");

                refreshUI?.Invoke(unifiedLicense, getUIText());

                isValidating = false;

                Log($"Finished validating");

                return res;
            }
            catch(Exception e)
            {
                Logger.Add(e, $"Final Revalidation. Error finding machines on: {activeMachinesException}");
                isValidating = false;
                return new ValidationResult { validLicense = true, canRender = false, reason = "Error: " + e.Message };
            }
        }

        /// <summary>
        /// Dereferences unifiedLicense in both branches, so it needs a merged license;
        /// revalidateAll calls it only after its null return.
        /// </summary>
        public string getUIText()
        {
            if(savedLicense != null)
            {
                return savedLicense.getTextForUI(unifiedLicense.machinesAllowed, unifiedLicense.networksAllowed);
            }
            else
            {
                return unifiedLicense.getTextForUI(0, 0);
            }
        }

        /// <summary>
        /// Clears the license in memory at once, while the online close and the file deletion run
        /// on their own threads; the callback runs after the deletion attempt.
        /// </summary>
        public void removeLicense(Func<string> callback = null)
        {
            new Thread(new ThreadStart(() =>
            {
                onlineAction(-1);
            })).Start();
            // Must run before savedLicense is nulled, since saveSharedLicense returns early
            // without a saved license and would leave the shared file behind.
            saveSharedLicense(false);
            savedLicense = null;
            unifiedLicense = null;

            new Thread(new ThreadStart(() =>
            {
                IO.TryDeleteFile(saveFile,3,100);
                callback?.Invoke();
            })).Start();

        }

        private void Log(string txt)
        {
            log.add(txt, GetType().Name);
        }
        
        /// <summary>
        /// Tells the other machines to recheck their license; returning null lets it serve as the
        /// Func&lt;string&gt; callback of removeLicense.
        /// </summary>
        public string sendLicenseRecheckCommand()
        {
            Log("Sending Recheck Command");
            try
            {
                RenderBoss.Remote.sendRemoteCommand("action;recheck license", false, false, true, false, null, false, true);
            }
            catch (Exception e)
            {
                log.add(e, "sendLicenseRecheckAction() ", true, false);
            }
            return null;
        }

        /// <summary>
        /// Turns auto-start off, removes the license (optionally telling other machines
        /// afterwards), shows the empty license in the UI and marks this machine unlicensed.
        /// </summary>
        internal void clearLicense(Func<License, string, string> updateUI = null, bool sendLicenseRecheckAction = true)
        {
            RenderBoss.ToggleAutoStart(false, "User-Input", false, 10);

            if (sendLicenseRecheckAction)
            {
                removeLicense(sendLicenseRecheckCommand);
            }
            else
            {
                removeLicense();
            }

            updateUI?.Invoke(License.Empty, "Awaiting for License Info");

            RenderBoss.thisMachine.setStatus("unlicensed", null, "", false);
        }

        /// <summary>
        /// Without a saved license it first clears state without broadcasting; the following
        /// revalidateAll may then adopt a copyable shared license. The machine status is set one
        /// second later on a separate thread.
        /// </summary>
        internal void recheckSavedLicense(Func<License, string, string> refreshUI = null, bool autoSetMachineStatus = true)
        {
            if (getSavedLicense()==null)
            {
                clearLicense(null,false);
            }

            //This will set in the UI the updated saved license info
            revalidateAll(null, refreshUI);

            if (autoSetMachineStatus)
            {
                new Thread(() =>
                {
                    Thread.Sleep(1000);
                    RenderBoss.autoSetMachineStatus(true, true);
                }).Start();
            }
        }

        /// <summary>
        /// The entered license becomes savedLicense only if revalidateAll finds that its key
        /// validates.
        /// </summary>
        internal void replaceSavedLicense(string name, string email, string key, bool allowCopies, Func<License, string, string> refreshUI)
        {
            License licenseInput = new License(name, email, key, allowCopies);

            Log($"Validating License entered by user ({name}, {email})");

            revalidateAll(licenseInput, refreshUI);

            new Thread(() =>
            {
                Thread.Sleep(1000);
                RenderBoss.autoSetMachineStatus(true, true);
            }).Start();

        }

    }
}
