/*
 * Appends timestamped log lines to one file a day in a folder set by AddFileListeners. The Log
 * methods only add a prefix and pass the line to Write, which appends under a lock.
 */
using System;
using System.IO;

namespace RendaDex.Media.Constant
{
    /// <summary>
    /// One timestamped line a call. After AddFileListeners, lines go to Logs/&lt;appName&gt;/&lt;yyyy-MM-dd&gt;.log
    /// under the program's folder.
    /// </summary>
    public static class NTrace
    {
        static readonly object _lock = new object();
        static string _logFolder;

        public static void AddFileListeners(string appName)
        {
            var _f = Path.Combine(FileHelper.AssemblyFolder, "Logs", appName);
            FileHelper.CreateFolder(_f);
            _logFolder = _f;
        }

        public static void LogAppMessage(string appName, string format, params object[] args)
        {
            // Braces inside args are not read again as format items, because the formatted message
            // goes into the outer format only as an argument.
            Write(String.Format("[{0}] {1}", appName, String.Format(format, args)));
        }

        public static void LogAppError(string appName, Exception ex)
        {
            Write(String.Format("[{0}] ERROR {1}", appName, ex));
        }

        public static void LogError(string error)
        {
            Write("ERROR " + error);
        }

        public static void LogError(Exception ex)
        {
            LogError(ex.ToString());
        }

        static void Write(string text)
        {
            // Before AddFileListeners there is no folder, and the line is dropped.
            if (_logFolder == null)
            {
                return;
            }
            // Reading the clock once keeps the file name and the line's timestamp on the same
            // date, even for a call just before midnight.
            var _now = DateTime.Now;
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(_logFolder, _now.ToString("yyyy-MM-dd") + ".log"),
                    String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", _now, text, Environment.NewLine));
            }
        }
    }
}
