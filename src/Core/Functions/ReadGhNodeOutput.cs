using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.Geometry;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Read a node's live solved output values. Forces a fresh solve, then
    /// returns each output port's values, path depths and a cross-port path
    /// structure summary.
    ///
    /// Rhino geometry has no plain JSON representation — it is surfaced as
    /// {type, summary} via ToString(). Does not modify the document.
    /// </summary>
    [MelratiaAgentTool(
        "read_gh_node_output",
        "Read a Grasshopper node's live solved output values. Forces a fresh " +
        "solve first so the reading is trustworthy (never stale cache), then returns " +
        "each output port's values plus data_count and runtime_state. Use this to " +
        "answer 'what did this node output' or 'did my change take effect' instead of " +
        "execute_rhino_script reading VolatileData.",
        RequiresDocument = true,
        TimeoutMs = 20000)]
    public class ReadGhNodeOutput : ITool
    {
        private const int MaxValuesPerPort = 100;

        public JObject Execute(JObject parameters)
        {
            try
            {
                string nodeRef = parameters?["node"]?.ToString()
                    ?? throw new ArgumentException("node is required.");
                string? documentId = parameters?["document_id"]?.ToString();

                return Utils.RunOnGhUiThread(() =>
                {
                    var doc = Utils.ResolveTargetDocument(documentId, true);
                    var obj = Utils.ResolveInstanceOrThrow(nodeRef, doc);

                    // Force a fresh solve so VolatileData reflects current inputs,
                    // not whatever was cached before the last change.
                    bool solved = Utils.SolveSynchronously(doc, 15000);

                    return BuildResponse(obj, solved);
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"read_gh_node_output failed: {ex}");
                return ErrorClassifier.Classify(ex, "read_gh_node_output", parameters);
            }
        }

        private JObject BuildResponse(Grasshopper.Kernel.IGH_DocumentObject obj, bool solved)
        {
            var outputs = new JArray();
            if (obj is Grasshopper.Kernel.IGH_Component comp)
            {
                for (int i = 0; i < comp.Params.Output.Count; i++)
                    outputs.Add(OutputPortToJson(comp.Params.Output[i], i));
            }
            else if (obj is Grasshopper.Kernel.IGH_Param param)
            {
                outputs.Add(OutputPortToJson(param, 0));
            }

            var runState = (obj as Grasshopper.Kernel.IGH_ActiveObject)?.RuntimeMessageLevel
                ?? Grasshopper.Kernel.GH_RuntimeMessageLevel.Blank;
            var runMessages = (obj as Grasshopper.Kernel.IGH_ActiveObject)?.RuntimeMessages(runState)
                ?? new System.Collections.Generic.List<string>();
            var runMessagesJson = new JArray();
            foreach (var msg in runMessages)
                runMessagesJson.Add(msg);

            return new JObject
            {
                ["status"] = "success",
                ["uid"] = obj.InstanceGuid.ToString(),
                ["nickname"] = obj.NickName ?? "",
                ["solved"] = solved,
                ["runtime_state"] = runState.ToString(),
                ["runtime_messages"] = runMessagesJson,
                ["outputs"] = outputs,
                // Cross-port structural summary — an agent can answer "is the
                // data tree flat?" / "do the outputs agree on nesting depth?"
                // from this one field instead of re-walking every branch.
                ["path_structure"] = BuildPathStructure(outputs),
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
        }

        /// <summary>
        /// Aggregate the per-port depth stats across <paramref name="outputs"/>
        /// into a node-level object an agent can use directly: overall min/max
        /// path depth, a <c>uniform</c> flag, an <c>anomaly</c> flag set when any
        /// signal is raised, a short <c>signals</c> list, and — when ports disagree
        /// on depth — a heuristic <c>likely_cause</c> naming a Graft/Flatten
        /// modifier on the deepest port.
        /// </summary>
        internal static JObject BuildPathStructure(JArray outputs)
        {
            // Starting at int.MaxValue lets the first counted port set the minimum; it is reset to
            // 0 below if no port counts.
            int minDepth = int.MaxValue;
            int maxDepth = 0;
            int portsScanned = 0;
            bool emptyButPathed = false;
            var depths = new System.Collections.Generic.HashSet<int>();
            JObject? deepestPort = null;

            foreach (JObject port in outputs)
            {
                // Only ports with a non-zero path depth that carry or feed data
                // contribute to the structural signal.
                int depth = (int?)port["max_path_depth"] ?? 0;
                // Depth 0 means the port has no paths, so it says nothing about structure.
                if (depth == 0) continue;
                int dataCount = (int?)port["data_count"] ?? 0;
                int recipientCount = (int?)port["recipient_count"] ?? 0;
                // Ports with no data and no recipients are skipped; ports with no data but with
                // recipients still count and mark empty_but_pathed.
                if (dataCount == 0 && recipientCount == 0) continue;

                portsScanned++;
                depths.Add(depth);
                if (depth < minDepth) minDepth = depth;
                // A strict comparison keeps the first port of equal maximum depth as the deepest.
                if (depth > maxDepth) { maxDepth = depth; deepestPort = port; }
                if (dataCount == 0)
                    emptyButPathed = true;
            }

            // With zero relevant ports, min falls back to 0 rather than the
            // int.MaxValue sentinel.
            if (portsScanned == 0) minDepth = 0;

            var signals = new JArray();
            // Divergence needs at least two distinct depths. Example: ports at depths 1 and 2
            // raise it, while two ports at depth 2 do not.
            bool divergence = portsScanned > 1 && depths.Count > 1;
            if (divergence)
                signals.Add("sibling_depth_divergence");
            if (emptyButPathed)
                signals.Add("empty_but_pathed");

            // When ports diverge in depth, a Graft/Flatten modifier on the deepest
            // port is the usual cause. This is surfaced as a hint, not a fact.
            string? likelyCause = null;
            if (divergence && deepestPort != null)
            {
                // Only the deepest port's modifiers are checked, and the first Graft or Flatten
                // found is named.
                foreach (var mod in deepestPort["modifiers"] as JArray ?? new JArray())
                {
                    string modName = mod.ToString();
                    if (modName == "Graft" || modName == "Flatten")
                    {
                        likelyCause = $"output '{deepestPort["name"]}' (index {deepestPort["index"]}) has " +
                                      $"modifier {modName}, which adds a data-tree level — likely intentional";
                        break;
                    }
                }
            }

            var structure = new JObject
            {
                ["min_depth"] = minDepth,
                ["max_depth"] = maxDepth,
                ["uniform"] = depths.Count <= 1,
                ["anomaly"] = signals.Count > 0,
                ["signals"] = signals
            };
            if (likelyCause != null)
                structure["likely_cause"] = likelyCause;
            return structure;
        }

        private JObject OutputPortToJson(Grasshopper.Kernel.IGH_Param p, int index)
        {
            var branches = new JArray();
            int totalValues = 0;
            bool truncated = false;
            int minDepth = int.MaxValue;
            int maxDepth = 0;

            // Depths are taken over every path before values are truncated, so they describe the
            // whole tree even when branches are cut off.
            foreach (var path in p.VolatileData.Paths)
            {
                if (path.Length < minDepth) minDepth = path.Length;
                if (path.Length > maxDepth) maxDepth = path.Length;
            }
            // With no paths the minimum is reset from int.MaxValue to 0, matching the maximum.
            if (p.VolatileData.PathCount == 0) minDepth = 0;

            foreach (GH_Path path in p.VolatileData.Paths)
            {
                // IGH_Structure doesn't expose a typed indexer; get_Branch returns
                // the raw list and each element is an IGH_Goo.
                var list = p.VolatileData.get_Branch(path);
                // A missing branch is skipped and does not appear in the branches list.
                if (list == null) continue;

                var values = new JArray();
                foreach (var item in list)
                {
                    // The 100-value cap counts across all branches of the port, not per branch;
                    // the branch in progress is kept with its partial values.
                    if (totalValues >= MaxValuesPerPort)
                    {
                        truncated = true;
                        break;
                    }
                    values.Add(SerializeGoo(item as IGH_Goo));
                    totalValues++;
                }
                branches.Add(new JObject
                {
                    ["path"] = path.ToString(),
                    ["path_depth"] = path.Length,
                    ["values"] = values
                });
                // Once the cap is hit, later branches are left out entirely, and truncated tells
                // the agent the list is incomplete.
                if (truncated) break;
            }

            return new JObject
            {
                ["index"] = index,
                ["name"] = p.Name ?? "",
                ["nickname"] = p.NickName ?? "",
                ["type"] = p.TypeName ?? "",
                ["data_count"] = p.VolatileData.DataCount,
                ["recipient_count"] = p.Recipients.Count,
                ["min_path_depth"] = minDepth,
                ["max_path_depth"] = maxDepth,
                ["modifiers"] = JArray.FromObject(Utils.GetModifiers(p)),
                ["truncated"] = truncated,
                ["branches"] = branches
            };
        }

        /// <summary>
        /// Serialize one Goo for agent consumption.
        /// Priority:
        ///   1. Primitive goos (bool, int, double, string, ...) → bare JSON value.
        ///   2. Rhino geometry / other goos → {type, summary} or {type, value} stub.
        /// </summary>
        private static JToken SerializeGoo(IGH_Goo? goo)
        {
            if (goo == null) return JValue.CreateNull();
            object? v;
            // Any exception from ScriptVariable is swallowed so that one bad item cannot fail the
            // whole read; the value then goes through the fallbacks.
            try { v = goo.ScriptVariable(); }
            catch { v = null; }

            // Fallback: when ScriptVariable() yields no primitive, probe the typed
            // CastTo<T>() so the agent still sees a bare value. Geometry goos are
            // excluded: their ToString() already produces a useful summary.
            if (!IsJsonPrimitive(v) && goo is not IGH_GeometricGoo)
            {
                // Double is tried before string, so a goo that can cast to both is reported as a
                // number.
                if (goo.CastTo<double>(out var d)) v = d;
                else if (goo.CastTo<string>(out var s) && s != null) v = s;
            }

            return MapValue(v, goo.TypeName ?? "", goo.ToString(), goo is IGH_GeometricGoo);
        }

        /// <summary>Primitive objects that map cleanly to JSON literals.</summary>
        private static bool IsJsonPrimitive(object? v) =>
            v is double or float or int or long or decimal or bool or string
               or Point3d or Vector3d or System.Drawing.Color;

        /// <summary>
        /// Convert a primitive .NET value (the result of IGH_Goo.ScriptVariable())
        /// into a JSON token an agent can consume directly. Geometric goos and
        /// anything unrecognised fall through to a stub carrying the Goo's
        /// ToString().
        /// </summary>
        internal static JToken MapValue(object? v, string typeName, string gooString, bool isGeometricGoo)
        {
            switch (v)
            {
                case double d: return d;
                // Float and decimal are widened to double so JSON holds a single number type;
                // decimal may lose precision.
                case float f: return (double)f;
                case int i: return i;
                case long l: return l;
                case decimal dec: return (double)dec;
                case bool b: return b;
                case string s: return s;
                case Point3d p: return new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };
                // Vectors use the same {x,y,z} object shape as Point3d.
                case Vector3d vec: return new JObject { ["x"] = vec.X, ["y"] = vec.Y, ["z"] = vec.Z };
                case System.Drawing.Color c:
                    // Uppercase hex RGB; alpha is dropped.
                    return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                default:
                    // Geometry, identified either by the value or by the goo kind, is labelled
                    // summary; anything else unrecognised is labelled value. Both carry the goo's
                    // ToString.
                    if (v is Rhino.Geometry.GeometryBase || isGeometricGoo)
                        return new JObject { ["type"] = typeName, ["summary"] = gooString };
                    return new JObject { ["type"] = typeName, ["value"] = gooString };
            }
        }
    }
}
