using Newtonsoft.Json;

namespace CyreTra.Core.TaskManagement
{
    /// <summary>
    /// Unified message role for task history entries
    /// </summary>
    public enum MessageRole
    {
        /// <summary>
        /// Message from the user
        /// </summary>
        User,

        /// <summary>
        /// Direct answer from the Agent - not associated with a task
        /// </summary>
        AgentDirect,

        /// <summary>
        /// Task-related message from the Agent - associated with a task
        /// </summary>
        AgentTask,

        /// <summary>
        /// Command execution log from the Agent - Rhino command executed via exec command
        /// </summary>
        AgentCommand
    }
}
