using System;
using System.Collections.Concurrent;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using Rhino;
using Rhino.Geometry;

namespace CyreTra.Core.Functions;

/// <summary>
/// batch_create_gh_nodes. Wraps the existing create_gh_node handler
/// in a loop so an LLM can place N components in a single round-trip
/// instead of N.
///
/// PARAMETERS
///   nodes       array   each item is the same shape as create_gh_node
///                       parameters (node_name, node_type, placement_code,
///                       x, y, data). Required.
///   document_id string  optional target canvas (defaults to active doc).
///
/// RETURNS
///   {
///     status    : success | partial | error
///     applied   : [ { index, status, ... } ]
///     total     : int
///     succeeded : int
///     failed    : int
///     message   : string
///     timestamp : iso
///   }
///
/// Best-effort, NOT atomic. If item 5 of 10 fails the other 9 still commit;
/// callers see per-item status in `applied`.
/// </summary>
[MelratiaAgentTool(
    "create_gh_nodes",
    "Create multiple Grasshopper nodes in a single call. Pass a `nodes` array where each item is the same shape as create_gh_node (node_name, node_type, placement_code, x, y, data). Per-item best-effort: failures are reported in `applied[i].status` and the batch continues. Returns `{status, applied, total, succeeded, failed}` where status is success (all created), error (all failed), or partial (some created, some failed).",
    ModifiesDocument = true,
    TimeoutMs = 45000,
    Aliases = new[] { "batch_create_gh_nodes" })]
public class BatchCreateGhNodes : ITool
{
    public JObject Execute(JObject parameters)
    {
        Logger.Info("Creating Grasshopper nodes (batch)...");
        try
        {
            var nodesArr = parameters?["nodes"] as JArray
                           ?? throw new ArgumentException("nodes array is required.");
            // Rejecting an empty array here means the batch status is never worked out from zero
            // items.
            if (nodesArr.Count == 0)
                throw new ArgumentException("nodes array must not be empty.");

            // The target canvas is resolved once, before the loop, so every item lands on the same
            // document. If this throws, the outer catch returns one classified error with no
            // applied list.
            var targetDoc = Utils.ResolveTargetDocument(
                parameters?["document_id"]?.ToString(), true);

            var applied   = new JArray();
            int succeeded = 0;
            int failed    = 0;

            // The counters and applied list are read after this call, so the loop must have
            // finished by the time it returns. All items run in this one call rather than one call
            // per item.
            Utils.RunOnGhUiThread(() =>
            {
                for (int i = 0; i < nodesArr.Count; i++)
                {
                    // Items that are not objects (null, numbers, strings) count as failed without
                    // calling the handler. Every pass adds exactly one entry, so applied[i]
                    // matches nodes[i] and succeeded + failed always equals total.
                    if (nodesArr[i] is not JObject spec)
                    {
                        applied.Add(new JObject
                        {
                            ["index"]   = i,
                            ["status"]  = "error",
                            ["message"] = $"nodes[{i}] is not an object.",
                        });
                        failed++;
                        continue;
                    }

                    try
                    {
                        // Reuse the existing single-node handler; wrap per item
                        // rather than per batch so a single bad param does not
                        // abort the rest.
                        var result = createNode.CreateNodeFromSpec(spec, targetDoc);
                        applied.Add(new JObject
                        {
                            ["index"]   = i,
                            ["status"]  = "success",
                            ["node"]    = result,
                        });
                        succeeded++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"batch_create_gh_nodes item {i} failed: {ex.Message}");
                        // The classifier gets the failing item's spec as context. The index is
                        // added afterwards so callers can match the entry back to its item.
                        var errJson = ErrorClassifier.Classify(
                            ex, "create_gh_node[batch]", spec);
                        errJson["index"] = i;
                        applied.Add(errJson);
                        failed++;
                    }
                }
            });

            // For example, 3 and 0 give success, 0 and 2 give error, and 2 and 1 give partial.
            var overall = BatchStatus(succeeded, failed);

            return new JObject
            {
                ["status"]    = overall,
                ["applied"]   = applied,
                ["total"]     = nodesArr.Count,
                ["succeeded"] = succeeded,
                ["failed"]    = failed,
                ["message"]   = $"Batch created {succeeded}/{nodesArr.Count} nodes on {targetDoc.DisplayName}.",
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            };
        }
        catch (Exception ex)
        {
            // This is reached only by setup failures or a failure of the UI-thread call itself.
            // Per-item exceptions are caught inside the loop.
            Logger.Error($"create_gh_nodes failed: {ex}");
            return ErrorClassifier.Classify(ex, "create_gh_nodes", parameters);
        }
    }

    /// <summary>
    /// success: zero failures, regardless of successes. error: zero successes
    /// with at least one failure. partial: some successes mixed with failures.
    /// </summary>
    internal static string BatchStatus(int succeeded, int failed)
    {
        // Failures are checked first, so 0 and 0 would give success. Execute never passes that,
        // because it rejects an empty array.
        if (failed   == 0) return "success";
        if (succeeded== 0) return "error";
        return "partial";
    }
}

