using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BelsaTra.App.Options
{
    /// <summary>Holds the settings, read once from ApplicationData\BelsaTra\Options.xml and written back by Save.</summary>
    public static class OptionsStorage
    {
        private static OptionSettings current;

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelsaTra", "Options.xml"); }
        }

        public static OptionSettings Current
        {
            get
            {
                if (current == null)
                {
                    current = Load();
                }
                return current;
            }
            internal set { current = value; }
        }

        private static OptionSettings Load()
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(FilePath))
                    {
                        return (OptionSettings)new XmlSerializer(typeof(OptionSettings)).Deserialize(stream);
                    }
                }
                catch (InvalidOperationException)
                {
                    // An unreadable file gives the defaults; the next save replaces it.
                }
            }
            return new OptionSettings();
        }

        /// <summary>Writes the settings when they changed.</summary>
        public static void Save()
        {
            if (current == null || !current.IsModified)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (FileStream stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(OptionSettings)).Serialize(stream, current);
            }
            current.IsModified = false;
        }

        /// <summary>
        /// The folder for created files: the selected target folder when it exists, else the source's
        /// folder, or My Documents for an untitled document.
        /// </summary>
        public static string GetOutputDirectory(List<string> targetFolderList, int currentSelectedFolder, string sourceDir, bool isUntitled)
        {
            if (targetFolderList != null && currentSelectedFolder >= 0 && currentSelectedFolder < targetFolderList.Count
                && Directory.Exists(targetFolderList[currentSelectedFolder]))
            {
                return targetFolderList[currentSelectedFolder];
            }
            if (isUntitled || string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            return sourceDir;
        }
    }
}
