namespace CyreTra.Core.SlashCommands
{
    /// <summary>
    /// Encapsulates the result of a slash command execution.
    /// Uses factory methods for creation to ensure consistency.
    /// </summary>
    public class SlashCommandResult
    {
        /// <summary>
        /// The setters are private, so a result can only be built by the factories and cannot
        /// change afterwards.
        /// </summary>
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public object Data { get; private set; }
        public string ErrorCode { get; private set; }

        /// <summary>
        /// The private constructor forces callers through the three factories.
        /// </summary>
        private SlashCommandResult() { }

        /// <summary>
        /// Creates a success result
        /// </summary>
        public static SlashCommandResult Succeeded(string message, object data = null)
        {
            return new SlashCommandResult
            {
                Success = true,
                Message = message,
                Data = data,
                ErrorCode = null
            };
        }

        /// <summary>
        /// Creates a failure result
        /// </summary>
        public static SlashCommandResult Failed(string message, string errorCode = null)
        {
            // Data is always null on failure, so callers should read ErrorCode and Message.
            return new SlashCommandResult
            {
                Success = false,
                Message = message,
                Data = null,
                ErrorCode = errorCode
            };
        }

        /// <summary>
        /// Creates a cancelled result (user cancelled operation)
        /// </summary>
        public static SlashCommandResult Cancelled(string message = "Command cancelled")
        {
            // A cancel is a failure with the fixed code "CANCELLED", so callers must check
            // ErrorCode to tell it from an error.
            return new SlashCommandResult
            {
                Success = false,
                Message = message,
                Data = null,
                ErrorCode = "CANCELLED"
            };
        }
    }
}
