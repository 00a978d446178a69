using System;
using System.IO;

namespace SolidScanService
{
    /// <summary>
    /// The service's log, SolidScanService.log in the folder given. Lines are written only while
    /// DoLogging is true, each after a timestamp.
    /// </summary>
    public class Tracing : IDisposable
    {
        public static Tracing Instance;

        private StreamWriter writer;

        public Tracing(string logPath)
        {
            Directory.CreateDirectory(logPath);
            // Other services of the same client program write to the same file.
            FileStream file = new FileStream(Path.Combine(logPath, "SolidScanService.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(file);
            writer.AutoFlush = true;
        }

        public bool DoLogging { get; set; }

        public void WriteLine(string text)
        {
            lock (writer)
            {
                if (DoLogging)
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
            }
        }

        /// <summary>
        /// Closes the log; later lines are dropped.
        /// </summary>
        public void Dispose()
        {
            lock (writer)
            {
                DoLogging = false;
                writer.Dispose();
            }
        }
    }
}
