/*
 * Keeps one logical file as a base path plus numbered alternates, so a save can go elsewhere when
 * the base file cannot be written. Each write tries the base path, then path_1.ext, path_2.ext and
 * so on, and the text overload then deletes every other candidate on a separate thread. Reads
 * gather the base file and all matching alternates with getCandidateFiles, then try them newest
 * first until one can be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuaviBex
{
    class FlexFile
    {
        private const string CHAR_FILEPATH = "@";
        private const string CHAR_INCREMENT = "#";
        private const string CHAR_EXTENSION = "^";
        private const int MAX = 1000;

        string filepath;
        /// <summary>
        /// Template where @ becomes the full path, # the increment and ^ the extension, giving
        /// path_increment.extension.
        /// </summary>
        string format = CHAR_FILEPATH + "_" + CHAR_INCREMENT + "." + CHAR_EXTENSION;

        FileInfo _lastRead = null;
        /// <summary>
        /// Lazily builds and caches a FileInfo for the base path only, never for a numbered
        /// alternate; if construction throws, null is returned and nothing is cached, so the next
        /// get tries again.
        /// </summary>
        public FileInfo lastRead
        {
            get
            {
                if (_lastRead != null)
                {
                    return _lastRead;
                }
                try
                {
                    _lastRead = new FileInfo(filepath);
                    return _lastRead;
                }
                catch (Exception) { }
                return null;
            }
            private set { _lastRead = value; }
        }
        /// <summary>
        /// Gives -1 instead of a size when lastRead is null; FileInfo.Length itself throws when the
        /// base file does not exist.
        /// </summary>
        public long Length { get { if (lastRead == null) { return -1; } return lastRead.Length; } }
        public DirectoryInfo Directory { get { return lastRead?.Directory; } }
        public string Name { get { return lastRead?.Name; } }
        public string FullName { get { return lastRead?.FullName; } }

        /// <summary>
        /// True when the base file or any numbered alternate exists.
        /// </summary>
        public bool Exists { get { return getCandidateFiles().Length > 0; } }

        public FlexFile(string filepath)
        {
            this.filepath = filepath;
        }

        public FlexFile(FileInfo file)
        {
            this.filepath = file.FullName;
        }

        public FileInfo[] getCandidateFiles()
        {
            List<FileInfo> candidates = new List<FileInfo>();
            FileInfo _file = new FileInfo(filepath);
            DirectoryInfo dir = _file.Directory;
            if (!dir.Exists)
            {
                return candidates.ToArray();
            }

            // The search pattern only matches names with an underscore suffix, so the base file is
            // added on its own.
            if (_file.Exists)
            {
                candidates.Add(_file);
            }
            // With filepath /data/log.txt and an extension of txt, getFilename("*") yields
            // /data/log.txt_*.txt; cutting off the directory's full name and the separators leaves
            // log.txt_*.txt for GetFiles. This expects filepath to begin with that full directory
            // name.
            string searchPattern = getFilename("*").Substring(dir.FullName.Length).Trim('\\', '/');
            candidates.AddRange(dir.GetFiles(searchPattern));
            return candidates.ToArray();
        }

        public FileInfo getLatestFileToRead(FileInfo[] files = null)
        {
            if (files == null)
            {
                files = getCandidateFiles();
            }

            if (files == null || files.Length == 0)
            {
                return null;
            }

            FileInfo latest = null;
            // Keeps the first file with the greatest LastWriteTime; a later file with an equal
            // time does not replace it, so the base file, listed first, wins ties.
            for (int i = 0; i < files.Length; i++)
            {
                if (latest != null)
                {
                    if (files[i].LastWriteTime.CompareTo(latest.LastWriteTime) <= 0)
                    {
                        continue;
                    }
                }
                latest = files[i];
            }
            return latest;
        }

        public string getFilename(int increment)
        {
            // Increment 0 stands for the base path itself, so write tries it before any numbered
            // name.
            if (increment == 0) { return filepath; }
            return getFilename(increment.ToString());
        }

        public string getFilename(string increment)
        {
            if (string.IsNullOrWhiteSpace(increment)) { return filepath; }
            string ext = IO.ExtractExtension(filepath);
            // filepath is substituted last so that any # or ^ characters inside the path are left
            // alone; e.g. /data/log.txt with increment 2 becomes /data/log.txt_2.txt when the
            // extension is txt.
            return format.Replace(CHAR_INCREMENT, increment).Replace(CHAR_EXTENSION, ext).Replace(CHAR_FILEPATH, filepath);
        }

        /// <summary>
        /// Tries the base path, then names 1 through 999, moving on whenever writing throws (for
        /// example, on a locked file), and returns the path written, or null after all 1000
        /// attempts fail. A successful write starts cleanFilesAsync so only the written file
        /// remains.
        /// </summary>
        public string write(string text)
        {
            for (int i = 0; i < MAX; i++)
            {
                try
                {
                    string saveto = getFilename(i);
                    File.WriteAllText(saveto, text);
                    cleanFilesAsync(saveto);
                    return saveto;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Same fallback order as the text overload, but it starts no cleanup, so older numbered
        /// copies remain as read candidates.
        /// </summary>
        public string write(string[] lines)
        {
            for (int i = 0; i < MAX; i++)
            {
                try
                {
                    string saveto = getFilename(i);
                    IO.WriteLinesToFile(saveto, lines);
                    return saveto;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Byte version of the same fallback loop, also without cleanup.
        /// </summary>
        public string write(byte[] bytes)
        {
            for (int i = 0; i < MAX; i++)
            {
                try
                {
                    string saveto = getFilename(i);
                    File.WriteAllBytes(saveto, bytes);
                    return saveto;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on a new thread so write returns at once; the candidate list is taken when that
        /// thread runs, and files whose deletion throws are left in place.
        /// </summary>
        public void cleanFilesAsync(string fileToKeep)
        {
            new Thread(() =>
            {
                var files = getCandidateFiles();
                foreach (FileInfo file in files)
                {
                    // Full names are compared ignoring case, so the kept file is matched even if
                    // its casing differs from the path that was written.
                    if (!file.FullName.Equals(fileToKeep, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception) { }
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Picks the newest candidate and, if reading it throws, drops it and retries with the
        /// rest; e.g. with log.txt written at 10:00 and a locked log.txt_2.txt at 10:05, the second
        /// fails and log.txt is returned. Returns null when no candidate can be read.
        /// </summary>
        public string[] readLines()
        {
            List<FileInfo> candidates = new List<FileInfo>();
            candidates.AddRange(getCandidateFiles());
            while (candidates.Count > 0)
            {
                var chosen = getLatestFileToRead(candidates.ToArray());
                try
                {
                    return IO.ReadFileLines(chosen.FullName);
                }
                catch (Exception)
                {
                    candidates.Remove(chosen);
                    continue;
                }
            }
            return null;
        }

        public string readText()
        {
            List<FileInfo> candidates = new List<FileInfo>();
            candidates.AddRange(getCandidateFiles());
            while (candidates.Count > 0)
            {
                var chosen = getLatestFileToRead(candidates.ToArray());
                try
                {
                    // FileShare.ReadWrite allows the read while another handle has the file open
                    // for writing.
                    return IO.ReadFileText(chosen.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
                }
                catch (Exception)
                {
                    candidates.Remove(chosen);
                    continue;
                }
            }
            return null;
        }

    }
}
