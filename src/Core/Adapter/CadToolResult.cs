using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Adapter;

/// <summary>
/// A tool result waiting to be returned to Desktop over the CAD connection: the request id, the
/// tool name, and the tool's own data on success or an error message on failure.
/// </summary>
public sealed class CadToolResult
{
    private CadToolResult(string requestId, string tool, string status, JObject? data, string? error, string? code = null)
    {
        RequestId = requestId;
        Tool = tool;
        Status = status;
        Data = data;
        Error = error;
        // Code stays null except on the timeout path, which sets "tool_execution_timeout".
        Code = code;
    }

    public string RequestId { get; }

    public string Tool { get; }

    /// <summary>The tool's own status, or <c>"error"</c> for failures.</summary>
    public string Status { get; }

    public JObject? Data { get; }

    public string? Error { get; }

    /// <summary>Non-null only for failures that need client semantics beyond a generic error.</summary>
    public string? Code { get; }

    public static CadToolResult FromTool(string requestId, string tool, string status, JObject? data)
        => new(requestId, tool, status, data, null);

    /// <summary>
    /// Status is always "error" here, with Data left null and the message in Error.
    /// </summary>
    public static CadToolResult Failed(string requestId, string tool, string error)
        => new(requestId, tool, "error", null, error);

    public static CadToolResult TimedOut(string requestId, string tool, bool willUndo, int timeoutMs)
    {
        // The message depends on willUndo so the client knows whether it must wait for the
        // rollback before retrying.
        var rollbackNote = willUndo
            ? $"Tool '{tool}' exceeded its {timeoutMs}ms execution budget. It modifies the " +
              "document, so once it finishes running in the background the plugin will automatically undo any " +
              "change it made — safe to retry after that, or immediately if the tool is idempotent."
            : $"Tool '{tool}' exceeded its {timeoutMs}ms execution budget. It does not modify " +
              "the document, so there is nothing to roll back — safe to retry.";
        return new CadToolResult(requestId, tool, "error", null, rollbackNote,
            code: "tool_execution_timeout");
    }
}
