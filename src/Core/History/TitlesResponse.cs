using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Response model containing the Rhino session ID and available task titles.
    /// </summary>
    public class TitlesResponse
    {
        /// <summary>
        /// Current Rhino session ID
        /// </summary>
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        /// <summary>
        /// Previous session titles
        /// </summary>
        [JsonProperty("tasks")]
        public List<TaskSummary> Tasks { get; set; }
    }
}
