/*
 * Applies a `data` object to one Grasshopper document object named by `node`, re-solves its
 * document and returns a status object that echoes `data`. Execute resolves the target document
 * and the object, runs ApplyUpdate through Utils.RunOnGhUiThread, and only after that calls
 * Utils.SolveSynchronously, so the solve sees the new values. ApplyUpdate reports problems by
 * throwing, which lets the batch tool reuse it per item. Execute turns every exception into an
 * ErrorClassifier result.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using Rhino;

namespace CyreTra.Core.Functions
{
    public class UpdateGhNode : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Updating Grasshopper node...");
            try
            {
                // A missing `node` throws here and reaches the catch, so the caller gets a
                // classified error object rather than an exception.
                string node = parameters["node"]?.ToString() ?? throw new Exception("node is required.");
                // A missing or non-object `data` becomes an empty object.
                JObject data = parameters["data"] as JObject ?? new JObject();
                var doc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString(), true);
                IGH_DocumentObject obj = Utils.ResolveInstanceOrThrow(node, doc);

                Utils.RunOnGhUiThread(() => ApplyUpdate(obj, data));
                Utils.SolveSynchronously(doc, 15000);

                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = $"Node '{obj.Name}' updated.",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["data"] = data,
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"update_gh_node failed: {ex}");
                return ErrorClassifier.Classify(ex, "update_gh_node", parameters);
            }
        }

        /// <summary>
        /// The checks run in a set order: `code` is rejected first, then params with reference ids
        /// return early, then Buttons are rejected, and only then does the generic handler run.
        /// `data` is changed in place, so anything written into it is returned to the caller as
        /// `data`.
        /// </summary>
        internal void ApplyUpdate(IGH_DocumentObject obj, JObject data)
        {
            // Script source is only set through set_gh_script_code.
            if (data?["code"] != null)
            {
                throw new Exception(
                    "Script source cannot be set via update_gh_node. Use set_gh_script_code " +
                    "(it probes IScriptComponent.Text for Rhino 8 native components and .Code " +
                    "for legacy ones).");
            }
            if (obj is IGH_Param param)
            {
                // Param input: wire rhino_reference_object_ids as live Rhino references.
                JArray ids = data["rhino_reference_object_ids"] as JArray;
                // An absent or empty id array falls through, so the param still goes to the
                // generic field handler below.
                if (ids != null && ids.Count > 0)
                {
                    // References are resolved against RhinoDoc.ActiveDoc, whichever Grasshopper
                    // document was resolved. The count is stored back into `data`, and the early
                    // return skips every other field.
                    data["persistent_data_count"] = Utils.ApplyRhinoReferenceObjectIds(param, ids, RhinoDoc.ActiveDoc);
                    return;
                }
            }
            if (obj is Grasshopper.Kernel.Special.GH_ButtonObject)
            {
                throw new Exception(
                    $"Node '{obj.NickName}' is a Button (momentary), whose value cannot be set via " +
                    $"update_gh_nodes. Use trigger_gh_button to fire a deterministic press-then-release " +
                    $"pulse; for a latching on/off use a Boolean Toggle.");
            }
            // ApplyData returns the names of the fields it could not apply. Any name left over
            // fails the whole update.
            List<string> unappliedFields = GhNodeFactory.ApplyData(obj, data);
            if (unappliedFields.Count > 0)
            {
                throw new Exception(
                    $"Node type '{obj.GetType().Name}' has no native handler for data " +
                    $"field(s): {string.Join(", ", unappliedFields)}. Supported fields: slider " +
                    $"(min/max/value/name/nickname), panel (text), toggle (value). For a Button use " +
                    $"trigger_gh_button; for script source use set_gh_script_code; for ports use " +
                    $"set_gh_node_ports.");
            }
        }
    }
}
