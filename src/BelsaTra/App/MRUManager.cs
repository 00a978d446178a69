/*
 * Keeps up to MaxFiles recent paths. They are loaded once from a text file in the user's
 * application-data folder at construction, and the whole file is rewritten on each Add. Files is a
 * read-only view over the live list, so it reflects later Adds.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelsaTra.App
{
    /// <summary>The recently used files, most recent first, kept in ApplicationData\BelsaTra\RecentFiles.txt.</summary>
    public class MRUManager
    {
        public const int MaxFiles = 10;

        private readonly List<string> files = new List<string>();

        public MRUManager()
        {
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // Blank lines are skipped and lines after the tenth are ignored, so an edited
                    // file cannot make the list grow past the limit.
                    if (line.Length > 0 && files.Count < MaxFiles)
                    {
                        files.Add(line);
                    }
                }
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelsaTra", "RecentFiles.txt"); }
        }

        public IList<string> Files
        {
            get { return files.AsReadOnly(); }
        }

        /// <summary>Puts the file first (once, whatever its case) and saves the list.</summary>
        public void Add(string path)
        {
            path = Path.GetFullPath(path);
            // Case-insensitive matches are removed first, so adding "c:\a.pdf" while "C:\A.pdf" is
            // listed moves it to the top instead of duplicating it.
            files.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            files.Insert(0, path);
            // After the insert the list can hold eleven entries; RemoveRange(10, 1) then drops the
            // oldest.
            if (files.Count > MaxFiles)
            {
                files.RemoveRange(MaxFiles, files.Count - MaxFiles);
            }
            // Makes sure the folder exists, so the first save can succeed; it does nothing if the
            // folder is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, files);
        }
    }
}
