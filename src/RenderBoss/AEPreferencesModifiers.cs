/*
 * Reads and rewrites one tagged setting in an After Effects preference text file. The setting's
 * quoted value is switched between 0 and 1, and the value found can be remembered in the static
 * previousStates table so it can be written back later. GetPreferencesFile picks the file name and
 * GetAEDataFile turns it into a per-user path for the current OS. ChangePreference then rewrites
 * the first line containing the tag. A restore only returns the user's own value if a recording
 * call, such as AllowScripts, ran before it.
 */
using System.IO;
using System.Collections.Generic;

using QuaviBex;

namespace RenderBoss
{
    class AEPreferencesModifiers
    {
        private static Logger Log = new Logger("AE Prefs");

        public const string TAG_RENDER_END_SOUND = "Play sound when render finishes";

        /// <summary>
        /// Off and On are cast to 0 and 1 and written into the file; Saved and NoChange are
        /// instructions to ChangePreference and are never written.
        /// </summary>
        public enum PreferenceState
        {
            Off,
            On,
            Saved,
            NoChange
        }

        public enum PreferenceFiles
        {
            Main,
            General
        }

        /// <summary>
        /// Process-wide memory of each tag's last seen value, seeded with defaults used until a
        /// read records one. A tag that is neither seeded nor recorded makes GetPreference and a
        /// Saved restore throw on the key lookup.
        /// </summary>
        private static Dictionary<string, int> previousStates = new Dictionary<string, int>()
        {
            { TAG_RENDER_END_SOUND, 1 },
            { TAG_ALLOW_SCRIPTS_READWRITE, 0 },
        };

        /// <summary>
        /// Records the tag's current value through a NoChange call and returns it; if the file or
        /// tag is missing, the seeded or earlier recorded value comes back instead.
        /// </summary>
        public static int GetPreference(string aeVersion, PreferenceFiles PrefFile, string tag, PreferenceState newState = PreferenceState.Saved, bool savePreviousState = false)
        {
            ChangePreference(aeVersion, PrefFile, tag, PreferenceState.NoChange, true);
            return previousStates[tag];
        }

        public static bool ChangePreference(string aeVersion, PreferenceFiles PrefFile, string tag, PreferenceState newState = PreferenceState.Saved, bool savePreviousState = false)
        {
            if (newState == PreferenceState.Saved)
            {
                // The stored 0 or 1 is cast back to Off or On, so a restore writes whatever the
                // last recording call found.
                newState = (PreferenceState)previousStates[tag];
                Log.add($"Restoring '{tag}' to previous state: {newState}");
            }
            else
                Log.add("Setting '" + tag + "' to: " + newState.ToString() + ". Save: " + savePreviousState.ToString());

            string AEPrefFile = GetPreferencesFile(aeVersion, PrefFile);
            Log.add(" AE Pref File: " + AEPrefFile, Logger.print_aeNotification);

            if (File.Exists(AEPrefFile))
            {
                var lines = File.ReadAllLines(AEPrefFile);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Substring match: the first line containing the tag is handled and the method
                    // returns inside this branch, so later matching lines are never touched.
                    if (line.Contains(tag))
                    {
                        //Save Previous State
                        if (savePreviousState)
                        {
                            try
                            {
                                // Any value other than a quoted 1 is recorded as 0.
                                if (line.Contains("\"1\""))
                                    previousStates[tag] = 1;
                                else
                                    previousStates[tag] = 0;
                            }
                            catch (System.Exception e)
                            {
                                Logger.LogError(e, "Trying to save Previous State of '" + tag + "'. Line: " + line);
                            }
                        }

                        // A pure read stops here, after recording, without writing the file.
                        if (newState == PreferenceState.NoChange)
                            return true;

                        //Write New State
                        string tab = "\t";
                        try
                        {
                            var tabs = line.Substring(0, line.IndexOf(tag) - 1);
                        }
                        catch (System.Exception)
                        {
                        }

                        // The line is rebuilt whole with one leading tab, e.g. On gives a tab, the
                        // quoted tag, then = "1", replacing the old indentation and value.
                        line = $"{tab}\"{tag}\" = \"{(int)newState}\"";
                        lines[i] = line;

                        try
                        {
                            // On Windows WriteAllLines ends lines with the platform newline;
                            // elsewhere lines are joined with CRLF and written without a trailing
                            // newline.
                            if (QuaviBex.Tools.IsOSWindows())
                            {
                                File.WriteAllLines(AEPrefFile, lines);
                            }
                            else
                            {
                                string txt = string.Join("\r\n", lines);
                                File.WriteAllText(AEPrefFile, txt);
                            }
                            Log.add("Wrote File Correctly - " + AEPrefFile);
                            return true;
                        }
                        catch (System.Exception e)
                        {
                            Log.add(e, "Writing File " + AEPrefFile);
                            return false;
                        }
                    }
                }

            }
            // Reached both when the file is absent and when no line contains the tag; nothing is
            // recorded or written.
            Log.add("AE Pref File does not exist: " + AEPrefFile);
            return false;
        }

