using System.Threading;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// A queued tool command awaiting Rhino main-thread execution.
    /// </summary>
    public sealed class ToolCommandWorkItem
    {
        /// <summary>
        /// Pipe request id.
        /// </summary>
        public string Id;

        /// <summary>
        /// Tool name.
        /// </summary>
        public string Tool;

        /// <summary>
        /// Tool parameters.
        /// </summary>
        public JObject Parameters;

        /// <summary>
        /// Cancellation source linked to the pipe request timeout and disconnect handling.
        /// </summary>
        public CancellationTokenSource Cancellation;
    }
}
