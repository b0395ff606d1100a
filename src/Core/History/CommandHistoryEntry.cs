using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Represents a single command execution entry in the history.
    /// Each entry captures the command text, when it was executed, and which session it belongs to.
    /// </summary>
    public class CommandHistoryEntry
    {
        /// <summary>
        /// The full command text that was executed (trimmed of leading/trailing whitespace).
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// UTC timestamp when the command was executed.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The Rhino session ID that was active when this command was executed.
        /// Used to group commands by session for filtering and organization.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Creates a new command history entry with the current UTC timestamp.
        /// </summary>
        /// <param name="command">The command text to record.</param>
        /// <param name="sessionId">The current Rhino session ID.</param>
        /// <returns>A new CommandHistoryEntry instance.</returns>
        public static CommandHistoryEntry Create(string command, string sessionId)
        {
            // Null is returned instead of throwing, so callers must check for it.
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }

            // SessionId is stored as given and may be null. Lookups compare it ordinally, so a
            // null matches only other null entries.
            return new CommandHistoryEntry
            {
                Command = command.Trim(),
                Timestamp = DateTime.UtcNow,
                SessionId = sessionId
            };
        }
    }

    /// <summary>
    /// Represents a Rhino session in the command history.
    /// Groups commands by Rhino session for separate session storage.
    /// </summary>
    public class CommandHistorySession
    {
        /// <summary>
        /// The unique identifier for this session.
        /// Format: ISO8601 date + short GUID to ensure uniqueness.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// When this session started (UTC).
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// List of commands in this session, ordered oldest to newest.
        /// </summary>
        public List<CommandHistoryEntry> Entries { get; set; } = new List<CommandHistoryEntry>();

        /// <summary>
        /// Creates a new session with a unique ID based on UTC timestamp and GUID.
        /// </summary>
        /// <returns>A new CommandHistorySession instance.</returns>
        public static CommandHistorySession Create()
        {
            // The same instant feeds both StartTime and the ID, so the two always agree.
            var now = DateTime.UtcNow;
            // Use ISO8601-like format with underscores for filename safety
            // Format: yyyy-MM-ddTHH-mm-ss_shortguid (8 chars)
            var shortGuid = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Hyphens replace colons so the ID works as a file name. For example,
            // "2024-05-01T09-30-00_a1b2c3d4". Ordinal sorting of these names is chronological.
            var sessionId = $"{now:yyyy-MM-ddTHH-mm-ss}_{shortGuid}";

            return new CommandHistorySession
            {
                SessionId = sessionId,
                StartTime = now,
                Entries = new List<CommandHistoryEntry>()
            };
        }

        /// <summary>
        /// Gets the count of commands in this session.
        /// </summary>
        [JsonIgnore]
        public int EntryCount => Entries?.Count ?? 0;
    }
}
