#nullable enable

namespace CyreTra.UI.ViewModels
{
    /// <summary>
    /// A single log entry displayed in the developer log page.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Timestamp, Level and Message start as null, so whoever builds an entry must set them.
        /// </summary>
        public string Timestamp { get; set; } = null!;
        public string Level { get; set; } = null!;
        public string Message { get; set; } = null!;

        /// <summary>
        /// Color for the log level, as a string.
        /// </summary>
        public string LevelColor { get; set; } = null!;

        public string Background { get; set; } = "Transparent";
    }
}
