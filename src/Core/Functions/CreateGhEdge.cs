/*
 * Connects an output port of one node to an input port of another in a resolved Grasshopper
 * document. Execute resolves the document, runs CreateEdgeFromSpec through Utils.RunOnGhUiThread
 * and copies the message and edge into its reply. CreateEdgeFromSpec looks up both ports with
 * Utils.GetPort, builds a GhEdge and hands it to Utils.ConnectTo.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("create_gh_edge",
        "Create a connection between two Grasshopper nodes on the canvas",
        ModifiesDocument = true,
        TimeoutMs = 45_000)]
    public class CreateGhEdge : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Creating Grasshopper edge...");

            try
            {
                var doc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString());

                var result = Utils.RunOnGhUiThread(() => CreateEdgeFromSpec(parameters, doc));

                // Only message and edge are taken from the helper's result; the status and
                // timestamp are added here.
                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = result["message"],
                    ["edge"] = result["edge"],
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"create_gh_edge failed: {ex}");
                return ErrorClassifier.Classify(ex, "create_gh_edge", parameters);
            }
        }

        /// <summary>
        /// Connects one edge described by the spec: from_node, from_port, to_node, to_port.
        /// </summary>
        internal static JObject CreateEdgeFromSpec(JObject spec, GH_Document doc)
        {
            // Missing node ids become empty strings and are left for Utils.GetPort to resolve or
            // reject. A missing port object throws at once.
            string fromNode = spec?["from_node"]?.ToString() ?? "";
            string toNode = spec?["to_node"]?.ToString() ?? "";
            var fromPortObj = spec?["from_port"]?.ToObject<GhPortRef>()
                              ?? throw new Exception("from_port is required.");
            var toPortObj = spec?["to_port"]?.ToObject<GhPortRef>()
                            ?? throw new Exception("to_port is required.");

            // The flag is false for the source lookup and true for the target lookup, matching the
            // output-port and input-port error messages below.
            var (fromPortRef, sourceParam) = Utils.GetPort(fromNode, fromPortObj.PortName, false, doc);
            var (toPortRef, targetParam) = Utils.GetPort(toNode, toPortObj.PortName, true, doc);

            if (sourceParam == null)
                throw new Exception($"Output port '{fromPortObj.PortName}' not found on source node.");
            if (targetParam == null)
                throw new Exception($"Input port '{toPortObj.PortName}' not found on target node.");

            // The caller's modifiers are copied onto the resolved target port reference. The edge
            // passed to ConnectTo and returned in the reply therefore carries them.
            toPortRef.Modifiers = toPortObj.Modifiers;
            var edge = new GhEdge { FromNode = fromNode, From = fromPortRef, ToNode = toNode, To = toPortRef };

            Utils.ConnectTo(sourceParam, targetParam, edge, doc);
            return new JObject
            {
                ["message"] = $"Connected '{fromPortRef.PortName}' → '{toPortRef.PortName}' successfully.",
                ["edge"] = JObject.FromObject(edge),
            };
        }
    }
}
