/*
 * Appends timestamped lines tagged with the process id to a log file under the user's
 * application-data folder. Once the file reaches 1 MB it is rolled over to a single backup.
 * WriteLine holds one shared lock while it creates the folder, rotates and appends, so writers in
 * the same process do not interleave or race on the rename. Each step swallows its own exceptions,
 * so a logging failure never reaches the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CyreTra.Loader
{
    internal static class LoaderDiagnostics
    {
        /// <summary>
        /// Checked before each append, so the file can grow past 1 MB by the length of the line
        /// written after the check.
        /// </summary>
        private const long MaxLogBytes = 1024 * 1024;
        private static readonly object Sync = new object();
        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; WriteLine creates
        /// that folder on first use.
        /// </summary>
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "CyreTra",
            "loader.log");

        internal static void WriteLine(string message)
        {
            try
            {
                lock (Sync)
                {
                    var directory = Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // Rotation runs before the append, so once the old file has passed the limit
                    // the new line starts a fresh file.
                    RotateIfNeeded();
                    File.AppendAllText(
                        LogPath,
                        $"[{DateTime.UtcNow:O}] [pid {GetCurrentProcessId()}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Diagnostic logging must never break Rhino plugin discovery.
            }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                var info = new FileInfo(LogPath);
                if (!info.Exists || info.Length < MaxLogBytes)
                {
                    return;
                }

                // Only one backup is kept: an existing ".1" file is deleted first, so old lines
                // beyond roughly 2 MB in total are lost.
                var backupPath = LogPath + ".1";
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                File.Move(LogPath, backupPath);
            }
            catch
            {
                // Ignoring rotation errors is acceptable for diagnostics.
            }
        }

        private static int GetCurrentProcessId()
        {
            try
            {
                return Process.GetCurrentProcess().Id;
            }
            catch
            {
                // A 0 goes into the "[pid ...]" field when the process id cannot be read.
                return 0;
            }
        }
    }
}
