/*
 * Appends timestamped lines to wgLog.txt in the program's folder, one whole line per call.
 */
using System;
using System.IO;
namespace VALMEDOR.Core
{
    public static class wgAppConfig
    {
        /// <summary>the program's log file, in the program's folder</summary>
        public static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wgLog.txt");
        private static readonly object logLock = new object();

        public static void wgLog(string info)
        {
            // The lock keeps lines from concurrent callers apart; each line is prefixed with local
            // time to the millisecond.
            lock (logLock)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + info + Environment.NewLine);
            }
        }
    }
}