        /// <summary>
        /// Returns the After Effects data file for the current user.
        /// </summary>
        public static string GetAEDataFile(string aeVersion, string file)
        {
            string myPrefAppData;
            // Everything from the first x onward is dropped, e.g. 17.0x12 becomes 17.0; an x at
            // index 0 is kept.
            int dotx = aeVersion.IndexOf("x");
            if (dotx > 0)
                aeVersion = aeVersion.Substring(0, dotx); //when dealing with beta versions, the prefs wont have the "x"

            myPrefAppData = QuaviBex.IO.NormalizeDir(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)) + $@"Adobe\After Effects\{aeVersion}\Adobe After Effects {aeVersion} {file}";

            if (!Tools.IsOSWindows())
                myPrefAppData = IO.GetFileInUserFolder($@"/Library/Preferences/Adobe/After Effects/{aeVersion}/Adobe After Effects {aeVersion} {file}");

            if (File.Exists(myPrefAppData))
            {
                return myPrefAppData;
            }

            //if the file referenced is not found by the above: try removing the lower numbers of the version given (keep only the initial one).
            //This is useful when AE updates one of its sub-sections, for example DynamicLink, and it uses a different version than the base number.
            var twoVersions = aeVersion.Split('.');
            // Retries with the last dotted part removed while more than two parts remain, e.g.
            // 17.1.2 tries 17.1 next and stops there; if neither exists, the path built for 17.1
            // is returned.
            if (twoVersions.Length > 2)
                return GetAEDataFile(string.Join(".", twoVersions, 0, twoVersions.Length - 1), file);

            return myPrefAppData; //if all fails, return the first path even if it doesnt exist.
        }

        public static bool GetAllowScriptsStatus(string aeVersion)
        {
            // True only when the recorded value is 1; if the read fails, the earlier or seeded
            // value decides.
            return GetPreference(aeVersion, PreferenceFiles.Main, TAG_ALLOW_SCRIPTS_READWRITE) == 1;
        }

        public const string TAG_ALLOW_SCRIPTS_READWRITE = "Pref_SCRIPTING_FILE_NETWORK_SECURITY";
        public static bool AllowScripts(string aeVersion, bool bypass = false)
        {
            // With bypass set the file is left alone and false is returned, the same as a failure.
            if (bypass)
                return false;
            // Turns the setting on and records its prior value first, which
            // RestoreAllowScriptsOption later writes back.
            return ChangePreference(aeVersion, PreferenceFiles.Main, TAG_ALLOW_SCRIPTS_READWRITE, PreferenceState.On, true);
        }

        public static bool RestoreAllowScriptsOption(string aeVersion, bool bypass = false)
        {
            if (bypass)
                return false;
            return ChangePreference(aeVersion, PreferenceFiles.Main, TAG_ALLOW_SCRIPTS_READWRITE, PreferenceState.Saved);
        }


        public static string GetPreferencesFile(string aeVersion)
        {
            return GetPreferencesFile(aeVersion, PreferenceFiles.General);
        }

        public static string GetPreferencesFile(string aeVersion, PreferenceFiles pref)
        {
            if (pref == PreferenceFiles.Main)
                return GetAEDataFile(aeVersion, "Prefs.txt");
            else
                return GetAEDataFile(aeVersion, "Prefs-indep-general.txt");
        }


    }
}
