using System;
using System.IO;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;

namespace CyreTra.Core.Common.Storage
{
    /// <summary>
    /// Exception thrown when task storage operations fail
    /// </summary>
    public class TaskStorageException : Exception
    {
        public TaskStorageException(string message) : base(message) { }
        public TaskStorageException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Storage path provider that creates OS-specific application directories
    /// Windows: %APPDATA%\CyreTra\
    /// macOS: ~/Library/Application Support/CyreTra/
    /// Linux: $XDG_CONFIG_HOME/CyreTra/ or ~/.config/CyreTra/
    /// </summary>
    public static class StoragePathProvider
    {
        private const string APPLICATION_NAME = "CyreTra";

        /// <summary>
        /// Test-only override for the storage root.
        /// When null (the default), GetApplicationStorageDirectory uses the platform path.
        /// </summary>
        private static string? _testRoot;
        /// <summary>
        /// Process-wide static state: it redirects every caller until ClearTestRoot or
        /// SetTestRoot(null) runs.
        /// </summary>
        internal static void SetTestRoot(string? path) => _testRoot = path;
        internal static void ClearTestRoot() => _testRoot = null;

        /// <summary>
        /// Gets the base application storage directory for the current OS
        /// </summary>
        /// <param name="ensureExists">Whether to create the directory if it doesn't exist</param>
        /// <returns>Full path to the application storage directory</returns>
        public static string GetApplicationStorageDirectory(bool ensureExists = true)
        {
            // The override is used exactly as given, with no application-name folder appended.
            if (_testRoot != null)
            {
                if (ensureExists && !Directory.Exists(_testRoot))
                    Directory.CreateDirectory(_testRoot);
                return _testRoot;
            }

            string baseDir = GetPlatformBaseDirectory();
            string applicationDir = Path.Combine(baseDir, APPLICATION_NAME);
            
            // With ensureExists false the returned path may not exist yet.
            if (ensureExists && !Directory.Exists(applicationDir))
            {
                Directory.CreateDirectory(applicationDir);
            }
            
            return applicationDir;
        }

        /// <summary>
        /// Gets a subdirectory within the application storage directory
        /// </summary>
        /// <param name="subdirectory">Name of the subdirectory</param>
        /// <param name="ensureExists">Whether to create the directory if it doesn't exist</param>
        /// <returns>Full path to the subdirectory</returns>
        public static string GetSubdirectory(string subdirectory, bool ensureExists = true)
        {
            string baseDir = GetApplicationStorageDirectory(ensureExists);
            // Path.Combine drops baseDir when subdirectory is an absolute path.
            string fullPath = Path.Combine(baseDir, subdirectory);
            
            if (ensureExists && !Directory.Exists(fullPath))
            {
                Directory.CreateDirectory(fullPath);
            }
            
            return fullPath;
        }

        /// <summary>
        /// Gets the platform-specific base directory (without app name)
        /// </summary>
        /// <returns>Platform-specific base directory path</returns>
        private static string GetPlatformBaseDirectory()
        {
            // On .NET Core macOS reports PlatformID.Unix, so the directory probe below does the
            // Mac detection.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Windows: %APPDATA%
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix ||
                     Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                // macOS uses ~/Library/Application Support rather than ~/.config.
                bool isMac = Directory.Exists("/Applications") && Directory.Exists("/System");
                // Any Unix system that has both /Applications and /System takes the macOS path.
                if (isMac)
                {
                    return Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Library",
                        "Application Support");
                }

                // Linux: $XDG_CONFIG_HOME, falling back to ~/.config
                string? xdgConfigEnv = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                // An empty XDG_CONFIG_HOME counts as unset.
                if (!string.IsNullOrEmpty(xdgConfigEnv))
                {
                    return xdgConfigEnv!;
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config");
            }
            else
            {
                // Fallback - use user profile directory
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
        }
    }

    /// <summary>
    /// Implementation of task storage operations using cross-platform storage
    /// </summary>
    public class TaskStorage : ITaskStorage
    {
        /// <summary>
        /// Passed to CrossPlatformStorage without an extension; CreateBackupAsync adds ".dat"
        /// itself.
        /// </summary>
        private const string FileName = "task-history";

