using System;
using System.Linq;
using System.Text.RegularExpressions;
using CyreTra.Core.Prompting;
using Rhino;
using CyreTra;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Common.Storage;
using System.IO;

namespace CyreTra.Core.Logging
{
    /// <summary>
    /// Centralized logging utility for the CyreTra
    /// Uses debug logging setting to control verbose debug output while showing essential logs
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// A single lock guards the writer, the path and the init flag, since rotation replaces all
        /// three.
        /// </summary>
        private static readonly object _fileLock = new object();

        // File logging constants
        private const string LogSubdirectory = "logs";
        /// <summary>
        /// Pruning keeps this many files, counting the one just opened, so at most five logs stay
        /// on disk.
        /// </summary>
        private const int MaxLogFiles = 5;
        private const long MaxLogFileSize = 5 * 1024 * 1024; // 5MB

        // File logging state
        private static StreamWriter _fileWriter;
        private static string _currentLogPath;
        private static bool _fileInitAttempted;

        /// <summary>Current log file path (null if not initialized)</summary>
        public static string CurrentLogFilePath => _currentLogPath;

        /// <summary>
        /// Lazy-initialize the file logger on first actual write.
        /// Falls back to Rhino-console-only if directory creation fails.
        /// </summary>
        private static void EnsureFileLogInitialized()
        {
            // The flag is set before the try, so a failed init is not retried on every write until
            // rotation resets it.
            if (_fileInitAttempted) return;
            _fileInitAttempted = true;

            try
            {
                string logDir = StoragePathProvider.GetSubdirectory(LogSubdirectory);
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                _currentLogPath = Path.Combine(logDir, $"melratia_{timestamp}.log");

                // AutoFlush keeps the file current if the process dies without Shutdown being
                // called.
                _fileWriter = new StreamWriter(_currentLogPath, append: true)
                {
                    AutoFlush = true
                };

                _fileWriter.WriteLine($"=== MELRATIA Log Session Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                _fileWriter.WriteLine($"OS: {System.Environment.OSVersion}");
                _fileWriter.WriteLine($"CLR: {System.Environment.Version}");
                _fileWriter.WriteLine($"Rhino: {RhinoApp.Version}");

                try
                {
                    _fileWriter.WriteLine($"Eto: {typeof(Eto.Forms.Application).Assembly.GetName().Version}");
                }
                catch
                {
                    // Avoid breaking logging if Eto assembly info is unavailable.
                }

                // The separator marks where the environment header ends and timestamped lines
                // begin.
                _fileWriter.WriteLine(new string('-', 80));

                // Prune old log files
                PruneOldLogFiles(logDir);
            }
            catch
            {
                // Silent fallback - file logging is best-effort, never throws
                _fileWriter = null;
                // Clearing the path makes CurrentLogFilePath report null whenever file logging is
                // inactive.
                _currentLogPath = null;
            }
        }

        /// <summary>
        /// Write a formatted log line to the file if file logging is active.
        /// </summary>
        private static void WriteToFile(Level level, string message)
        {
            lock (_fileLock)
            {
                try
                {
                    EnsureFileLogInitialized();
                    // A null writer means init failed, so the write is dropped and only the
                    // console output remains.
                    if (_fileWriter == null) return;

                    string time = DateTime.Now.ToString("HH:mm:ss.fff");
                    string tag = level switch
                    {
                        Level.Debug => "DBG",
                        Level.Info => "INF",
                        Level.Warning => "WRN",
                        Level.Error => "ERR",
                        Level.Success => "OK ",
                        _ => "???"
                    };

                    // The lines have a fixed layout, for example "14:02:07.315 [WRN] message", and
                    // the three-letter tags keep the columns aligned.
                    _fileWriter.WriteLine($"{time} [{tag}] {message}");

                    // Size-based rotation check
                    if (_fileWriter.BaseStream.Length > MaxLogFileSize)
                    {
                        // The size is checked after the write, so a file can exceed the limit by
                        // one line plus this marker.
                        _fileWriter.WriteLine("--- Log rotated (size limit reached) ---");
                        _fileWriter.Dispose();
                        // Clearing the flag makes the next write open a new timestamped file. Two
                        // rotations within the same second would share a name and append to the
                        // same file.
                        _fileWriter = null;

                        // Reset init flag so next write creates a new file
                        _fileInitAttempted = false;
                    }
                }
                catch
                {
                    // Silent - file write failure should never break plugin operation
                }
            }
        }

        /// <summary>
        /// Delete oldest log files, keeping only the most recent MaxLogFiles.
        /// </summary>
        private static void PruneOldLogFiles(string logDir)
        {
            try
            {
                var dir = new DirectoryInfo(logDir);
                var logFiles = dir.GetFiles("melratia_*.log");

                // With five or fewer files present nothing is sorted or deleted.
                if (logFiles.Length <= MaxLogFiles) return;

                // Sort by creation time descending (newest first)
                Array.Sort(logFiles, (a, b) => b.CreationTimeUtc.CompareTo(a.CreationTimeUtc));

                // Delete files beyond the keep limit
                for (int i = MaxLogFiles; i < logFiles.Length; i++)
                {
                    // A file that fails to delete is skipped, so the number of files kept can
                    // briefly exceed the limit.
                    try { logFiles[i].Delete(); }
                    catch { /* skip locked files */ }
                }
            }
            catch
            {
                // Silent - pruning failure should never break plugin
            }
        }

        /// <summary>
        /// Flush and close the file logger. Safe to call during plugin shutdown.
        /// </summary>
        public static void Shutdown()
        {
            lock (_fileLock)
            {
                try
                {
                    // After a rotation the writer is null, so no end marker is written.
                    if (_fileWriter != null)
                    {
                        _fileWriter.WriteLine($"=== MELRATIA Log Session Ended: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                        _fileWriter.Dispose();
                        _fileWriter = null;
                    }
                }
                catch
                {
                    // Silent - shutdown should always succeed
                }
            }
        }

        public static void Debug(string message)
        {
            Log(Level.Debug, message);
        }

        public static void Info(string message)
        {
            Log(Level.Info, message);
        }

        public static void Warning(string message)
        {
            Log(Level.Warning, message);
        }

        public static void Error(string message)
        {
            Log(Level.Error, message);
        }

        public static void Success(string message)
        {
            Log(Level.Success, message);
        }

        private static void Log(Level level, string message)
        {
            // Always write to file logger (best-effort, independent of debug toggle)
            WriteToFile(level, message);

            try
            {
                // This is read on every call, so changing the setting takes effect without a
                // restart.
                bool debugEnabled = IsDebugLoggingEnabled();

                // Always show warnings and errors; other levels only when debug logging is enabled
                bool shouldShow = level switch
                {
                    Level.Warning => true,
                    Level.Error => true,
                    _ => debugEnabled
                };
                // Debug, Info and Success reach the file but are hidden from the console unless
                // debug logging is on.
                if (!shouldShow) return;

                string formattedMessage = level switch
                {
                    Level.Debug => $"[MELRATIA][DEBUG] {message}",
                    Level.Info => $"[MELRATIA][INFO] {message}",
                    Level.Warning => $"[MELRATIA][WARNING] {message}",
                    Level.Error => $"[MELRATIA][ERROR] {message}",
                    Level.Success => $"[MELRATIA][SUCCESS] {message}",
                    _ => $"[MELRATIA] {message}"
                };

                // Write to Rhino console
                RhinoApp.WriteLine(formattedMessage);

                // Also add to UI log rotator if available
                AddToUILog(level, message);
            }
            catch (Exception ex)
            {
                // Fallback to ensure logging doesn't break plugin
                RhinoApp.WriteLine($"[LOGGER ERROR] Failed to log message: {ex.Message}");
                // The raw message is still shown, so a logging failure does not lose the text.
                RhinoApp.WriteLine($"[FALLBACK] {message}");
            }
        }

        /// <summary>
        /// Safely check debug logging setting without throwing exceptions during plugin initialization
        /// </summary>
        private static bool IsDebugLoggingEnabled()
        {
            try
            {
                // The null-conditional chain returns false while the plugin or its settings are
                // not yet constructed.
                return CyreTra.Instance?.AppSettings?.EnableDebugLogging ?? false;
            }
            catch
            {
                // If settings aren't available yet, assume debug logging is disabled
                return false;
            }
        }

        private static void AddToUILog(Level level, string message)
        {
            try
            {
                // The value is read and then discarded, so this method has no visible effect at
                // present.
                var uiComponents = CyreTra.Instance?.ConnectionManager;
            }
            catch
            {
                // Silently ignore UI logging errors to avoid infinite loops
            }
        }

        /// <summary>
        /// Logs agent events in a clean, user-friendly format.
        /// </summary>
        public static void LogAgentEvent(string type, JObject data)
        {
            // The payload nests as data.event.data. Any missing level gives null and logs empty
            // fields instead of throwing.
            var eventObj = data?["event"] as JObject;
            var eventData = eventObj?["data"] as JObject;

            switch (type)
            {
                case "react_iteration":
                    var iteration = eventData?["iteration"]?.ToString();
                    Debug($"Agent thinking... (iteration {iteration})");
                    break;
                case "react_thinking":
                case "thinking_start":
                case "thinking_end":
                    var thinking = eventData?["thinking"]?.ToString();
                    if (!string.IsNullOrEmpty(thinking))
                        Debug($"Agent 💭 {thinking}");
                    break;
                case "react_text":
                    var text = eventData?["text"]?.ToString();
                    if (!string.IsNullOrEmpty(text))
                        Debug($"Agent: {text}");
                    break;
                case "react_tool_start":
                    var toolName = eventData?["toolName"]?.ToString();
                    Debug($"Agent using tool: {toolName}");
                    break;
                case "react_tool_error":
                    var toolErr = eventData?["toolName"]?.ToString();
                    var errMsg = eventData?["error"]?.ToString();
                    Warning($"Agent tool error ({toolErr}): {errMsg}");
                    break;
                case "react_error":
                    // Defaulting to an empty string lets Contains and StartsWith run safely when
                    // the error field is missing.
                    var agentErr = eventData?["error"]?.ToString() ?? string.Empty;
                    if (agentErr.Contains("authentication_error") || agentErr.StartsWith("401"))
                        Warning("Agent error: authentication failed — check your API key in Settings.");
                    else
                        Warning($"Agent error: {agentErr}");
                    break;
                case "react_complete":
                    // A completed run is deliberately not logged.
                    break;
            }
        }

        // Convenience methods for common logging patterns
        public static void DebugFormat(string format, params object[] args)
        {
            // string.Format throws on a malformed format, and the caller sees that exception, not
            // the logger's fallback.
            Debug(string.Format(format, args));
        }

        public static void InfoFormat(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        public static void WarningFormat(string format, params object[] args)
        {
            Warning(string.Format(format, args));
        }

        public static void ErrorFormat(string format, params object[] args)
        {
            Error(string.Format(format, args));
        }

        /// <summary>
        /// Masks a sensitive ID for logging purposes. Shows the first 8 characters.
        /// </summary>
        public static string MaskId(string id)
        {
            // IDs of eight characters or fewer are fully hidden, because a prefix of eight would
            // reveal the whole value.
            if (string.IsNullOrEmpty(id) || id.Length <= 8)
            {
                return "***";
            }
            return $"{id.Substring(0, 8)}...";
        }

        /// <summary>
        /// Masks session ID showing first 8 and last 8 characters.
        /// </summary>
        public static string MaskSessionId(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return "***";
            }
            // Values of 11 to 16 characters have overlapping prefix and suffix, so most or all of
            // the ID still shows. For example, 12 characters show characters 0–7 and 4–11.
            if (sessionId.Length <= 10)
            {
                return "***";
            }
            return $"{sessionId.Substring(0, 8)}...{sessionId.Substring(sessionId.Length - 8)}";
        }

        /// <summary>
        /// Sanitizes JSON strings by masking common sensitive fields.
        /// </summary>
        public static string SanitizeJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;

            // Only string values in the form "field":"value" with no whitespace around the colon
            // are masked. Numbers, nulls, objects and escaped quotes inside a value are left as
            // they are.
            var sensitiveFields = new[]
            {
                ("\"license_id\"", "\"license_id\":\"***\""),
                ("\"user_id\"", "\"user_id\":\"***\""),
                ("\"email\"", "\"email\":\"***\""),
                ("\"session_id\"", "\"session_id\":\"***\""),
                ("\"api_key\"", "\"api_key\":\"***\""),
                ("\"token\"", "\"token\":\"***\""),
                ("\"secret\"", "\"secret\":\"***\""),
                ("\"connection_id\"", "\"connection_id\":\"***\""),
                ("\"document_path\"", "\"document_path\":\"***\""),
                ("\"file_path\"", "\"file_path\":\"***\""),
                ("\"filePath\"", "\"filePath\":\"***\""),
                ("\"path\"", "\"path\":\"***\"")
            };

            var result = json;
            foreach (var (pattern, replacement) in sensitiveFields)
            {
                // Simple regex to find the field and replace its value
                // Matches: "fieldName":"value"
                result = Regex.Replace(result, $@"{pattern}:""[^""]*""", replacement, RegexOptions.IgnoreCase);
            }

            return result;
        }

        public enum Level
        {
            Debug,
            Info,
            Warning,
            Error,
            Success
        }
    }
}

