/*
 * Static file-system helpers: path building and separator normalization, translation of paths
 * between Windows and Mac forms, retrying reads, writes, moves and deletes, checksums, directory
 * copying and zip handling. Path builders such as FileInFolder and the user and app folder getters
 * go through NormalizeDir and NormalizeDirSeparators, which take the separator style from the
 * input and collapse doubled separators. File replacement writes lines to a sibling temp file with
 * WriteLinesToFile and then moves it over the target with TryMoveFile. Shared state is the Log
 * callback, the useWebUtility switch and the cached resources directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using RenderBoss;

using Logger = RenderBoss.Logger;

namespace QuaviBex {
	public static class IO {
		
		/// <summary>
		/// Supplied by the host and null until assigned from outside; GetAppContentsFolder calls it
		/// with a message when walking the folders throws.
		/// </summary>
		public static Func<String,String> Log = null;

		/// <summary>
		/// Algorithm selectors for GetFileChecksum and GetFilesChecksum: 2 gives SHA-256, 3 gives
		/// SHA-512, and 1 or any other value falls through to MD5.
		/// </summary>
		public const int HASH_MD5 = 1;
		public const int HASH_SHA256 = 2;
		public const int HASH_SHA512 = 3;

		public const char DIVIDER_AUTO = '|';  //it means that the file dividor in an inputed or returned path should depend on the file dividor in the string it picked up (useful when the file dividers are mixed)
		/// <summary>
		/// NormalizeDir turns this value into Path.DirectorySeparatorChar. NormalizeDirSeparators
		/// falls back to it only when the input holds no separator, so it then has nothing to
		/// replace.
		/// </summary>
		public const char DIVIDER_SYSTEM = '\0'; //it means to select always the file divider of the OS we are in

		/// <summary>
		/// Selects full URL decoding and encoding in WindowsPathToJsPath, UriToNeutralPath and
		/// UriToWinPath instead of the narrow space and bracket escapes.
		/// </summary>
		private static bool useWebUtility = true;

		/// <summary>
		/// Keeps the filesToKeep most recently written files that match filter and deletes the
		/// rest. It returns one message per failed deletion, preceded by a header line. The array
		/// is empty when every deletion succeeded or the count is already within the limit.
		/// Example: 5 matches with filesToKeep 2 delete the 3 oldest.
		/// </summary>
		internal static String[] DeleteOldFiles(System.IO.DirectoryInfo dir, String filter, int filesToKeep, bool includeSubdirs = false) {
			System.IO.SearchOption search_option = System.IO.SearchOption.TopDirectoryOnly;
			if(includeSubdirs)search_option = System.IO.SearchOption.AllDirectories;

			System.IO.FileInfo[] Files = dir.GetFiles(filter, search_option);
			if(Files.Length <= filesToKeep)return new String[]{};

			// Bubble sort into ascending LastWriteTime: a pair swaps when the earlier entry is
			// newer, so the oldest files end up at the front, where the deletion loop starts.
			for(int i = 0; i < Files.Length; i++) {
				for(int j = 0; j < Files.Length - 1; j++) {
					if(Files[j].LastWriteTime.CompareTo(Files[j + 1].LastWriteTime) == 1) {
						System.IO.FileInfo tmp = Files[j];
						Files[j] = Files[j + 1];
						Files[j + 1] = tmp;
					}
				}
			}

			List<String> errors = new List<string>();
			// Deletes from the front, oldest first, up to Length - filesToKeep entries; the second
			// bound stops a negative filesToKeep from indexing past the array. A failed delete is
			// recorded and the loop goes on.
			for(int i = 0; i < Files.Length - filesToKeep && i < Files.Length; i++) {
				try {
					Files[i].Delete();
				}catch(System.Exception e) {
					if(errors.Count == 0)errors.Add("Trying to delete Old Render Archives");
					errors.Add(Files[i].Name + " could not be deleted ("+ e.Message + ")");
				}
			}
			return errors.ToArray();
		}

		/// <summary>
		/// Cuts the name found by FilenameOnly off the end and keeps the trailing separator:
		/// C:\data\a.txt gives C:\data\. If anything throws, the input comes back unchanged.
		/// </summary>
		public static String FolderOnly(this String fullname) {
			try {
				String filename = FilenameOnly(fullname);
				return fullname.Substring(0, fullname.Length - filename.Length);
			}catch(Exception) {
				return fullname;
			}
		}

		/// <summary>
		/// Returns the text after the last separator, optionally without its extension. A forward
		/// slash takes precedence, because backslashes are searched only when the string has no
		/// '/'. With a trailing separator the method drops that one character and retries, so
		/// "dir/sub/" gives "sub".
		/// </summary>
		public static String FilenameOnly(this String filename, bool removeExt = false) {
			int count = filename.LastIndexOf('/');
			if(count == -1)count = filename.LastIndexOf('\\');
			if(count == -1) {
				if(removeExt) {
					return RemoveExtension(filename);
				}else{
					return filename;
				}
			}
			String s = filename.Substring(count + 1);
			if(s.Length > 0) {
				if(removeExt) {
					return RemoveExtension(s);
				}else{ 
					return s;
				}
			}else{
				if(removeExt) {
					return RemoveExtension(FilenameOnly(filename.Substring(0, filename.Length - 1)));
				}else{
					return FilenameOnly(filename.Substring(0, filename.Length - 1));
				}
			}
		}

		public static string NormalizeCulture(this string path) {
			//CHECK FOR UPPERCASE BEFORE MODIFICATION
			bool[] first_upper = new bool[path.Length];
			for(int i = 0; i < path.Length; i++) {
				first_upper[i] = (path[i]>='A' && path[i]<='Z');
			}

			// NORMALIZE CULTURE SPECIFIC LETTERS BEFORE using ToLower()
			path = path.Replace('ı', 'i').Replace('İ', 'I'); // ı and İ fix: Exit -> exit issue
			path = path.ToUpper().ToLower();

			//REAPPLY UPPER CASE
			for(int i = 0; i < first_upper.Length-1; i++) {
				if(first_upper[i]) {
					string first_letter = path[i].ToString().ToUpper();
					path = path.Substring(0, i)+first_letter+path.Substring(i + 1);
				}
			}
			return path;
		}

		public static String NormalizeFtpServer(String dir, String port, String path) {
			String dir2 = NormalizeDir(dir, '/').ToLower();
			// Drops a leading slash so the scheme can be prefixed directly; a lone "/" is kept.
			if(dir2.StartsWith("/") && dir2.Length > 1) dir2 = dir2.Substring(1);
			if(!dir2.StartsWith("ftp:")) dir2 = "ftp:/" + dir2;
			if(port.Trim().Length > 0)dir2 = dir2.Insert(dir2.Length - 1, ":" + port);
			dir2 = dir2 + NormalizeDir(path, '/');
			dir2 = NormalizeDirSeparators(dir2, '/');
			dir2 = dir2.Replace("ftp:/", "ftp://");
			return dir2;
		}

		/// <summary>
		/// Documents folder with a trailing separator, followed by file as given.
		/// </summary>
		public static string GetFileInMyDocuments(string file) {
			return NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)) + file;
		}

		/// <summary>
		/// Returns the first entry that matches file, which may be a wildcard pattern. When nothing
		/// matches, it returns a FileInfo for the not-yet-existing path dir/file. It returns null
		/// only when dir is null.
		/// </summary>
		public static FileInfo GetFileInDir(DirectoryInfo dir, string file) {
			if(dir == null)return null;
			FileInfo[] files = null;
			files = dir.GetFiles(file);
			if(files.Length == 0)return new FileInfo(FileInFolder(dir.FullName, file));
			return files[0];
		}

		public static DirectoryInfo GetSubDirInUserFolder(string subdirName) {
			return GetSubdir(GetAppDirInUserFolder(), subdirName);
		}

		public static DirectoryInfo GetAppDirInUserFolder() {
			return new DirectoryInfo(GetFilepathInAppFolder(""));
		}

		/// <summary>
		/// Works like GetFileInDir for directories but also returns null when dir does not exist,
		/// so callers must test for null before reading Exists.
		/// </summary>
		public static DirectoryInfo GetSubdir(DirectoryInfo dir, string subdir) {
			if(dir == null)return null;
			if(!dir.Exists)return null;
			DirectoryInfo[] dirs = null;
			dirs = dir.GetDirectories(subdir);

			if(dirs.Length == 0)return new DirectoryInfo(FileInFolder(dir.FullName, subdir));
			return dirs[0];
		}

		public enum OS { Windows, Mac, Auto }

		/// <summary>
		/// Any platform other than Windows is treated as Mac.
		/// </summary>
		internal static OS GetThisOS() {
			if(Tools.IsOSWindows())return OS.Windows;
			else return OS.Mac;
		}

		/// <summary>
		/// Rewrites sourcePath between Windows and Mac forms, using two reference paths that name
		/// the same location on each system. Example: references "/Volumes/Share/Projects" and
		/// "P:\Projects" share the tail "Projects", which gives the roots "/Volumes/Share" and
		/// "P:". The source "/Volumes/Share/Projects/a.txt" with target Windows keeps what follows
		/// the Mac root, "/Projects/a.txt", joins it to "P:" and, on Windows, returns
		/// "P:\Projects\a.txt".
		/// </summary>
		internal static string ConvertPathOS(string sourcePath, string macReference, string winReference, OS source = OS.Auto, OS target = OS.Auto) {
			if(source == OS.Auto) {
				// Auto-detection: a leading double backslash, or a colon followed by a separator
				// at index 1, marks a Windows path; anything else is read as Mac.
				if(sourcePath.StartsWith(@"\\") || sourcePath.Substring(1, 2).Equals(@":\") || (sourcePath.Substring(1, 2).Equals(@":/"))) {
					source = OS.Windows;
				}else {
					source = OS.Mac;
				}
			}

			if(target == OS.Auto) {
				if(Tools.IsOSWindows()) {
					target = OS.Windows;
				}else {
					target = OS.Mac;
				}
			}

			// When both sides are this machine's OS and the file's folder already exists, no
			// translation is needed, so the path is only normalized. An exception from this probe
			// falls through to the translation.
			if(target == GetThisOS() && source == GetThisOS()) {
				try {
					FileInfo sourceFile = new FileInfo(sourcePath);
					if(sourceFile.Directory.Exists)return NormalizeDirSeparators(sourcePath);
				}catch(Exception) { }
			}

			char[] separators = new char[] { '/', '\\' };

			// The steps below work on '/' separators. A Mac path with a doubled leading slash
			// loses one slash so it splits the same way, and its '~' folders are expanded before
			// comparison.
			sourcePath = NormalizeDirSeparators(sourcePath, '/');
			if(source == OS.Mac) {
				if(sourcePath.StartsWith("//"))sourcePath = sourcePath.Substring(1);
				sourcePath = TranslateMacUserFolderToLocalPath(sourcePath);
			}

			CrossPlatformPaths cpp = FindCommonPathMacAndWindows(winReference, macReference);
			String directory_mac = cpp.MacRoot;
			String directory_win = cpp.WinRoot;

			String selected_root = directory_win; //it's the root of the source that will be used to construct the target
			if(target == OS.Mac) selected_root = directory_mac;

			String[] sourcePathParts = sourcePath.Trim(separators).Split(separators, StringSplitOptions.RemoveEmptyEntries);

			//SPECIAL CASE : VOLUMES - MAKE USE OF VOLUMES AS "MEDIA"
			if(source == OS.Mac) {
				String[] macParts = directory_mac.Trim(separators).Split(separators, StringSplitOptions.RemoveEmptyEntries);

				bool volumeFirstPlaceMac = false;
				bool volumeFirstPlaceSource = false;

				if(sourcePathParts != null && sourcePathParts.Length > 0 && sourcePathParts[0].Equals("volumes", StringComparison.OrdinalIgnoreCase)) volumeFirstPlaceSource = true;
				if(macParts != null && macParts.Length > 0 && macParts[0].Equals("volumes", StringComparison.OrdinalIgnoreCase)) volumeFirstPlaceMac = true;

				// When only one of the source and the Mac root starts with a Volumes segment,
				// "/Volumes/" is prefixed to the other side. Both are then measured from the same
				// kind of mount point, and the root length used below lines up.
				if(volumeFirstPlaceSource != volumeFirstPlaceMac) {
					//IF IT'S A FILE INSIDE THE MOUNT POINT, USE ONLY "/Volumes/SAN/" (which is in the neighbourhood of /media/san)
					if(volumeFirstPlaceMac) {
						sourcePath = FileInFolder("/Volumes/", sourcePath);
						sourcePathParts = sourcePath.Trim(separators).Split(separators, StringSplitOptions.RemoveEmptyEntries);
					}else {
						directory_mac = FileInFolder("/Volumes/", directory_mac);
					}
				}
			}

			String[] winParts = winReference.Split(separators);
			String[] macReferenceParts = macReference.Split(separators);
			// Offset in the source where the part below the root begins: the Mac root's length, or
			// the Windows root's length minus one for a Windows source.
			int start = directory_mac.Length;
			if(source == OS.Windows) start = directory_win.Length - 1;
			string distance = "";

			//CHECK FOR A SPECIAL CASE
			// [1] MacReference : /Volumes/Drobo/Documents
			// [2] WinReference : B:\Documents
			// [3] SourcePath : /Volumes/Share/File.txt
			//IN THIS CASE THE TARGET OUTPUT WOULD BE B:\Documents\File.txt
			if(start <= sourcePath.Length) {
				distance = sourcePath.Substring(start);

				String[] distanceParts = distance.Trim(separators).Split(separators);

				String[] selectedRootParts = selected_root.Trim(separators).Split(separators);

				bool isSpecialCase = false;
				// Special case: the target root already ends with the first segment of distance,
				// so that segment is dropped rather than doubled. The case is cancelled when the
				// source, the Mac reference or the Windows reference contains two identical
				// consecutive segments, compared case-sensitively.
				if(selectedRootParts[selectedRootParts.Length - 1].Equals(distanceParts[0], StringComparison.OrdinalIgnoreCase)) {
					isSpecialCase = true;

					String prev = String.Empty;
					foreach(String part in sourcePathParts) {
						if(prev != String.Empty && part.Equals(prev)) {
							isSpecialCase = false;
							break;
						}
						prev = part;
					}

					prev = String.Empty;
					if(isSpecialCase) {
						foreach(String part in macReferenceParts) {
							if(prev != String.Empty && part.Equals(prev)) {
								isSpecialCase = false;
								break;
							}
							prev = part;
						}
					}

					prev = String.Empty;
					if(isSpecialCase) {
						foreach(String part in winParts) {
							if(prev != String.Empty && part.Equals(prev)) {
								isSpecialCase = false;
								break;
							}
							prev = part;
						}
					}
				}

				if(isSpecialCase) {
					// Example: selected root "B:\Documents" and distance "/Documents/File.txt"
					// share "Documents", so only "File.txt" is joined, which gives
					// "B:/Documents/File.txt" before the final separator conversion.
					selected_root = NormalizeFileInFolder(selected_root,
						String.Join("/", distanceParts, 1, distanceParts.Length - 1)
						, '/'
					);
				}else{
					//WE DON'T HAVE TO USE THE SELECTED ROOT
					selected_root = NormalizeFileInFolder(selected_root, distance, '/');
				}
			} else if(winParts.Length > 1 && macReferenceParts.Length > 1) { //IF BOTH HAVE A ROOT (#/####)
				//rebuild windows without this part

				String winReference2 = String.Join("/", winParts, 0, winParts.Length - 1);
				String macReference2 = String.Join("/", macReferenceParts, 0, macReferenceParts.Length - 1);
				// The source is shorter than the root, so the method runs again with both
				// references shortened by their last segment. This recomputes the common tail and
				// the roots one level up.
				selected_root = ConvertPathOS(sourcePath, macReference2, winReference2, source, target);
			} else {
				int sep;
				sep = winReference.IndexOfAny(separators);
				if(sep != -1) {
					// Fallback: the Windows reference's first segment, such as a drive, followed
					// by the source's segments after its first. Example: "D:\x" with source
					// "/Share/a.txt" gives "D:/a.txt". Without a separator in the Windows
					// reference, selected_root stays the Windows root.
					selected_root = winReference.Substring(0, sep) + "/" + String.Join("/", sourcePathParts, 1, sourcePathParts.Length - 1);
				}
			}

			char separator = '\\';
			if(target == OS.Mac) separator = '/';
			// UriToLocalPath decodes escapes and applies the running OS's rules; after that,
			// separators are forced to the target's style.
			selected_root = NormalizeDirSeparators(UriToLocalPath(selected_root), separator);

			//THIS IS THE NEW PATH
			return selected_root;
		}

		/// <summary>
		/// Path under the application's base directory.
		/// </summary>
		public static String GetFilepathInInstalledFolder(String path) {
			return FileInFolder(AppDomain.CurrentDomain.BaseDirectory, path);
		}

		/// <summary>
		/// Path under the roaming application data folder, with separators normalized.
		/// </summary>
		public static String GetFilepathInUserAppDataFolder(String file, String appName = null) {
			return NormalizeDirSeparators(NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + file);
		}

		/// <summary>
		/// Path under the user profile inside an app subfolder. A null appName uses the default
		/// folder name, and a non-blank name gets a trailing slash. NormalizeDirSeparators
		/// collapses the extra slash added before file, and a blank appName puts file directly
		/// under the profile.
		/// </summary>
		public static String GetFilepathInAppFolder(String file, String appName = null) {
			if(appName == null) appName = "Render Boss/";
			else if(!string.IsNullOrWhiteSpace(appName)) appName += "/";
			return GetFileInUserFolder(appName+"/"+file);
		}

		public static String[] ListFilesInFolder(String dir) {
			return ListFilesInFolder(dir, "*", true);
		}

		public static string GetFilesChecksum(String[] files, int type) {
			return GetFilesChecksum(null, files, type);
		}

		/// <summary>
		/// With a folder, each name is resolved inside it before checksumming; without one, the
		/// names are used as paths.
		/// </summary>
		public static string GetFilesChecksum(String folder, String[] files, int type) {
			FileInfo[] infos = new FileInfo[files.Length];
			for(int i = 0; i < files.Length; i++) {
				String file = files[i];
				if(folder != null)file = FileInFolder(folder, files[i]);
				infos[i] = new FileInfo(file);
			}
			return GetFilesChecksum(infos, type);
		}

		/// <summary>
		/// Chained checksum: for each file in order, the running value, the file's length and the
		/// file's own checksum are concatenated and hashed again through Tools.GetHash with the
		/// same type. The result therefore depends on file order, sizes and contents. An empty
		/// array yields an empty string. A missing file makes file.Length throw
		/// FileNotFoundException.
		/// </summary>
		public static string GetFilesChecksum(FileInfo[] files, int type = HASH_MD5) {
			string allSums = "";
			foreach(FileInfo file in files) {
				String checksum = GetFileChecksum(file.FullName, type);
				allSums = Tools.GetHash(string.Join(string.Empty, allSums, file.Length.ToString(), checksum), type);
			}
			return allSums;
		}

		public static void DeleteAllFilesAndDirs(string location) {
			DeleteAllFilesAndDirs(new DirectoryInfo(location), "*");
		}

		/// <summary>
		/// Wraps each name in a FileInfo, in the same order; null input gives null.
		/// </summary>
		public static FileInfo[] GetFileInfos(String[] filenames) {
			if(filenames == null)return null;
			FileInfo[] ret = new FileInfo[filenames.Length];
			for(int i = 0; i < filenames.Length; i++) {
				ret[i] = new FileInfo(filenames[i]);
			}
			return ret;
		}

		public static string[] TryReadFileLines(string file) {
			return TryReadFileLines(file, 10);
		}

		public static string[] TryReadFileLines(string file, int max) {
			return TryReadFileLines(file, max, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, false);
		}

		/// <summary>
		/// Tries to read all lines up to attempts times, sleeping a random 10 to 99 ms after each
		/// failure. After the last failure it returns an empty array, not null, so an unreadable
		/// file looks the same as an empty one.
		/// </summary>
		public static string[] TryReadFileLines(string file, int attempts, FileMode mode, FileAccess access, FileShare share, bool logError) {
			int i = 0;
			for(;i<attempts;i++) {
				try {
					return ReadFileLinesList(file, mode, access, share).ToArray();
				} catch(Exception) {
					Thread.Sleep(new Random().Next(10, 100));
				}
			}
			return new string[] { };
		}

		/// <summary>
		/// Returns null for a missing file. Otherwise it reads from startPosition, a byte offset
		/// from the start, to the end with StreamReader's encoding detection. A start beyond the
		/// end yields an empty string.
		/// </summary>
		public static string ReadFileText(string file, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.ReadWrite, long startPosition = 0) {
			if(!File.Exists(file))return null;
			string content = "";
			FileStream fs = new FileStream(file, mode, access, share);
			fs.Seek(startPosition, SeekOrigin.Begin);
			StreamReader sr = new StreamReader(fs);
			content = sr.ReadToEnd();
			sr.Close();
			fs.Close();
			return content;
		}

		public static string[] ReadFileLines(string file) {
			return ReadFileLinesList(file).ToArray();
		}

		public static string[] ReadFileLines(string file, FileMode mode, FileAccess access, FileShare share) {
			return ReadFileLinesList(file, mode, access, share).ToArray();
		}

		public static List<String> ReadFileLinesList(String file) {
			return ReadFileLinesList(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Reads line by line until EndOfStream, so an empty file gives an empty list.
		/// FileShare.ReadWrite in the default overload lets other writers keep the file open
		/// meanwhile.
		/// </summary>
		public static List<String> ReadFileLinesList(String file, FileMode mode, FileAccess access, FileShare share) {
			List<String> output = new List<String>();

			FileStream fs = new FileStream(file, mode, access, share);
			StreamReader sr = new StreamReader(fs);

			while(!sr.EndOfStream) {
				output.Add(sr.ReadLine());
			}

			sr.Close();
			fs.Close();

			return output;
		}

		public static Boolean AddEntriesToResilioSyncIgnoreFile(string path, String[] newEntries = null) {
			return AddEntriesToResilioSyncIgnoreFile(new DirectoryInfo(path), newEntries);
		}

		/// <summary>
		/// Walks up from dir through its ancestors, stopping before the drive root, to find .sync
		/// folders that hold an IgnoreList file. It appends entries to each list it finds. Without
		/// newEntries, the entry is dir's path relative to that ancestor: "/data/proj/out" under
		/// "/data" gives "/proj/out", and that entry is reused for higher ancestors. Lines already
		/// in a list are not appended again. Returns true if any list was appended to, and false if
		/// none was or on any exception.
		/// </summary>
		public static Boolean AddEntriesToResilioSyncIgnoreFile(DirectoryInfo dir, String[] newEntries = null) {
			DirectoryInfo currentDir = dir;
			if(currentDir == null || dir == null)return false;
			bool resilio_found = false;
			try {
				while(!currentDir.FullName.Equals(dir.Root.FullName)) {
					DirectoryInfo syncDir = GetSubdir(currentDir, ".sync");
					if(syncDir.Exists) {
						FileInfo ignoreFile = GetFileInDir(syncDir, "IgnoreList");
						if(ignoreFile.Exists) {
							String path = dir.FullName.Substring(currentDir.FullName.Length);
							if(newEntries == null) {
								// The folder holding .sync is dir itself, so there is no relative
								// entry to add; the walk moves on to the parent.
								if(String.IsNullOrWhiteSpace(path)) {
									currentDir = currentDir.Parent;
									continue;
								}else{
									newEntries = new String[] { path };
								}
							}
							List<String> additions = new List<String>();
							additions.AddRange(newEntries);
							String[] lines = ReadFileLines(ignoreFile.FullName);
							foreach(String line in lines) {
								additions.Remove(line);
							}
							File.AppendAllLines(ignoreFile.FullName, additions);
							resilio_found = true;
						}
					}
					currentDir = currentDir.Parent;
				}
			}catch(Exception) {
				return false;
			}
			return resilio_found;
		}

		public static bool IsFileLocked(string f) {
			return IsFileLocked(f, FileAccess.ReadWrite, FileShare.None);
		}

		/// <summary>
		/// Counts a file as locked when opening it with the requested access and sharing throws for
		/// any reason, including missing permissions. Blank or missing paths count as unlocked. The
		/// probe stream is closed right away.
		/// </summary>
		public static bool IsFileLocked(string f, FileAccess access, FileShare share) {
			if(String.IsNullOrWhiteSpace(f))return false;
			if(!File.Exists(f))return false; //since its no error if cant find a non existing file delete, the file does not exist here and thus it wouldn't be locked
			FileStream stream = null;
			FileInfo file = new FileInfo(f);
			bool islocked = false;
			try {
				stream = file.Open(FileMode.Open, access, share);
				if(stream!=null)stream.Close();
			}catch(Exception) {
				islocked = true;
			}
			return islocked;
		}

		/// <summary>
		/// Copies each file that matches filter anywhere below from to the same relative place
		/// under to. Paths are mapped by replacing from's full name inside each file's full name.
		/// Returns null when from is missing, an empty string when no error occurred, or the
		/// collected error lines otherwise. A failure on one file does not stop the rest.
		/// </summary>
		public static String CopyDir(DirectoryInfo from, DirectoryInfo to, String filter, bool overwrite, String[] extensionsToIgnore, long maxFileSize, bool copyInfoOfRejectedFiles) {
			if(!from.Exists)return null;
			String error = string.Empty;
			try {
				foreach(var file in from.GetFiles(filter, SearchOption.AllDirectories)) {
					FileInfo newPath = null;
					try {
						string ignoreFileReason = null;

						// A maxFileSize of -1 disables the size check. The extension check runs
						// second, so a file that fails both is reported as an extension rejection.
						// Extensions are matched exactly as FileInfo.Extension gives them, with
						// the leading dot and case-sensitive.
						if(maxFileSize != -1 && file.Length > maxFileSize)ignoreFileReason = String.Format("Size too big ({0})", file.Length);
						if(extensionsToIgnore.Contains(file.Extension))ignoreFileReason = "File Extension";

						if(ignoreFileReason != null) {
							if(copyInfoOfRejectedFiles) {
								try {
									String json = Newtonsoft.Json.JsonConvert.SerializeObject(new { name = file.Name, reason = ignoreFileReason, path = file.FullName, size = file.Length, modified = file.LastWriteTime });
									newPath = new FileInfo(file.FullName.Replace(from.FullName, to.FullName) + ".info");
									CreateAllDirs(newPath.Directory);
									File.WriteAllText(newPath.FullName, json);
								}catch(Exception) { }
							}
							continue;
						}

						newPath = new FileInfo(file.FullName.Replace(from.FullName, to.FullName));
						CreateAllDirs(newPath.Directory);
						// Without overwrite, CopyTo throws when the target exists, and that file
						// is listed as an error.
						if(overwrite) {
							newPath.Delete();
						}
						file.CopyTo(newPath.FullName);
					}catch(Exception e) {
						if(error == string.Empty)error = "Error(s) copying file(s):\n";
						error += "        " + file.FullName + " to " + (newPath?.FullName) + ": " + e.Message + "\n";
					}
				}
			}catch(Exception e) {
				error += "    Error Copying Dir " + from.FullName + " to " + to.FullName + ": " + e.Message;
			}
			return error;
		}

		public static bool IsDirHidden(string dir) {
			DirectoryInfo info = new DirectoryInfo(dir);
			if(info.Exists == false)return false;
			return IsDirHidden(info);
		}

		public static bool IsDirHidden(DirectoryInfo dir) {
			return dir.Attributes.HasFlag(FileAttributes.Hidden);
		}

		public static void HideFile(string path) {
			File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
		}

		public static void UnhideFile(string path) {
			File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
		}

		/// <summary>
		/// Replaces the whole attribute set with Directory plus Hidden or Normal, so other
		/// attributes such as ReadOnly are cleared too. Returns true only when the directory exists
		/// and the assignment succeeds. With throwException, a failure is rethrown instead of
		/// returning false.
		/// </summary>
		public static bool SetDirHideState(DirectoryInfo di, bool hidden, bool throwException = false) {
			if(di == null)return false;
			FileAttributes atts = FileAttributes.Normal | FileAttributes.Directory;
			if(hidden)atts = FileAttributes.Hidden | FileAttributes.Directory;
			if(di.Exists) {
				try {
					di.Attributes = atts;
					return true;
				}catch(Exception e) {
					if(throwException)throw e;
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Runs on a new thread without reporting back. It retries, up to three times and 750 ms
		/// apart, only when listing the folder throws. Once DeleteFiles returns, its own retries
		/// have run, and the loop stops whatever it reported.
		/// </summary>
		public static void DeleteFilesInDirAsync(string folder, string filter) {
			new Thread(() => {
				for(int i = 0; i<3; i++) {
					try {
						DeleteFiles(Directory.GetFiles(folder, filter));
						break; //IGNORE CHECKING!!!
					}catch(Exception) {
						//WE WILL ASSUME THAT SINCE WE USUALLY TRY TO DELETE LOCK FILES ON OPEN/CLOSE, IF THE FILE IS NOT TO BE FOUND BY WINDOWS/MAC, IT MEANS IT'S GONE AND IT'S FINE
					}
					Thread.Sleep(750);
				}
			}).Start();
		}

		//warning, will do anything about Exceptions thrown
		public static void DeleteFilesAsync(string[] files) {
			new Thread(() => {
				DeleteFiles(files);
			}).Start();
		}

		//returns true if no file remains, and false otherwise
		public static bool DeleteFiles(string[] files) {
			// Defaults are six attempts 500 ms apart, so up to about three seconds of waiting.
			return DeleteFiles(files, 6, 500);
		}

		/// <summary>
		/// Each attempt deletes each listed file that exists, then checks that none remain. An
		/// exception from any delete ends that attempt, which then waits before the next. An empty
		/// array returns true at once.
		/// </summary>
		public static bool DeleteFiles(string[] files, int attempts, int waitTime) {
			for(int i = 0; i < attempts; i++) {
				try {
					foreach(String file in files) {
						if(File.Exists(file))File.Delete(file);
					}
					bool deleted = true;
					foreach(String file in files) {
						if(File.Exists(file)) {
							deleted = false;
							break;
						}
					}
					if(deleted) return true;
					else Thread.Sleep(waitTime);
				}catch(Exception) {
					//Forcefully deleting when crashed
					Thread.Sleep(waitTime);
				}
			}
			return false;
		}

		/// <summary>
		/// Runs on a background thread with up to five recursive delete attempts. After a failure
		/// it waits 500 ms only if the folder still exists, and the exception message is discarded.
		/// </summary>
		public static void DeleteDirAsync(string folder, bool recursive) {
			new Thread(() => {
				for(int i=1; i<=5; i++) {
					try {
						Directory.Delete(folder, recursive);
						break; //IGNORE CHECKING!!!
					}catch(Exception e) {
						string eMessage = e.Message;
					}
					if(Directory.Exists(folder))Thread.Sleep(500);
					else return;
				}
			}).Start();
		}

		/// <summary>
		/// In-place bubble sort by LastWriteTime, oldest first when ascending; it returns the same
		/// list instance. A comparison that throws leaves that pair as it was.
		/// </summary>
		public static List<FileInfo> SortFilesByLastWrite(List<FileInfo> files, bool ascending = true) {
			for(int i = 0; i < files.Count; i++) {
				for(int j = 0; j < files.Count - 1; j++) {
					try {
						if(ascending) {
							if(files[j].LastWriteTime > files[j + 1].LastWriteTime) {
								FileInfo tmp = files[j + 1];
								files[j + 1] = files[j];
								files[j] = tmp;
							}
						}else{
							if(files[j].LastWriteTime < files[j + 1].LastWriteTime) {
								FileInfo tmp = files[j + 1];
								files[j + 1] = files[j];
								files[j] = tmp;
							}
						}
					}catch(Exception) { }
				}
			}
			return files;
		}

		/// <summary>
		/// Same in-place sort for path strings, always oldest first. It reads each file's last
		/// write time from disk on every comparison.
		/// </summary>
		public static List<String> SortFilesByLastWrite(List<String> files) {
			for(int i = 0; i < files.Count; i++) {
				for(int j = 0; j < files.Count - 1; j++) {
					try {
						if(File.GetLastWriteTime(files[j]) > File.GetLastWriteTime(files[j + 1])) {
							String tmp = files[j + 1];
							files[j + 1] = files[j];
							files[j] = tmp;
						}
					}catch(Exception) { }
				}
			}
			return files;
		}

		public static bool TryWriteLinesToFile(String file, String[] content) {
			// Creates or truncates the file, retrying ten times 1000 ms apart through the overload
			// chain below, and returns false instead of throwing.
			return TryWriteLinesToFile(file, content, FileMode.Create, FileAccess.Write, FileShare.Read);
		}

		public static bool TryWriteLinesToFile(String file, String[] content, FileMode mode, FileAccess access, FileShare share) {
			return TryWriteLinesToFile(file, content, mode, access, share, 10);
		}

		public static bool TryWriteLinesToFile(String file, String[] content, FileMode mode, FileAccess access, FileShare share, int attempts) {
			return TryWriteLinesToFile(file, content, mode, access, share, attempts, 1000, true, false);
		}

		public static void TryWriteToFile(String file, String[] content, int attempts, int pause, bool printFailedAttemps, bool throwException) {
			TryWriteLinesToFile(file, content, FileMode.Create, FileAccess.Write, FileShare.Read, attempts, pause, printFailedAttemps, throwException);
		}

		/// <summary>
		/// Retry core for writes. It returns true after the first successful WriteLinesToFile and
		/// sleeps pause ms after each failure. After attempts failures it returns false, or
		/// rethrows the last exception when throwException is set. Zero attempts return false
		/// without writing.
		/// </summary>
		public static bool TryWriteLinesToFile(String file, String[] content, FileMode mode, FileAccess access, FileShare share, int attempts, int pause, bool printFailedAttemps, bool throwException) {
			for(int attempt = 0; attempt < attempts; attempt++) {
				try {
					WriteLinesToFile(file, content, mode, access, share);
					return true;
				}catch(Exception e) {
					if(attempt == attempts - 1 && throwException)throw e;
					Thread.Sleep(pause);
				}
			}
			return false;
		}

		/// <summary>
		/// Expands Mac '~' shortcuts. Backslashes become '/', and known user folders such as
		/// ~/Documents map to the local special folders; ~/Movies maps to the videos folder. Any
		/// other leading "~/" becomes "/User/", so "~/Other/x" gives "/User/Other/x".
		/// </summary>
		internal static string TranslateMacUserFolderToLocalPath(string fileToConvert) {
			fileToConvert = fileToConvert.Replace("\\", "/");
			// Help macs translate paths
			if(fileToConvert.Trim().StartsWith("~")) {
				// Translate relative path of user folders to full path
				fileToConvert = fileToConvert.Replace("~/Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
				fileToConvert = fileToConvert.Replace("~/Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
				fileToConvert = fileToConvert.Replace("~/Movies", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
				fileToConvert = fileToConvert.Replace("~/Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
				fileToConvert = fileToConvert.Replace("~/Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));

				fileToConvert = NormalizeDirSeparators(fileToConvert);
			}
			// Replace tilde char with '/User/' folder
			if(fileToConvert.Trim().StartsWith("~")) {
				fileToConvert = fileToConvert.Replace("~/", "/User/");
				fileToConvert = fileToConvert.Replace("~\\", "\\User\\");
			}

			return fileToConvert;
		}

		/// <summary>
		/// Result of FindCommonPath: the shared trailing segments, and what is left of each input
		/// before them.
		/// </summary>
		public struct CommonPaths {
			public string CommonEnd;
			public string Root1;
			public string Root2;
		}

		/// <summary>
		/// Compares segments from the end of both paths, ignoring case, and collects the matching
		/// run joined with backslashes. Each root is its input shortened by the length of that run,
		/// which assumes single separators between segments. Example: "C:\a\shared\x" and
		/// "/mnt/b/shared/x" give CommonEnd "shared\x\", Root1 "C:\a" and Root2 "/mnt/b".
		/// </summary>
		internal static CommonPaths FindCommonPath(String path1, String path2) {
			String output = "";
			var part1 = path1.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
			var part2 = path2.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
			for(int i = 1; i < part2.Length - 1 || i < part1.Length - 1; i++) {
				int idx = part1.Length - i;
				int idx2 = part2.Length - i;
				if(idx < 0 || idx2 < 0 || !part1[idx].Equals(part2[idx2], StringComparison.OrdinalIgnoreCase) || part1[idx].Length <= 0) {
					break;
				}
				if(part1[idx].Trim().Length>0)output = part1[idx] + "\\" + output;
			}
			
			return new CommonPaths() { 
				CommonEnd = output, 
				Root1 = path1.Substring(0, path1.Length - output.Length),
				Root2 = path2.Substring(0, path2.Length - output.Length)
			};
		}

		/// <summary>
		/// Result of FindCommonPathMacAndWindows, with the same meaning as CommonPaths but labelled
		/// by platform.
		/// </summary>
		public struct CrossPlatformPaths {
			public String CommonEnd;
			public String WinRoot;
			public String MacRoot;
		}

		/// <summary>
		/// Applies the tail matching of FindCommonPath to a Windows and a Mac path, after '~'
		/// expansion of the Mac path. A "/Volumes" prefix is stripped only when it matches ignoring
		/// case but not exactly, so "/volumes/x" becomes "/x".
		/// </summary>
		internal static CrossPlatformPaths FindCommonPathMacAndWindows(String winPath, String macPath) {
			macPath = TranslateMacUserFolderToLocalPath(macPath);

			//MAC COMMON PATH
			String cmp = "/Volumes";
			if(macPath.StartsWith(cmp, StringComparison.OrdinalIgnoreCase) && !macPath.StartsWith(cmp)) {
				macPath = macPath.Substring(cmp.Length);
			} else if(!macPath.StartsWith(cmp, StringComparison.OrdinalIgnoreCase) && macPath.StartsWith(cmp)) {
				macPath = macPath.Substring(cmp.Length);
			}


			//FIND COMMON PATH

			String output = "";
			var macParts = macPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
			var winParts = winPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
			for(int i = 1; i < macParts.Length - 1 || i < winParts.Length - 1; i++) {
				int idx = winParts.Length - i;
				int idx2 = macParts.Length - i;
				if(idx < 0 || idx2 < 0 || !winParts[idx].Equals(macParts[idx2], StringComparison.OrdinalIgnoreCase) || winParts[idx].Length <= 0) {
					break;
				}
				if(winParts[idx].Trim().Length > 0) output = winParts[idx] + "\\" + output;
			}

			//SPLIT ROOTS

			String rootWin = winPath.Substring(0, winPath.Length - output.Length);
			String rootMac = macPath.Substring(0, macPath.Length - output.Length);

			return new CrossPlatformPaths() { 
				CommonEnd = output, 
				WinRoot = rootWin,
				MacRoot = rootMac
			};
		}

		/// <summary>
		/// Runs TryDeleteFile(String) with its defaults on a new thread; the caller is not told the
		/// outcome.
		/// </summary>
		public static void TryDeleteFileAsync(String file) {
			new Thread(() => {
				TryDeleteFile(file);
			}).Start();
		}

		/// <summary>
		/// Each attempt deletes the files one by one, ignoring individual failures, then removes
		/// the tree. Success ends the loop, and a failure waits interval ms. The Exists check stops
		/// retrying once the directory is gone.
		/// </summary>
		public static void TryDeleteDir(System.IO.DirectoryInfo dir, int maxAttempts = 3, int interval = 100) {
			for(int i = 0; i < maxAttempts; i++) {
				try {
					foreach(FileInfo file in dir.GetFiles("*", SearchOption.AllDirectories)) {
						try {
							file.Delete();
						}catch(Exception) { }
					}
					dir.Delete(true);
					break;
				}catch(Exception) { Thread.Sleep(interval); }
				if(!dir.Exists)break;
			}
		}

		public static void TryDeleteFile(FileInfo file, int maxAttempts = 3, int interval = 100) {
			for(int i = 0; i < maxAttempts; i++) {
				try {
					file.Delete();
					break;
				}catch(Exception) { Thread.Sleep(interval); }
				if(!file.Exists)break;
			}
		}

		/// <summary>
		/// Makes up to maxAttempts delete calls, interval ms apart after failures. File.Delete does
		/// not throw for a missing file, so a missing path succeeds on the first try.
		/// </summary>
		public static void TryDeleteFile(String file, int maxAttempts = 3, int interval = 100) {
			for(int i = 0; i< maxAttempts; i++) {
				try {
					File.Delete(file);
					break; //IGNORE CHECKING!!!
				}catch(Exception) {
					Thread.Sleep(interval);
				}
				if(!File.Exists(file))break;
			}
		}

		/// <summary>
		/// No retries: it deletes each file that matches filter in the tree, then the directory
		/// recursively, and any exception reaches the caller. A missing directory is a no-op.
		/// </summary>
		public static void DeleteAllFilesAndDirs(System.IO.DirectoryInfo dir, String filter) {
			if(!dir.Exists)return;
			foreach(var file in dir.GetFiles(filter, SearchOption.AllDirectories)) {
				file.Delete();
			}
			dir.Delete(true);
		}

		/// <summary>
		/// Takes an exclusive lock by creating or truncating the file with FileShare.None. The
		/// returned stream holds the lock until the caller disposes it. Null means another handle
		/// already has the file open.
		/// </summary>
		public static FileStream LockFile(String lockFile) {
			if(IsFileLocked(lockFile))return null;
			return new FileStream(lockFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
		}

		/// <summary>
		/// Replaces filepath through a sibling temp file named filepath_&lt;tempSuffix&gt;.tmp. The
		/// lines are written there with 5 tries 100 ms apart, rethrowing the last failure.
		/// TryMoveFile then deletes the target and moves the temp over it, with 50 tries 20 ms
		/// apart. Returns true only when both steps succeed. With onErrorUseNumberedFile the
		/// content may land in a numbered file instead, which still counts as success.
		/// </summary>
		public static Boolean WriteLinesUsingTempFile(String filepath, String[] lines, String tempSuffix, bool reportTime = false, bool throwException = false, bool onErrorUseNumberedFile = false) {
			Stopwatch st = Stopwatch.StartNew();
			String newTemp = filepath + "_" + tempSuffix + ".tmp";
			File.Delete(newTemp);

			bool ret = TryWriteLinesToFile(newTemp, lines, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 5, 100, true, true);

			Stopwatch st2 = Stopwatch.StartNew();
			ret = TryMoveFile(newTemp, filepath, true, 50, 20, true, throwException, onErrorUseNumberedFile) != null && ret;

			if(reportTime)Console.WriteLine("Updated " + filepath + " in " + st2.ElapsedMilliseconds + " millis (" + st.ElapsedMilliseconds + " since operation started)");
			return ret;
		}

		public static bool AppendLinesUsingTempFile(String filepath, String[] lines, String tempSuffix) {
			return AppendLinesUsingTempFile(filepath, lines, tempSuffix, false);
		}

		/// <summary>
		/// Appends by copying the current file to the temp, adding the lines there and moving the
		/// temp back over the original. Example: existing "a" and lines {"b"} write {"", "b"},
		/// which joins to a newline then "b", so the file ends as "a", newline, "b". The result
		/// reflects only the move, and both the write and the move rethrow on their last failure.
		/// </summary>
		public static bool AppendLinesUsingTempFile(String filepath, String[] lines, String tempSuffix, bool reportTime) {
			Stopwatch st = Stopwatch.StartNew();
			String newTemp = filepath + "_" + tempSuffix + ".tmp";
			File.Delete(newTemp);
			if(System.IO.File.Exists(filepath)) {
				File.Copy(filepath, newTemp);
				//Files written here end without a line break, so the appended lines start on a new line
				if(new FileInfo(filepath).Length > 0)lines = new string[] { "" }.Concat(lines).ToArray();
			}

			TryWriteLinesToFile(newTemp, lines, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 50, 20, true, true);

			Stopwatch st2 = Stopwatch.StartNew();
			bool ret = (TryMoveFile(newTemp, filepath, true, 50, 20, true, true)!=null);

			if(reportTime)Console.WriteLine("Updated " + filepath + " in " + st2.ElapsedMilliseconds + " millis (" + st.ElapsedMilliseconds + " since operation started)");
			return ret;
		}

		/// <summary>
		/// Moves from to to, deleting to first when deleteExisting. After a failed try with
		/// onErrorAddNumberSuffix, it tries at once a name with the attempt number before the last
		/// extension, so "out.txt" on attempt 2 becomes "out.2.txt". Returns the path actually
		/// written, or null after all attempts; with throwException the last failure is rethrown
		/// instead.
		/// </summary>
		public static string TryMoveFile(string from, string to, bool deleteExisting, int attempts, int pause, bool printFailedAttemps, bool throwException, bool onErrorAddNumberSuffix = false) {
			for(int attempt = 0; attempt < attempts; attempt++) {
				try {
					if(deleteExisting)File.Delete(to);
					File.Move(from, to);
					return to;
				}catch(Exception e) {
					if(onErrorAddNumberSuffix) {
						try {
							//ADD NUMBERED PREFIX TO FILE AND EXTENSION

							var parts = to.Split(new char[] { '.' }, StringSplitOptions.None);
							String newTo = string.Format("{0}.{1}.{2}", string.Join(".", parts, 0, parts.Length-1), attempt, parts[parts.Length-1]);
							if(deleteExisting)File.Delete(newTo);
							File.Move(from, newTo);
							return newTo;
						}catch(Exception) {
						}
					}
					if(attempt == attempts - 1 && throwException)throw e;
					Thread.Sleep(pause);
				}
			}
			return null;
		}

		/// <summary>
		/// Writes text as a single line through WriteLinesUsingTempFile with an empty suffix, so
		/// the temp file is filepath_.tmp.
		/// </summary>
		public static void WriteTextToFile(String filepath, String text, bool throwException = false, bool onErrorUseNumberedFile = false) {
			WriteLinesUsingTempFile(filepath, new string[] {text}, "", false, throwException, onErrorUseNumberedFile);
		}

		/// <summary>
		/// Creates or truncates the file and writes the text as UTF-8 without a byte order mark,
		/// holding exclusive access while the file is open. Returns true or throws.
		/// </summary>
		public static async Task<Boolean> WriteTextAsync(string filePath, string text) {
			byte[] encodedText = Encoding.UTF8.GetBytes(text);

			using(FileStream sourceStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true)) {
				await sourceStream.WriteAsync(encodedText, 0, encodedText.Length);
				return true;
			}
		}

		/// <summary>
		/// Retries WriteTextAsync up to attempts times, with Thread.Sleep of waitPeriod ms after
		/// each failure. After the last failure it returns false, or with throwException it
		/// rethrows.
		/// </summary>
		public static async Task<bool> AsyncTryWriteTextToFile(String file, String content, int attempts, int waitPeriod, bool printFailedAttemps, bool throwException) {
			int attempt = 0;
			while(attempt < attempts) {
				try {
					await WriteTextAsync(file, content);
					return true;
				} catch(Exception e) {
					if(attempt == attempts - 1 && throwException)throw e;

					Thread.Sleep(waitPeriod);
				}
				attempt++;
			}
			return false;
		}

		#region TryReadText

		public static string TryReadFileText(string file) {
			return TryReadFileText(file, 10);
		}

		public static string TryReadFileText(string file, int max, int wait) {
			return TryReadFileText(file, max, wait, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		public static string TryReadFileText(string file, int max) {
			return TryReadFileText(file, max, 1000, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Retries ReadFileText, waiting wait ms after each exception. A missing file returns null
		/// on the first attempt without retrying, because ReadFileText checks existence instead of
		/// throwing. Null also results when all attempts fail. This call binds to the ReadFileText
		/// overload without startPosition, which reads the whole file.
		/// </summary>
		public static string TryReadFileText(string file, int attempts, int wait, FileMode mode, FileAccess access, FileShare share) {

			for(int i = 0; i<attempts; i++) {
				try {
					return ReadFileText(file, mode, access, share);
				} catch(Exception) {
					Thread.Sleep(wait);
				}
			}
			return null;
		}

		#endregion

		/// <summary>
		/// Creates targetDir, first creating missing ancestors by recursing up to the nearest
		/// existing parent. Failures inside the recursive branch are swallowed, while a failure to
		/// create a directory whose parent exists reaches the caller.
		/// </summary>
		public static void CreateAllDirs(System.IO.DirectoryInfo targetDir) {

			if(targetDir.Parent.Exists) {
				targetDir.Create();
				return;
			}

			try {
				CreateAllDirs(targetDir.Parent);
				targetDir.Create();
			}catch(Exception) { }
		}

		/// <summary>
		/// Copies source into each folder under its own name, replacing any existing file there.
		/// With onlyIfDifferent, a folder is skipped when its copy already has the same MD5, with
		/// hex compared ignoring case. Folders that still do not exist after optional creation are
		/// skipped without an error. Returns null for a missing source, and otherwise the copied
		/// paths and the error messages.
		/// </summary>
		public static Tuple<String[], String[]> CopyFileToMultipleFolders(String source, String[] dirs, bool createDirs, bool onlyIfDifferent) {
			String checksumSource = "";
			FileInfo file = new FileInfo(source);

			if(onlyIfDifferent)checksumSource = GetFileChecksum(source, IO.HASH_MD5);

			if(!file.Exists)return null;
			
			List<String> errors = new List<string>();
			List<String> copied = new List<string>();
			foreach(String s in dirs) {
				DirectoryInfo dir = new DirectoryInfo(s);
				if(createDirs)CreateAllDirs(dir);
				dir.Refresh();
				if(dir.Exists) {
					String filepath = FileInFolder(dir.FullName, file.Name);
					if(!onlyIfDifferent || !File.Exists(filepath) || !GetFileChecksum(filepath, IO.HASH_MD5).Equals(checksumSource, StringComparison.OrdinalIgnoreCase)) {
						try {
							File.Delete(filepath);
							File.Copy(file.FullName, filepath);
							copied.Add(filepath);
						}catch(Exception e) {
							errors.Add("Error Copying " + file.FullName + " -> " + filepath + " | " + e.Message);
						}
					}
				}
			}
			return new Tuple<string[], string[]>(copied.ToArray(), errors.ToArray());
		}

		/// <summary>
		/// Returns null for a missing file; otherwise it decodes the file as UTF-8 in reads of 4096
		/// bytes.
		/// </summary>
		public static async Task<String> ReadTextAsync(string filePath) {
			if(!File.Exists(filePath))return null;
			using(FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true)) {
				StringBuilder sb = new StringBuilder();
				byte[] buffer = new byte[0x1000];
				//The decoder keeps a character split between two reads until its last bytes arrive
				Decoder decoder = Encoding.UTF8.GetDecoder();
				// Sized for the worst case of one full block, so GetChars never overflows the
				// array.
				char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
				int numRead;
				while((numRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) != 0) {
					int numChars = decoder.GetChars(buffer, 0, numRead, chars, 0);
					sb.Append(chars, 0, numChars);
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Writes content as a whole, creating or truncating the file, with 10 tries 100 ms apart
		/// and no exception.
		/// </summary>
		public static bool TryWriteToFile(string file, string content) {
			return TryWriteLinesToFile(file, new string[] { content }, FileMode.Create, FileAccess.Write, FileShare.Read, 10, 100, false, false);
		}

		public static bool TryWriteToFile(string file, string content, FileMode mode, FileAccess access, FileShare share, int attempts, int pause, bool printFailedAttemps, bool throwException) {
			return TryWriteLinesToFile(file, new string[] { content }, mode, access, share, attempts, pause, printFailedAttemps, throwException);
		}

		public static void WriteLinesToFile(String file, String[] content) {
			WriteLinesToFile(file, content, FileMode.Create, FileAccess.Write, FileShare.Read);
		}

		public static void WriteLinesToFile(String file, String content, FileMode mode, FileAccess access, FileShare share) {
			WriteLinesToFile(file, new string[] { content }, mode, access, share);
		}

		/// <summary>
		/// Joins the lines with Environment.NewLine and no trailing line break, and writes them as
		/// UTF-8 without a byte order mark. The mode decides where the bytes go: Create truncates
		/// and Append adds at the end. An empty array writes zero bytes.
		/// </summary>
		public static void WriteLinesToFile(String file, String[] content, FileMode mode, FileAccess access, FileShare share) {
			FileStream fs = new FileStream(file, mode, access, share);

			Byte[] contentBytes = Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, content));
			fs.Write(contentBytes.ToArray(), 0, contentBytes.Length);
			fs.Flush();

			fs.Close();
		}

		/// <summary>
		/// Hashes the file through a 1,000,000-byte buffer and returns uppercase hex without
		/// dashes: 32 characters for MD5, 64 for SHA-256 and 128 for SHA-512. Returns null for a
		/// missing file. Opening with FileShare.ReadWrite lets the hash run while other handles
		/// hold the file open for writing.
		/// </summary>
		public static String GetFileChecksum(String file, int type) {
			if(!File.Exists(file)) {
				return null;
			}

			using(BufferedStream bs = new BufferedStream(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), 1000000)) {
				if(type == IO.HASH_SHA256) {
					SHA256 sha = SHA256.Create();
					return BitConverter.ToString(sha.ComputeHash(bs)).Replace("-", string.Empty);
				}else if(type == IO.HASH_SHA512) {
					SHA512 sha = SHA512.Create();
					return BitConverter.ToString(sha.ComputeHash(bs)).Replace("-", string.Empty);
				}else {
					MD5 md5 = MD5.Create();
					return BitConverter.ToString(md5.ComputeHash(bs)).Replace("-", string.Empty);
				}
			}
		}

		/// <summary>
		/// Cuts at the last dot, so "report.final.pdf" gives "report.final"; a name without a dot
		/// is returned unchanged.
		/// </summary>
		public static String RemoveExtension(string filename) {
			int count = filename.LastIndexOf('.');
			if(count == -1) {
				return filename;
			} else {
				String s = filename.Substring(0, count);
				if(s.Length > 0) {
					return s;
				} else {
					return RemoveExtension(filename.Substring(0, filename.Length - 1));
				}
			}
		}

		/// <summary>
		/// Text after the last dot, without the dot: "a.tar.gz" gives "gz", and a name with no dot
		/// gives an empty string.
		/// </summary>
		public static String ExtractExtension(string filename) {
			int count = filename.LastIndexOf('.');
			if(count == -1)return string.Empty;
			return filename.Substring(count).TrimStart('.');
		}

		/// <summary>
		/// Returns the files relative to dir by cutting dir's length off each full path. Whether
		/// dir ends with a separator decides whether results start with one: "C:\in" gives
		/// "\a.txt", while "C:\in\" gives "a.txt". Returns null for a blank dir, or when listing
		/// throws after printing the error to the console.
		/// </summary>
		public static String[] ListFilesInFolder(String dir, String filter, bool subdirs) {
			if(dir.Trim().Length == 0) return null;
			try {
				String[] fileArray;
				SearchOption search_option = SearchOption.AllDirectories;
				if(!subdirs)search_option = SearchOption.TopDirectoryOnly;
				fileArray = Directory.GetFiles(dir, filter, search_option);
				int start_replace_length = dir.Length;

				for(int i = 0; i < fileArray.Length; i++) {
					fileArray[i] = fileArray[i].Substring(start_replace_length);
				}

				return fileArray;
			} catch(Exception e) {
				Console.WriteLine(e.Message + "\n" + e.StackTrace);
				return null;
			}
		}

		/// <summary>
		/// Sums the sizes of the given names resolved under dir, skipping entries that are missing
		/// or throw; a missing dir gives 0.
		/// </summary>
		public static long GetDirSize(string dir, string[] files) {
			long ret = 0;
			if(!new DirectoryInfo(dir).Exists)return 0;

			dir = NormalizeDir(dir);
			foreach(String file in files) {
				try {
					FileInfo info = new FileInfo(dir + file);
					if(info.Exists)ret += info.Length;
				}catch(Exception) { }
			}
			return ret;
		}

		// JS PATH CONVERSIONS

		/// <summary>
		/// Converts a windows path into a UNIX compliant path ready to be used in a js file
		/// </summary>
		/// <param name="path">Input path (Must be a windows-styled path PC / NET)</param>
		/// <returns>Returns a UNIX path from a windows path</returns>
		public static String WindowsPathToJsPath(String path) {
			path = path.Replace('\\', '/');
			// A drive prefix becomes a leading segment: "C:\My Files\a.png" turns into "/C/My
			// Files/a.png" before escaping.
			if(Regex.IsMatch(path, "^[a-z]:/", RegexOptions.IgnoreCase)) {
				path = "/" + path.Substring(0, 1) + path.Substring(2);
			}

			// URL-encodes through TextTools, then turns any "%2F" back into '/', so only segment
			// contents stay escaped.
			if(useWebUtility) {
				path = TextTools.UrlEncode(path);
				path = path.Replace("%2F", "/");
			} else {
				path = path.Replace(" ", "%20").Replace("[", "%5B").Replace("]", "%5D");
			}
			return path;
		}

		/// <summary>
		/// Transfers a possible URI path into a Local path
		/// </summary>
		/// <param name="uri">String URI path (file://)</param>
		/// <param name="tildeMeansDesktop">If user folders start with '~', they are converted to desktop in Mac OS</param>
		/// <returns>Local path translated from an URI path</returns>
		public static String UriToLocalPath(String uri, bool tildeMeansDesktop = false) {
			// Chooses the conversion by the running OS, not by how the path looks.
			if(Tools.IsOSWindows()) {
				return UriToWinPath(uri, tildeMeansDesktop);
			} else {
				return UriToMacPath(uri, tildeMeansDesktop);
			}
		}

		public static String UriToNeutralPath(String newpath) {
			if(String.IsNullOrWhiteSpace(newpath))return newpath;

			if(useWebUtility) {
				// Escaped first because UrlDecode would read '+' as a space, so literal plus signs
				// survive.
				newpath = newpath.Replace("+", "%2B");
				newpath = WebUtility.UrlDecode(newpath);
			} else {
				newpath = newpath.Replace("%20", " ").Replace("%5B", "[").Replace("%5D", "]");
			}

			try {
				Uri u = new Uri(newpath);
				newpath = u.LocalPath;
			}catch(Exception) {
			}

			return newpath;
		}

		/// <summary>
		/// Expands '~' shortcuts to this machine's special folders, then any remaining "~/" to the
		/// user profile, or to the desktop with tildeMeansDesktop. Replacements apply anywhere in
		/// the string, not only at the start. The result is decoded through UriToNeutralPath.
		/// </summary>
		public static String UriToMacPath(String uri, bool tildeMeansDesktop = false) {
			if(uri == null) {
				return null;
			}

			uri = uri.Replace("~/Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
			uri = uri.Replace("~/Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
			uri = uri.Replace("~/Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
			uri = uri.Replace("~/Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
			uri = uri.Replace("~/Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));

			if(tildeMeansDesktop) {
				uri = uri.Replace("~/", NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
			} else {
				uri = uri.Replace("~/", NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
			}
			return UriToNeutralPath(uri);
		}

		/// <summary>
		/// Uses the same tilde expansion as UriToMacPath, then switches to backslashes and rewrites
		/// a leading single-letter segment into a drive. Finally it decodes and returns the URI's
		/// LocalPath when the text parses.
		/// </summary>
		public static String UriToWinPath(String uri, bool tildeMeansDesktop = false) {
			if(uri == null) {
				return null;
			}

			uri = uri.Replace("~/Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
			uri = uri.Replace("~/Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
			uri = uri.Replace("~/Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
			uri = uri.Replace("~/Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
			uri = uri.Replace("~/Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));

			if(tildeMeansDesktop) {
				uri = uri.Replace("~/", NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
			} else {
				uri = uri.Replace("~/", NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
			}

			String winStyled = uri.Replace('/', '\\');

			// REMOVE THE LETTER THAT SOMETIMES REPRESENTS THE USER AS IN
			// \\Z\Users\ (it causes Windows to explorer to crash when converting to LocalPath)

			String alphaAgent = null;
			// Example: "/Z/Users/me" becomes \Z\Users\me; the segment Z\ is cut out, trimmed to
			// "Z" and prefixed to the rest to give Z:\Users\me. The pattern needs exactly one
			// leading backslash before the letter.
			if(Regex.IsMatch(winStyled, "^\\\\[a-zA-Z]\\\\", RegexOptions.IgnoreCase)) {
				alphaAgent = winStyled.Substring(1, winStyled.IndexOf('\\', 2));
				winStyled = winStyled.Substring(winStyled.IndexOf('\\', 2));
			}

			if(alphaAgent != null) {
				alphaAgent = alphaAgent.Trim(new char[] { '\\', '/', ' ' });
				winStyled = alphaAgent + ":" + winStyled;
			}

			// The following block fix wrong encoding for mixed character sets (i.e. Japanese, Russian, Chinese etc')

			if(useWebUtility) {
				winStyled = winStyled.Replace("+", "%2B");
				winStyled = WebUtility.UrlDecode(winStyled);
			} else {
				winStyled = winStyled.Replace("%20", " ").Replace("%5B", "[").Replace("%5D", "]");
			}

			try {
				Uri u = new Uri(winStyled);
				winStyled = u.LocalPath;
			}catch(Exception) {
			}

			return winStyled;
		}

		#region Path Building and Transformation

		public static string FileInFolder(DirectoryInfo folder, string file) {
			return NormalizeDirSeparators(NormalizeDir(folder.FullName) + file);
		}

		/// <summary>
		/// Joins folder and file with one separator between them, in the folder's separator style.
		/// "C:\data" and "x.txt" give "C:\data\x.txt", and a file that starts with a separator has
		/// the doubled one collapsed.
		/// </summary>
		public static string FileInFolder(string folder, string file) {
			return NormalizeDirSeparators(NormalizeDir(folder) + file);
		}

		/// <summary>
		/// Like FileInFolder, but forces separator on both parts and on the result.
		/// </summary>
		public static String NormalizeFileInFolder(string folder, string file, char separator) {
			return NormalizeDirSeparators(NormalizeDir(folder, separator) + NormalizeDirSeparators(file, separator), separator);
		}

		/// <summary>
		/// Replaces both separator kinds with one character and collapses runs of it, after
		/// trimming surrounding whitespace. With DIVIDER_AUTO the first separator found sets the
		/// style, so "C:/a\b//c" gives "C:/a/b/c". The collapsing loop starts at index 1, so a
		/// doubled separator at the very start, as in the UNC form \\server\share, survives.
		/// </summary>
		public static String NormalizeDirSeparators(this string file, char dividerChar = IO.DIVIDER_AUTO) {
			if(dividerChar == IO.DIVIDER_AUTO) {
				int ind = file.IndexOfAny(new char[] { '\\', '/' });
				if(ind >= 0) {
					dividerChar = file[ind];
				} else {
					dividerChar = IO.DIVIDER_SYSTEM;
				}
			}

			file=file.Trim();

			file = file.Replace('/', dividerChar);
			file = file.Replace('\\', dividerChar);

			List<char> list = file.ToCharArray().ToList();
			// After a removal the index steps back, so a run of three or more shrinks to one:
			// "a///b" becomes "a//b" and then "a/b".
			for(int i = 1; i < list.Count-1; i++) {
				if(list[i] == dividerChar && list[i+1]==dividerChar) {
					list.RemoveAt(i);
					if(i > 0)i--;
				}
			}

			file = string.Join("", list.ToArray());
			return file;
		}

		/// <summary>
		/// Normalizes separators and ensures exactly one trailing separator; an empty string stays
		/// empty. With DIVIDER_AUTO the style comes from the first separator in dir, or from the OS
		/// when there is none, so "data" gives "data\" on Windows and "data/" elsewhere.
		/// </summary>
		public static String NormalizeDir(string dir, char dividerChar = IO.DIVIDER_AUTO) {
			if(dividerChar == IO.DIVIDER_AUTO) {
				int ind = dir.IndexOfAny(new char[] { '\\', '/' });
				if(ind >= 0) {
					dividerChar = dir[ind];
				} else {
					dividerChar = IO.DIVIDER_SYSTEM;
				}
			}
			
			if(dividerChar == IO.DIVIDER_SYSTEM) dividerChar = Path.DirectorySeparatorChar;

			dir = NormalizeDirSeparators(dir, dividerChar);

			if(dir.Length > 0 && !dir.EndsWith(dividerChar.ToString())) {
				dir = dir + dividerChar;
			}
			return dir;
		}

		/// <summary>
		/// Path under the Program Files special folder.
		/// </summary>
		public static String GetFilepathInApplicationsFolder(String file, String appName = null) {
			return NormalizeDirSeparators(NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) + file);
		}

		/// <summary>
		/// Runs xattr through MacTools.ExecuteOnTerminal to set an extended attribute on path. The
		/// path is single-quoted, with each embedded quote written as '\'' so it stays one shell
		/// word. Returns false only if the call throws.
		/// </summary>
		public static bool IgnoreDropboxPath(String path) {
			try {
				MacTools.ExecuteOnTerminal("xattr -w com.dropbox.ignored 1 '" + path.Replace("'", "'\\''") + "'");
				return true;
			}catch(Exception) { }
			return false;
		}

		/// <summary>
		/// Applies UriToLocalPath, then replaces every '~' anywhere in the result with the user
		/// profile path.
		/// </summary>
		public static string GetMacPath(String path) {
			path = UriToLocalPath(path);
			path = path.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
			return path;
		}

		public static String GetProgramFilesFolder() {
			return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		}

		/// <summary>
		/// Cache for GetResourcesDirectory, filled only in the .app case on systems other than
		/// Windows.
		/// </summary>
		static string _resourcesDir = null;

		public static string GetPathInResourcesDirectory(String filename) {
			return FileInFolder(GetResourcesDirectory(), filename);
		}

		public static FileInfo GetFileInResourcesDirectory(String filename) {
			return new FileInfo(FileInFolder(GetResourcesDirectory(), filename));
		}

		/// <summary>
		/// On Windows, or when the base directory is not inside a .app bundle, returns the base
		/// directory without caching. Otherwise the first call's dotAppDir decides the cached value
		/// that later calls return, whatever they pass. With dotAppDir the result is the folder
		/// that contains the bundle, so "/Apps/X.app/Contents/bin/" gives "/Apps". Without it, the
		/// result is the base directory's Resources sibling, "/Apps/X.app/Contents/Resources", when
		/// that exists, and the base directory otherwise.
		/// </summary>
		public static string GetResourcesDirectory(bool dotAppDir = false) {
			if(_resourcesDir != null)return _resourcesDir;
			String dir = AppDomain.CurrentDomain.BaseDirectory;

			if(Tools.IsOSWindows()) {
				return dir;
			}

			//THE BELOW LOGIC IS FOR MAC OS ONLY!
			if(!dir.Contains(".app")) {
				return dir;
			}

			if(dotAppDir) {
				//RETURN FOLDER INSIDE .APP
				String[] parts = dir.Split(new char[] { '/', '\\' });
				if(parts.Length < 2)return dir;
				bool found = false;
				List<String> output = new List<String>();
				for(int i = parts.Length - 1; i >= 0; i--) {
					String part = parts[i];
					if(found) {
						output.Insert(0, part);
						continue;
					}
					if(part.Contains(".app")) {
						found = true;
						continue;
					}
				}
				dir = String.Join('/', output);
			}else{
				//RETURN FOLDER _APP_CONTENTS_STORAGE
				DirectoryInfo appOutputDir = new DirectoryInfo(dir);
				DirectoryInfo dirInfo = GetSubdir(appOutputDir.Parent, "Resources");
				if(dirInfo.Exists) {
					dir = dirInfo.FullName;
				}
			}

			_resourcesDir = dir;
			return dir;
		}

		public static DirectoryInfo GetSubDirInUserAppFolder(string subdirName) {
			return GetSubdir(GetAppDirInUserFolder(), subdirName);
		}

		public static String GetFileInUserFolder(String file, String appName = null) {
			return NormalizeDirSeparators(NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) + file);
		}

		/// <summary>
		/// Walks up from the base directory and returns the Contents folder directly below the
		/// first ancestor whose name ends in .app. If the walk reaches the root without a match, it
		/// returns the base directory itself. On an exception it reports through Log and returns
		/// null.
		/// </summary>
		public static DirectoryInfo GetAppContentsFolder() {
			String dir = AppDomain.CurrentDomain.BaseDirectory;
			try {
				DirectoryInfo dirInfo = new DirectoryInfo(dir);
				DirectoryInfo current = dirInfo.Parent;
				DirectoryInfo older = dirInfo;
				while(current.Name != dirInfo.Root.Name) {
					if(current.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && older.Name.Equals("Contents", StringComparison.OrdinalIgnoreCase)) {
						return older;
					}
					older = current;
					current = current.Parent;
				}
				return dirInfo;
			}catch(Exception e) {
				Log("Error trying to getAppContentsFolder(): " + e.Message + "  Stack Trace:\n" + e.StackTrace);
			}
			return null;
		}

		/// <summary>
		/// On Windows the layout matches GetFilepathInAppFolder; on other systems the app folder
		/// sits under Documents instead of the user profile.
		/// </summary>
		public static String GetFileInAppFolder(String file, String appName = null) {
			if(appName == null) appName = "Render Boss/";
			else if(!string.IsNullOrWhiteSpace(appName)) appName += "/";
			if(Tools.IsOSWindows()) {
				return GetFileInUserFolder(appName+"/" + file);
			}else{
				return FileInFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), appName + "/" + file);
			}
		}

		/// <summary>
		/// Reads the whole file for TryReadFileText and returns null for a missing file.
		/// </summary>
		public static String ReadFileText(String file, FileMode mode, FileAccess access, FileShare share) {
			if(!File.Exists(file))return null;
			String content = "";
			FileStream fs = new FileStream(file, mode, access, share);
			StreamReader sr = new StreamReader(fs);
			content = sr.ReadToEnd();
			sr.Close();
			fs.Close();
			return content;
		}

		/// <summary>
		/// No-op for null. On Windows this is a plain Create; elsewhere MacTools creates the
		/// directory with the permission arguments given.
		/// </summary>
		public static void CreateDir(DirectoryInfo dir) {
			if(dir == null)return;
			if(Tools.IsOSWindows()) {
				dir.Create();
			}else{
				MacTools.CreateDirectoryWithPermissions(dir, false, 7, 7, 7);
			}
		}

		/// <summary>
		/// See if a dir is writable
		/// </summary>
		/// <param name="dir">Dir to test</param>
		/// <returns>Whether the Dir is writable</returns>
		public static Result HasWriteAccessToFolder(DirectoryInfo dir) {
			// Probes by writing an empty file, named from a timestamp, into dir and then deleting
			// it. The Result carries success, a short error and log lines. The error is a fixed
			// text for UnauthorizedAccessException and the exception message otherwise. A failed
			// cleanup is logged but does not change the outcome.
			bool valid = false;
			String folder = dir.FullName;
			if(!dir.Exists)
				return new Result(false, "Folder doesn't exist", new String[] { "'" + folder + "' doesn't exist" });
			String filepath = IO.GetFileInDir(dir, ".test_" + DateTimeTools.GetBareDateTime() + ".tmp").FullName;
			List<String> ret = new List<String>();
			string error = string.Empty;
			try {
				File.WriteAllText(filepath, "");
				valid = true;
				ret.Add("Successfully wrote file " + filepath);
			}catch(UnauthorizedAccessException UAEx) {
				error = "No read/write privileges";
				ret.Add("ACCESS EXCEPTION in HasWriteAccessToFolder - " + UAEx.Message);
			}catch(Exception ex) {
				error = ex.Message;
				ret.Add("EXCEPTION in HasWriteAccessToFolder - " + ex.GetType().ToString() + " | MESSAGE: - " + ex.Message);
			}
			if(valid) {
				try {
					if(File.Exists(filepath)) {
						File.Delete(filepath);
						ret.Add("Deleted test file.");
					} else {
						ret.Add("Test file didn't exist");
					}
				}catch(Exception ex) {
					ret.Add("Error Deleting test file: " + ex.GetType().ToString() + " Exception - " + ex.Message);
				}
			}
			return new Result(valid, error, ret.ToArray());
		}

		/// <summary>
		/// Adds one entry, named after the file, to an archive opened in Update mode, which creates
		/// the zip if it is absent; a missing source is a no-op. Errors go to Logger.LogError
		/// unless throwExceptions rethrows them.
		/// </summary>
		public static void CompressFile(String filename, String zipPath, bool throwExceptions = false) {
			try {
				FileInfo file = new FileInfo(filename);
				if(!file.Exists) return;
				using(ZipArchive archive = System.IO.Compression.ZipFile.Open(zipPath, ZipArchiveMode.Update)) {
					archive.CreateEntryFromFile(filename, file.Name);
				}
			}catch(Exception e) {
				if(throwExceptions)throw e;
				Logger.LogError(e, "Error compressing file " + filename, true);
			}
		}

		public static void CompressFiles(String[] filenames, String zipPath, bool throwExceptions = false) {
			CompressFiles(GetFileInfos(filenames), zipPath, throwExceptions);
		}

		/// <summary>
		/// Deletes any existing zip and writes a fresh archive with each file stored under its bare
		/// name. Files from different folders with the same name therefore become entries with the
		/// same name. Failures on single files are skipped unless throwExceptions is set.
		/// </summary>
		public static void CompressFiles(FileInfo[] files, String zipPath, bool throwExceptions = false) {
			try {
				File.Delete(zipPath);
				using(ZipArchive archive = System.IO.Compression.ZipFile.Open(zipPath, ZipArchiveMode.Create)) {
					foreach(FileInfo file in files) {
						try {
							archive.CreateEntryFromFile(file.FullName, file.Name);
						}catch(Exception e) {
							if(throwExceptions) throw e;
						}
					}
				}
			} catch(Exception e) {
				if(throwExceptions)throw e;
			}
		}

		/// <summary>
		/// Collects matching files, optionally from subfolders, and hands them to CompressFiles, so
		/// the archive has no folder structure. A null pattern means "*".
		/// </summary>
		public static void CompressDir(DirectoryInfo directory, String zipPath, String pattern = null, bool withSubdirs = false, bool throwExceptions = false) {
			try {
				var recurse = SearchOption.TopDirectoryOnly;
				if(withSubdirs)
					recurse = SearchOption.AllDirectories;
				if(pattern == null) pattern = "*";
				CompressFiles(directory.GetFiles(pattern, recurse), zipPath, throwExceptions);
			}catch(Exception e) {
				if(throwExceptions)throw e;
			}
		}

		/// <summary>
		/// Windows extracts with ZipArchive; other systems call the unzip command. Returns status
		/// or error text, and throws only when throwExceptions is set. deleteOSFolder is used only
		/// on the non-Windows path.
		/// </summary>
		public static String UncompressFile(String zipPath, String destinationFolder, bool overwrite = true, bool deleteOSFolder = true, bool throwExceptions = false) {
			if(Tools.IsOSWindows()) {
				try {
					using(ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Read)) {
						archive.ExtractToDirectory(destinationFolder, overwrite);
						return "File " + zipPath + " extracted successfully to " + destinationFolder;
					}
				}catch(Exception e) {
					if(throwExceptions)throw e;
					return "Error Extracting File " + zipPath + " to " + destinationFolder + " (" + e.Message + ")";
				}
			}else{
				try {
					return UnzipFileUsingTerminal(zipPath, destinationFolder, overwrite, deleteOSFolder);
				}catch(Exception e) {
					if(throwExceptions)throw e;
					return "Error Extracting File " + zipPath + " to " + destinationFolder + " (" + e.Message + ")";
				}
			}
		}

		public static String UnzipFileUsingTerminal(String zipPath, String destinationFolder, bool overwrite = true, bool deleteOSFolder = true) {
			String fileName = "unzip";
			// Both paths are double-quoted with embedded quotes backslash-escaped, and -o is
			// prepended so unzip overwrites without prompting.
			String arguments = '"' + zipPath.Replace("\"", "\\\"") + "\" -d \"" + destinationFolder.Replace("\"", "\\\"") + '"';
			if(overwrite)arguments = "-o "+arguments;

			Process p = System.Diagnostics.Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false });

			// Standard output is read to the end before WaitForExit, so a child that fills the
			// redirected pipe cannot stall waiting on this process.
			String result = p.StandardOutput.ReadToEnd();
			p.WaitForExit();

			// Removes the __MACOSX metadata folder that some archives carry, and appends the
			// outcome to the returned text.
			if(deleteOSFolder) {
				DirectoryInfo osDir = new DirectoryInfo(IO.FileInFolder(destinationFolder, "__MACOSX"));
				if(osDir.Exists) {
					try {
						osDir.Delete(true);
						result += "\nDeleted " + osDir.FullName;
					} catch (Exception e) {
						result += "\nCould not delete "+osDir.FullName + ": " + e.Message;
					}
				}
			}

			return result;
		}

		#endregion
	}
}
