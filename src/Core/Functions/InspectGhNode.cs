using Grasshopper;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Return a Grasshopper node's configurable ports so the agent knows how to
    /// wire it before create_gh_edge. Keys off an explicit node UID and does not
    /// touch the user's canvas selection.
    /// </summary>
    [MelratiaAgentTool(
        "inspect_gh_node",
        "Inspect a Grasshopper node by UID. Returns current input/output " +
        "ports (name, nickname, index, type, modifiers, connection count), " +
        "runtime state, and whether the node supports variable parameters or " +
        "has persistent data from Rhino Reference Objects. For script-component " +
        "inputs it also reports the current type_hint and available_type_hints " +
        "(pass one to set_gh_node_ports to coerce a System.Guid input into " +
        "geometry). Call BEFORE create_gh_edge or set_gh_node_ports to avoid " +
        "index/name errors.",
        TimeoutMs = 20000)]
    public class InspectGhNode : ITool
    {
        // Script-component interface, matched by its full type name.
        private const string IScriptComponentFullName = "RhinoCodePlatform.GH.IScriptComponent";

        public JObject Execute(JObject parameters)
        {
            try
            {
                // Both parameters are read outside the UI-thread lambda, so a missing node fails
                // here and goes through the same error classification as any other failure.
                string nodeRef = parameters?["node"]?.ToString()
                    ?? throw new ArgumentException("node is required.");
                string? documentId = parameters?["document_id"]?.ToString();

                // Document and object lookup run on the Grasshopper UI thread together with the
                // response build, so the node cannot change between being resolved and being read.
                return Utils.RunOnGhUiThread(() =>
                {
                    var doc = Utils.ResolveTargetDocument(documentId, true);
                    var obj = Utils.ResolveInstanceOrThrow(nodeRef, doc);
                    return BuildResponse(obj);
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"inspect_gh_node failed: {ex}");
                // Every failure, including a missing node or an unresolvable document, comes back
                // as a classified JSON error instead of an exception reaching the caller.
                return ErrorClassifier.Classify(ex, "inspect_gh_node", parameters);
            }
        }

        private JObject BuildResponse(Grasshopper.Kernel.IGH_DocumentObject obj)
        {
            var inputs = new JArray();
            var outputs = new JArray();
            // The script check is made once per node and passed to every port, so each input is
            // tested the same way.
            bool isScript = Utils.IsScriptComponent(obj);

            // Components list inputs then outputs, with each index being the position the agent
            // later uses for wiring.
            if (obj is Grasshopper.Kernel.IGH_Component comp)
            {
                for (int i = 0; i < comp.Params.Input.Count; i++)
                    inputs.Add(PortToJson(comp.Params.Input[i], i, isInput: true, isScript));
                for (int i = 0; i < comp.Params.Output.Count; i++)
                    outputs.Add(PortToJson(comp.Params.Output[i], i, isInput: false, isScript));
            }
            else if (obj is Grasshopper.Kernel.IGH_Param param)
            {
                // A standalone param has no Params collection, but it is a single
                // output port.
                outputs.Add(PortToJson(param, 0, isInput: false, isScript));
            }

            // Objects that are not active objects report Blank with no messages, so the fields are
            // always present.
            var runState = (obj as Grasshopper.Kernel.IGH_ActiveObject)?.RuntimeMessageLevel
                ?? Grasshopper.Kernel.GH_RuntimeMessageLevel.Blank;
            // Only messages at the node's current highest level are listed; lower-level messages
            // are not included.
            var runMessages = (obj as Grasshopper.Kernel.IGH_ActiveObject)?.RuntimeMessages(runState)
                ?? new List<string>();
            var runMessagesJson = new JArray();
            foreach (var msg in runMessages)
                runMessagesJson.Add(msg);

            // Report the Hidden (preview off) flag when the object exposes one.
            bool hidden = false;
            // Hidden is looked up by reflection because not every document object exposes it; when
            // it is absent the node reports not hidden.
            var hiddenProp = obj.GetType().GetProperty("Hidden");
            if (hiddenProp != null)
            {
                // A null from the getter is treated as false; a non-bool property named Hidden
                // would throw here and end as an error response.
                hidden = (bool)(hiddenProp.GetValue(obj) ?? false);
            }

            // Variable-parameter components report whether the user can add/remove
            // ports, so an agent can decide which node to wire to before calling
            // set_gh_node_ports.

            bool isVarParams = obj is Grasshopper.Kernel.IGH_VariableParameterComponent;

            // Objects that store data in the document expose `PersistentData`;
            // surfacing its count lets an agent see whether the node already has
            // its data populated.
            int persistentDataCount = 0;
            // PersistentData is likewise found by reflection; the dynamic call below assumes it
            // has a DataCount that can be cast to int.
            var pdProp = obj.GetType().GetProperty("PersistentData");
            if (pdProp != null)
            {
                persistentDataCount = (int)((dynamic)obj).PersistentData.DataCount;
            }

            var response = new JObject
            {
                ["status"] = "success",
                ["uid"] = obj.InstanceGuid.ToString(),
                ["name"] = obj.Name ?? "",
                ["nickname"] = obj.NickName ?? "",
                ["component_guid"] = obj.ComponentGuid.ToString(),
                ["node_type"] = obj.GetType().Name,
                ["is_variable_param_component"] = isVarParams,
                ["persistent_data_count"] = persistentDataCount,
                ["inputs"] = inputs,
                ["outputs"] = outputs,
                ["runtime_state"] = runState.ToString(),
                ["runtime_messages"] = runMessagesJson,
                ["hidden"] = hidden,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            // Only surface `code` for script components, so the agent can read back
            // the current source.
            string? codeText = TryReadScriptCode(obj);
            // The code key is left out, not set to null, when no source can be read.
            if (codeText != null)
                response["code"] = codeText;

            return response;
        }

        /// <summary>
        /// Read the source of a script component. Components implementing the
        /// script-component interface are read through its <c>Text</c> property;
        /// otherwise a public string <c>Code</c> property is used. Returns null
        /// when neither is reachable.
        /// </summary>
        private static string? TryReadScriptCode(Grasshopper.Kernel.IGH_DocumentObject obj)
        {
            // The interface is matched by full name, not by type, so no compile-time reference to
            // the scripting assembly is needed.
            foreach (var iface in obj.GetType().GetInterfaces())
            {
                if (iface.FullName == IScriptComponentFullName)
                {
                    var textProp = iface.GetProperty("Text");
                    // Once the interface matches, an unreadable Text ends the search without
                    // falling back to a Code property.
                    if (textProp == null || !textProp.CanRead) return null;
                    return textProp.GetValue(obj) as string;
                }
            }

            var codeProp = obj.GetType().GetProperty("Code");
            // The fallback accepts only a readable string-typed Code property, so an unrelated
            // property with that name is ignored.
            if (codeProp != null && codeProp.CanRead && codeProp.PropertyType == typeof(string))
                return codeProp.GetValue(obj) as string;

            return null;
        }

        private JObject PortToJson(Grasshopper.Kernel.IGH_Param p, int index, bool isInput, bool isScript)
        {
            var port = new JObject
            {
                ["index"] = index,
                ["name"] = p.Name ?? "",
                ["nickname"] = p.NickName ?? "",
                ["type"] = p.TypeName ?? "",
                ["modifiers"] = JArray.FromObject(Utils.GetModifiers(p))
            };

            if (isInput)
            {
                // Inputs report their source count and outputs report their recipient count, so
                // each side shows its own wiring.
                port["source_count"] = p.Sources.Count;

                // For script inputs, expose the type hint so the agent can recognise
                // when an input is currently receiving a Guid.
                if (isScript)
                {
                    var current = Utils.GetCurrentTypeHint(p);
                    var available = Utils.GetAvailableTypeHints(p);
                    if (current != null) port["type_hint"] = current;
                    if (available.Count > 0) port["available_type_hints"] = JArray.FromObject(available);

                    // A Guid warning is raised only when geometry is flowing in and the current
                    // hint is one that yields Guids.
                    bool receivesGuidGeometry = Utils.HasGeometricGoo(p) && Utils.IsGuidProducingHint(current);
                    var hint = Utils.GetGuidInputResolutionHint(receivesGuidGeometry, p.NickName);

                    // Surface the resolution hint as a structured field so the agent
                    // keys on it as data.
                    if (hint != null)
                    {
                        port["receives_as"] = "System.Guid";
                        // The resolution hint gets a second route appended: switching the type
                        // hint means the script is handed geometry directly.
                        port["resolution_hint"] = hint +
                            " Alternatively, set a geometry type_hint on this input with " +
                            "set_gh_node_ports (action 'set_type_hint') so GH hands the " +
                            "script the geometry directly — no Guid resolution needed.";
                    }
                }
            }
            else
            {
                port["recipient_count"] = p.Recipients.Count;
                // Data count comes from the last solve's volatile data; this tool does not trigger
                // a solve, so it may be stale.
                port["data_count"] = p.VolatileData.DataCount;

                bool hasGeomGoo = Utils.HasGeometricGoo(p);
                port["has_geometry"] = hasGeomGoo;
                // The not-visible hint is only requested for outputs carrying no geometry, because
                // one that does is already visible.
                if (!hasGeomGoo)
                {
                    var geomHint = Utils.GetGeometryNotVisibleHint(p);
                    if (geomHint != null)
                        port["geometry_not_visible_hint"] = geomHint;
                }
            }

            return port;
        }
    }
}
