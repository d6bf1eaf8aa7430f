// Stand-in for IXROTIX.CommonComponent's LogUtility, the maker's own logging library, which no registry serves.
// Only what Common calls: each call appends one line to the file that Web.config's appSettings "LogFile" names.
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace IXROTIX.CommonComponent
{
    public class LogUtility
    {
        public enum LogLevel { Debug, Info, Error, Fatal }

        private static readonly object fileLock = new object();

        public static void LogMessage(string prefix, string message, LogLevel level)
        {
            Write(level, prefix + message);
        }

        public static void LogException(string prefix, string message, LogLevel level, Exception ex, HttpContext context)
        {
            Write(level, prefix + message + " " + ex);
        }

        private static void Write(LogLevel level, string text)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LogFile"]);
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine);
            }
        }
    }
}
