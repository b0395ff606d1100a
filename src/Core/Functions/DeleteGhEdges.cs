/*
 * Removes a batch of node links in one document, handling each item on its own and reporting a
 * result for each. Request-level checks and document resolution come first. Every item is then
 * processed inside a single Utils.RunOnGhUiThread delegate, and the document is solved once after
 * the loop. Item errors are recorded in applied instead of stopping the batch.
 */
using System;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("delete_gh_edges",
        "Remove multiple Grasshopper edges in a single call. Pass an `edges` array where each item is the same shape as delete_gh_edge (from_node, from_port, to_node, to_port). Per-item best-effort: failures are reported in `applied[i].status` and the batch continues. Returns `{status, applied, total, succeeded, failed}`.",
        ModifiesDocument = true,
        TimeoutMs = 45_000)]
    public class DeleteGhEdges : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Deleting Grasshopper edges (batch)...");

            try
            {
                // A missing edges value, a non-array value or an empty array throws here, before
                // any document is resolved. The whole call then fails instead of returning
                // per-item results.
                var edgesArr = parameters?["edges"] as JArray
                               ?? throw new ArgumentException("edges array is required.");
                if (edgesArr.Count == 0)
                {
                    throw new ArgumentException("edges array must not be empty.");
                }

                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString());

                var applied = new JArray();
                // The counters and the applied array are updated inside the delegate and read
                // after it returns.
                int succeeded = 0, failed = 0;

                Utils.RunOnGhUiThread(() =>
                {
                    for (int i = 0; i < edgesArr.Count; i++)
                    {
                        // A non-object item, such as a bare number, gets an error entry with its
                        // index and counts as failed without touching the document.
                        if (!(edgesArr[i] is JObject spec))
                        {
                            applied.Add(new JObject
                            {
                                ["index"] = i,
                                ["status"] = "error",
                                ["message"] = $"edges[{i}] is not an object."
                            });
                            failed++;
                            continue;
                        }

                        try
                        {
                            string fromNode = spec["from_node"]?.ToString() ?? "";
                            string toNode = spec["to_node"]?.ToString() ?? "";
                            var fromPortObj = spec["from_port"]?.ToObject<GhPortRef>()
                                              ?? throw new Exception("from_port is required.");
                            var toPortObj = spec["to_port"]?.ToObject<GhPortRef>()
                                            ?? throw new Exception("to_port is required.");

                            var (_, sourceParam) = Utils.GetPort(fromNode, fromPortObj.PortName, false, targetDoc);
                            var (_, targetParam) = Utils.GetPort(toNode, toPortObj.PortName, true, targetDoc);

                            if (sourceParam == null)
                                throw new Exception($"Output port '{fromPortObj.PortName}' not found on source node.");
                            if (targetParam == null)
                                throw new Exception($"Input port '{toPortObj.PortName}' not found on target node.");

                            // Unlike delete_gh_edge, an item whose link is already absent still
                            // counts as success, with no no_op marker.
                            if (targetParam.Sources.Contains(sourceParam))
                            {
                                targetParam.RemoveSource(sourceParam);
                            }

                            applied.Add(new JObject
                            {
                                ["index"] = i,
                                ["status"] = "success",
                            });
                            succeeded++;
                        }
                        catch (Exception itemEx)
                        {
                            Logger.Warning($"delete_gh_edges item {i} failed: {itemEx.Message}");
                            // The classified error is tagged with the item's index, so each entry
                            // in applied can be matched to its request item.
                            var itemErr = ErrorClassifier.Classify(itemEx, "delete_gh_edge[batch]", spec);
                            itemErr["index"] = i;
                            applied.Add(itemErr);
                            failed++;
                        }
                    }
                });

                // Runs once per batch, even when every item failed.
                Utils.SolveSynchronously(targetDoc);

                // status is "success" when at least one item succeeded. For example, 3 items with
                // 1 success and 2 failures return status "success", total 3, succeeded 1 and
                // failed 2.
                return new JObject
                {
                    ["status"] = succeeded > 0 ? "success" : "error",
                    ["applied"] = applied,
                    ["total"] = edgesArr.Count,
                    ["succeeded"] = succeeded,
                    ["failed"] = failed,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                // Failures outside the per-item try, such as validation, document resolution or
                // the final solve, land here, and any per-item results are dropped.
                Logger.Error($"delete_gh_edges failed: {ex}");
                return ErrorClassifier.Classify(ex, "delete_gh_edges", parameters);
            }
        }
    }
}
