/*
 * Holds the app's user settings and moves them between memory and disk in two formats. The JSON
 * format serializes the whole object and, by default, encrypts it into info.jat. The line format
 * stores semicolon-separated "KEY>value" lines in config.dat. load prefers the JSON file, falls
 * back to the line file and otherwise applies defaults, and AutoDecodeText sits under both
 * readers, trying several decodings in turn. Changing the work folder through workfolder or
 * workfolderInfo writes wf.dat on a background thread, and loading pushes videoRenderPolicy into
 * the shared machine object and the first-run flag into RenderBoss.Info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using static QuaviBex.DateTimeTools;
using static QuaviBex.Encryption;
using static QuaviBex.IO;
using static QuaviBex.Tools;

namespace RenderBoss {

    #region Settings Class

    /// <summary>
    /// This is the core settings class.
    /// It's responsible for loading and saving all of the settings file. 
    /// To avoid compatibility issues when editing, do not rename any of the properties, or change their types. 
    /// It will prevent loading the file, an the loss of settings.
    /// </summary>
    internal partial class Settings : SelfLogging {

        /// <summary>
        /// Set to true at the end of every path through load, including the no-file path and the
        /// defaults path.
        /// </summary>
        internal bool allLoaded;
        /// <summary>
        /// OR-ed with watchWorkFolder when getSettingsList writes WATCHFOLDERACTIVE, so the written
        /// line reads True if either flag is set.
        /// </summary>
        internal bool wasActiveBeforeModifyingWorkFolder;
        internal bool saveLoadJson;

        internal bool usePixelsToCalculateETA;
        internal bool useMedianToCalculateETA;
        internal static bool ClearCacheBeforeEachRender;

        /// <summary>
        /// Built by load_legacy only when name, email and key are all present, and written back by
        /// getSettingsList when licenses are included. As a public field, Newtonsoft also puts it
        /// into the JSON that save writes.
        /// </summary>
        public License license_legacy;

        #region JSON STORED

        /// <summary>
        /// Caches in the number of seconds it usually takes for After Effects to start. 
        /// This helps when the app is launched from outside the operating system, since AE isn't running. This is also stored in a JSON file.
        /// </summary>
        public double averageAeBootTime { get; set; } = 30;
        /// <summary>
        /// These are public fields rather than properties, but Newtonsoft serializes public fields
        /// too, so they still reach the JSON file. In the line format they come from
        /// LASTGENERALNOTIFICATION and LASTLICNOTIFICATION.
        /// </summary>
        public int lastGeneralNotification = 1;
        public int lastLicNotification = 1;
        /// <summary>
        /// The constructor's setDefaults call overwrites this initializer with 300, so a fresh
        /// instance, or a JSON file without this key, ends at 300 seconds.
        /// </summary>
        public int secsBetweenAutoCleanups { get; set; } = 600;
        public int minBeforeCleaningRenders { get; set; } = 60;

        /// <summary>
        /// This setting is used only when instantiating this app using the -quiet -render -exit entry point from the command line.
        /// </summary>
        public int startingThreads { get; set; } = 1;
        /// <summary>
        /// Both start at the moment of construction. The line format stores them with ZuluTime, and
        /// load_legacy reads them back with DateTime.Parse.
        /// </summary>
        public DateTime lastRenderTime { get; set; } = DateTime.Now;
        public DateTime lastActionTime { get; set; } = DateTime.Now;
        /// <summary>
        /// getSettingsList writes lastUpdatedAEEffects, but load_legacy has no branch for that key,
        /// so only the JSON file restores it.
        /// </summary>
        public DateTime lastUpdatedAEEffects { get; set; } = DateTime.MinValue;
        public DateTime lastUpdatedTelemetry { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Starts empty rather than null, and load_legacy adds RecentWorkFolder lines to it without
        /// duplicates. getSettingsList still checks for null, since a deserialized value can
        /// replace this list.
        /// </summary>
        public List<string> recentWorkFolders { get; set; } = new List<string>();

        public bool autoUpdate { get; set; } = true;
        public bool acceptUpdates { get; set; } = true;
        public bool playSounds { get; set; } = true;
        public bool archiveAllRenderInfo { get; set; } = true;
        public bool checkForMissingFrames { get; set; } = true;
        public bool swapThreadOnMissingFrames { get; set; } = true;
        public bool shareTelemetry { get; set; } = true;
        public bool shareCrashReports { get; set; } = true;
        public bool includeThisPc { get; set; } = true;
        public bool showBottomPanel { get; set; } = true;
        public bool scrollToBottom { get; set; } = true;
        public bool generateReports { get; set; } = true;
        public bool acceptRemoteActions { get; set; } = true;
        public bool acceptRemoteNotifications { get; set; } = true;
        public bool acceptSystemCommands { get; set; } = true;
        public bool acceptSettings { get; set; } = true;
        /// <summary>
        /// The constructor's setDefaults replaces this initializer with "Stable", so a fresh
        /// instance holds the capitalized form.
        /// </summary>
        public string releaseTrack { get; set; } = "stable";
        public string executeAfterRender { get; set; } = string.Empty;
        public string executeAfterRenderArgs { get; set; } = string.Empty;

        /// <summary>
        /// Sends the calls to the maker's web functions (licence, update check, support) to a local
        /// functions host, http://localhost:7071/api/, instead.
        /// </summary>
        public bool useLocalHost { get; set; }

        #endregion

        /// <summary>
        /// Field initializers run first, then setDefaults overrides a subset of them. Newtonsoft
        /// also uses this constructor when deserializing, so keys missing from the JSON keep the
        /// setDefaults values.
        /// </summary>
        public Settings() {
            setDefaults();
        }

        /// <summary>
        /// Decides whether save passes the JSON through Encode. Being internal, it is not
        /// serialized and is true again on each new instance.
        /// </summary>
        internal bool encryptOnSave = true;
        internal bool sendNewOnlineActionAfterFinishing = true;

        public bool workFolderIsSyncedFolder { get; set; }

        /// <summary>
        /// Stops save from being entered again while a save is running. Because the setter is
        /// private, JSON loading does not set it.
        /// </summary>
        public bool busySaving { get; private set; }

        /// <summary>
        /// Forwards to the shared machine object, so load can push videoRenderPolicy into it and
        /// getSettingsList can read it back.
        /// </summary>
        private RenderMachine thisMachine {
            get {
                return RenderBoss.thisMachine;
            }
        }

        /// <summary>
        /// Set straight from DefaultWorkFolder without going through workfolderInfo's setter.
        /// Constructing Settings therefore does not write wf.dat, though DefaultWorkFolder can
        /// still mark the first run.
        /// </summary>
        private DirectoryInfo _wfInfo = DefaultWorkFolder;

        /// <summary>
        /// When the per-user app folder is missing, it flags the first run and returns a "Work
        /// Folder" path inside it without creating anything. Otherwise it defers to
        /// GetSubDirInUserAppFolder, and each read checks the disk again.
        /// </summary>
        public static DirectoryInfo DefaultWorkFolder {
            get {
                DirectoryInfo appData = GetAppDirInUserFolder();
                if(!appData.Exists) {
                     RenderBoss.Info.isFirstRun = true;
                     return new DirectoryInfo(FileInFolder(appData.FullName , "Work Folder"));
                }
                return GetSubDirInUserAppFolder("Work Folder");
            }
        }

        /// <summary>
        /// Every accepted change starts updateAeWorkFolderFile. DirectoryInfo has no == overload,
        /// so the early return only catches the same instance, and assigning a new DirectoryInfo
        /// for an unchanged path still rewrites wf.dat.
        /// </summary>
        internal DirectoryInfo workfolderInfo {
            get {
                return _wfInfo;
            }

            set {
                if (value == _wfInfo) return;
                _wfInfo = value;
                updateAeWorkFolderFile();
            }
        }

        //LOCAL SETTINGS FILE
        public String forceCompAudio { get; set; }
        public int cleanupPolicy {
            get; set;
        }

        /// <summary>
        /// The string form that JSON and the line format read and write. A null value maps to
        /// DefaultWorkFolder, and every set goes through workfolderInfo's setter, so each change
        /// also rewrites wf.dat.
        /// </summary>
        public String workfolder {
            get {
                return workfolderInfo?.FullName;
            } set {
                if (value == null) {
                    workfolderInfo = DefaultWorkFolder;
                } else {
                    workfolderInfo = new DirectoryInfo(value);
                }
            }
        }

        public int threadManagementPolicy { get; set; }
        public int videoRenderPolicy { get; set; }
        public int preferredMachineWriteMethod { get;  set; }

        public bool watchWorkFolder { get; set; }
        public bool runOnStartup { get; set; }
    
        public bool minimizeToTray { get; set; }
        public bool closeToTray { get; set; }
        public bool startOnTray { get; set; }
        public string aeInstallationPath { get; set; }
        public bool forceAeVersionPath { get; set; }
        public bool devOptionsVisible { get; set; }
        public bool anonymousCrashReports { get; set; }
        public bool ftpActive { get; set; }

        public bool useCustomReportsFolder { get; set; }
        public string customReportsFolder { get; set; }
        /// <summary>
        /// save clears this before serializing, so a stored file reports later starts as not first.
        /// load copies the stored value into RenderBoss.Info.isFirstRun.
        /// </summary>
        public bool isFirstRun { get; set; }
        /// <summary>
        /// Set by load_legacy when the stored version line differs from RenderBoss.Info.Version.
        /// </summary>
        public bool versionChanged { get; set; }
        public bool allowToCloneLicense { get; set; }

        public bool renderAsRenderOnlyNode { get; set; }

        public string ftpServer { get; set; }
        public string ftpPath { get; set; }
        public string ftpUser { get; set; }
        public string ftpPassword { get; set; }
        public string ftpPort { get; set; }
        public string supportCode { get; set; }
        public bool useMedianForEta { get; set; }

        #region Static And Legacy Methods
        /// <summary>
        /// Reads one value from a line-format file without loading the rest. Each decoded line is
        /// split on '&gt;', and the first line whose key matches, ignoring case, returns the text
        /// between the first '&gt;' and any second one; for example, "FOLDER&gt;D:\Work" gives
        /// "D:\Work". A missing file, a failed decode or no match all give null.
        /// </summary>
        internal static string GetSettingFromFile(String file, string setting) {
            if(!File.Exists(file)) {
                return null;
            }
            var allLines = GetAutoDecodedLines(File.ReadAllText(file));
            if (allLines == null) return null;
            foreach (string line in allLines) {
                string[] split = new string[0];
                try {
                    split = line.Split('>');
                    if (split.Length > 1 && split[0].Equals(setting, StringComparison.OrdinalIgnoreCase)) {
                        return split[1];
                    }
                } catch (Exception ex) {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Decodes the whole file text and splits it on ';', the separator Encode(List) joins with,
        /// so a value containing ';' comes back as two lines. A null from AutoDecodeText passes
        /// through as null, while an empty string gives one empty line.
        /// </summary>
        internal static string[] GetAutoDecodedLines(string raw) {
            string decoded = AutoDecodeText(raw);
            if (decoded == null) return null;
            return decoded.Split(';');
        }

        /// <summary>
        /// Tries decodings from newest to oldest and keeps the first that fits; whenever Decode
        /// returns text, that text wins. Otherwise the text goes through JwtDecode. A result
        /// starting with ":::" sends the raw text to base64 decoding, falling back to the raw text
        /// unchanged. Any other result is decrypted, and if the decryption contains '&gt;' it is
        /// taken as the line format. Any unhandled exception returns an empty string, not null.
        /// </summary>
        internal static string AutoDecodeText(string raw) {
            Logger log = new Logger(nameof(Settings));
            try {
                string decoded = null;
                // A throwing decoder here is only logged, which leaves decoded null so the older
                // encodings are tried.
                try {
                    decoded = Decode(raw);
                } catch(Exception e) {
                    log.add("No current encoding found.");
                }
                if (decoded != null) {
                    log.add("Encoding: Current (OS: " +  GetOSId() + ")");
                    return decoded;
                } else {
                    decoded = JwtDecode(raw, null);
                    if ( decoded.StartsWith(":::")) {
                        try {
                            decoded = DecodeBase64(raw, false);
                            log.add("Encoding: Legacy");
                            // A null from DecodeBase64 is turned into a FormatException, so both
                            // kinds of failure fall back to the untouched raw text.
                            if (decoded == null) throw new FormatException();
                        } catch (FormatException fe) {
                            decoded = raw;
                            log.add("Encoding: None");
                        }
                    } else {
                        try {
                            var isOldLineFormat = false;
                            string decrypted = Decrypt(decoded);
                            if (decrypted != null) {
                                if (decrypted.Contains(">")) {
                                    decoded = decrypted;
                                    log.add("Encoding: Version 1.0.3.81 and below");
                                    isOldLineFormat = true;
                                }
                            }
                            if(!isOldLineFormat) {
                                log.add("Encoding: Version 1.1.0.x and below");
                                // Candidates are tried in order: the JwtDecode output, then its
                                // decryption, then the raw text. The first non-null base64
                                // decoding wins, and if all are null, decoded keeps the JwtDecode
                                // output.
                                string[] tryDecode = new string[] { DecodeBase64(decoded, false), 
                                                                    DecodeBase64(decrypted, false),
                                                                    DecodeBase64(raw, false) 
                                                                  };
                                foreach (var d in tryDecode) {
                                    if(d != null) {
                                        decoded = d;
                                        break;
                                    }
                                }
                            }

                        } catch (Exception e) { 
                            LogError(e, "Encoding: Version 1.0.3.66 and below");
                        }
                    }
                }
                // This extra decryption is only written to the console and never replaces decoded;
                // an ArgumentException from it is ignored.
                try {
                    if(decoded != null) {
                        Console.WriteLine(Decrypt(decoded));
                    }
                } catch(ArgumentException ae) {
                } catch(Exception e) {
                    LogError(e, "Decrypting payload");
                }
                return decoded;
            } catch (Exception ex) {
                Logger.LogError(ex, "Settings Auto-Decoding - Trace: \n" + ex.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>
        /// Joins the lines with ';' before encrypting, which GetAutoDecodedLines undoes on reading.
        /// </summary>
        internal static string Encode(List<string> lines) {
            return Encode(string.Join(";", lines));
        }

        /// <summary>
        /// Encode and Decode form the current encoding pair; AutoDecodeText tries Decode before
        /// anything else.
        /// </summary>
        internal static string Encode(string content) {
            return Encrypt_v2(content);
        }

        internal static string Decode(string content) {
            return Decrypt_v2(content);
        }

        /// <summary>
        /// Masks a key for logs. A key longer than 5 characters becomes fourteen asterisks plus its
        /// last 5, so "ABCDEFGH" becomes "**************DEFGH". A shorter key becomes seven
        /// asterisks plus its second half, so "ABCD" becomes "*******CD" and "ABC" (3 / 2 = 1)
        /// becomes "*******BC".
        /// </summary>
        private static string HideKey(string key) {
            if (key == null) return null;
            if(key.Length > 5) {
                key = "**************" + key.Substring(key.Length - 5);
            } else {
                key = "*******" + key.Substring(key.Length / 2);
            }
            return key;
        }

        #endregion

        #region Save And Load

        /// <summary>
        /// Serializes the whole object to JSON, encrypts it when encryptOnSave is set and
        /// overwrites info.jat; the version text ("v2" or "v2e") only feeds the log. It returns at
        /// once if a save is already running. Exceptions are caught and logged, so busySaving is
        /// reset after the try.
        /// </summary>
        internal void save() {
            if (busySaving) return;
            busySaving = true;
            // Cleared before serializing, so the written file records that the first run is over.
            isFirstRun = false;
            try {
                string version = "v2";
                string contents = getSettingsString();
                // The folder is created first because File.WriteAllText does not create missing
                // directories.
                Directory.CreateDirectory(GetSettingsFolder());

                if (encryptOnSave) {
                    contents = Encode(contents);
                    version += "e";
                }
                log($"Saving (Format: {version})");
                File.WriteAllText(GetSettingsFile(), contents);
            } catch (Exception e) {
                LogError(e, "settings.save()");
            }

            busySaving = false;
        }

        internal void refreshStartupRegistry() {
        }

        /// <summary>
        /// Returns null when neither file exists, after applying defaults and flagging the first
        /// run. Returns the deserialized instance after a successful JSON load, and this after a
        /// line-format load or defaults. allLoaded is set on every path. A JSON file that fails to
        /// decode or parse falls through to config.dat.
        /// </summary>
        internal Settings load() {
            var jsonFile = GetSettingsFile();
            var legacyFile = GetSettingsFile_Legacy();
            if(!File.Exists(legacyFile) && !File.Exists(jsonFile)) {
                isFirstRun = true;
                setDefaults();
                allLoaded = true;
                return null;
            }
            if (File.Exists(jsonFile)) {
                try {
                    log("Loading settings from " + jsonFile);
                    // AutoDecodeText yields the JSON text whether or not it was encrypted. An
                    // empty result deserializes to null and so falls through to the line format.
                    var f = Newtonsoft.Json.JsonConvert.DeserializeObject
                           <Settings>(AutoDecodeText(File.ReadAllText(jsonFile)));
                    if(f != null) {
                        // CopyPropertiesT gets f as source and this as target. The following line
                        // reads videoRenderPolicy from this, so that copy has to come first.
                        CopyPropertiesT(f, this, null);
                        thisMachine.VideoRenderPolicy = videoRenderPolicy;
                        refreshStartupRegistry();
                        allLoaded = true;
                        // The first-run flag is taken from the file, so a file written by save
                        // reports false.
                        RenderBoss.Info.isFirstRun = f.isFirstRun;
                        Logger.Add("Loaded Settings:\n\n" + string.Join("\n",f.PrintAll()));
                        return f;
                    }
                } catch (Exception e) {
                    Logger.Add(e, "Loading (1.1)", true, true);
                }
            }
            // Reached after a JSON failure, or when only config.dat exists.
            log("Couldn't load settings using 1.1 format. Trying legacy...");
            if (File.Exists(legacyFile)) {
                refreshStartupRegistry();
                log($"Loading (legacy) settings from {legacyFile}. Exists: {File.Exists(legacyFile)}");
                load_legacy(legacyFile);
                RenderBoss.Info.isFirstRun = false;
            } else {
                // Only reached when info.jat existed but failed to load. Settings that setDefaults
                // does not touch keep their current values.
                setDefaults();
            }

            allLoaded = true;
            return this;
        }

        /// <summary>
        /// Starts a new thread on each call and writes the work folder, converted by
        /// WindowsPathToJsPath, into wf.dat in the app folder. The path is read when the thread
        /// runs rather than when the call is made, and failures are only logged.
        /// </summary>
        public void updateAeWorkFolderFile() {
            new System.Threading.Thread(() => {
                try {
                    var noTrailingBackslash = WindowsPathToJsPath(workfolder);
                    TryWriteToFile(GetFileInAppFolder("wf.dat"), noTrailingBackslash);
                } catch (Exception e) {
                    Logger.Add(e, "Updating AE wf.dat", true, false);
                }
            }).Start();
        }

        public static string GetSettingsFolder() {
            return GetFileInAppFolder("");
        }

        /// <summary>
        /// The file name is appended to GetSettingsFolder without a separator, so that folder text
        /// must already end with one; GetSettingsFile_Legacy relies on the same.
        /// </summary>
        public static String GetSettingsFile() {
            return GetSettingsFolder() + "info.jat";
        }

        /// <summary>
        /// When a custom folder is on, returns customReportsFolder as stored, without checking that
        /// it exists. Otherwise returns the normalized Reports subfolder of an existing work
        /// folder. Gives null when reports are off or the work folder is unset or missing.
        /// </summary>
        internal string getActiveReportFolder() {
            if (generateReports) {
                if (useCustomReportsFolder) {
                    return customReportsFolder;
                } else if(workfolderInfo != null) {
                    if (!workfolderInfo.Exists) return null;
                    return NormalizeDir(GetSubdir(workfolderInfo, "Reports")?.FullName);
                }
            }
            return null;
        }

        /// <summary>
        /// Resets only the listed options; every other setting keeps its current value. The work
        /// folder is reset only on request, so the constructor's call leaves _wfInfo as the field
        /// initializer set it.
        /// </summary>
        internal void setDefaults(bool resetWorkFolder = false) {

            minimizeToTray = false;
            startOnTray = false;
            closeToTray = true;
            autoUpdate = true;
            releaseTrack = "Stable";
            shareTelemetry = true;
            shareCrashReports = true;
            anonymousCrashReports = false;
            generateReports = true;
            useCustomReportsFolder = false;
            cleanupPolicy = 0;
            aeInstallationPath = "";
            forceAeVersionPath = false;
            acceptUpdates = true;
            acceptSystemCommands = true;
            acceptSettings = true;
            acceptRemoteNotifications = true;
            acceptRemoteActions = true;
            devOptionsVisible = false;
            if (resetWorkFolder) workfolderInfo = DefaultWorkFolder;
            secsBetweenAutoCleanups = 300;
        }

        /// <summary>
        /// Produces "name: value" strings for the log. The serialized JSON is trimmed of outer
        /// braces and spaces and split at ,\" so that each piece is one "name":value pair. The
        /// value is rejoined after the first ':' so that paths keep their colons, and a piece
        /// "playSounds":true becomes "playSounds: true".
        /// </summary>
        internal string[] PrintAll() {
            var variables = JsonConvert.SerializeObject(this).Trim(new Char[] { ' ', '{', '}' }).Split(new string[] { ",\"" }, StringSplitOptions.None);
            for(int i = 0; i < variables.Length; i++) {
                var spl = variables[i].Split(':');
                var name = spl[0].Trim(new Char[] { '"' });
                var val = string.Join(":",spl,1, spl.Length - 1).Trim(new Char[] { '"' });
                // Every value whose name starts with ftp, including the password, is masked before
                // logging.
                if (name.StartsWith("ftp", StringComparison.OrdinalIgnoreCase)) {
                    val = "(hidden)";
                }
                // With dev options hidden, the devOptionsVisible entry becomes ": " rather than
                // being removed, so the array length is unchanged.
                if(name.StartsWith("devOptions", StringComparison.OrdinalIgnoreCase) && !devOptionsVisible) {
                    name = string.Empty;
                    val = name;
                }
                variables[i] = name + ": " + val;
            }
            return variables;
        }

        #endregion

        #region OnStartup

        /// <summary>
        /// Stores the choice first, because SetAppOnRegistry reads it back from runOnStartup.
        /// </summary>
        internal void SetAppOnStartup(bool runOnStartup) {
            this.runOnStartup = runOnStartup;
            SetAppOnRegistry();
        }

        #endregion

        #region Static Loading

        /// <summary>
        /// Reads config.dat, decodes it into lines and hands them to the line parser; a null decode
        /// stops without changing anything. With no lines, the file is moved to a .old backup, and
        /// any earlier backup is deleted first because File.Move fails when the target exists.
        /// </summary>
        internal void load_legacy(string settingsFile) {
            log("Reading settings from " + settingsFile);
            if (File.Exists(settingsFile)) {
                string[] settings;
                settings = settings = GetAutoDecodedLines(File.ReadAllText(settingsFile));
                if (settings == null) {
                    log("Couldn't decode raw settings file (null)");
                    return;
                }
                if (settings.Length > 0) {
                    load_legacy(settings);
                } else {
                    try {
                        string nBak = settingsFile + ".old";
                        File.Delete(nBak);
                        File.Move(settingsFile, nBak);
                        log("Error loading settings file. Deleted.");
                    } catch (Exception e) {
                        LogError(e, "Error loading settings file. Couldn't create a backup.");
                    }
                }
            } else {
                log("No Settings File");
            }
        }

        /// <summary>
        /// Applies each "KEY&gt;value" line to the matching setting. Each line is logged first,
        /// with secret values masked. Every line has its own try, so a bad value, such as a failed
        /// Parse or a line with no '&gt;', is logged and skipped while later lines still load. Keys
        /// match case-sensitively except the version key and ReceiveRemoteUpdates. License parts
        /// are gathered across lines and turned into license_legacy at the end.
        /// </summary>
        internal void load_legacy(string[] settings) {
            string licName = "";
            string licEmail = "";
            string licKey = "";
            DateTime lastCheckedOnline = DateTime.Now;

            foreach (string s in settings) {
                // FTPACTIVE is logged as is. Every other FTP line has each value part replaced by
                // " (hidden)", and the LICKEY line is masked with HideKey.
                if ((s.StartsWith("FTP") || s.StartsWith("LICKEY")) && !s.StartsWith("FTPACTIVE")) {
                    String[] split = s.Split('>');
                    for (int i = 1; i < split.Length; i++) {
                        if (split[0].StartsWith("LICKEY")) {
                            split[i] = HideKey(split[i]);
                        } else {
                            split[i] = " (hidden)";
                        }
                    }
                    log(string.Join(">", split));
                } else {
                    log(s);
                }
                string[] index = new string[0];
                try {
                    index = s.Split('>');
                } catch (Exception c) {
                    // Beta builds log the whole line. Other builds log only its first five
                    // characters, and nothing at all for lines of five characters or fewer.
                    if (RenderBoss.Info.Version.Contains("BETA")) {
                        LogError(c, "Splitting Settings Line " + s);
                    } else if (s.Length > 5) {
                        LogError(c, "Splitting Settings Line " + s.Substring(0, 5) + "...");
                    }
                }

                try {
                    if (index[0].Equals("RENDER BOSS VERSION", StringComparison.OrdinalIgnoreCase)) {
                        versionChanged = !index[1].Equals(RenderBoss.Info.Version);
                    }
                    if (index[0].Equals("WATCHFOLDERACTIVE")) {
                        watchWorkFolder = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("FOLDER")) {
                        // Goes through the workfolder setter, so loading a folder also starts the
                        // wf.dat write.
                        workfolder = index[1];
                    }
                    if (index[0].Equals("FTPSERVER")) {
                        ftpServer = index[1];
                    }
                    if (index[0].Equals("FTPUSER")) {
                        ftpUser = index[1];
                    }
                    if (index[0].Equals("FTPPASS")) {
                        ftpPassword = index[1];
                    }
                    if (index[0].Equals("FTPPORT")) {
                        ftpPort = index[1];
                    }
                    if (index[0].Equals("FTPPATH")) {
                        ftpPath = index[1];
                    }
                    if (index[0].Equals("RENDERTIME")) {
                        lastRenderTime = DateTime.Parse(index[1]);
                    }
                    if (index[0].Equals("ACTIONTIME")) {
                        lastActionTime = DateTime.Parse(index[1]);
                    }
                    if (index[0].Equals("LASTCHECKEDONLINE")) {
                        lastCheckedOnline = DateTime.Parse(index[1]);
                    }
                    if (index[0].Equals("SCROLLTOBOTTOM")) {
                        scrollToBottom = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("shareTelemetry")) {
                        shareTelemetry = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("shareCrashReports")) {
                        shareCrashReports = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("anonymousCrashReports")) {
                        anonymousCrashReports = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("FTPACTIVE")) {
                        ftpActive = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("videoRenderPolicy")) {
                        // Written straight to the shared machine object, not to the
                        // videoRenderPolicy property.
                        thisMachine.VideoRenderPolicy = int.Parse(index[1]);
                    }
                    if (index[0].Equals("MINIMIZETOTRAY")) {
                        minimizeToTray = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("CLOSETOTRAY")) {
                        closeToTray = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("USECUSTOMREPORTSFOLDER")) {
                        useCustomReportsFolder = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("CUSTOMREPORTSFOLDER")) {
                        customReportsFolder = index[1];
                    }
                    if (index[0].Equals("RUNACTIONFILES")) { 
                        acceptRemoteActions = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("SHOWACTIONNOTIFICATIONS")) { 
                        acceptRemoteNotifications = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("AUTOUPDATECHECK")) {
                        autoUpdate = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("STARTONTRAY")) {
                        startOnTray = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("ALLOWLICENSECOPY")) {
                        allowToCloneLicense = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("RecentWorkFolder")) {
                        if (!recentWorkFolders.Contains(index[1])) { 
                            recentWorkFolders.Add(index[1]);
                        }
                    }
                    if (index[0].Equals("THREADMANAGEMENTSTYLE")) {
                        threadManagementPolicy = int.Parse(index[1]);
                    }
                    if (index[0].Equals("INCLUDETHISPCCHECK")) {
                        includeThisPc = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("acceptShutdownRestart")) {
                        // Each of these two lines is AND-ed with the current value, so the file
                        // can turn the setting off but cannot turn it back on once it is false.
                        // With the defaults, both start true.
                        acceptSystemCommands = bool.Parse(index[1]) && acceptSystemCommands;
                    }
                    if (index[0].Equals("acceptSettings")) {
                        acceptSettings = bool.Parse(index[1]) && acceptSettings;
                    }
                    if (index[0].Equals("averageTimeToStartAe")) {
                        averageAeBootTime = double.Parse(index[1]);
                    }
                    if (index[0].Equals("STARTINGRENDERCOUNT")) {
                        startingThreads = int.Parse(index[1]);
                    }
                    if (index[0].Equals("aeInstallationText")) {
                        aeInstallationPath = index[1];
                    }
                    if (index[0].Equals("forceAeVersionCheck")) {
                        forceAeVersionPath = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("ReceiveRemoteUpdates", StringComparison.OrdinalIgnoreCase)) {
                        acceptUpdates = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("CLEANUPCHECK")) {
                        cleanupPolicy = int.Parse(index[1]);
                    }
                    if (index[0].Equals("LASTGENERALNOTIFICATION")) {
                        lastGeneralNotification = int.Parse(index[1]);
                    }

                    if (index[0].Equals("LASTLICNOTIFICATION")) {
                        lastLicNotification = int.Parse(index[1]);
                    }
                    if (index[0].Equals("SUPPORTCODE")) {
                        supportCode = index[1];
                    }
                    if (index[0].Equals("GENERATEREPORTS")) {
                        generateReports = bool.Parse(index[1]);
                    }
                    if (index[0].Equals("LICNAME")) {
                        licName = index[1];
                    }
                    if (index[0].Equals("LICEMAIL")) {
                        licEmail = index[1];
                    }
                    if (index[0].Equals("LICKEY")) {
                        licKey = index[1];
                    }
                    if (index[0].Equals("SHOWRENDERLOG")) {
                        showBottomPanel = bool.Parse(index[1]);
                    }
                } catch (Exception ex) {
                    // Outside beta builds, the line's value stays out of the log and only its key
                    // is written.
                    if (RenderBoss.Info.Version.Contains("BETA")) {
                        LogError(ex, "Settings Line: " + s);
                    } else if (index.Length > 0){
                        LogError(ex, "Loading Setting " + index[0]);
                    } else {
                        LogError(ex, "Loading");
                    }
                }
            }
            // A license is built only when name, email and key are all non-blank. If no
            // LASTCHECKEDONLINE line was present, lastCheckedOnline keeps the time this load
            // started.
            if (!string.IsNullOrWhiteSpace(licName) && !string.IsNullOrWhiteSpace(licEmail) && !string.IsNullOrWhiteSpace(licKey)) {
                log("Loading Legacy License from settings " + licName + " " + licEmail + "  " + HideKey(licKey) + "  ");
                license_legacy = new License(licName, licEmail, licKey, allowToCloneLicense) {
                    lastCheckedOnline = lastCheckedOnline
                };
            }
        }

        /// <summary>
        /// config.dat in the same folder as info.jat; load falls back to it when the JSON file is
        /// missing or unreadable.
        /// </summary>
        public static String GetSettingsFile_Legacy() {
            return GetSettingsFolder() + "config.dat";
        }

        #endregion

        #region Save Settings
        /// <summary>
        /// Produces the JSON text that save writes. Newtonsoft includes public properties and
        /// public fields, so internal members such as encryptOnSave are left out.
        /// </summary>
        internal String getSettingsString() {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Reads one key straight from config.dat, not from the JSON file or from memory.
        /// </summary>
        internal static String GetSetting(string setting) {
            return GetSettingFromFile(GetSettingsFile_Legacy(), setting);
        }

        /// <summary>
        /// Returns a list of serialized settings to be written to a settings file
        /// </summary>
        internal List<string> getSettingsList(String newWf, bool includeLicense, bool includeMain, bool includeReports, 
                                              bool includeFtpInfo, bool includeOptions, bool privateSettings, 
                                              bool includeThreadOptions, bool includeUiSettings, bool includeCleanupSettings,
                                              bool includeAutoReports = true) {
            // Each flag adds one group of "KEY>value" lines in the format load_legacy reads, and
            // Encode(List) can join the result for writing. A non-null newWf replaces the current
            // work folder in the FOLDER line. RUNONSTARTUP is written here, but load_legacy has no
            // branch that reads it back.
            List<String> settings = new List<string>();

            if (includeMain) {
                settings.Add("RENDER BOSS VERSION>" + RenderBoss.Info.Version);
                settings.Add(newWf != null ? "FOLDER>" + newWf : "FOLDER>" + workfolder);
                settings.Add("WATCHFOLDERACTIVE>" + ((watchWorkFolder || wasActiveBeforeModifyingWorkFolder)).ToString());
                if (recentWorkFolders != null) {
                    foreach (String s in recentWorkFolders) {
                        settings.Add("RecentWorkFolder>" + s);
                    }
                }
            }

            if (includeOptions) {
                settings.Add("RUNONSTARTUP>" + runOnStartup.ToString());
                settings.Add("MINIMIZETOTRAY>" + minimizeToTray.ToString());
                settings.Add("CLOSETOTRAY>" + closeToTray.ToString());
                settings.Add("AUTOUPDATECHECK>" + autoUpdate.ToString());
                settings.Add("STARTONTRAY>" + startOnTray.ToString());
                settings.Add("aeInstallationText>" + aeInstallationPath);
                settings.Add("forceAeVersionCheck>" + forceAeVersionPath.ToString());
                settings.Add("ReceiveRemoteUpdates>" + acceptUpdates.ToString());
                settings.Add("videoRenderPolicy>" + thisMachine.VideoRenderPolicy.ToString());
            }

            if (includeAutoReports) {
                settings.Add("shareTelemetry>" + shareTelemetry.ToString());
                settings.Add("shareCrashReports>" + shareCrashReports.ToString());
                settings.Add("anonymousCrashReports>" + anonymousCrashReports.ToString());
            }

            if (includeUiSettings) {
                settings.Add("INCLUDETHISPCCHECK>" + includeThisPc.ToString());
                settings.Add("SHOWRENDERLOG>" + showBottomPanel.ToString());
                settings.Add("SCROLLTOBOTTOM>" + scrollToBottom.ToString());
            }

            if (includeReports) {
                settings.Add("GENERATEREPORTS>" + generateReports.ToString());
                settings.Add("CUSTOMREPORTSFOLDER>" + customReportsFolder);
                settings.Add("USECUSTOMREPORTSFOLDER>" + useCustomReportsFolder.ToString());
            }

            if (includeFtpInfo) {
                settings.Add("FTPSERVER>" + ftpServer);
                settings.Add("FTPUSER>" + ftpUser);
                settings.Add("FTPPATH>" + ftpPath);
                settings.Add("FTPPASS>" + ftpPassword);
                settings.Add("FTPPORT>" + ftpPort);
                settings.Add("FTPACTIVE>" + ftpActive.ToString());
            }

            if (privateSettings) {
                settings.Add("RUNACTIONFILES>" + acceptRemoteActions.ToString());
                settings.Add("SHOWACTIONNOTIFICATIONS>" + acceptRemoteNotifications.ToString());
                settings.Add("acceptShutdownRestart>" + acceptSystemCommands.ToString());
                settings.Add("acceptSettings>" + acceptSettings.ToString());
                settings.Add("RENDERTIME>" + ZuluTime(lastRenderTime));
                settings.Add("ACTIONTIME>" + ZuluTime(lastActionTime));
                settings.Add("LASTGENERALNOTIFICATION>" + lastGeneralNotification.ToString());
                settings.Add("LASTLICNOTIFICATION>" + lastLicNotification.ToString());
                settings.Add("SUPPORTCODE>" + supportCode);
                settings.Add("averageTimeToStartAe>" + averageAeBootTime);
                settings.Add("lastUpdatedAEEffects>" + ZuluTime(lastUpdatedAEEffects));
            }

            if (includeCleanupSettings) {
                settings.Add("CLEANUPCHECK>" + cleanupPolicy.ToString());
            }

            if (includeThreadOptions) {
                settings.Add("STARTINGRENDERCOUNT>" + startingThreads.ToString());
                settings.Add("THREADMANAGEMENTSTYLE>" + threadManagementPolicy.ToString());
            }
            // The null-license message is logged whether or not includeLicense was requested. With
            // includeLicense false and a license present, nothing about the license is written or
            // logged.
            if (includeLicense && license_legacy != null) {
                settings.Add("LICNAME>" + license_legacy.name);
                settings.Add("LICEMAIL>" + license_legacy.email);
                settings.Add("LICKEY>" + license_legacy.key);
                settings.Add("LASTCHECKEDONLINE>" + license_legacy.lastCheckedOnline.ToString());
                settings.Add("ALLOWLICENSECOPY>" + allowToCloneLicense.ToString());
            } else if (license_legacy == null) {
                log("Saved License was null when tried to save.");
            }
            return settings;
        }

        #endregion

        #region Windows Startup
        private static String GetStartupFileName() {
            return String.Empty;
        }

        private void SetAppOnStartupFile(bool runOnStartup) {

        }

        internal static RegistryKey GetStartupKey() {
            return null;
        }

        internal bool isAppOnStartup_Registry() {
            return false;
        }

        internal void SetAppOnRegistry() {
            SetAppOnRegistry(runOnStartup);
        }

        internal void SetAppOnRegistry(bool runOnStartup) {
        }
        #endregion
    }
    #endregion
}
