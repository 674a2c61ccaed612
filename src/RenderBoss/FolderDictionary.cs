/*
 * Keeps a map from incoming folder prefixes to local folder paths, stored as JSON in a file, and
 * rewrites incoming paths by replacing a matching prefix. The constructor picks the backing file
 * and loads it if it exists. load replaces the whole map from a file, while addEntriesFromFile and
 * addEntries merge entries into it. addEntry can also add derived variants: the path with or
 * without a leading /Volumes, and a shorter pair built from the common tail of both paths. save
 * writes the whole map back as JSON, and findLocalEquivalentInDictionary returns the first entry
 * whose key prefixes the given path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static QuaviBex.IO;
using static QuaviBex.Tools;

namespace RenderBoss
{
    class FolderDictionary : SelfLogging
    {
        // Stores folder matching translations, from incoming paths to local ones.
        // For instance: `/Volumes/Backups/media/ -> D:\Media\`

        private Dictionary<string, string> entries = new Dictionary<string, string>();
        /// <summary>
        /// Backing file that load and save use when no other file is given.
        /// </summary>
        internal FileInfo file { get; private set; }

        /// <summary>
        /// Evaluated on every access, so each use asks for the app-folder location again.
        /// </summary>
        private static string DefaultFilepath => GetFileInAppFolder("folder.dict");

        public const string EXTENSION = "rbdict";

        

        /// <summary>
        /// A null or blank path falls back to the default file in the app folder. If the file does
        /// not exist yet or cannot be read, the map starts empty and is only written when save is
        /// called.
        /// </summary>
        public FolderDictionary(string filepath = null)
        {
            // Only a null or blank argument falls back to the default file; any other string is
            // used as given.
            if (string.IsNullOrWhiteSpace(filepath))
                try
                {
                    filepath = DefaultFilepath;
                }
                catch (Exception e)
                {
                    LogError(e, "Opening Dictionary file " + filepath,true);
                }
            file = new FileInfo(filepath);
            if (file.Exists)
            {
                // If loading fails, entries keeps the empty dictionary from its initializer.
                load();
            }
            else
            {
                entries = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns true only when the file exists, its text can be read, and it parses to a
        /// non-null dictionary. On success the parsed dictionary replaces entries outright rather
        /// than merging into it. On any failure the current entries are left untouched.
        /// </summary>
        internal bool load(FileInfo source = null)
        {
            if (source == null) source = file;
            if (source == null)
            {
                file = new FileInfo(DefaultFilepath);
                source = file;
            }
            // FileInfo caches its state, so Refresh makes Exists reflect the disk as it is now.
            source.Refresh();
            if (source.Exists)
            {
                string fileContents = TryReadFileText(source.FullName);
                if (fileContents == null)
                    return false;
                try
                {
                    var loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContents);
                    // JSON text "null" deserializes without throwing but yields null, so it is
                    // treated as a failed load.
                    if (loaded == null)
                        return false;
                    entries = loaded;
                }
                catch (JsonException)
                {
                    return false;
                }
                return true;
            }
            return false;

        }

        internal void addEntriesFromFile(FileInfo fi)
        {
            // A temporary dictionary reads the other file, and its pairs are merged into this map.
            // Keys already present here are overwritten with the incoming values.
            var newDict = new FolderDictionary(fi.FullName);
            newDict?.load();

            addEntries(newDict?.getEntries());
        }

        internal void addEntries(Dictionary<string, string> dictionaryToAdd)
        {
            if (dictionaryToAdd == null) return;
            foreach (var item in dictionaryToAdd)
            {
                // Both flags are false, so only the exact stored pairs are copied and no Volumes
                // or common-root variants are derived.
                addEntry(item.Key, item.Value, false, false);
            }
        }

        /// <summary>
        /// Serializes the entire map and writes it to the destination, or to the backing file when
        /// none is given. The result is true once JSON text was produced; it does not report on the
        /// write itself.
        /// </summary>
        internal bool save(FileInfo destination = null)
        {
            if (entries == null)
                return false;

            if (destination == null) destination = file;
            var output = JsonConvert.SerializeObject(entries);
            if (output == null) return false;
            TryWriteToFile(destination.FullName, output);
            return true;
        }
        internal void clear()
        {
            entries?.Clear();
        }
        internal void remove(string keyToRemove)
        {
            entries?.Remove(keyToRemove);
        }

        /// <summary>
        /// The indexer adds a new key or overwrites an existing one. If that throws, Add is tried,
        /// and a failure there is logged rather than rethrown. The recursive calls below pass false
        /// for includeCommonRoot, so derived entries never spawn further common-root entries.
        /// </summary>
        internal void addEntry(string incoming, string local, bool includeCommonRoot, bool includeMacOSVolumes = true)
        {
            local = NormalizeDir(local, '|');

            try
            {
                entries[incoming] = local;
            }
            catch (Exception)
            {
                try
                {
                    entries.Add(incoming, local);
                }
                catch (Exception e)
                {
                    LogError(e, "Adding folder dictionary entry: " + incoming + " -> " + local,true);
                }
            }

            // For example, "/Volumes/Backups/media/" splits into Volumes, Backups and media, so
            // "/Backups/media" is also mapped to local. "/mnt/x/" instead adds "/Volumes/mnt/x".
            // The derived keys lose any trailing slash.
            if (includeMacOSVolumes)
            {
                var src = incoming.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (src.Count > 0)
                {
                    if (src[0].Equals("volumes", StringComparison.OrdinalIgnoreCase))
                    {
                        src.RemoveAt(0);
                        var relativeUnix = "/" + string.Join("/", src.ToArray());
                        addEntry(relativeUnix, local, false,false);
                    }
                    else
                    {
                        var absoluteUnix = "/Volumes/" + string.Join("/", src.ToArray());
                        addEntry(absoluteUnix, local, false,false);
                    }
                }
            }

            if (includeCommonRoot)
            {
                var commonNormalizedIncoming = incoming;
                var commonNormalizedLocal = local;
                // On non-Windows systems incoming and local swap roles. As a result
                // FindCommonPathMacAndWindows receives (local, incoming) on Windows and (incoming,
                // local) elsewhere. The MacRoot and WinRoot results are mapped back to incoming
                // and local with the same swap.
                if (!IsOSWindows())
                {
                    commonNormalizedIncoming = local;
                    commonNormalizedLocal = incoming;
                }
                var commonPaths = FindCommonPathMacAndWindows(commonNormalizedLocal, commonNormalizedIncoming);
                if (!string.IsNullOrWhiteSpace(commonPaths.CommonEnd))
                {
                    var incomingRoot = commonPaths.MacRoot;
                    var localRoot = commonPaths.WinRoot;
                    if (!IsOSWindows())
                    {
                        incomingRoot = commonPaths.WinRoot;
                        localRoot = commonPaths.MacRoot;
                    }

                    // An entry is added only when the two paths share a non-blank common end. The
                    // roots in front of that common part become a new pair, and the Volumes flag
                    // is passed through.
                    addEntry(incomingRoot, localRoot, false,includeMacOSVolumes);
                }
            }

        }

        internal void print()
        {
            Console.WriteLine("---Folder Dictionary---");
            foreach (var item in entries)
            {
                Console.WriteLine(item.Key + " -> " + item.Value);
            }
        }

        public Dictionary<string, string> getEntries()
        {
            return entries;
        }

        /// <summary>
        /// Each entry is tried in the dictionary's enumeration order, and the first match wins, not
        /// the longest. Three tests are tried per entry: a case-insensitive prefix match; the same
        /// test with every backslash turned into a slash; and the same test with spaces and slashes
        /// trimmed from both ends. For example, key "/Volumes/Backups/media/" with value
        /// "D:\Media\" turns "/Volumes/Backups/media/a.mov" into "D:\Media\a.mov" before
        /// UriToLocalPath. The result is null when no entry matches.
        /// </summary>
        public string findLocalEquivalentInDictionary(string filepath)
        {
            foreach (var item in entries)
            {
                string possibleMatch = item.Key;
                string original = filepath;

                if (original.StartsWith(possibleMatch, StringComparison.OrdinalIgnoreCase))
                {
                    return UriToLocalPath(QuaviBex.TextTools.ReplaceStart(original, possibleMatch, item.Value), false);
                }

                // Prevent common mismatches of Windows and Unix-like separators (backslashes and forward slashes)
                possibleMatch = possibleMatch.Replace('\\', '/');
                original = original.Replace('\\', '/');

                if (original.StartsWith(possibleMatch, StringComparison.OrdinalIgnoreCase))
                {
                    return UriToLocalPath(QuaviBex.TextTools.ReplaceStart(original, possibleMatch, item.Value), false);
                }

                // In case no path matches, let's try locating "similar" closeby paths
                possibleMatch = possibleMatch.Trim(new[] { ' ', '/' });
                original = original.Trim(new[] { ' ', '/' });
                // Without the length check, a key made only of spaces or slashes would trim to
                // empty and prefix every path.
                if (possibleMatch.Trim().Length > 0 && original.StartsWith(possibleMatch, StringComparison.OrdinalIgnoreCase))
                {
                    return UriToLocalPath(QuaviBex.TextTools.ReplaceStart(original, possibleMatch, item.Value), false);
                }
            }
            return null;
        }
    }


}
