using System;
using System.IO;

namespace SchlageLockDriver.Helpers
{
    /// <summary>
    /// Optional debug log file. While enabled, each Write appends one timestamped line to the
    /// file. The logger's own failures go to the diagnostic callback; writes made while that
    /// callback runs are skipped, so a failure cannot loop back into the logger.
    /// </summary>
    internal static class DebugFileLogger
    {
        private static readonly object _fileLock = new object();
        private static Action<string> _diagnosticCallback;
        private static volatile string _path;

        [ThreadStatic]
        private static bool _reporting;

        public static bool IsEnabled
        {
            get { return _path != null; }
        }

        public static void SetDiagnosticCallback(Action<string> callback)
        {
            _diagnosticCallback = callback;
        }

        /// <summary>
        /// Starts appending to the file at this path, creating its folder when needed.
        /// </summary>
        public static void Enable(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                _path = path;
            }
            catch (Exception e)
            {
                Report("Debug log could not be enabled at " + path + ": " + e.Message);
            }
        }

        public static void Disable()
        {
            _path = null;
        }

        public static void Write(string level, string message)
        {
            string path = _path;
            if (path == null || _reporting) return;
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
                lock (_fileLock)
                {
                    File.AppendAllText(path, line);
                }
            }
            catch (Exception e)
            {
                Report("Debug log write to " + path + " failed: " + e.Message);
            }
        }

        private static void Report(string message)
        {
            Action<string> callback = _diagnosticCallback;
            if (callback == null) return;
            _reporting = true;
            try { callback(message); }
            finally { _reporting = false; }
        }
    }
}
