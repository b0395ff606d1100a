/*
 * Deletes a list of Grasshopper nodes from one document and reports how each item went. Execute
 * checks the nodes array and resolves the target document from the optional document_id. It then
 * removes each reference inside Utils.RunOnGhUiThread, with a separate try per item, so a failure
 * is recorded and the loop moves on. After the loop it calls Utils.SolveSynchronously once for the
 * whole batch and returns a summary with counts. Errors outside the per-item loop, such as a
 * missing or empty array, become a single classified error from ErrorClassifier.
 */
using System;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Batch delete GH nodes. Per-item best-effort: each item's outcome is reported in
    /// `applied[i].status`; one bad node never aborts the others.
    /// </summary>
    [MelratiaAgentTool("delete_gh_nodes", "Delete multiple Grasshopper nodes in a single call. Pass a `nodes` array of node references (unique name, or InstanceGuid). Per-item best-effort: failures are reported in `applied[i].status` and the batch continues. Returns `{status, applied, total, succeeded, failed}`.", ModifiesDocument = true, TimeoutMs = 45000)]
    public class DeleteGhNodes : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Deleting Grasshopper nodes (batch)...");
            try
            {
                // A missing nodes key, or a value that is not a JSON array, throws here and the
                // outer catch turns it into a classified error response.
                JArray nodeUidsArr = parameters?["nodes"] as JArray
                    ?? throw new ArgumentException("nodes array is required.");
                if (nodeUidsArr.Count == 0) throw new ArgumentException("nodes array must not be empty.");

                GH_Document targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString());

                JArray applied = new JArray();
                int succeeded = 0;
                int failed = 0;

                Utils.RunOnGhUiThread(() =>
                {
                    for (int i = 0; i < nodeUidsArr.Count; i++)
                    {
                        // A null array element becomes an empty string, which is still passed to
                        // resolution and ends up as a failed item rather than being skipped.
                        string uid = nodeUidsArr[i]?.ToString() ?? "";
                        try
                        {
                            var instance = Utils.ResolveInstanceOrThrow(uid, targetDoc);
                            targetDoc.RemoveObject(instance, updateOthers: false);
                            applied.Add(new JObject { ["node"] = uid, ["status"] = "success" });
                            succeeded++;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"delete_gh_nodes item {i} ({uid}) failed: {ex.Message}");
                            // Classify does not copy its parameters into the result, so the node
                            // reference is set on the error object explicitly to let callers match
                            // it to the input item.
                            JObject err = ErrorClassifier.Classify(ex, "delete_gh_node[batch]", new JObject { ["node"] = uid });
                            err["node"] = uid;
                            applied.Add(err);
                            failed++;
                        }
                    }
                });

                // The document is solved once after all removals rather than after each one.
                Utils.SolveSynchronously(targetDoc);

                // Status is success when at least one item was deleted; for example 3 nodes with 1
                // deleted and 2 failed gives success, succeeded 1, failed 2, and only an
                // all-failed batch reports error.
                return new JObject
                {
                    ["status"] = succeeded > 0 ? "success" : "error",
                    ["applied"] = applied,
                    ["total"] = nodeUidsArr.Count,
                    ["succeeded"] = succeeded,
                    ["failed"] = failed,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"delete_gh_nodes failed: {ex}");
                return ErrorClassifier.Classify(ex, "delete_gh_nodes", parameters);
            }
        }
    }
}
