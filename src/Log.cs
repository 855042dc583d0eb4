/*
 * Appends each message as a timestamped "[SamlAuthWB]" line to a trace file and also sends it to
 * the debugger output. The file path is resolved on the first call and reused afterward.
 * Directory-creation and write failures are ignored, so logging never stops the caller.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;

namespace SamlAuthWB
{
    static class Log
    {
        static readonly object Lock = new object();
        static string LogPath = string.Empty;

        public static void Write(string format, params object[] args)
        {
            var logText = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff]") + " [SamlAuthWB] " + string.Format(format, args) + "\n";
            Windows.Api.OutputDebugString(logText);

            if (string.IsNullOrEmpty(LogPath))
            {
                var process = Process.GetCurrentProcess();
                // Session 0 is the non-interactive services session; there the log goes next to
                // the executable, otherwise under a fixed folder in the user's roaming application
                // data.
                if (process.SessionId == 0)
                {
                    LogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                else
                {
                    LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    LogPath = Path.Combine(LogPath, "Zalmelor");
                }

                LogPath = Path.Combine(LogPath, @"logs\trace\SamlAuthWB.log");
            }

            string dir = Path.GetDirectoryName(LogPath);

            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception) { }

            // The lock serializes appends from concurrent threads so lines are not interleaved.
            lock (Lock)
            {
                try
                {
                    File.AppendAllText(LogPath, logText);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
