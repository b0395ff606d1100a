/*
 * Defines the JSON shapes of backend streaming events and turns tool calls into short status text
 * for the user. A StreamEvent carries a type, a timestamp, a message and an untyped Data object.
 * Because of their JsonProperty keys, the three data classes can be filled from that object with
 * Newtonsoft's ToObject. ToolLabelHelper switches on the tool name. It builds a present-tense
 * label for a running call and a past-tense one for a finished call, reading counts and names from
 * the call's parameters and, for update_gh_nodes only, from its result. Unknown names fall back to
 * "Working..." and "Done".
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// Represents a streaming event from the backend server.
    /// </summary>
    public class StreamEvent
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Kept as the raw string the backend sent; nothing here parses it, so any date format
        /// passes through unchanged.
        /// </summary>
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Left as a JObject because its shape depends on Type; a missing "data" key leaves this
        /// null, so check before converting it into one of the classes below.
        /// </summary>
        [JsonProperty("data")]
        public JObject Data { get; set; }
    }

    /// <summary>
    /// Data for React thinking events.
    /// </summary>
    public class ReactThinkingData
    {
        [JsonProperty("thinking")]
        public string Thinking { get; set; }

        /// <summary>
        /// An absent "iteration" key leaves this at 0 rather than failing deserialisation.
        /// </summary>
        [JsonProperty("iteration")]
        public int Iteration { get; set; }
    }

    /// <summary>
    /// Data for React tool events.
    /// </summary>
    public class ReactToolData
    {
        /// <summary>
        /// These keys are camelCase, unlike the snake_case parameter keys that ToolLabelHelper
        /// reads out of Parameters.
        /// </summary>
        [JsonProperty("toolName")]
        public string ToolName { get; set; }

        /// <summary>
        /// Same JObject shape that ToolLabelHelper's label methods accept as their parameters
        /// argument.
        /// </summary>
        [JsonProperty("parameters")]
        public JObject Parameters { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        /// <summary>
        /// A payload that omits "success" deserialises as false, which reads the same as a failed
        /// call.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
    }

    /// <summary>
    /// Data for React complete events.
    /// </summary>
    public class ReactCompleteData
    {
        [JsonProperty("finalAnswer")]
        public string FinalAnswer { get; set; }

        [JsonProperty("totalIterations")]
        public int TotalIterations { get; set; }

        /// <summary>
        /// As with ReactToolData.Success, an absent key yields false.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
    }

    /// <summary>
    /// Helper class for building user-friendly tool labels.
    /// </summary>
    public static class ToolLabelHelper
    {
        /// <summary>
        /// Gets a user-friendly "start" label for a tool execution.
        /// </summary>
        public static string GetToolStartLabel(string toolName, JObject parameters)
        {
            // A null toolName matches no case and falls through to default, giving "Working...".
            switch (toolName)
            {
                case "execute_rhino_script":
                    // The first key that is present wins. A present key holding an empty string or
                    // JSON null yields "" rather than C# null, so the chain stops there and the
                    // generic label is shown.
                    var scriptTitle = parameters?["script_name"]?.ToString()
                        ?? parameters?["scriptTitle"]?.ToString()
                        ?? parameters?["script_title"]?.ToString()
                        ?? parameters?["title"]?.ToString();
                    // ".py" is always appended; for example, script_name "tower" gives "Crafting
                    // with tower.py".
                    return !string.IsNullOrEmpty(scriptTitle) ? $"Crafting with {scriptTitle}.py" : "Crafting...";

                case "ai_render_rhino_scene":
                    // Description is tried first, then prompt, then scene_description, and the
                    // chosen text is inserted in full with no length limit.
                    var renderDesc = parameters?["description"]?.ToString()
                        ?? parameters?["prompt"]?.ToString()
                        ?? parameters?["scene_description"]?.ToString();
                    return !string.IsNullOrEmpty(renderDesc) ? $"Rendering {renderDesc}" : "Rendering...";

                // --- Rhino scene info tools ---
                case "get_rhino_scene_info":
                // These four names are the same set that IsViewportCaptureTool recognises; keep
                // the two lists in step.
                case "get_rhino_objects_info":
                case "capture_rhino_viewport":
                case "get_rhino_selected_objects":
                    return "Taking a close look...";

                // Memory-writing tools; their completion label is "Updated my memory".
                case "memory_create":
                case "memory_append":
                case "memory_delete":
                case "memory_str_replace":
                    return "Updating my memory...";

                // Memory-reading tools; GetToolCompleteLabel returns null for these so nothing is
                // shown when they finish.
                case "memory_search":
                case "memory_view":
                case "memory_list":
                    return "Reviewing context...";

                // --- GH node creation / editing ---
                case "create_gh_doc":
                    return "Creating canvas...";

                case "create_gh_node":
                    var createNodeName = parameters?["node_name"]?.ToString();
                    return !string.IsNullOrEmpty(createNodeName) ? $"Placing {createNodeName}..." : "Placing component...";

                case "update_gh_node":
                    return "Updating node...";

                case "delete_gh_node":
                    return "Removing node...";

                case "create_gh_edge":
                    return "Connecting nodes...";

                case "update_gh_edge":
                    return "Rewiring...";

                case "delete_gh_edge":
                    return "Disconnecting...";

                // --- GH document management ---
                case "set_active_doc":
                    return "Switching canvas...";

                case "get_gh_doc_info":
                    return "Reading canvas...";

                case "read_gh_opened_docs":
                    // The as-cast gives null when document_ids is missing or is not an array, so
                    // the count becomes 0. Zero or one id gives "Reading canvas...", while three
                    // ids give "Reading 3 documents...".
                    var readDocsList = parameters?["document_ids"] as Newtonsoft.Json.Linq.JArray;
                    int readDocsCount = readDocsList?.Count ?? 0;
                    return readDocsCount <= 1 ? "Reading canvas..." : $"Reading {readDocsCount} documents...";

                // --- GH component catalogue / inspection ---
                case "get_gh_component_cataloge":
                    return "Indexing components...";

                case "inspect_gh_node":
                    return "Inspecting node...";

                case "set_gh_node_ports":
                    return "Configuring ports...";

                case "set_gh_script_code":
                    return "Writing script...";

                case "find_gh_component":
                    var findName = parameters?["name"]?.ToString();
                    return !string.IsNullOrEmpty(findName) ? $"Looking up {findName}..." : "Looking up component...";

                case "search_gh_components":
                    // Query takes precedence over library; for example, a library of "LunchBox"
                    // alone gives "Searching LunchBox...".
                    var searchQuery = parameters?["query"]?.ToString() ?? parameters?["library"]?.ToString();
                    return !string.IsNullOrEmpty(searchQuery) ? $"Searching {searchQuery}..." : "Searching components...";

                // --- GH multi-step / extended ---
                case "plan_gh_task":
                    return "Planning GH definition...";

                case "save_gh_doc":
                    return "Saving canvas...";

                case "open_gh_doc":
                    var openPath = parameters?["file_path"]?.ToString();
                    // Only the last path segment is shown; for example, a file_path ending in
                    // "\\site.gh" gives "Opening site.gh...".
                    return !string.IsNullOrEmpty(openPath) ? $"Opening {System.IO.Path.GetFileName(openPath)}..." : "Opening Grasshopper document...";

                case "close_gh_doc":
                    return "Closing canvas...";

                case "batch_create_gh_nodes":
                case "create_gh_nodes":
                    // Both tool names share this logic. A missing or non-array nodes value counts
                    // as 0 and falls back to the generic wording.
                    var nodesArray = parameters?["nodes"] as Newtonsoft.Json.Linq.JArray;
                    int nodeCount = nodesArray?.Count ?? 0;
                    return nodeCount > 0 ? $"Placing {nodeCount} components..." : "Placing components...";

                case "batch_create_gh_edges":
                case "create_gh_edges":
                    var edgesArray = parameters?["edges"] as Newtonsoft.Json.Linq.JArray;
                    int edgeCount = edgesArray?.Count ?? 0;
                    return edgeCount > 0 ? $"Wiring {edgeCount} connections..." : "Wiring connections...";

                case "update_gh_nodes":
                    var updNodesArray = parameters?["nodes"] as Newtonsoft.Json.Linq.JArray;
                    int updCount = updNodesArray?.Count ?? 0;
                    // The threshold is >1 here, not >0, so a single-node update reads "Updating
                    // node..." instead of "Updating 1 nodes...".
                    return updCount > 1 ? $"Updating {updCount} nodes..." : "Updating node...";

                case "delete_gh_nodes":
                    var delNodesArray = parameters?["nodes"] as Newtonsoft.Json.Linq.JArray;
                    int delCount = delNodesArray?.Count ?? 0;
                    return delCount > 0 ? $"Removing {delCount} nodes..." : "Removing nodes...";

                case "delete_gh_edges":
                    var delEdgesArray = parameters?["edges"] as Newtonsoft.Json.Linq.JArray;
                    int delECount = delEdgesArray?.Count ?? 0;
                    return delECount > 0 ? $"Disconnecting {delECount} edges..." : "Disconnecting edges...";

                // Any tool name not listed above, including new backend tools, gets this generic
                // label.
                default:
                    return "Working...";
            }
        }

        /// <summary>
        /// Gets a user-friendly "complete" label for a tool execution (shown after success).
        /// Result may use failure-aware labels for multi-op tools.
        /// </summary>
        public static string GetToolCompleteLabel(string toolName, JObject parameters, JObject result = null)
        {
            // Mirrors the cases of GetToolStartLabel in past tense. Only update_gh_nodes looks at
            // the result argument; every other case ignores it.
            switch (toolName)
            {
                case "update_gh_nodes":
                    // Backend wraps update_nodes/update_node result as {success, data: {total, succeeded, failed, ...}}.
                    // Also tolerate the unwrapped shape defensively (in case SSE path strips the envelope).
                    JObject updData = (result?["failed"] != null) ? result : (result?["data"] as JObject);
                    // The nullable casts turn a missing key into null rather than 0, so absent
                    // counts are told apart from a real zero.
                    int? updFailed = (int?)(updData?["failed"]);
                    int? updSucceeded = (int?)(updData?["succeeded"]);
                    int? updTotal = (int?)(updData?["total"]);
                    // Failed and total are both required; succeeded is optional. For example,
                    // total 5, failed 2 and succeeded 3 give "Updated 3 of 5 nodes · 2 failed".
                    if (updFailed.HasValue && updTotal.HasValue)
                    {
                        // No failures means a plain success label, whatever succeeded holds: total
                        // 1 gives "Node updated" and total 4 gives "Updated 4 nodes".
                        if (updFailed.Value == 0)
                        {
                            return updTotal.Value == 1 ? "Node updated" : $"Updated {updTotal.Value} nodes";
                        }
                        // A missing succeeded reads as 0 here, so the result is treated as a full
                        // failure even when failed is less than total.
                        if (updSucceeded.GetValueOrDefault() > 0)
                        {
                            return $"Updated {updSucceeded.Value} of {updTotal.Value} nodes · {updFailed.Value} failed";
                        }
                        // For example, total 3 and failed 3 give "Failed to update 3 nodes".
                        return updTotal.Value == 1 ? "Failed to update node" : $"Failed to update {updTotal.Value} nodes";
                    }
                    var updArray = (parameters?["nodes"] as Newtonsoft.Json.Linq.JArray);
                    // This defaults to 1, not 0, so a call with no nodes array still reads "Node
                    // updated".
                    int updReqCount = updArray?.Count ?? 1;
                    return updReqCount <= 1 ? "Node updated" : $"Updated {updReqCount} nodes";

                case "execute_rhino_script":
                    // Same key order and empty-value behaviour as the start label, so the two
                    // labels name the same script.
                    var scriptTitle = parameters?["script_name"]?.ToString()
                        ?? parameters?["scriptTitle"]?.ToString()
                        ?? parameters?["script_title"]?.ToString()
                        ?? parameters?["title"]?.ToString();
                    return !string.IsNullOrEmpty(scriptTitle) ? $"Crafted with {scriptTitle}.py" : "Crafted";

                case "ai_render_rhino_scene":
                    var renderDesc = parameters?["description"]?.ToString()
                        ?? parameters?["prompt"]?.ToString()
                        ?? parameters?["scene_description"]?.ToString();
                    return !string.IsNullOrEmpty(renderDesc) ? $"Rendered {renderDesc}" : "Rendered";

                // --- Rhino scene info tools ---
                case "get_rhino_scene_info":
                case "get_rhino_objects_info":
                case "capture_rhino_viewport":
                case "get_rhino_selected_objects":
                    return "Took a close look";

                case "memory_create":
                case "memory_append":
                case "memory_delete":
                case "memory_str_replace":
                    return "Updated my memory";

                case "memory_search":
                case "memory_view":
                case "memory_list":
                    // Returning null is deliberate: a caller must treat null as "show nothing"
                    // instead of printing it.
                    return null; // silent

                case "create_gh_doc":
                    return "Canvas created";

                case "create_gh_node":
                    var createNodeName = parameters?["node_name"]?.ToString();
                    return !string.IsNullOrEmpty(createNodeName) ? $"Placed {createNodeName}" : "Component placed";

                case "update_gh_node":
                    return "Node updated";

                case "delete_gh_node":
                    return "Node removed";

                case "create_gh_edge":
                    return "Connected";

                case "update_gh_edge":
                    return "Rewired";

                case "delete_gh_edge":
                    return "Disconnected";

                case "set_active_doc":
                    return "Canvas switched";

                case "get_gh_doc_info":
                    return "Read canvas";

                case "read_gh_opened_docs":
                    var readDocsList = parameters?["document_ids"] as Newtonsoft.Json.Linq.JArray;
                    int readDocsCount = readDocsList?.Count ?? 0;
                    // Same threshold as the start label, so a call that showed "Reading canvas..."
                    // finishes as "Read canvas".
                    return readDocsCount <= 1 ? "Read canvas" : $"Read {readDocsCount} documents";

                case "get_gh_component_cataloge":
                    return "Indexed components";

                case "inspect_gh_node":
                    return "Inspected node";

                case "set_gh_node_ports":
                    return "Ports configured";

                case "set_gh_script_code":
                    return "Script written";

                case "find_gh_component":
                    var findName = parameters?["name"]?.ToString();
                    return !string.IsNullOrEmpty(findName) ? $"Looked up {findName}" : "Component looked up";

                case "search_gh_components":
                    var searchQuery = parameters?["query"]?.ToString() ?? parameters?["library"]?.ToString();
                    return !string.IsNullOrEmpty(searchQuery) ? $"Searched {searchQuery}" : "Components searched";

                case "plan_gh_task":
                    return "Plan accepted";

                case "save_gh_doc":
                    return "Canvas saved";

                case "open_gh_doc":
                    var openPath = parameters?["file_path"]?.ToString();
                    // GetFileName trims the path the same way as the start label, so both labels
                    // show the same file name.
                    return !string.IsNullOrEmpty(openPath) ? $"Opened {System.IO.Path.GetFileName(openPath)}" : "Opened Grasshopper document";

                case "close_gh_doc":
                    return "Canvas closed";

                case "create_gh_nodes":
                case "batch_create_gh_nodes":
                    var nodesArray = parameters?["nodes"] as Newtonsoft.Json.Linq.JArray;
                    int nodeCount = nodesArray?.Count ?? 0;
                    // Counts come from the requested nodes, not from the result, so this reports
                    // what was asked for even if some placements failed.
                    return nodeCount > 0 ? $"Placed {nodeCount} components" : "Components placed";

                case "create_gh_edges":
                case "batch_create_gh_edges":
                    var edgesArray = parameters?["edges"] as Newtonsoft.Json.Linq.JArray;
                    int edgeCount = edgesArray?.Count ?? 0;
                    return edgeCount > 0 ? $"Wired {edgeCount} connections" : "Connections wired";

                case "delete_gh_nodes":
                    var delNodesArray = parameters?["nodes"] as Newtonsoft.Json.Linq.JArray;
                    int delNodeCount = delNodesArray?.Count ?? 0;
                    return delNodeCount > 0 ? $"Removed {delNodeCount} nodes" : "Nodes removed";

                case "delete_gh_edges":
                    var delEdgesArray = parameters?["edges"] as Newtonsoft.Json.Linq.JArray;
                    int delEdgeCount = delEdgesArray?.Count ?? 0;
                    return delEdgeCount > 0 ? $"Disconnected {delEdgeCount} edges" : "Edges disconnected";

                default:
                    // The generic fallback for unlisted tools, matching "Working..." in the start
                    // label.
                    return "Done";
            }
        }

        /// <summary>
        /// Whether a tool captures or inspects the Rhino viewport or scene info.
        /// </summary>
        public static bool IsViewportCaptureTool(string toolName)
        {
            // This is an ordinal, case-sensitive comparison, so a null name or a differently cased
            // name returns false.
            return toolName == "capture_rhino_viewport"
                || toolName == "get_rhino_scene_info"
                || toolName == "get_rhino_objects_info"
                || toolName == "get_rhino_selected_objects";
        }
    }
}
