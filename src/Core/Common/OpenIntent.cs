/*
 * Plain data holder with public settable properties and no validation, so any field may stay null,
 * zero or default.
 */
using System;

namespace CyreTra.Core.Common
{
    public class OpenIntent
    {
        public int Version { get; set; }
        public string DocumentGuid { get; set; }
        public string FilePath { get; set; }
        public string SessionId { get; set; }
        public string AccountId { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset alongside the time.
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; }
    }
}
