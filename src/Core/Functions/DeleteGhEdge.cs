/*
 * Removes the link from one node's output port to another node's input port, if that link exists,
 * and then solves the document. The ports are found with Utils.GetPort. The removal runs through
 * Utils.RunOnGhUiThread, and Utils.SolveSynchronously follows it.
 */
using System;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("delete_gh_edge",
        "Remove a connection between two Grasshopper nodes",
        ModifiesDocument = true,
        TimeoutMs = 45_000)]
    public class DeleteGhEdge : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Deleting Grasshopper edge...");

            try
            {
                // parameters is indexed here without a null check. A null request therefore throws
                // at this line and is reported through the catch block with a null parameters
                // argument.
                string fromNodeId = parameters["from_node"]?.ToString() ?? "";
                string toNodeId = parameters["to_node"]?.ToString() ?? "";
                var fromPortObj = parameters["from_port"]?.ToObject<GhPortRef>()
                                  ?? throw new Exception("from_port is required.");
                var toPortObj = parameters["to_port"]?.ToObject<GhPortRef>()
                                ?? throw new Exception("to_port is required.");

                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString());
                // Only the parameters are kept; the port-reference half of each tuple is discarded
                // because no edge object is built.
                var (_, sourceParam) = Utils.GetPort(fromNodeId, fromPortObj.PortName, false, targetDoc);
                var (_, targetParam) = Utils.GetPort(toNodeId, toPortObj.PortName, true, targetDoc);

                // Both lookups finish before either result is checked, and an unknown output port
                // is reported ahead of an unknown input port.
                if (sourceParam == null)
                    throw new Exception($"Output port '{fromPortObj.PortName}' not found on source node.");
                if (targetParam == null)
                    throw new Exception($"Input port '{toPortObj.PortName}' not found on target node.");

                // An absent link is reported as success with no_op set to true, and the document
                // is not solved.
                if (!targetParam.Sources.Contains(sourceParam))
                {
                    return new JObject
                    {
                        ["status"] = "success",
                        ["no_op"] = true,
                        ["message"] = $"No existing connection between '{fromPortObj.PortName}' " +
                                      $"and '{toPortObj.PortName}'."
                    };
                }

                Utils.RunOnGhUiThread(() =>
                {
                    targetParam.RemoveSource(sourceParam);
                });
                // Runs only when a link was actually removed, after the delegate has returned.
                Utils.SolveSynchronously(targetDoc);

                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = $"Disconnected '{fromPortObj.PortName}' → '{toPortObj.PortName}'.",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"delete_gh_edge failed: {ex}");
                return ErrorClassifier.Classify(ex, "delete_gh_edge", parameters);
            }
        }
    }
}
