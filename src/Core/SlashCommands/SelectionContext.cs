using System;
using System.Collections.Generic;

namespace CyreTra.Core.SlashCommands
{
    /// <summary>
    /// Represents selected Rhino objects with metadata
    /// </summary>
    public class SelectionContext
    {
        /// <summary>
        /// List of Rhino object IDs that were selected
        /// </summary>
        public List<Guid> ObjectIds { get; set; } = new();

        /// <summary>
        /// Count of each object type (e.g., "Surface" -> 5, "Curve" -> 3)
        /// </summary>
        public Dictionary<string, int> TypeCounts { get; set; } = new();

        /// <summary>
        /// Timestamp when selection was captured
        /// </summary>
        public DateTime CapturedAt { get; set; }

        /// <summary>
        /// Total number of objects selected
        /// </summary>
        public int TotalCount => ObjectIds.Count;

        /// <summary>
        /// Creates a new SelectionContext with current timestamp
        /// </summary>
        public static SelectionContext Create()
        {
            return new SelectionContext
            {
                CapturedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Generates a summary string for the selection
        /// </summary>
        public string ToSummary()
        {
            // The count comes from ObjectIds, so an empty ID list wins even when TypeCounts holds
            // entries.
            if (TotalCount == 0)
                return "No objects selected";

            // With one type the summary names only that type, for example "Selected 5 Surface(s)".
            if (TypeCounts.Count == 1)
            {
                // This is a safe way to take the single entry, because the count was just checked
                // to be one.
                var enumerator = TypeCounts.GetEnumerator();
                enumerator.MoveNext();
                return $"Selected {TotalCount} {enumerator.Current.Key}(s)";
            }

            var parts = new List<string>();
            foreach (var kvp in TypeCounts)
            {
                // With mixed types this gives, for example, "Selected 8 objects: 5 Surface(s), 3
                // Curve(s)".
                parts.Add($"{kvp.Value} {kvp.Key}(s)");
            }
            return $"Selected {TotalCount} objects: {string.Join(", ", parts)}";
        }
    }
}
