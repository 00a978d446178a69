// Stand-in for the SolidFramework SDK (not served): logging and file/text helpers.
using System;
using System.Diagnostics;
using System.IO;

namespace SolidFramework.Plumbing
{
    /// <summary>The SDK's log; lines go to the trace listeners.</summary>
    public class Logging
    {
        private static readonly Logging instance = new Logging();

        public static Logging Instance
        {
            get { return instance; }
        }

        public void WriteLine(string text)
        {
            Trace.WriteLine(text);
        }
    }

    public static class Utilities
    {
        /// <summary>Reserves a new empty file in the temp folder and returns its path.</summary>
        public static string CreateUniqueTempFileName(string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), "sf" + Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, new byte[0]);
            return path;
        }

        public static void FileCopy(string source, string target, bool overwrite)
        {
            if (!File.Exists(source))
                throw new FileNotFoundException("File not found: " + source, source);
            if (overwrite && File.Exists(target))
                File.SetAttributes(target, FileAttributes.Normal);
            File.Copy(source, target, overwrite);
        }

        public static void FileDelete(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        /// <summary>Fills the {0}, {1}, ... placeholders of a resource text.</summary>
        public static string ProcessResourceTags(string text, params object[] args)
        {
            if (text == null || args == null)
                return text;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", Convert.ToString(args[i]));
            return text;
        }

        public static string ValidationModeToString(ValidationMode mode)
        {
            if (mode == ValidationMode.None)
                return "PDF";
            string name = mode.ToString(); // e.g. Pdf2_u
            return "PDF/A-" + name.Substring(3, 1) + name.Substring(5);
        }

        /// <summary>The folder the job workers of a process write into (created).</summary>
        public static string GetWorkerTempFolder(int processId)
        {
            string folder = Path.Combine(Path.GetTempPath(), "sf-worker-" + processId);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
