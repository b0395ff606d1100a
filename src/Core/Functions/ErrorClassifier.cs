/*
 * Turns an exception into a uniform error JSON object that names a category, a likely location and
 * a suggested next step for the caller. Classify builds the response and hands the category choice
 * to ClassifyInternal. ClassifyInternal tests the exception type, the message text and the inner
 * exception against a fixed sequence of rules and returns the first match. The order matters: the
 * proxy-null and index rules run first, then the Grasshopper message buckets, then a generic
 * null-reference rule, and finally Unknown. SummarizeStack only feeds the location text of the
 * generic null-reference case.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Structured error classification
    /// Format:
    /// { "status": "error", "message": "...", "error_type": "...", "error_location": "...", "suggested_fix": "..." }
    /// </summary>
    public static class ErrorClassifier
    {
        /// <summary>
        /// The message is prefixed with the tool name, and inner_message is an empty string when
        /// there is no inner exception, so every key is present in every error object.
        /// </summary>
        public static JObject Classify(Exception ex, string toolName, JObject parameters)
        {
            var (errorType, errorLocation, suggestedFix) = ClassifyInternal(ex, toolName, parameters);
            return new JObject
            {
                ["status"] = "error",
                ["message"] = $"{toolName} failed: {ex.Message}",
                ["error_type"] = errorType,
                ["error_location"] = errorLocation,
                ["suggested_fix"] = suggestedFix,
                ["inner_message"] = ex.InnerException?.Message ?? "",
                ["exception_class"] = ex.GetType().Name,
            };
        }

        private static (string Type, string Location, string Fix) ClassifyInternal(Exception ex, string toolName, JObject parameters)
        {
            string msg = ex.Message ?? "";
            string stack = ex.StackTrace ?? "";
            // Exceptions often wrap the real cause as InnerException. Check the inner exception
            // for the characteristic cause as well as the outer message.
            var inner = ex.InnerException;

            // A null reference is placed here only when the outer or inner stack trace mentions
            // CreateInstance. Any other null reference falls through to the generic bucket near
            // the end. The node name is read from the caller's node_name parameter and shows as
            // <unknown> when that parameter is absent.
            if ((ex is NullReferenceException || msg.Contains("Object reference"))
                && (stack.Contains("CreateInstance") || inner?.StackTrace?.Contains("CreateInstance") == true))
            {
                string nodeName = parameters?["node_name"]?.ToString() ?? "<unknown>";
                return (
                    "ComponentNotFound",
                    "proxy.CreateInstance — proxy was null",
                    $"Component '{nodeName}' not resolvable by name in this Rhino. " +
                    $"Use placement_code with EmitObjectProxy(GUID) instead of FindObjectByName. " +
                    $"Get the GUID from get_gh_component_cataloge or find_gh_component.");
            }

            // Any ArgumentOutOfRangeException counts as a port index problem, whatever raised it.
            // The inner-message check also catches index errors wrapped inside another exception.
            if (ex is ArgumentOutOfRangeException || msg.Contains("Index was out of range") ||
                inner?.Message?.Contains("Index was out of range") == true)
            {
                return (
                    "PortIndexOutOfRange",
                    "comp.Params.Input[N] or Output[N]",
                    "The component has fewer ports than expected. " +
                    "Call inspect_gh_node to read the actual port count and indices before mutating.");
            }

            // ── Grasshopper-specific buckets (matched before the generic tail) ────────────

            if (msg.Contains("Document not found"))
            {
                return (
                    "DocumentNotFound",
                    "Utils.ResolveTargetDocument",
                    "The document_id does not match any open GH document. Call get_gh_doc_info to list current documents.");
            }

            // The match on port ignores case but the match on not found does not: Port X not found
            // matches, while Port X Not Found does not. Because the document rule runs first, a
            // message containing Document not found is classified as DocumentNotFound even if it
            // also contains port.
            if (msg.IndexOf("port", StringComparison.OrdinalIgnoreCase) >= 0 && msg.Contains("not found"))
            {
                return (
                    "PortNotFound",
                    "Utils.GetPort",
                    "Port name not found on the target node. Use inspect_gh_node first — GH port names are case-sensitive and may differ from nicknames.");
            }

            if (msg.Contains("grasshopper_unavailable"))
            {
                return (
                    "GrasshopperUnavailable",
                    "Utils.EnsureGrasshopperReady",
                    "Grasshopper did not become available in this Rhino session. Surface this to the user — do NOT retry. Likely causes: Rhino is busy with another modal operation, Grasshopper is not installed in this Rhino, or the user dismissed the editor load.");
            }

            // This matches by exception type, or by the File not found: prefix in the message of
            // any exception type.
            if (ex is System.IO.FileNotFoundException || msg.Contains("File not found:"))
            {
                return (
                    "FileNotFound",
                    "File.Exists check in open_gh_doc",
                    "The .gh file does not exist at the given path. Surface to the user — do NOT retry. Ask the user to verify the path or use get_rhino_scene_info to locate the project directory.");
            }

            if (msg.Contains("grasshopper_open_failed"))
            {
                return (
                    "GrasshopperOpenFailed",
                    "GH_DocumentIO.Open",
                    "The file exists but Grasshopper could not parse it. The .gh archive may be corrupt or from an incompatible version. Surface to the user — do NOT retry.");
            }

            if (msg.Contains("Grasshopper is not loaded"))
            {
                return (
                    "GrasshopperNotLoaded",
                    "Grasshopper.Instances.DocumentServer",
                    "Open Grasshopper first via execute_rhino_script with Rhino.RhinoApp.RunScript(\"_Grasshopper\", false).");
            }

            if (msg.Contains("No active Grasshopper canvas"))
            {
                return (
                    "NoActiveCanvas",
                    "Instances.ActiveCanvas.Document",
                    "Pass an explicit document_id or call create_gh_doc first.");
            }

            // ── Generic tail (after GH buckets so GH-wrapped messages win) ─────────────────

            if (ex is NullReferenceException)
            {
                // This is reached only by null references whose stack lacks CreateInstance and
                // whose message matched none of the Grasshopper buckets above.
                return (
                    "NullReferenceException",
                    $"unspecified — stack: {SummarizeStack(stack)}",
                    "Inspect the relevant entity (component, port, document) before mutating.");
            }

            // The fallback location is just the exception class name, with no stack summary.
            return ("Unknown", ex.GetType().Name, "Check inner_message and exception_class for clues.");
        }

        /// <summary>
        /// Takes the first three lines before trimming and dropping blanks, so fewer than three
        /// frames may remain; for example, a trace whose second line is blank yields two frames
        /// joined by an arrow. A null stack gives an empty string.
        /// </summary>
        private static string SummarizeStack(string stack)
        {
            var lines = (stack ?? "").Split('\n');
            return string.Join(" → ", lines.Take(3)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrEmpty(l)));
        }
    }
}
