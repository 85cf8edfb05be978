/*
 * Appends timestamped lines to log.txt in the machine-wide data folder, one writer at a time, and
 * ignores any I/O failure so logging never breaks the caller.
 */
using System;
using System.IO;

namespace Seltano
{
    internal static class Log
    {
        static readonly object Gate = new object();
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(App.DataDir);
                    string file = Path.Combine(App.DataDir, "log.txt");
                    // Past about 1,000,000 bytes the log is deleted and restarted.
                    if (File.Exists(file) && new FileInfo(file).Length > 1000000) File.Delete(file);
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