// Extension methods for easier string logging
namespace CyreTra.Core.Logging
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Extension method to log a string with automatic level detection
        /// Looks for keywords to determine appropriate log level
        /// </summary>
        public static void LogSmart(this string message)
        {
            if (string.IsNullOrEmpty(message)) return;

            // Order matters: error keywords win over warning, and warning over success. So
            // "completed with errors" logs as Error.
            var lower = message.ToLowerInvariant();

            // Error indicators
            if (lower.Contains("error") || lower.Contains("failed") || lower.Contains("exception") ||
                lower.Contains("✗") || lower.StartsWith("✗"))
            {
                Logger.Error(message);
                return;
            }

            // Warning indicators
            if (lower.Contains("warning") || lower.Contains("warn") || lower.Contains("⚠") ||
                lower.StartsWith("⚠"))
            {
                // Any text containing "warn" matches, which also covers "warning", so the first
                // check is redundant but harmless.
                Logger.Warning(message);
                return;
            }

            // Success indicators
            if (lower.Contains("success") || lower.Contains("✓") || lower.StartsWith("✓") ||
                lower.Contains("completed") || lower.Contains("initialized"))
            {
                Logger.Success(message);
                return;
            }

            // Default to debug for general messages
            Logger.Debug(message);
        }

        /// <summary>
        /// Short alias for LogSmart
        /// </summary>
        public static void Log(this string message)
        {
            // This calls the extension directly. Removing the LogSmart name would make this
            // recurse into itself through string.Log.
            LogSmart(message);
        }
    }
}
