/*
 * Keeps the per-user data folder under local application data and the log file inside it. Log
 * appends one timestamped, level-tagged line per call under a single lock, and it creates the
 * folder on every write, so logging works before anything else has made the folder.
 */
using System;
using System.IO;

namespace RemoteOne
{
    internal static class Cfg
    {
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteOne");
        public static readonly string LogFile = Path.Combine(DataDir, "RemoteOne.log");
    }

    internal static class Log
    {
        private static readonly object Lk = new object();

        public static void Info(string fmt, params object[] args) { Write("INFO", fmt, args); }

        public static void Warn(string fmt, params object[] args) { Write("WARN", fmt, args); }

        /// <summary>
        /// Logging never throws: a full disk or a bad format string must not take a job down with it.
        /// </summary>
        private static void Write(string level, string fmt, object[] args)
        {
            try
            {
                // The line is built outside the lock and uses local time. Only creating the folder
                // and appending are serialized, so writes from several threads never interleave
                // within a line.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + string.Format(fmt, args) + Environment.NewLine;
                lock (Lk)
                {
                    Directory.CreateDirectory(Cfg.DataDir);
                    File.AppendAllText(Cfg.LogFile, line);
                }
            }
            catch { }
        }
    }
}