/// <summary>
/// batch_create_gh_edges. Counterpart of BatchCreateGhNodes for edges:
/// per-item best-effort, no atomicity.
///
/// PARAMETERS
///   edges       array   each item is the same shape as create_gh_edge
///                       parameters (from_node, from_port, to_node, to_port).
///                       Required.
///   document_id string  optional target canvas.
/// </summary>
[MelratiaAgentTool(
    "create_gh_edges",
    "Wire multiple Grasshopper edges in a single call. Pass an `edges` array where each item is the same shape as create_gh_edge (from_node, from_port, to_node, to_port). Per-item best-effort: failures are reported in `applied[i].status` and the batch continues. Returns `{status, applied, total, succeeded, failed}`.",
    ModifiesDocument = true,
    TimeoutMs = 45000,
    Aliases = new[] { "batch_create_gh_edges" })]
public class BatchCreateGhEdges : ITool
{
    public JObject Execute(JObject parameters)
    {
        Logger.Info("Wiring Grasshopper edges (batch)...");
        try
        {
            var edgesArr = parameters?["edges"] as JArray
                           ?? throw new ArgumentException("edges array is required.");
            if (edgesArr.Count == 0)
                throw new ArgumentException("edges array must not be empty.");

            var targetDoc = Utils.ResolveTargetDocument(
                parameters?["document_id"]?.ToString(), true);

            var applied   = new JArray();
            int succeeded = 0;
            int failed    = 0;

            Utils.RunOnGhUiThread(() =>
            {
                // Every pass adds exactly one entry, so applied[i] matches edges[i].
                for (int i = 0; i < edgesArr.Count; i++)
                {
                    // Items that are not objects count as failed without calling
                    // CreateEdgeFromSpec.
                    if (edgesArr[i] is not JObject spec)
                    {
                        applied.Add(new JObject
                        {
                            ["index"]   = i,
                            ["status"]  = "error",
                            ["message"] = $"edges[{i}] is not an object.",
                        });
                        failed++;
                        continue;
                    }

                    try
                    {
                        var edgeResult = CreateGhEdge.CreateEdgeFromSpec(spec, targetDoc);
                        // Only message and edge are copied from the single-edge result. The index
                        // and status are added so the entry has the same shape as the node batch
                        // entries.
                        applied.Add(new JObject
                        {
                            ["index"]   = i,
                            ["status"]  = "success",
                            ["message"] = edgeResult["message"],
                            ["edge"]    = edgeResult["edge"],
                        });
                        succeeded++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"batch_create_gh_edges item {i} failed: {ex.Message}");
                        // The classifier gets the failing edge spec as context, and the index is
                        // added so the entry matches its item.
                        var errJson = ErrorClassifier.Classify(
                            ex, "create_gh_edge[batch]", spec);
                        errJson["index"] = i;
                        applied.Add(errJson);
                        failed++;
                    }
                }
            });

            return new JObject
            {
                ["status"]    = BatchCreateGhNodes.BatchStatus(succeeded, failed),
                ["applied"]   = applied,
                ["total"]     = edgesArr.Count,
                ["succeeded"] = succeeded,
                ["failed"]    = failed,
                ["message"]   = $"Batch wired {succeeded}/{edgesArr.Count} edges on {targetDoc.DisplayName}.",
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            };
        }
        catch (Exception ex)
        {
            // This is reached only by setup failures or a failure of the UI-thread call. Per-edge
            // exceptions are caught inside the loop.
            Logger.Error($"create_gh_edges failed: {ex}");
            return ErrorClassifier.Classify(ex, "create_gh_edges", parameters);
        }
    }
}
