/*
 * Updates several Grasshopper nodes in one tool call, and also serves the single-node
 * update_gh_node alias. Parameters are normalised into a `nodes` array. Every item then goes
 * through UpdateGhNode.ApplyUpdate inside a single RunOnGhUiThread call, which fills `applied` and
 * the two counters. After one synchronous solve, the reply takes the scalar update_gh_node shape
 * when the call carried a top-level `node`. Otherwise it takes the aggregate batch shape.
 */
using System;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using Rhino;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Batch-update Grasshopper nodes. Accepts a `nodes` array where each
    /// item has the same shape as update_gh_node (`node` + `data`). Per-item
    /// best-effort: a failing item is reported in `applied[i].status` and the
    /// remaining items still run. The document is solved once for the whole batch.
    /// </summary>
    [MelratiaAgentTool("update_gh_nodes",
        "Update multiple Grasshopper nodes in a single call. Pass a `nodes` array where each " +
        "item has `node` (string) and `data` (object — same fields as update_gh_node: slider " +
        "value/min/max, panel text, toggle value). Per-item best-effort: failures are reported " +
        "in `applied[i].status` and the batch continues. Returns `{status, applied, total, " +
        "succeeded, failed}`.",
        ModifiesDocument = true,
        TimeoutMs = 45000,
        Aliases = new[] { "update_gh_node" })]
    public class UpdateGhNodes : ITool
    {
        // Used only for ApplyUpdate, so single and batch updates share the same field rules and
        // rejections.
        private readonly UpdateGhNode _helper = new UpdateGhNode();

        public JObject Execute(JObject parameters)
        {
            Logger.Info("Updating Grasshopper nodes (batch)...");
            try
            {
                JArray nodesArr;
                // `nodes` takes precedence. A top-level `node` is only wrapped as a one-item batch
                // when no `nodes` array is present.
                if (parameters?["nodes"] is JArray arr)
                {
                    nodesArr = arr;
                }
                else if (parameters?["node"] != null)
                {
                    // Tolerant: a single {node, data} passed as update_gh_nodes is treated
                    // as a one-item batch.
                    nodesArr = new JArray(parameters);
                }
                else
                {
                    throw new ArgumentException("nodes array is required.");
                }

                // An empty array is rejected before the document is resolved, so nothing is
                // solved.
                if (nodesArr.Count == 0)
                {
                    throw new ArgumentException("nodes array must not be empty.");
                }

                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString(), true);
                var applied = new JArray();
                int succeeded = 0;
                int failed = 0;

                // `applied`, `succeeded` and `failed` are filled inside the delegate and read
                // after this call. Each index adds exactly one entry to `applied`, so `applied[i]`
                // matches `nodesArr[i]`.
                Utils.RunOnGhUiThread(() =>
                {
                    for (int i = 0; i < nodesArr.Count; i++)
                    {
                        // A non-object entry is recorded with its `index` instead of a `node` and
                        // counted as failed without throwing.
                        if (!(nodesArr[i] is JObject item))
                        {
                            applied.Add(new JObject
                            {
                                ["index"] = i,
                                ["status"] = "error",
                                ["message"] = $"nodes[{i}] is not an object.",
                            });
                            failed++;
                            continue;
                        }

                        // A missing `node` becomes "" so that the catch can still label the error
                        // entry. The empty check then sends it there.
                        string node = item["node"]?.ToString() ?? "";
                        try
                        {
                            if (string.IsNullOrEmpty(node))
                            {
                                throw new ArgumentException("node is required.");
                            }
                            JObject data = item["data"] as JObject ?? new JObject();
                            // Every item is resolved against the same `targetDoc`, regardless of
                            // any `document_id` inside the item.
                            IGH_DocumentObject obj = Utils.ResolveInstanceOrThrow(node, targetDoc);
                            _helper.ApplyUpdate(obj, data);
                            applied.Add(new JObject
                            {
                                ["node"] = node,
                                ["status"] = "success",
                                ["data"] = data,
                            });
                            succeeded++;
                        }
                        catch (Exception itemEx)
                        {
                            Logger.Warning($"update_gh_nodes item {i} ({node}) failed: {itemEx.Message}");
                            // Classified against the item rather than the whole request, then
                            // tagged with `node` so the caller can match the failure.
                            JObject err = ErrorClassifier.Classify(itemEx, "update_gh_node[batch]", item);
                            err["node"] = node;
                            applied.Add(err);
                            failed++;
                        }
                    }
                });

                // Runs once for the batch, even when every item failed.
                Utils.SolveSynchronously(targetDoc, 15000);

                // Single-node call routed through `node`: reply in the scalar shape of
                // update_gh_node instead of an applied[] array.
                if (nodesArr.Count == 1 && parameters?["node"] != null)
                {
                    // With exactly one item, `applied[0]` is either the success entry or that
                    // item's error object.
                    var item0 = applied[0] as JObject;
                    if (succeeded == 1)
                    {
                        return new JObject
                        {
                            ["status"] = "success",
                            ["message"] = "Node updated.",
                            ["data"] = item0?["data"],
                            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        };
                    }
                    // On failure the item's own classified error is returned as-is, matching the
                    // single-node error shape.
                    return item0 ?? ErrorClassifier.Classify(new Exception("update failed"), "update_gh_node", parameters);
                }

                // Status is "success" if at least one item succeeded: with 3 items, 1 success and
                // 2 failures give status "success", succeeded 1, failed 2. Only all-failed gives
                // "error", and total always equals succeeded plus failed.
                return new JObject
                {
                    ["status"] = succeeded > 0 ? "success" : "error",
                    ["applied"] = applied,
                    ["total"] = nodesArr.Count,
                    ["succeeded"] = succeeded,
                    ["failed"] = failed,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                // Reached for request-level problems, such as a missing or empty `nodes` array or
                // a failure to resolve the document, not for individual item failures.
                Logger.Error($"update_gh_nodes failed: {ex}");
                return ErrorClassifier.Classify(ex, "update_gh_nodes", parameters);
            }
        }
    }
}
