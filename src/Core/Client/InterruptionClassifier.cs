/*
 * Turns an error code or a free-text error message into an InterruptionType. Both Classify
 * overloads first try FromCode, a case-insensitive exact match against known codes. If that finds
 * nothing, they fall back to ClassifyText, which searches for keywords in a fixed priority order.
 * Empty, null or unmatched input ends as AgentInternalError.
 */
using CyreTra.Core.TaskManagement;

namespace CyreTra.Core.Client
{
    internal static class InterruptionClassifier
    {
        /// <summary>
        /// Returns null rather than a default for null or unknown codes, which lets callers fall
        /// back to text matching. Matching ignores case, so "TIMEOUT" yields ServerTimeout.
        /// </summary>
        private static InterruptionType? FromCode(string code)
        {
            switch (code?.ToLowerInvariant())
            {
                case "token_budget_exceeded":
                case "daily_token_limit_reached":
                case "budget_exceeded":
                    return InterruptionType.DailyTokenLimitReached;
                case "invalid_api_key":
                case "authentication_error":
                case "unauthorized":
                    return InterruptionType.AuthenticationError;
                case "request_timeout":
                case "timeout":
                case "server_timeout":
                    return InterruptionType.ServerTimeout;
                case "websocket_error":
                case "disconnected":
                case "network_error":
                case "connection_error":
                    return InterruptionType.NetworkError;
                case "connection_recovered":
                    return InterruptionType.ConnectionRecovered;
                case "tool_execution_error":
                case "tool_error":
                    return InterruptionType.ToolExecutionError;
                case "iteration_limit":
                case "max_iterations_exceeded":
                    return InterruptionType.MaxInterationsExceeded;
                default:
                    return null;
            }
        }

        internal static InterruptionType Classify(string cause, string text)
        {
            if (!string.IsNullOrEmpty(cause))
            {
                var byCode = FromCode(cause);
                if (byCode.HasValue) return byCode.Value;
            }
            // When text is null, the cause itself is keyword-matched. For example, cause
            // "connection lost" with null text gets no code match, then ClassifyText finds
            // "connection" and returns NetworkError.
            return ClassifyText(text ?? cause);
        }

        internal static InterruptionType Classify(string errorOrCode)
        {
            if (string.IsNullOrEmpty(errorOrCode)) return InterruptionType.AgentInternalError;

            // Input containing a space is treated as a message, not a code. So "request_timeout"
            // is matched as a code, while "request timed out" goes straight to keyword matching.
            if (!errorOrCode.Contains(" "))
            {
                var byCode = FromCode(errorOrCode);
                if (byCode.HasValue) return byCode.Value;
            }

            return ClassifyText(errorOrCode);
        }

        private static InterruptionType ClassifyText(string text)
        {
            if (string.IsNullOrEmpty(text)) return InterruptionType.AgentInternalError;

            var lower = text.ToLowerInvariant();

            // The checks run top to bottom and the first hit wins. For example, "connection
            // timeout" yields ServerTimeout because the timeout test comes before the network
            // test.
            if (lower.Contains("daily token") || lower.Contains("token budget") || lower.Contains("usage limit") || lower.Contains("try again tomorrow"))
                return InterruptionType.DailyTokenLimitReached;
            if (lower.Contains("authentication") || lower.Contains("401") || lower.Contains("unauthorized")
                || lower.Contains("api key") || lower.Contains("license"))
                return InterruptionType.AuthenticationError;
            if (lower.Contains("timeout") || lower.Contains("timed out"))
                return InterruptionType.ServerTimeout;
            if (lower.Contains("network") || lower.Contains("connection") || lower.Contains("websocket") || lower.Contains("disconnect"))
                return InterruptionType.NetworkError;
            // Both words must appear, so "tool failed" falls through to the later checks.
            if (lower.Contains("tool") && lower.Contains("error"))
                return InterruptionType.ToolExecutionError;
            // This check comes before the agent one, so "agent hit max iterations" yields
            // MaxInterationsExceeded.
            if (lower.Contains("max iteration") || lower.Contains("iteration limit"))
                return InterruptionType.MaxInterationsExceeded;
            if (lower.Contains("agent") || lower.Contains("react"))
                return InterruptionType.AgentInternalError;

            return InterruptionType.AgentInternalError;
        }
    }
}
