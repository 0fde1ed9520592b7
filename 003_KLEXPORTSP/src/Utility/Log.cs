using System;
using System.Diagnostics;
using System.IO;

namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// The run's text log. An entry is written only when its level is not above the log's level; an
    /// empty path or level 0 writes nothing, and a failed write is ignored.
    /// </summary>
    class Log
    {
        private string pPath = "";
        private LogLevel pLevel;
        private Stopwatch chrono = new Stopwatch();

        public Log(string path, LogLevel level)
        {
            pPath = path;
            pLevel = level;
        }

        public void WriteLog(LogLevel level, string message)
        {
            if (string.IsNullOrEmpty(pPath) || pLevel == 0 || level > pLevel)
                return;
            try
            {
                File.AppendAllText(pPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        // Removes the previous run's log file.
        public void Purge()
        {
            try
            {
                if (!string.IsNullOrEmpty(pPath) && File.Exists(pPath))
                    File.Delete(pPath);
            }
            catch
            {
            }
        }

        public void StartChrono()
        {
            chrono.Restart();
            WriteLog(LogLevel.Information, "Run started");
        }

        public void StopChrono()
        {
            chrono.Stop();
            WriteLog(LogLevel.Information, "Run ended after " + chrono.Elapsed);
        }
    }
}
