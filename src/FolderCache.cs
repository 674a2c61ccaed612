/*
 * Keeps a list of folder paths in a text file, one per line, matched without regard to case. Until
 * retrieve or getAll loads the file, entries is null and each new path is appended straight to the
 * file. After loading, paths go into a capped in-memory list that is rewritten to the file whole.
 * addFolder records a path along with its parent folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;

public class FolderCache
{
    string file;
    /// <summary>
    /// Null means file mode. Non-null is the loaded list, oldest entry first.
    /// </summary>
    List<string> entries;
    public int maxEntries = 100;
    public FolderCache(string f)
    {
        file = f;
    }

    public void addFolder(string folder)
    {
        addEntry(folder);
        addFromFile(folder);
    }

    public void addFromFile(string filename)
    {
        if (filename == null) return;
        filename = filename.Replace("/", "\\");
        string[] folders = filename.Split('\\');

        // Walks the components from last to first, adding the prefix before each non-empty one:
        // C:\a\b\c.txt adds C:\a\b\, C:\a\ and C:\, then stops.
        for (int i = folders.Length - 1; i >= 0; i--)
        {
            if (folders[i].Trim().Length > 0)
            {
                string currentPath = "";
                for (int a = 0; a < i; a++)
                {
                    currentPath = currentPath + folders[a] + "\\";
                }
                // A prefix that is one character or less, once backslashes and spaces are trimmed,
                // ends the walk.
                if (currentPath.Trim(new char[]{ '\\', ' ' }).Length <= 1)
                {
                    return;
                }
                addEntry(currentPath);
            }
        }
    }

    public void clear()
    {
        entries?.Clear();
        entries = null;
    }

    public void addEntry(string entry)
    {
        if (entry == null) return;
        if (entry.Trim().Length == 0) return;  

        if (exists(entry)) return;

        if (entries == null)
        {
            // Makes up to ten attempts 100 ms apart while the file is busy; after the tenth
            // failure the entry is not written.
            int tries = 0;
            while (tries++ < 10)
            {
                try
                {
                    File.AppendAllLines(file, new []{entry});
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
            }
            
            return;
        }
        
        entries.Add(entry);

        // One item is evicted per add, which holds the list at maxEntries once it is full.
        if (entries.Count > maxEntries)
        {
            entries.RemoveAt(0);
        }
                
        // The whole list replaces the file contents, so evictions reach the file too.
        File.WriteAllLines(file, entries.ToArray());
    }

    public bool exists(string folder)
    {    
        
        if (entries == null)
        {
            if (!File.Exists(file))
            {
                return false;
            }
            
            // FileShare.ReadWrite lets this scan run while another handle has the file open for
            // writing.
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            StreamReader reader = new StreamReader(fs);
            
            while (!reader.EndOfStream)
            {            
                if (reader.ReadLine().Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    try { reader.Close(); fs.Close(); return true; } 
                    catch(Exception ex) { RenderBoss.Logger.LogError(ex, "Closing reader and FS in FolderCache.Exists (1)"); }                
                }
            }
            
            try { reader.Close(); fs.Close(); } 
            catch(Exception ex) { RenderBoss.Logger.LogError(ex, "Closing reader and fs in FolderCache.Exists (2)"); }
        }
        else
        {
            foreach (string s in entries)
            {
                if (s.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void retrieve()
    {
        entries = new List<string>();
        // A cache file that was never written gives an empty list.
        if (File.Exists(file)) entries.AddRange(File.ReadAllLines(file));
    }

    public List<string> getAll()
    {
        if (entries == null)
        {
            retrieve();
        }
        else if (entries.Count == 0)
        {
            retrieve();
        }
        return entries;
    }
}
