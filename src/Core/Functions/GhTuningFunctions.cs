/*
 * Four agent tools edit a live Grasshopper document: they add, remove, rename, re-hint or rebuild
 * the ports of variable-parameter components, replace a script component's source text, pulse a
 * button, and reroute a wire or change its modifiers. Each Execute reads its arguments from a
 * JObject, resolves the target document and node through Utils, and makes every document change
 * inside a Utils.RunOnGhUiThread job. It then starts a solve and returns a JSON object with a
 * status and a UTC timestamp. Any exception is logged and turned into an error JSON by
 * ErrorClassifier.Classify instead of propagating to the caller.
 */
using Newtonsoft.Json.Linq;
using Rhino;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using CyreTra.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Mutate the ports of a variable-parameter script component. Pass
    /// "operations": [ {action:"add"|"remove"|"rename"|"set_type_hint"|"reset",
    /// side:"input"|"output", index?, name?, nickname?, type_hint?} ... ].
    /// </summary>
    [MelratiaAgentTool(
        "set_gh_node_ports",
        "Mutate the ports of a variable-parameter component (GhPython Script, C# Script, Script multi-language). " +
        "Pass an 'operations' array, each item being {action: 'add'|'remove'|'rename'|'set_type_hint'|'reset', side: 'input'|'output', index?, name?, nickname?, type_hint?}. " +
        "'reset' repairs a corrupted port (e.g. one stuck at data-tree depth {0;0} — see read_gh_node_output's path_structure) by rebuilding it fresh in place, preserving its name and connections; use it instead of the fiddly remove+add+rewire dance. " +
        "type_hint (script-component inputs only — e.g. 'geometry','brep','curve','mesh','surface','point') tells Grasshopper to COERCE the input into geometry so the script body receives the object instead of a System.Guid; pass it on add/rename, or use action 'set_type_hint' to change an existing input's hint. " +
        "Use inspect_gh_node first to know current port indices and available hints.",
        ModifiesDocument = true, TimeoutMs = 45000)]
    public class SetGhNodePorts : ITool
    {
        /// <summary>
        /// The result lists one entry per applied operation plus the final port counts. If an
        /// operation throws partway through the batch, the finally block still runs, but the client
        /// receives only the classified error and no list of the operations that did take effect
        /// before the failure.
        /// </summary>
        public JObject Execute(JObject parameters)
        {
            try
            {
                // Both required arguments are checked before any document lookup. If operations is
                // an object or a string rather than an array, the `as` cast gives null and it
                // fails with the same "required" error.
                var node = parameters?["node"]?.ToString()
                    ?? throw new ArgumentException("node is required.");
                var ops = parameters?["operations"] as JArray
                    ?? throw new ArgumentException("operations array is required.");
                // When document_id is absent, null is passed through and
                // Utils.ResolveTargetDocument decides which document that means.
                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString(), ensureReady: true);

                var instance = Utils.ResolveInstanceOrThrow(node, targetDoc);
                // The same instance is cast twice: GH_Component gives access to Params and
                // ExpireSolution, and IGH_VariableParameterComponent supplies the
                // CanInsert/CanRemove checks and CreateParameter. Without both, the node is
                // rejected before anything changes.
                var comp = instance as GH_Component
                    ?? throw new InvalidOperationException($"Node '{instance.Name}' is not a GH_Component (got {instance.GetType().Name}). " +
                        "Port mutation only applies to components, not standalone params.");
                var vp = instance as IGH_VariableParameterComponent
                    ?? throw new InvalidOperationException($"Component '{comp.Name}' does not implement " +
                        "IGH_VariableParameterComponent. Cannot add/remove ports on this component type.");

                // Declared outside the try so the success result can read it after the finally
                // block has run.
                JArray applied;
                try
                {
                    // All mutations dispatch as one UI-thread job.
                    applied = Utils.RunOnGhUiThread(() => ApplyAll(comp, vp, ops));
                }
                finally
                {
                    // One final maintenance pass after the batch, then solve synchronously. It runs
                    // after a failed operation too, since the operations before it stay applied.
                    Utils.RunOnGhUiThread(() =>
                    {
                        // The component is told its parameter list changed, then it runs its own
                        // variable-parameter maintenance over the new layout. Expiring with
                        // recompute false only marks it stale; the synchronous solve below does
                        // the actual computation.
                        comp.Params.OnParametersChanged();
                        vp.VariableParameterMaintenance();
                        comp.ExpireSolution(recompute: false);
                    });
                    // This solve runs outside the UI-thread job and is bounded at 15 seconds. Its
                    // return value is ignored here, whereas set_gh_script_code reports it.
                    Utils.SolveSynchronously(comp.OnPingDocument(), timeoutMs: 15000);
                }

                // The counts are read after the solve, so they reflect the layout after
                // maintenance, not just the sum of the requested operations.
                return new JObject
                {
                    ["status"] = "success",
                    ["applied"] = applied,
                    ["final_input_count"] = comp.Params.Input.Count,
                    ["final_output_count"] = comp.Params.Output.Count,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"set_gh_node_ports failed: {ex}");
                return ErrorClassifier.Classify(ex, "set_gh_node_ports", parameters);
            }
        }

        /// <summary>
        /// Operations apply strictly in array order, and each one sees the indices left by the
        /// previous ones. For example, two "remove" operations at index 0 remove the first two
        /// original ports. Entries that are not JSON objects are skipped without a result entry, so
        /// "applied" can be shorter than "operations".
        /// </summary>
        private JArray ApplyAll(GH_Component comp, IGH_VariableParameterComponent vp, JArray ops)
        {
            var results = new JArray();
            foreach (var opToken in ops)
            {
                if (opToken is not JObject op) continue;
                results.Add(ApplyOne(comp, vp, op));
            }
            return results;
        }

        /// <summary>
        /// Each operation reads its own fields. A non-integer "index" makes Value&lt;int&gt;()
        /// throw, which aborts the rest of the batch.
        /// </summary>
        private JObject ApplyOne(GH_Component comp, IGH_VariableParameterComponent vp, JObject op)
        {
            var action = op["action"]?.ToString();
            var side   = op["side"]?.ToString();
            // -1 marks an absent index: "add" treats it as append, and every other action rejects
            // it as out of range.
            var index  = op["index"] != null ? op["index"].Value<int>() : -1;
            var name   = op["name"]?.ToString();
            var nickn  = op["nickname"]?.ToString();
            var typeHint = op["type_hint"]?.ToString();

            // Only "output" (any case) selects the output side. A missing or misspelled side, such
            // as "outputs", falls back to input.
            var isInput = string.Equals(side, "output", StringComparison.OrdinalIgnoreCase)
                ? false : true;
            var sideEnum = isInput ? GH_ParameterSide.Input : GH_ParameterSide.Output;
            var list   = isInput ? comp.Params.Input : comp.Params.Output;

            // The action is matched case-insensitively. A missing action reaches the default
            // branch and reports "Unknown action ''".
            switch (action?.ToLowerInvariant())
            {
                case "add": {
                    // Out-of-range or absent indices clamp to an append. With 3 ports, index 1
                    // inserts at 1, index 3 inserts at 3, and index 7 or no index also inserts at
                    // 3.
                    var insertAt = index >= 0 && index <= list.Count ? index : list.Count;
                    if (!vp.CanInsertParameter(sideEnum, insertAt))
                        throw new InvalidOperationException($"Cannot insert {side} param at {insertAt} on '{comp.Name}'.");

                    // The component builds the parameter with its own defaults. Name and nickname
                    // override them only when given non-empty; an empty string keeps the default.
                    var newParam = vp.CreateParameter(sideEnum, insertAt);
                    if (!string.IsNullOrEmpty(name)) newParam.Name = name;
                    if (!string.IsNullOrEmpty(nickn)) newParam.NickName = nickn;

                    // Script-inputs quirk: when nickname is omitted, mirror to name
                    // so the script body sees a usable variable.
                    bool nicknameAutoSynced = false;
                    // For example, on a script component, name "pts" with no nickname sets
                    // NickName to "pts" and reports nickname_auto_synced true. An explicit
                    // nickname is always kept.
                    if (Utils.IsScriptComponent(comp) && !string.IsNullOrEmpty(name) && string.IsNullOrEmpty(nickn))
                    {
                        newParam.NickName = name;
                        nicknameAutoSynced = true;
                    }

                    // Names are set before registration, so the parameter enters the component
                    // already named.
                    if (isInput)
                        comp.Params.RegisterInputParam(newParam, insertAt);
                    else
                        comp.Params.RegisterOutputParam(newParam, insertAt);

                    // Type hint AFTER register: the script preserves it.
                    string? typeHintApplied = null;
                    if (isInput && !string.IsNullOrEmpty(typeHint))
                    {
                        // Hints apply only on the input side, so a type_hint on an output "add" is
                        // ignored without error. The result reports what GetCurrentTypeHint reads
                        // back, not the requested string.
                        Utils.SetInputTypeHint(newParam, typeHint);
                        typeHintApplied = Utils.GetCurrentTypeHint(newParam);
                    }

                    // Name and nickname are read from the parameter after every change above, so
                    // they show the effective values.
                    var res = new JObject
                    {
                        ["action"] = "added",
                        ["side"] = side,
                        ["index"] = insertAt,
                        ["name"] = newParam.Name,
                        ["nickname"] = newParam.NickName,
                        ["nickname_auto_synced"] = nicknameAutoSynced
                    };
                    // type_hint_applied appears only when a hint was requested on an input and the
                    // read-back value is non-null.
                    if (typeHintApplied != null) res["type_hint_applied"] = typeHintApplied;
                    return res;
                }

                case "remove": {
                    // Removal needs an explicit in-range index; an absent index (-1) throws here
                    // before the component is asked.
                    if (index < 0 || index >= list.Count)
                        throw new ArgumentOutOfRangeException($"Index {index} out of range on {side} (count={list.Count}).");
                    if (!vp.CanRemoveParameter(sideEnum, index))
                        throw new InvalidOperationException($"Cannot remove {side} param at {index} on '{comp.Name}'.");

                    // The parameter is fetched before unregistering it. The result reports only
                    // the index, not the removed port's name.
                    var removed = list[index];
                    if (isInput) comp.Params.UnregisterInputParameter(removed);
                    else        comp.Params.UnregisterOutputParameter(removed);
                    return new JObject { ["action"] = "removed", ["side"] = side, ["index"] = index };
                }

                // Rename requires only a valid index. With no name, nickname or type_hint, it
                // still succeeds and reports the port's unchanged names.
                case "rename": {
                    if (index < 0 || index >= list.Count)
                        throw new ArgumentOutOfRangeException($"Index {index} out of range on {side} (count={list.Count}).");
                    var param = list[index];
                    if (!string.IsNullOrEmpty(name)) param.Name = name;
                    if (!string.IsNullOrEmpty(nickn)) param.NickName = nickn;
                    bool nicknameAutoSynced = false;
                    // The same sync as in "add": on a script component, giving only a name also
                    // replaces the existing nickname with that name.
                    if (Utils.IsScriptComponent(comp) && !string.IsNullOrEmpty(name) && string.IsNullOrEmpty(nickn))
                    {
                        param.NickName = name;
                        nicknameAutoSynced = true;
                    }
                    // Optional type hint on rename too (input side).
                    string? typeHintApplied = null;
                    // As with "add", a type_hint on the output side is ignored here without error.
                    if (isInput && !string.IsNullOrEmpty(typeHint))
                    {
                        Utils.SetInputTypeHint(param, typeHint);
                        typeHintApplied = Utils.GetCurrentTypeHint(param);
                    }
                    var res = new JObject
                    {
                        ["action"] = "renamed",
                        ["side"] = side,
                        ["index"] = index,
                        ["name"] = param.Name,
                        ["nickname"] = param.NickName,
                        ["nickname_auto_synced"] = nicknameAutoSynced
                    };
                    if (typeHintApplied != null) res["type_hint_applied"] = typeHintApplied;
                    return res;
                }

                // Checks run in this order: side, then index, then hint presence. An output-side
                // request is rejected even with a valid index and hint.
                case "set_type_hint": {
                    // Change the type hint on an EXISTING input port. Outputs have
                    // no type hint concept, so reject that loudly.
                    if (!isInput)
                        throw new ArgumentException("set_type_hint applies to input ports only (outputs have no type hint).");
                    if (index < 0 || index >= list.Count)
                        throw new ArgumentOutOfRangeException($"Index {index} out of range on input (count={list.Count}).");
                    if (string.IsNullOrEmpty(typeHint))
                        throw new ArgumentException("type_hint is required for the set_type_hint action (e.g. 'geometry', 'brep', 'curve', 'mesh', 'surface', 'point').");

                    var param = list[index];
                    // Unlike add and rename, this result always carries "type_hint", which is JSON
                    // null when GetCurrentTypeHint returns null.
                    Utils.SetInputTypeHint(param, typeHint);
                    return new JObject
                    {
                        ["action"] = "type_hint_set",
                        ["side"] = "input",
                        ["index"] = index,
                        ["name"] = param.Name,
                        ["type_hint"] = Utils.GetCurrentTypeHint(param)
                    };
                }

                case "reset": {
                    // Repair a corrupted port IN PLACE: unregister it and register a
                    // fresh blank param of the same kind at the same index, restoring
                    // name + NickName and reconnecting the wires.
                    if (index < 0 || index >= list.Count)
                        throw new ArgumentOutOfRangeException($"Index {index} out of range on {side} (count={list.Count}).");

                    // The old parameter is kept so its names and wiring can be copied, and so
                    // output recipients can be detached from it below.
                    var old = list[index];

                    // The script component's built-in stdout stream is a real
                    // IGH_Param named "out", but it is not a data output. Refuse it.
                    if (!isInput && Utils.IsScriptComponent(comp) && Utils.IsScriptStdoutParam(old))
                        throw new InvalidOperationException(
                            $"'{old.NickName}' (output {index}) is the script's built-in stdout 'out' " +
                            "stream, not a data output — it can't carry a value and must not be reset. " +
                            "If a script value isn't reaching downstream, wire the consumer to a real " +
                            "data output instead.");
                    // Both checks use the same index, because the port is removed and then rebuilt
                    // in that same slot. Either refusal stops the reset before anything changes.
                    if (!vp.CanRemoveParameter(sideEnum, index) || !vp.CanInsertParameter(sideEnum, index))
                        throw new InvalidOperationException(
                            $"Cannot reset {side} param at {index} on '{comp.Name}' — the component " +
                            "won't allow rebuilding this port here.");

                    // These four values are snapshotted before unregistering, so the wiring is
                    // restored from the state before the port was detached.
                    var oldName = old.Name;
                    var nick = old.NickName;
                    var sources = new List<IGH_Param>(old.Sources);
                    var targets = new List<IGH_Param>(old.Recipients);

                    if (isInput) comp.Params.UnregisterInputParameter(old);
                    else comp.Params.UnregisterOutputParameter(old);

                    // Only Name and NickName carry over to the fresh parameter. Other per-port
                    // settings, such as a type hint or modifiers, are not copied here.
                    var fresh = vp.CreateParameter(sideEnum, index);
                    fresh.Name = oldName;
                    fresh.NickName = nick;

                    int reconnected;
                    // Inputs get their upstream sources back directly. Outputs instead update each
                    // downstream recipient, which drops the old parameter and takes the fresh one
                    // as its source. For example, an output feeding two inputs reports reconnected
                    // 2.
                    if (isInput)
                    {
                        comp.Params.RegisterInputParam(fresh, index);
                        foreach (var s in sources) fresh.AddSource(s);
                        // The count is the snapshot size, not a check of how many AddSource calls
                        // took effect.
                        reconnected = sources.Count;
                    }
                    else
                    {
                        comp.Params.RegisterOutputParam(fresh, index);
                        foreach (var t in targets)
                        {
                            t.RemoveSource(old);
                            t.AddSource(fresh);
                        }
                        reconnected = targets.Count;
                    }

                    return new JObject
                    {
                        ["action"] = "reset",
                        ["side"] = side,
                        ["index"] = index,
                        ["name"] = fresh.Name,
                        ["nickname"] = fresh.NickName,
                        ["reconnected"] = reconnected
                    };
                }

                // Reached for null or unrecognised actions. The exception ends the batch, and
                // earlier operations stay applied.
                default:
                    throw new ArgumentException($"Unknown action '{action}'. Use: add | remove | rename | set_type_hint | reset.");
            }
        }
    }

    /// <summary>
    /// Set/replace the source text of a script component: IScriptComponent.Text
    /// first, then a property named "Code" as fallback. Nothing else.
    /// </summary>
    [MelratiaAgentTool(
        "set_gh_script_code",
        "Update the source code of a script component (Python 3 Script, C# Script, Script multi-language; also legacy GhPython Script and C# Script). " +
        "Does NOT modify ports — use set_gh_node_ports for that.",
        ModifiesDocument = true, TimeoutMs = 180000)]
    public class SetGhScriptCode : ITool
    {
        /// <summary>
        /// The interface is matched by its full name via reflection, so no compile-time reference
        /// to that type is needed.
        /// </summary>
        private const string IScriptComponentFullName = "RhinoCodePlatform.GH.IScriptComponent";

        /// <summary>
        /// The tool picks a writable source property, writes the code and expires the node on the
        /// UI thread, solves synchronously, then reads the runtime messages and a per-output
        /// summary back on the UI thread.
        /// </summary>
        public JObject Execute(JObject parameters)
        {
            try
            {
                var node = parameters?["node"]?.ToString()
                    ?? throw new ArgumentException("node is required.");
                // Only null is rejected, so an empty string is a valid code value and replaces the
                // existing source.
                var code = parameters?["code"]?.ToString()
                    ?? throw new ArgumentException("code is required.");

                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString(), ensureReady: true);

                var obj = Utils.ResolveInstanceOrThrow(node, targetDoc);

                // Pick a writer ONCE, up-front: probe IScriptComponent.Text first,
                // fall back to 'Code'.
                var textProp  = TryGetIScriptComponentTextProperty(obj);
                // The Code property is probed only when the interface's Text is absent or
                // read-only, so a component with both is always written through Text.
                var codeProp  = textProp == null ? TryGetWritableCodeProperty(obj) : null;
                if (textProp == null && codeProp == null)
                    throw new InvalidOperationException(
                        $"Node '{obj.Name}' ({obj.GetType().Name}) does not expose a writable script source. " +
                        $"Probed IScriptComponent.Text (Rhino 8 native) and Code (legacy); neither was writable. " +
                        "set_gh_script_code only works on script components.");

                // At least one property is non-null here, and Text takes precedence. write_path
                // records which one was used.
                var writer = textProp ?? codeProp!;
                var writePath = textProp != null ? "IScriptComponent.Text" : "Code";

                // The write and the expiry happen in one UI-thread job, so the solve below sees
                // the new source already marked stale.
                Utils.RunOnGhUiThread(() =>
                {
                    writer.SetValue(obj, code);

                    if (obj is IGH_ActiveObject ao) ao.ExpireSolution(recompute: false);
                });

                // Synchronous solve BEFORE returning the JSON, bounded at 15s.
                var solveCompleted = Utils.SolveSynchronously(obj.OnPingDocument(), timeoutMs: 15000);

                // Report runtime errors/warnings and an output summary after the solve.
                // Read on the GH UI thread so it doesn't race the solver.
                var msgLevel = GH_RuntimeMessageLevel.Blank;
                var runtimeMsgs = new JArray();
                var outputData = new JArray();
                Utils.RunOnGhUiThread(() =>
                {
                    // Only messages at the component's reported level are collected. Objects that
                    // are not IGH_ActiveObject report Blank and no messages.
                    msgLevel = (obj as IGH_ActiveObject)?.RuntimeMessageLevel ?? GH_RuntimeMessageLevel.Blank;
                    var msgs = (obj as IGH_ActiveObject)?.RuntimeMessages(msgLevel);
                    if (msgs != null) foreach (var m in msgs) runtimeMsgs.Add(m);
                    // The output summary is built only for IGH_Component nodes; any other object
                    // returns an empty "outputs" array.
                    if (obj is IGH_Component gh)
                        foreach (var p in gh.Params.Output)
                        {
                            var hasGeom = Utils.HasGeometricGoo(p);
                            var dataCount = p.VolatileData.DataCount;
                            var odata = new JObject
                            {
                                ["name"] = p.Name ?? "",
                                ["data_count"] = dataCount,
                                ["has_geometry"] = hasGeom
                            };
                            // The visibility hint is requested only for outputs without geometric
                            // data, and is added only when Utils returns one.
                            if (!hasGeom)
                            {
                                var hint = Utils.GetGeometryNotVisibleHint(p);
                                if (hint != null) odata["geometry_not_visible_hint"] = hint;
                            }
                            outputData.Add(odata);
                        }
                });

                // code_chars is the length of the submitted string, and runtime_state is the
                // message level name, such as "Blank".
                return new JObject
                {
                    ["status"] = "success",
                    ["uid"] = obj.InstanceGuid.ToString(),
                    ["name"] = obj.Name ?? "",
                    ["code_chars"] = code.Length,
                    ["write_path"] = writePath,
                    ["solve_completed"] = solveCompleted,
                    ["runtime_state"] = msgLevel.ToString(),
                    ["runtime_messages"] = runtimeMsgs,
                    ["outputs"] = outputData,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"set_gh_script_code failed: {ex}");
                return ErrorClassifier.Classify(ex, "set_gh_script_code", parameters);
            }
        }

        /// <summary>
        /// The interfaces are scanned for the first match by full name. If its Text property is
        /// read-only or missing, null is returned at once, which triggers the Code fallback.
        /// </summary>
        private static PropertyInfo? TryGetIScriptComponentTextProperty(IGH_DocumentObject obj)
        {
            foreach (var iface in obj.GetType().GetInterfaces())
            {
                if (iface.FullName != IScriptComponentFullName) continue;
                var p = iface.GetProperty("Text");
                return p is { CanWrite: true } ? p : null;
            }
            return null;
        }

        /// <summary>
        /// Only a public instance property named exactly "Code" is considered, and it must have a
        /// setter.
        /// </summary>
        private static PropertyInfo? TryGetWritableCodeProperty(IGH_DocumentObject obj)
        {
            var p = obj.GetType().GetProperty("Code");
            return p is { CanWrite: true } ? p : null;
        }
    }

    /// <summary>
    /// Fire a GH_ButtonObject deterministically as a full momentary press-and-
    /// release: one solve with the button pressed, one solve with it released.
    /// This is the non-ambiguous pulse that `update_gh_nodes {Value: true/false}`
    /// cannot guarantee when sent back-to-back. Only valid on GH_ButtonObject;
    /// for a latching on/off value use a Boolean Toggle, not a Button.
    /// </summary>
    [MelratiaAgentTool(
        "trigger_gh_button",
        "Fire a Grasshopper Button (momentary press then release) deterministically: one solve with the button pressed, one with it released. " +
        "Use this instead of two update_gh_nodes value writes, which cannot guarantee a distinct press-then-release pulse. " +
        "The node must be a Button (GH_ButtonObject); for a latching on/off use a Boolean Toggle via update_gh_nodes.",
        RequiresDocument = true, ModifiesDocument = true, TimeoutMs = 45000)]
    public class TriggerGhButton : ITool
    {
        /// <summary>
        /// Only a GH_ButtonObject is accepted. Both solves run inside one UI-thread job, so the
        /// pulse cannot interleave with other UI work.
        /// </summary>
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Triggering Grasshopper button...");
            try
            {
                var nodeRef = parameters?["node"]?.ToString()
                    ?? throw new ArgumentException("node is required.");

                var targetDoc = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString(), ensureReady: true);

                var instance = Utils.ResolveInstanceOrThrow(nodeRef, targetDoc);
                // The check comes after resolution, so an unknown node fails in
                // ResolveInstanceOrThrow and a known non-button fails here with its type name.
                if (instance is not GH_ButtonObject button)
                    throw new ArgumentException(
                        $"Node '{instance.NickName}' is a {instance.GetType().Name}, not a Button. " +
                        "trigger_gh_button only fires GH_ButtonObject; for a latching value use update_gh_nodes.");

                // Guaranteed two-step pulse: ButtonDown = true, ExpireSolution, NewSolution,
                // ButtonDown = false, ExpireSolution, NewSolution.
                Utils.RunOnGhUiThread(() =>
                {
                    // Each state change is followed by expiring the button and then a
                    // non-expire-all solve. Downstream objects therefore compute once with true
                    // and once with false, in that order.
                    button.ButtonDown = true;
                    button.ExpireSolution(false);
                    targetDoc.NewSolution(false);

                    // Without the second expire and solve, the document would be left with the
                    // button held down.
                    button.ButtonDown = false;
                    button.ExpireSolution(false);
                    targetDoc.NewSolution(false);
                });

                // The result does not report whether either solve produced errors; it only
                // confirms that the press and release ran.
                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = $"Button '{button.NickName}' triggered (press then release).",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"trigger_gh_button failed: {ex}");
                return ErrorClassifier.Classify(ex, "trigger_gh_button", parameters);
            }
        }
    }

    /// <summary>
    /// Re-route an existing wire without splitting into remove+add. The source
    /// endpoint (from_node + from_port) stays fixed; the old target is specified
    /// as old_to_node + old_to_port. When the target node and port are unchanged,
    /// only the modifiers on new_to_port are applied — no rewiring.
    /// </summary>
    [MelratiaAgentTool(
        "update_gh_edge",
        "Re-route an existing wire or change its modifiers. The source endpoint is fixed: pass 'from_node' + 'from_port' " +
        "(the output side), the current target 'old_to_node' + 'old_to_port', and the desired target 'new_to_node' + " +
        "'new_to_port'. If the target node+port is unchanged, only the modifiers on 'new_to_port' are applied (no rewiring). " +
        "Node references are a name unique within the document (primary) or the InstanceGuid (fallback).",
        ModifiesDocument = true, TimeoutMs = 45000)]
    public class UpdateGhEdge : ITool
    {
        /// <summary>
        /// The source port and the current target port are resolved before any change. The document
        /// is changed only inside the UI-thread job, and the new target is resolved lazily there.
        /// </summary>
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Updating Grasshopper edge...");
            try
            {
                // Missing node references throw a plain Exception, which ErrorClassifier.Classify
                // receives like any other failure.
                var rawFromNode = parameters?["from_node"]?.ToString()
                    ?? throw new Exception("from_node is required.");
                var rawOldToNode = parameters?["old_to_node"]?.ToString()
                    ?? throw new Exception("old_to_node is required.");
                var rawNewToNode = parameters?["new_to_node"]?.ToString()
                    ?? throw new Exception("new_to_node is required.");

                var fromPortRef   = Utils.ParsePortRef(parameters?["from_port"], "from_port");
                var oldToPortRef  = Utils.ParsePortRef(parameters?["old_to_port"], "old_to_port");
                var newToPortRef  = Utils.ParsePortRef(parameters?["new_to_port"], "new_to_port");
                var targetDoc     = Utils.ResolveTargetDocument(parameters?["document_id"]?.ToString(), ensureReady: true);

                // Resolve the source port and the current target port.
                var (_, source) = Utils.GetPort(rawFromNode, fromPortRef.PortName, isInput: false, targetDoc);
                // Ports are looked up by name only, with the direction fixed: the source must be
                // an output and both targets must be inputs.
                var (_, currentTarget) = Utils.GetPort(rawOldToNode, oldToPortRef.PortName, isInput: true, targetDoc);

                // Either missing port stops the tool before any wire is touched.
                if (source == null)
                    throw new Exception($"Source port '{fromPortRef.PortName}' not found on '{rawFromNode}'.");
                if (currentTarget == null)
                    throw new Exception($"Current target port '{oldToPortRef.PortName}' not found on '{rawOldToNode}'.");

                // No-rewire path: ONLY when the target node and port name are identical.
                var sameEndpoint = rawOldToNode == rawNewToNode &&
                                   string.Equals(oldToPortRef.PortName, newToPortRef.PortName, StringComparison.Ordinal);

                // sameEndpoint compares the raw node strings, so one node referenced by name on
                // one side and by InstanceGuid on the other counts as a different endpoint and
                // goes through the rewire path. The edge built here echoes the caller's references
                // and carries new_to_port's modifiers.
                var newEdge = new GhEdge
                {
                    FromNode = rawFromNode,
                    From = fromPortRef,
                    ToNode = rawNewToNode,
                    To = newToPortRef
                };

                // Cross-endpoint path: DISCONNECT old, RESOLVE new, CONNECT new.
                Utils.RunOnGhUiThread(() =>
                {
                    // When the endpoint is unchanged, the wire itself is left alone and only the
                    // target's flags are reset and reapplied from new_to_port.
                    if (sameEndpoint)
                    {
                        ApplyModifiers(currentTarget!, newEdge);
                    }
                    else
                    {
                        // The old wire is removed before the new target is resolved. If the new
                        // port is not found, the exception propagates with the old wire already
                        // gone, and no solve runs.
                        currentTarget.RemoveSource(source);
                        var (_, newTarget) = Utils.GetPort(rawNewToNode, newToPortRef.PortName, isInput: true, targetDoc);
                        if (newTarget == null)
                            throw new Exception($"New target port '{newToPortRef.PortName}' not found on '{rawNewToNode}'.");
                        // ConnectTo receives the edge, so new_to_port's modifiers travel with the
                        // new connection.
                        Utils.ConnectTo(source, newTarget, newEdge, targetDoc);
                    }
                    // NewSolution(false) recomputes only expired objects, so the current target,
                    // whose modifiers or wire changed, is expired first.
                    currentTarget.ExpireSolution(false);
                    // The solve runs inside the same UI-thread job, after the wiring or modifier
                    // change.
                    targetDoc.NewSolution(expireAllObjects: false);
                });

                // The message names ports only, not nodes, so a rewire between equally named ports
                // on different nodes reads as identical on both sides of the arrow.
                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = sameEndpoint
                        ? $"Modifiers updated on '{newToPortRef.PortName}'."
                        : $"Rewired '{fromPortRef.PortName}' → '{oldToPortRef.PortName}' to '{fromPortRef.PortName}' → '{newToPortRef.PortName}'.",
                    ["edge"] = JObject.FromObject(newEdge),
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"update_gh_edge failed: {ex}");
                return ErrorClassifier.Classify(ex, "update_gh_edge", parameters);
            }
        }

        /// <summary>
        /// Reset the target param flags FIRST, then apply each requested modifier.
        /// </summary>
        private void ApplyModifiers(IGH_Param targetParam, GhEdge newEdge)
        {
            // All three flags are cleared first, so any modifier missing from the list is switched
            // off. A null or empty list leaves the port with no modifiers.
            targetParam.Simplify = false;
            targetParam.Reverse = false;
            targetParam.DataMapping = GH_DataMapping.None;

            if (newEdge.To?.Modifiers == null) return;
            // Matching is exact and case-sensitive, and unknown strings are ignored. Flatten and
            // Graft share DataMapping, so the last one wins: ["Graft","Flatten"] ends as Flatten.
            foreach (var mod in newEdge.To.Modifiers)
            {
                if (mod == "Simplify") targetParam.Simplify = true;
                else if (mod == "Reverse") targetParam.Reverse = true;
                else if (mod == "Flatten") targetParam.DataMapping = GH_DataMapping.Flatten;
                else if (mod == "Graft") targetParam.DataMapping = GH_DataMapping.Graft;
            }
        }
    }
}
