using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Logging;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Provides persistent storage and retrieval of command history across Rhino sessions.
    /// Commands are stored per Rhino session with a shared directory for easy filtering.
    /// 
    /// Session Storage Strategy:
    /// - Each Rhino session gets one JSON file containing all commands from that session
    /// - Filename: history_{sessionId}.json where sessionId = timestamp + short GUID
    /// 
    /// Limits:
    /// - 500 total commands across all sessions (maintained across previous sessions)
    /// - Oldest sessions are removed when limit is exceeded
    /// - Files of removed sessions are deleted
    /// </summary>
    public class CommandHistoryStore : ICommandHistoryStore
    {
        private const string HISTORY_FOLDER = "history";
        private const string FILE_PREFIX = "history_";
        private const string FILE_EXTENSION = ".json";
        /// <summary>
        /// This cap is enforced only at load by dropping whole previous sessions. The current
        /// session can grow past it while running.
        /// </summary>
        private const int MAX_ENTRIES = 500;

        // Singleton instance
        private static readonly Lazy<CommandHistoryStore> _instance = new Lazy<CommandHistoryStore>(() => new CommandHistoryStore());

        public static CommandHistoryStore Instance => _instance.Value;

        // Thread-safe collection for commands in current session
        private readonly object _lock = new object();
        /// <summary>
        /// This is ordered newest first, matching the descending file-name sort at load.
        /// EnforceEntryLimit relies on that order.
        /// </summary>
        private List<CommandHistorySession> _previousSessions = new List<CommandHistorySession>();
        private List<CommandHistoryEntry> _flattenedHistory = new List<CommandHistoryEntry>();

        // Current Rhino session
        private CommandHistorySession _currentSession;
        private bool _isLoaded = false;

        /// <summary>
        /// Private constructor to enforce singleton pattern.
        /// </summary>
        private CommandHistoryStore()
        {
            // Start async initialization on first instance access
            _ = Task.Run(LoadAsync);
        }

        /// <summary>
        /// Gets the current Rhino session ID.
        /// </summary>
        public string CurrentSessionId => _currentSession?.SessionId;

        /// <summary>
        /// Gets the total number of commands across all sessions.
        /// </summary>
        public int TotalCommandCount
        {
            get
            {
                lock (_lock)
                {
                    int current = _currentSession?.EntryCount ?? 0;
                    int previous = _previousSessions.Sum(s => s.EntryCount);
                    return current + previous;
                }
            }
        }

        /// <summary>
        /// Starts a new Rhino session. Should be called when Rhino starts.
        /// </summary>
        public void StartNewSession()
        {
            lock (_lock)
            {
                _currentSession = CommandHistorySession.Create();
                RefreshFlattenedHistory();
            }
            // This reads _currentSession outside the lock. A concurrent call could replace it
            // before the message is built.
            Logger.Debug($"Command history: New session started ({Logger.MaskSessionId(_currentSession.SessionId)})");
        }

        /// <summary>
        /// Adds a command to the history.
        /// Prevents duplicate consecutive commands.
        /// Automatically saves the current session.
        /// </summary>
        /// <param name="command">The command text to add.</param>
        /// <param name="sessionId">The current Rhino session ID.</param>
        /// <returns>True if command was added, false if skipped (duplicate or empty).</returns>
        public bool AddCommand(string command, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                Logger.Debug("Command history: Ignoring empty command");
                return false;
            }

            var trimmedCommand = command.Trim();

            lock (_lock)
            {
                // Ensure we have a current session
                if (_currentSession == null)
                {
                    Logger.Warning("Command history: No active session, starting new one");
                    // StartNewSession takes _lock again, which is fine because C# monitors are
                    // re-entrant on the same thread.
                    StartNewSession();
                }

                // Check for duplicate consecutive commands
                var lastCommand = GetLastCommand(sessionId);
                // The check compares ordinally against the newest entry with the same sessionId,
                // so a case change counts as a new command.
                if (lastCommand != null && lastCommand.Equals(trimmedCommand, StringComparison.Ordinal))
                {
                    Logger.Debug($"Command history: Ignoring duplicate consecutive command");
                    return false;
                }

                // Create new entry
                var entry = CommandHistoryEntry.Create(trimmedCommand, sessionId);
                if (entry == null)
                {
                    return false;
                }

                // Add to current session
                _currentSession.Entries.Add(entry);
                RefreshFlattenedHistory();
            }

            // Save current session immediately after adding
            _ = Task.Run(SaveAsync);
            Logger.Debug($"Command history: Added command ({TotalCommandCount} total)");
            return true;
        }

        /// <summary>
        /// Gets all commands in reverse chronological order (newest first).
        /// </summary>
        /// <param name="sessionId">The current Rhino session ID to include in results.</param>
        /// <returns>Commands in reverse chronological order.</returns>
        public IReadOnlyList<string> GetAllCommands(string sessionId)
        {
            lock (_lock)
            {
                // Only entries whose SessionId matches are returned, so earlier sessions are
                // excluded unless the same ID is passed.
                return _flattenedHistory
                    .Where(e => string.Equals(e.SessionId, sessionId, StringComparison.Ordinal))
                    .Select(e => e.Command)
                    .ToList();
            }
        }

        /// <summary>
        /// Asynchronously loads command history from all session files.
        /// Reads all history_*.json files, loads them as sessions, and enforces the 500-entry limit.
        /// Should be called on plugin startup.
        /// Corrupt files are deleted.
        /// </summary>
        public async Task LoadAsync()
        {
            // The flag is read and written without the lock, so two concurrent loads can both run.
            if (_isLoaded)
            {
                return;
            }

            try
            {
                string historyDir = GetHistoryDirectory(ensureExists: false);

                if (!Directory.Exists(historyDir))
                {
                    Logger.Debug("Command history: No history directory found");
                    _isLoaded = true;
                    return;
                }

                // Get all history files
                var historyFiles = Directory.GetFiles(historyDir, FILE_PREFIX + "*" + FILE_EXTENSION)
                    .OrderByDescending(f => f) // Newest first (by filename/timestamp)
                    .ToList();

                var loadedSessions = new List<CommandHistorySession>();

                foreach (var file in historyFiles)
                {
                    try
                    {
                        // Run file I/O on background thread
                        var json = await Task.Run(() => File.ReadAllText(file));
                        var session = JsonConvert.DeserializeObject<CommandHistorySession>(json);

                        if (session != null && session.Entries != null)
                        {
                            loadedSessions.Add(session);
                        }
                    }
                    catch (JsonException ex)
                    {
                        // Only JSON parse failures delete the file. I/O errors keep it for the
                        // next load.
                        Logger.Warning($"Command history: Corrupt file {Path.GetFileName(file)}, deleting. Error: {ex.Message}");
                        TryDeleteFile(file);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"Command history: Error loading {Path.GetFileName(file)}: {ex.Message}");
                    }
                }

                lock (_lock)
                {
                    // Loaded sessions replace the previous list entirely. Sessions already in
                    // memory are discarded.
                    _previousSessions = loadedSessions;
                    // The limit must be enforced before flattening, or trimmed sessions would
                    // still appear in lookups.
                    EnforceEntryLimit();
                    RefreshFlattenedHistory();
                }

                _isLoaded = true;
                Logger.Info($"Command history: Loaded {loadedSessions.Count} sessions ({TotalCommandCount} commands)");
            }
            catch (Exception ex)
            {
                Logger.Error($"Command history: Error during load: {ex.Message}");
                _isLoaded = true; // Continue without history
            }
        }

        /// <summary>
        /// Asynchronously saves the current session to its file.
        /// Should be called after each command and on plugin shutdown.
        /// </summary>
        public async Task SaveAsync()
        {
            // Empty sessions are never written, so starting a session leaves no file until the
            // first command is added.
            if (_currentSession == null || _currentSession.EntryCount == 0)
            {
                return;
            }

            try
            {
                string historyDir = GetHistoryDirectory(ensureExists: true);
                string filename = FILE_PREFIX + _currentSession.SessionId + FILE_EXTENSION;
                string filepath = Path.Combine(historyDir, filename);
                // Serializing outside the lock can race with Entries.Add and throw "collection
                // modified". The catch below absorbs that and the save is skipped.
                string json = JsonConvert.SerializeObject(_currentSession, Formatting.Indented);

                // Run file I/O on background thread
                await Task.Run(() => File.WriteAllText(filepath, json));

                Logger.Debug($"Command history: Saved session to {filename}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Command history: Error saving session: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes all command history files and clears the in-memory collection.
        /// </summary>
        public async Task ClearAllAsync()
        {
            try
            {
                string historyDir = GetHistoryDirectory(ensureExists: true);

                // Delete all history files
                if (Directory.Exists(historyDir))
                {
                    var files = Directory.GetFiles(historyDir, FILE_PREFIX + "*" + FILE_EXTENSION);
                    foreach (var file in files)
                    {
                        TryDeleteFile(file);
                    }
                }

                lock (_lock)
                {
                    // The current session object is kept, so it keeps its ID and later adds go
                    // into the same file name.
                    _currentSession?.Entries.Clear();
                    _previousSessions.Clear();
                    _flattenedHistory.Clear();
                }

                Logger.Info("Command history: All history cleared");
                // There is no other await, so this method runs synchronously up to here.
                await Task.CompletedTask; // Suppress async warning
            }
            catch (Exception ex)
            {
                Logger.Error($"Command history: Error clearing history: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the directory path for command history, optionally ensuring it exists.
        /// </summary>
        private static string GetHistoryDirectory(bool ensureExists = true)
        {
            return StoragePathProvider.GetSubdirectory(HISTORY_FOLDER, ensureExists);
        }

        /// <summary>
        /// Attempts to delete a file, logging a warning on failure.
        /// </summary>
        private static void TryDeleteFile(string filepath)
        {
            try
            {
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"Command history: Could not delete {Path.GetFileName(filepath)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the most recent command for the given session (for duplicate detection).
        /// Must be called within a lock.
        /// </summary>
        private string GetLastCommand(string sessionId)
        {
            // Flattened history is newest first
            var flattenedLast = _flattenedHistory.FirstOrDefault(e =>
                string.Equals(e.SessionId, sessionId, StringComparison.Ordinal));
            return flattenedLast?.Command;
        }

        /// <summary>
        /// Rebuilds the flattened history from current session and previous sessions.
        /// Results are in reverse chronological order (newest first).
        /// Must be called within a lock.
        /// </summary>
        private void RefreshFlattenedHistory()
        {
            var allEntries = new List<CommandHistoryEntry>();

            // Current session entries, newest first
            if (_currentSession != null)
            {
                // Entries are stored oldest to newest, so walking backward yields newest first.
                // The current session goes first because it is the newest.
                for (int i = _currentSession.Entries.Count - 1; i >= 0; i--)
                {
                    allEntries.Add(_currentSession.Entries[i]);
                }
            }

            // Previous sessions entries, newest first within each session
            foreach (var session in _previousSessions)
            {
                for (int i = session.Entries.Count - 1; i >= 0; i--)
                {
                    allEntries.Add(session.Entries[i]);
                }
            }

            _flattenedHistory = allEntries;
        }

        /// <summary>
        /// Enforces the 500-entry limit by removing the oldest sessions.
        /// Deletes the files of removed sessions.
        /// Must be called within a lock.
        /// </summary>
        private void EnforceEntryLimit()
        {
            // TotalCommandCount takes _lock again. This is safe only because the caller already
            // holds it on this thread.
            int total = TotalCommandCount;

            if (total <= MAX_ENTRIES)
            {
                return;
            }

            // Whole sessions are dropped, so the result can fall well below 500. For example, with
            // 520 entries and a 300-entry oldest session, 220 remain.
            int toRemove = total - MAX_ENTRIES;
            string historyDir = GetHistoryDirectory(ensureExists: true);

            // Remove oldest sessions first
            while (toRemove > 0 && _previousSessions.Count > 0)
            {
                // The last element is the oldest because the list is ordered newest first.
                var oldestSession = _previousSessions[^1];
                int entriesInSession = oldestSession.EntryCount;

                // Delete the session file
                string filename = FILE_PREFIX + oldestSession.SessionId + FILE_EXTENSION;
                string filepath = Path.Combine(historyDir, filename);
                TryDeleteFile(filepath);

                _previousSessions.RemoveAt(_previousSessions.Count - 1);
                toRemove -= entriesInSession;

                Logger.Debug($"Command history: Removed old session {Logger.MaskSessionId(oldestSession.SessionId)} ({entriesInSession} entries) for cleanup");
            }
        }
    }
}