        /// <summary>
        /// Save task history
        /// </summary>
        /// <param name="taskHistory">Task history to save</param>
        public async Task SaveAsync(TaskHistory taskHistory)
        {
            // Every failure, including one while logging, surfaces as TaskStorageException with
            // the original as inner.
            try
            {
                await CrossPlatformStorage.StoreDataAsync(FileName, taskHistory);
                Logger.Info($"Task history saved successfully ({taskHistory.Tasks.Count} tasks)");
            }
            catch (Exception ex)
            {
                throw new TaskStorageException($"Failed to save task history: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Load task history
        /// </summary>
        /// <returns>Loaded task history, or fresh TaskHistory if not found or corrupted</returns>
        public async Task<TaskHistory> LoadAsync()
        {
            // A missing file is a normal first run, so no backup is attempted.
            if (!Exists())
            {
                Logger.Info("No existing task history found, returning empty");
                return new TaskHistory();
            }

            // Any read failure, decryption included, is absorbed. The file is copied aside as
            // task-history.corrupted.dat and an empty history is returned, so LoadAsync does not
            // throw for a bad file. The unreadable file stays in place, and a later failure
            // overwrites the earlier .corrupted copy.
            try
            {
                // With a default of null, a null result reaches the check below instead of
                // substituting an object.
                var taskHistory = await CrossPlatformStorage.RetrieveDataAsync<TaskHistory>(FileName, null);
                
                if (taskHistory == null)
                {
                    // Returned null even though the file exists
                    Logger.Warning("Task history file exists but returned null, returning empty");
                    return new TaskHistory();
                }

                Logger.Info($"Task history loaded successfully ({taskHistory.Tasks.Count} tasks)");
                return taskHistory;
            }
            catch (Exception ex)
            {
                // File exists but cannot be loaded - likely corrupted
                await CreateBackupAsync(".corrupted");
                Logger.Error($"Failed to load task history, created backup: {ex.Message}");
                return new TaskHistory();
            }
        }

        /// <summary>
        /// Check if task history exists
        /// </summary>
        /// <returns>True if task history exists</returns>
        public bool Exists()
        {
            return CrossPlatformStorage.DataExists(FileName);
        }

        /// <summary>
        /// Delete task history
        /// </summary>
        public async Task DeleteAsync()
        {
            try
            {
                // DeleteData is synchronous, so it runs on the thread pool.
                await Task.Run(() => CrossPlatformStorage.DeleteData(FileName));
                Logger.Info("Task history deleted");
            }
            catch (Exception ex)
            {
                throw new TaskStorageException($"Failed to delete task history: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Create a backup of task history
        /// </summary>
        /// <param name="backupSuffix">Suffix for backup file name</param>
        /// <returns>Path to backup file</returns>
        public async Task<string?> CreateBackupAsync(string? backupSuffix = null)
        {
            // Never throws: each failure is logged and returns null, which keeps LoadAsync's
            // recovery path from throwing.
            try
            {
                string storageDir = StoragePathProvider.GetApplicationStorageDirectory();
                string sourceFile = Path.Combine(storageDir, FileName + ".dat");
                
                // No file means nothing to copy, so this returns null.
                if (!File.Exists(sourceFile))
                {
                    Logger.Warning("Cannot create backup: source file does not exist");
                    return null;
                }

                // The default is local time to the second, for example
                // task-history.backup-yyyyMMdd-HHmmss.dat. Two backups in the same second share a
                // name.
                string suffix = backupSuffix ?? $".backup-{DateTime.Now:yyyyMMdd-HHmmss}";
                string backupFile = Path.Combine(storageDir, FileName + suffix + ".dat");
                
                // overwrite is true, so an existing backup with the same name is replaced.
                await Task.Run(() => File.Copy(sourceFile, backupFile, true));
                
                Logger.Info($"Task history backup created: {Path.GetFileName(backupFile)}");
                return backupFile;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to create task history backup: {ex.Message}");
                return null;
            }
        }
    }
}
