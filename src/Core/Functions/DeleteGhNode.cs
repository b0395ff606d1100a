/*
 * Deletes one node, found by its id in the resolved document, and then solves the document
 * synchronously.
 */
using System;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("delete_gh_node",
        "Delete a Grasshopper node from the canvas by its UID",
        ModifiesDocument = true,
        TimeoutMs = 45_000)]
    public class DeleteGhNode : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Deleting Grasshopper node...");

            try
            {
                string nodeId = parameters["node"]?.ToString() ?? "";
                var doc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString());
                // The instance is looked up before the delegate runs, and the removal acts on that
                // object rather than on the id.
                var instance = Utils.ResolveInstanceOrThrow(nodeId, doc);

                Utils.RunOnGhUiThread(() =>
                {
                    return doc.RemoveObject(instance, false);
                });
                // Solving happens after the delegate returns, once the node is out of the
                // document.
                Utils.SolveSynchronously(doc);

                // The name in the message is read from the removed object, which is still held in
                // instance.
                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = $"Node '{instance.Name}' ({nodeId}) deleted.",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"delete_gh_node failed: {ex}");
                return ErrorClassifier.Classify(ex, "delete_gh_node", parameters);
            }
        }
    }
}
