namespace CyreTra.Core.TaskManagement
{
    /// <summary>
    /// Types of server-side interruptions that can occur
    /// </summary>
    public enum InterruptionType
    {
        /// <summary>
        /// None is the zero value, so a default means no interruption. ConnectionRecovered also
        /// records an event where no task failed, so not every value other than None is a failure.
        /// </summary>
        None,
        /// <summary>
        /// Network/streaming error
        /// </summary>
        NetworkError,
        /// <summary>
        /// Authentication/authorization failed
        /// </summary>
        AuthenticationError,
        /// <summary>
        /// Server explicitly timed out the task
        /// </summary>
        ServerTimeout,
        /// <summary>
        /// Agent internal error
        /// </summary>
        AgentInternalError,
        /// <summary>
        /// Tool execution failed
        /// </summary>
        ToolExecutionError,
        /// <summary>
        /// Max iterations exceeded
        /// </summary>
        MaxInterationsExceeded,
        /// <summary>
        /// Backend did not confirm it had stopped in time. Kept distinct from
        /// <see cref="ServerTimeout"/>.
        /// </summary>
        StopTimeout,
        /// <summary>
        /// User hit the daily token cap.
        /// </summary>
        DailyTokenLimitReached,
        /// <summary>
        /// The connection was recovered; no task failed.
        /// </summary>
        ConnectionRecovered,
    }
}
