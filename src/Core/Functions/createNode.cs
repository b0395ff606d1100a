/*
 * Places one Grasshopper node in a resolved document from a JSON spec and returns its id, names,
 * type and data. Execute resolves the document and runs CreateNodeFromSpec through
 * Utils.RunOnGhUiThread. CreateNodeFromSpec reads the coordinates and data and delegates placement
 * to GhNodeFactory.PlaceNode. For param nodes that come with Rhino reference ids, it also attaches
 * those references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Component = Grasshopper.Kernel.GH_Component;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("create_gh_node",
        "Create a new Grasshopper node(component) on current active canvas based on its type",
        ModifiesDocument = true,
        TimeoutMs = 45_000)]
    public class createNode : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Creating new Grasshopper node...");

            try
            {
                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString());

                var result = Utils.RunOnGhUiThread(() => CreateNodeFromSpec(parameters, targetDoc));

                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = $"Node/Component created successfully on {targetDoc.DisplayName}.",
                    ["node"] = result
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"create_gh_node failed: {ex}");
                return ErrorClassifier.Classify(ex, "create_gh_node", parameters);
            }
        }

        /// <summary>
        /// Build a single Grasshopper node from a spec JSON object. Caller is
        /// responsible for running on the GH UI thread.
        /// Spec shape: { node_name, node_type, placement_code?, x?, y?, data? }.
        /// </summary>
        internal static JObject CreateNodeFromSpec(JObject spec, GH_Document doc)
        {
            string nodeName = spec?["node_name"]?.ToString() ?? "";
            string nodeType = spec?["node_type"]?.ToString() ?? "";
            string placementCode = spec?["placement_code"]?.ToString() ?? "";
            // A missing x or y defaults to 0, so a spec with only node_name and node_type places
            // the node at (0, 0).
            float x = (float?)spec?["x"] ?? 0f;
            float y = (float?)spec?["y"] ?? 0f;
            // A data value that is not a JSON object is replaced by an empty one.
            var data = spec?["data"] as JObject ?? new JObject();

            // rhino_reference_object_ids is only valid for param nodes; reject it early
            // for any other node type.
            var refIdsArr = data?["rhino_reference_object_ids"] as JArray ?? new JArray();
            if (refIdsArr.Count > 0 && nodeType != "param")
            {
                throw new Exception("rhino_reference_object_ids is only valid for param nodes.");
            }

            var obj = GhNodeFactory.PlaceNode(nodeName, nodeType, x, y, data, placementCode, doc);

            // References are applied only when PlaceNode returns an IGH_Param; any other placed
            // object skips this step.
            if (obj is IGH_Param paramNode && refIdsArr.Count > 0)
            {
                // The count from ApplyRhinoReferenceObjectIds is written into data, so it appears
                // in the returned node's Data. The references come from the active Rhino document.
                data["persistent_data_count"] = Utils.ApplyRhinoReferenceObjectIds(
                    paramNode, refIdsArr, Rhino.RhinoDoc.ActiveDoc);
            }

            // A null placed object gives an empty Uid, Name and NickName rather than an exception.
            var result = new GhNode
            {
                Uid = obj?.InstanceGuid.ToString() ?? "",
                Name = obj?.Name ?? "",
                NickName = obj?.NickName ?? "",
                NodeType = nodeType,
                Data = data.ToObject<Dictionary<string, object>>(),
            };
            return JObject.FromObject(result);
        }
    }
}
