// Stand-in for the maker's logging library, which can't be had: appends one line per call
// (UTC time, level, message) to Updater.log in the running program's folder.
using System;
using System.IO;

namespace Logger
{
    public static class LANDETROLog
    {
        private static readonly object fileLock = new object();

        public static void LogInfo(string format, params object[] args) { Write("INFO", format, args); }

        public static void LogWarning(string format, params object[] args) { Write("WARNING", format, args); }

        public static void LogError(string format, params object[] args) { Write("ERROR", format, args); }

        public static void LogException(Exception ex) { Write("ERROR", ex.ToString(), null); }

        private static void Write(string level, string format, object[] args)
        {
            // Callers also pass text that is already built and may hold braces: format only with args.
            string message = args != null && args.Length > 0 ? string.Format(format, args) : format;
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.log"),
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
