using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace CyreTra.Core.Functions
{
    public class Utils
    {
        internal enum ReferenceMatch
        {
            Name,
            Guid,
            Ambiguous,
            NotFound
        }

        private static readonly Guid GrasshopperPluginId =
            new Guid("b45a29b1-4343-4035-989e-044e8580d9cf");


        public static GH_Document GetTargetDocument(GH_DocumentServer documentServer, string docId)
        {
            foreach (GH_Document doc in documentServer)
            {
                // GUIDs are compared as text ignoring case, so upper- and lower-case docId strings
                // both match.
                if (doc != null && string.Equals(doc.DocumentID.ToString(), docId, StringComparison.OrdinalIgnoreCase)) return doc;
            }
            throw new ArgumentException("Document not found");
        }

        /// <summary>
        /// Resolve a node reference as either its NickName (case-sensitive, unambiguous only) or its
        /// InstanceGuid. Returns null when there is no match or the NickName is ambiguous.
        /// Callers that must distinguish "not found" from "found but ambiguous" should use
        /// ResolveInstanceOrThrow instead.
        /// </summary>
        public static IGH_DocumentObject ResolveInstance(string reference, GH_Document doc)
        {
            if (string.IsNullOrWhiteSpace(reference) || doc == null) return null;

            IGH_DocumentObject nickMatch;
            int nickCount = CountNickNameMatches(reference, doc, out nickMatch);

            bool isGuid = Guid.TryParse(reference, out Guid guid);
            IGH_DocumentObject guidMatch = isGuid ? doc.FindObject(guid, true) : null;

            switch (ClassifyReference(nickCount, isGuid, guidMatch != null))
            {
                case ReferenceMatch.Name:
                    return nickMatch;
                case ReferenceMatch.Guid:
                    return guidMatch;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolve a node reference, throwing with an actionable message when it cannot be resolved —
        /// i.e. either no node matches, or the NickName matches more than one node (ambiguous), in which
        /// case the caller is told to disambiguate with the GUID.
        /// </summary>
        public static IGH_DocumentObject ResolveInstanceOrThrow(string reference, GH_Document doc)
        {
            IGH_DocumentObject resolved = ResolveInstance(reference, doc);
            if (resolved != null) return resolved;

            // ResolveInstance collapses ambiguous and not-found into null, so the names are
            // counted again here to pick the right message.
            int nickCount = CountNickNameMatches(reference, doc, out _);
            if (nickCount > 1)
            {
                throw new InvalidOperationException(
                    $"Reference '{reference}' is ambiguous — {nickCount} nodes share that name. " +
                    "Pass the node's InstanceGuid to disambiguate.");
            }
            throw new InvalidOperationException(
                $"Node '{reference}' not found. Pass a name unique within the document, or the node's InstanceGuid.");
        }

        /// <summary>
        /// Count how many nodes have a NickName exactly equal to <paramref name="reference"/>
        /// (case-sensitive). <paramref name="match"/> receives the last matching node.
        /// </summary>
        private static int CountNickNameMatches(string reference, GH_Document doc, out IGH_DocumentObject match)
        {
            match = null;
            int count = 0;

            if (doc == null || string.IsNullOrWhiteSpace(reference)) return 0;

            foreach (var obj in doc.Objects)
            {
                if (string.Equals(obj.NickName, reference, StringComparison.Ordinal))
                {
                    match = obj;
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Resolution policy: prefers an unambiguous NickName match, falls back to a GUID that
        /// actually resolves, and reports Ambiguous (never silently picks the first) when there are
        /// two or more NickName matches and no resolvable GUID.
        /// </summary>
        internal static ReferenceMatch ClassifyReference(int nickNameMatches, bool isGuid, bool guidFound)
        {
            // Exactly one NickName match wins even when the reference also parses as a GUID of
            // another node, so a node whose NickName looks like a GUID shadows that GUID.
            if (nickNameMatches == 1) return ReferenceMatch.Name;
            if (isGuid && guidFound) return ReferenceMatch.Guid;
            // Checked after the GUID so an ambiguous name that is also a resolvable GUID still
            // resolves; ambiguity is reported only when no GUID can rescue it.
            if (nickNameMatches > 1) return ReferenceMatch.Ambiguous;
            return ReferenceMatch.NotFound;
        }

        public static List<string> GetModifiers(IGH_Param param)
        {
            List<string> res = new List<string>();
            if (param.Simplify) res.Add("Simplify");
            if(param.Reverse) res.Add("Reverse");
            if(param.DataMapping == GH_DataMapping.Flatten) res.Add("Flatten");
            else if(param.DataMapping == GH_DataMapping.Graft) res.Add("Graft");
            return res;
        }

        public static (GhPortRef, IGH_Param) GetPort(string nodeUid, string portName, bool isInput, GH_Document doc)
        {
            IGH_DocumentObject obj = ResolveInstanceOrThrow(nodeUid, doc);
            if (obj is GH_Component component)
            {
                IList<IGH_Param> params_ = isInput ? component.Params.Input : component.Params.Output;
                for (int i = 0; i < params_.Count; i++)
                {
                    // Matches on Name, not NickName, and ordinally; a component with no such port
                    // falls through to (null, null) instead of throwing.
                    if (params_[i].Name == portName)
                    {
                        var ghPortRef = new GhPortRef
                        {
                            PortName = params_[i].Name,
                            PortIndex = i,
                            Modifiers = GetModifiers(params_[i])
                        };
                        return (ghPortRef, params_[i]);
                    }
                }
            }
            else if (obj is IGH_Param param)
            {
                // A free-standing param is its own single port, so PortIndex is 0 and portName is
                // ignored.
                var ghPortRef = new GhPortRef { PortName = param.Name, PortIndex = 0, Modifiers = GetModifiers(param) };
                return (ghPortRef, param);
            }
            return (null, null);
        }

        public static List<GhPortRef> GetOutputPortsDef(IGH_DocumentObject obj)
        {
            List<GhPortRef> res = new List<GhPortRef>();
            if (obj is GH_Component component)
            {
                foreach (IGH_Param port in component.Params.Output)
                {
                    res.Add(new GhPortRef
                    {
                        PortName = port.Name,
                        PortIndex = component.Params.Output.IndexOf(port),
                        Modifiers = GetModifiers(port)
                    });
                }
            }
            else if (obj is IGH_Param param)
            {
                res.Add(new GhPortRef { PortName = param.Name, PortIndex = 0, Modifiers = GetModifiers(param) });
            }
            return res;
        }

        /// <summary>
        /// Returns the number of Rhino-document objects stored via reference by <paramref name="param"/>.
        /// Only persistent params expose a PersistentData property; others are rejected up front
        /// with a clear message instead of silently doing nothing.
        /// </summary>
        public static int ApplyRhinoReferenceObjectIds(IGH_Param param, JArray refIds, RhinoDoc rhinoDoc)
        {
            // Looked up by reflection because PersistentData lives on generic persistent param
            // types, not on IGH_Param; dynamic then calls Clear, Append and DataCount on whatever
            // type it returns.
            var persistent = param.GetType().GetProperty("PersistentData");
            if (persistent == null)
                throw new Exception(
                    $"Param '{param.Name}' ({param.GetType().Name}) is not a persistent param and " +
                    "cannot hold Rhino object references. Use a persistent geometry param such as " +
                    "Brep, Surface, Curve, Point, Mesh, SubD or Geometry.");

            dynamic data = persistent.GetValue(param);
            // Existing references are always cleared first, so an empty or fully unresolvable
            // refIds leaves the param with no persistent data and the method returns 0.
            data.Clear();
            foreach (var token in refIds)
            {
                IGH_GeometricGoo goo = ResolveReferenceGoo(token, rhinoDoc);
                if (goo != null)
                {
                    // A rejected item is logged and skipped, not fatal, so the remaining
                    // references still bind and the returned count tells the caller how many held.
                    try
                    {
                        data.Append(goo);
                    }
                    catch (Exception innerEx)
                    {
                        Logger.Warning(
                            $"Param '{param.Name}' ({param.GetType().Name}) rejected a reference " +
                            $"({goo.GetType().Name}): {innerEx.Message}. The geometry type may not match the param type.");
                    }
                }
            }
            // Expiring with recompute true triggers a fresh solve so downstream nodes see the new
            // references.
            param.ExpireSolution(true);
            return (int)data.DataCount;
        }

        /// <summary>
        /// Resolve a single reference token into GH geometric goo.
        ///
        /// Accepts either:
        ///   - A JSON string (just the Rhino object guid). Binds the whole object.
        ///   - A JSON object { "guid": "...", "edge_index": N }. Binds a specific edge of a brep/surface/
        ///     extrusion.
        /// </summary>
        private static IGH_GeometricGoo ResolveReferenceGoo(JToken token, RhinoDoc rhinoDoc)
        {
            if (token is JObject refObj)
            {
                var guidToken = refObj["guid"];
                if (!Guid.TryParse(guidToken?.ToString(), out Guid objGuid))
                {
                    Logger.Warning($"Reference entry is missing a valid 'guid': {token}");
                    return null;
                }
                var rhinoObj = rhinoDoc?.Objects.FindId(objGuid);
                if (rhinoObj == null)
                {
                    Logger.Warning($"Rhino object with ID {objGuid} not found in the active document.");
                    return null;
                }

                // Brep edges are the only supported subobject references.
                var edgeIndexProp = refObj["edge_index"];
                // An object entry with no or negative edge_index is refused as a whole, not
                // treated as a whole-object reference; callers must pass a plain guid string for
                // that.
                if (!int.TryParse(edgeIndexProp?.ToString(), out int edgeIndex) || edgeIndex < 0)
                {
                    Logger.Warning(
                        $"Reference entry for {objGuid} has no valid 'edge_index'. Only brep edges bind " +
                        "as subobjects; reference the parent object for faces/vertices.");
                    return null;
                }
                Brep brepOfEdge = AsBrep(rhinoObj.Geometry);
                if (brepOfEdge == null)
                {
                    Logger.Warning(
                        $"Object {objGuid} is not a brep/surface/extrusion; edge references require a brep edge.");
                    return null;
                }
                // Edge indices are zero-based: a brep with 12 edges accepts 0 to 11.
                if (edgeIndex >= brepOfEdge.Edges.Count)
                {
                    Logger.Warning(
                        $"edge_index {edgeIndex} is out of range for object {objGuid} ({brepOfEdge.Edges.Count} edges).");
                    return null;
                }
                // Only the object id and edge index are stored; the brep built by AsBrep is used
                // just for the range check.
                return new GH_Curve(objGuid, edgeIndex);
            }

            // Plain GUID string: whole-object reference.
            if (!(token is JValue) || !Guid.TryParse(token?.ToString(), out Guid guid2))
                return null;

            var rhinoObj2 = rhinoDoc?.Objects.FindId(guid2);
            if (rhinoObj2 == null)
            {
                Logger.Warning($"Rhino object with ID {guid2} not found in the active document.");
                return null;
            }
            var goo = MakeReferenceGoo(rhinoObj2.Geometry, guid2);
            if (goo == null)
                Logger.Warning($"Unsupported geometry type for Rhino object with ID {guid2}.");
            return goo;
        }

        /// <summary>Coerce brep-backed geometry to a Brep so edge sub-objects can be
        /// looked up uniformly. Returns null when the object has no brep representation.</summary>
        private static Brep AsBrep(GeometryBase geom)
        {
            if (geom is Brep b) return b;
            // splitKinkyFaces changes face and edge topology, so edge_index counts edges of this
            // split brep, which need not match the edge numbering of the extrusion itself.
            if (geom is Extrusion e) return e.ToBrep(splitKinkyFaces: true);
            if (geom is Surface s) return s.ToBrep();
            return null;
        }

        /// <summary>
        /// Build the matching GH geometric goo for a whole Rhino object, stamping the guid as the
        /// reference ID.
        /// </summary>
        private static IGH_GeometricGoo MakeReferenceGoo(GeometryBase geom, Guid refId)
        {
            // Extrusions bind as Brep goo because Grasshopper has no separate extrusion goo here.
            if (geom is Brep or Extrusion) return new GH_Brep { ReferenceID = refId };
            // Order matters: Brep and Extrusion are tested before Surface so they never fall into
            // the surface case.
            if (geom is Surface) return new GH_Surface { ReferenceID = refId };
            if (geom is Curve) return new GH_Curve { ReferenceID = refId };
            if (geom is Point) return new GH_Point { ReferenceID = refId };
            if (geom is Mesh) return new GH_Mesh { ReferenceID = refId };
            if (geom is SubD) return new GH_SubD { ReferenceID = refId };
            return null;
        }

        /// <summary>True for GH objects that are a script component: implements the
        /// RhinoCodePlatform IScriptComponent interface, or exposes a writable 'Code' property.</summary>
        public static bool IsScriptComponent(IGH_DocumentObject obj)
        {
            if (obj == null) return false;
            var type = obj.GetType();
            foreach (var i in type.GetInterfaces())
            {
                // Compared by full name because the interface's assembly is not referenced, so an
                // is-check against the type is not possible.
                if (i.FullName == "RhinoCodePlatform.GH.IScriptComponent") return true;
            }
            var code = type.GetProperty("Code");
            // A readable-only Code property does not count; the setter is what lets a component
            // accept new script text.
            return code != null && code.CanWrite;
        }

        /// <summary>An output param that carries script stdout/error text (Param_String).</summary>
        public static bool IsScriptStdoutParam(IGH_Param param)
        {
            return param is Param_String;
        }

        /// <summary>Name of a hint option taken from its readable string TypeName property;
        /// null if it cannot be resolved.</summary>
        private static string HintTypeName(object hint)
        {
            if (hint == null) return null;
            var typeNameProp = hint.GetType().GetProperty("TypeName");
            if (typeNameProp == null || !typeNameProp.CanRead) return null;
            return typeNameProp.GetValue(hint) as string;
        }

        /// <summary>Readable and writable public property of <paramref name="t"/> that could carry the
        /// current type hint: an exact "TypeHint" first, then any name containing "TypeHint".</summary>
        private static PropertyInfo FindTypeHintProperty(Type t)
        {
            var exact = t.GetProperty("TypeHint");
            if (exact != null && exact.CanRead && exact.CanWrite) return exact;
            foreach (var p in t.GetProperties())
            {
                if (!p.CanRead || !p.CanWrite) continue;
                var n = p.Name;
                // Fallback returns the first readable and writable property whose name contains
                // TypeHint, in reflection order, which is not guaranteed to be stable.
                if (n.IndexOf("TypeHint", StringComparison.OrdinalIgnoreCase) >= 0) return p;
            }
            return null;
        }

        /// <summary>Locate the param's type-hint collection: a property named TypeHints /
        /// Hints / AvailableTypeHints that is enumerable. Returns null if none is present.</summary>
        private static object FindHintCollection(IGH_Param param)
        {
            var t = param.GetType();
            foreach (var name in new[] { "TypeHints", "Hints", "AvailableTypeHints" })
            {
                var p = t.GetProperty(name);
                if (p != null && p.CanRead && p.GetValue(param) is IEnumerable src) return src;
            }
            return null;
        }

        /// <summary>The param's available type hint options with display names. Empty list when the
        /// param exposes no options.</summary>
        public static List<JObject> GetAvailableTypeHints(IGH_Param param)
        {
            var list = new List<JObject>();
            if (param == null) return list;
            var coll = FindHintCollection(param);
            foreach (var hint in EnumerateHints(coll))
            {
                var name = HintTypeName(hint);
                if (!string.IsNullOrEmpty(name)) list.Add(new JObject { ["name"] = name });
            }
            return list;
        }

        /// <summary>Enumerate the hint option objects: a live IEnumerable when present.</summary>
        private static List<object> EnumerateHints(object coll)
        {
            var list = new List<object>();
            if (coll is IEnumerable e) foreach (var h in e) list.Add(h);
            return list;
        }

        /// <summary>The name of the currently selected type hint, or null when the param
        /// exposes no hints / no current value can be resolved.</summary>
        public static string GetCurrentTypeHint(IGH_Param param)
        {
            if (param == null) return null;
            var coll = FindHintCollection(param);
            // A collection method GetSelected is preferred; if it is absent or names nothing, the
            // property read below is tried.
            var current = coll?.GetType().GetMethod("GetSelected", Type.EmptyTypes);
            if (current != null)
            {
                var sel = HintTypeName(current.Invoke(coll, null));
                if (!string.IsNullOrEmpty(sel)) return sel;
            }
            var p = FindTypeHintProperty(param.GetType());
            if (p == null) return null;
            return HintTypeName(p.GetValue(param));
        }

        /// <summary>Select a type hint by name (e.g. "Brep", "GeometryBase"). Name matching is exact
        /// first, then substring with common alias needles. Throws with the available hint list when
        /// the name matches nothing. Returns true once selected.</summary>
        public static bool SetInputTypeHint(IGH_Param param, string hintName)
        {
            if (param == null) throw new ArgumentNullException(nameof(param));
            if (string.IsNullOrWhiteSpace(hintName)) throw new ArgumentException("type_hint is required and cannot be empty.");
            var coll = FindHintCollection(param);
            var prop = FindTypeHintProperty(param.GetType());
            if (coll == null && prop == null)
                throw new ArgumentException(
                    $"Param '{param.Name}' ({param.GetType().Name}) does not support type hints. " +
                    "Type hints apply to script-component inputs (Python 3 Script, C# Script, GhPython).");

            // When only the property exists, coll is null and candidates is empty, so ResolveHint
            // returns null and the call throws with the no-hints message.
            var candidates = EnumerateHints(coll);
            object selected = ResolveHint(candidates, hintName);
            if (selected == null)
            {
                var names = new List<string>();
                foreach (var c in candidates) { var n = HintTypeName(c); if (!string.IsNullOrEmpty(n)) names.Add(n); }
                throw new ArgumentException(
                    $"Unknown type_hint '{hintName}' for param '{param.Name}'. " +
                    (names.Count > 0 ? "Available: " + string.Join(", ", names) + "." : "This param exposes no enumerable type hints."));
            }

            var selectedName = HintTypeName(selected);
            // Selecting by the resolved option's own name, not the caller's text, so an alias such
            // as "point" selects the exact option name such as Point3d.
            var select = coll?.GetType().GetMethod("Select", new[] { typeof(string) });
            if (select != null)
                select.Invoke(coll, new object[] { selectedName });
            else if (prop != null)
                prop.SetValue(param, selected);
            else
                throw new ArgumentException($"Param '{param.Name}' exposes type hints but no way to select one (neither a TypeHints.Select(string) method nor a writable TypeHint property).");

            param.ExpireSolution(true);
            return true;
        }

        /// <summary>Match a caller's hint name against the available options: exact
        /// name match first, then a substring/alias match using the needles of <see cref="AliasNeedles"/>.</summary>
        private static object ResolveHint(List<object> available, string hintName)
        {
            if (available.Count == 0) return null;
            foreach (var a in available)
                if (string.Equals(HintTypeName(a), hintName, StringComparison.OrdinalIgnoreCase)) return a;
            // Needles are tried in order and each scans all options, so for "geometry" an option
            // containing GeometryBase wins over one merely containing Geometry.
            foreach (var needle in AliasNeedles(hintName))
            {
                foreach (var a in available)
                {
                    var n = HintTypeName(a);
                    if (!string.IsNullOrEmpty(n) && n.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return a;
                }
            }
            return null;
        }

        /// <summary>Canonical needles for common hint aliases: "Geometry" maps to
        /// GeometryBase, "Point" to Point3d, "Vector" to Vector3d (RhinoCommon names).</summary>
        private static string[] AliasNeedles(string hintName)
        {
            switch (hintName.Trim().ToLowerInvariant())
            {
                case "geometry": return new[] { "GeometryBase", "Geometry" };
                case "brep": return new[] { "Brep" };
                case "surface": return new[] { "Surface" };
                case "curve": return new[] { "Curve" };
                case "mesh": return new[] { "Mesh" };
                case "subd": return new[] { "SubD" };
                case "point": return new[] { "Point3d", "Point" };
                case "vector": return new[] { "Vector3d", "Vector" };
                case "line": return new[] { "Line" };
                case "plane": return new[] { "Plane" };
                case "none": return new[] { "No Type Hint" };
                // Unknown names search for themselves as a substring, e.g. "Curv" would still
                // select an option named Curve.
                default: return new[] { hintName };
            }
        }

        public static void ConnectTo(IGH_Param sourceParam, IGH_Param targetParam, GhEdge edge, GH_Document doc)
        {
            targetParam.AddSource(sourceParam);
            // Modifiers only switch flags on; a modifier absent from the list leaves whatever the
            // target already had. Graft after Flatten in the list wins, since the last assignment
            // stands.
            if(edge.To?.Modifiers != null)
            {
                foreach(var mod in edge.To.Modifiers)
                {
                    if (mod == "Simplify") targetParam.Simplify = true;
                    else if(mod == "Reverse") targetParam.Reverse = true;
                    else if(mod == "Flatten") targetParam.DataMapping = GH_DataMapping.Flatten;
                    else if(mod == "Graft") targetParam.DataMapping = GH_DataMapping.Graft;
                }
            }
            
            // Solves right after wiring so data read next reflects the new connection.
            targetParam.ExpireSolution(false);
            SolveSynchronously(doc);
        }

        /// <summary>
        /// Run <paramref name="action"/> on whichever thread "owns" the GH canvas:
        /// - If the canvas exists and <c>InvokeRequired</c> is already false (we're on it),
        ///   invoke inline.
        /// - If the canvas exists and we're off-thread, marshal via <c>canvas.Invoke</c>.
        /// - If no canvas exists, fall back to <c>RhinoApp.InvokeOnUiThread</c> and wait up to 30 s.
        /// Exceptions thrown inside a marshalled action are rethrown on the caller's thread.
        /// </summary>
        public static T RunOnGhUiThread<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            T result = default;
            Exception caught = null;

            // Captures the result and any exception inside the marshalled delegate so both can be
            // surfaced on the calling thread after Invoke or the wait returns.
            void Invoke()
            {
                try { result = action(); }
                catch (Exception ex) { caught = ex; }
            }

            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null && !canvas.InvokeRequired)
            {
                // Already on the canvas thread, so the action runs directly and its exceptions
                // propagate unwrapped, unlike the marshalled paths below, which wrap them in
                // InvalidOperationException.
                return action();
            }
            if (canvas != null)
            {
                canvas.Invoke((Action)Invoke);
            }
            else
            {
                // No canvas yet: marshal to Rhino's UI thread and block until completion.
                var done = new ManualResetEventSlim(false);
                // done is set in finally so the waiting thread is released even when the action
                // throws; without it the caller would sit out the full 30 s timeout.
                void InvokeWithSignal()
                {
                    try { Invoke(); }
                    finally { done.Set(); }
                }
                RhinoApp.InvokeOnUiThread((Action)InvokeWithSignal);
                // On timeout the queued action may still run later on the UI thread, writing
                // result and caught after this method has already thrown.
                if (!done.Wait(TimeSpan.FromSeconds(30)))
                {
                    throw new TimeoutException("GH UI thread marshalling timed out after 30 s.");
                }
            }

            if (caught != null)
                throw new InvalidOperationException($"GH UI thread invocation failed: {caught.Message}", caught);

            return result;
        }

        /// <summary>void overload of <see cref="RunOnGhUiThread{T}"/>.</summary>
        public static void RunOnGhUiThread(Action action)
        {
            RunOnGhUiThread(new Func<bool>(() => { action(); return true; }));
        }

        /// <summary>
        /// Request a solution on <paramref name="doc"/> and block until the solve completes or
        /// <paramref name="timeoutMs"/> elapses. Returns true if the solve completed within the
        /// timeout, false on timeout or if the action couldn't be dispatched.
        ///
        /// When <c>RhinoApp.InvokeRequired</c> is false, <c>NewSolution(false)</c> is called inline
        /// on the calling thread; otherwise a solution is scheduled and <c>SolutionEnd</c> is awaited.
        /// </summary>
        public static bool SolveSynchronously(GH_Document doc, int timeoutMs = 15000)
        {
            // A disabled document does not solve, so waiting on SolutionEnd would only time out;
            // report false at once instead.
            if (doc == null || !doc.Enabled) return false;

            if (!RhinoApp.InvokeRequired)
            {
                try
                {
                    // Inline path: NewSolution runs the solve to completion on this thread, so
                    // returning true means it finished; false asks it not to expire every object
                    // first.
                    doc.NewSolution(expireAllObjects: false);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Warning($"SolveSynchronously inline solve threw: {ex.Message}");
                    return false;
                }
            }

            var done = new ManualResetEventSlim(false);

            // SolutionEnd fires on every solve of the document, so any solve ending after
            // subscription releases the wait, not only the one scheduled below.
            void Handler(object sender, GH_SolutionEventArgs e) => done.Set();

            void Subscribe() => doc.SolutionEnd += Handler;
            void Unsubscribe() => doc.SolutionEnd -= Handler;

            try
            {
                // Subscribe + schedule on the GH UI thread so we don't race the canvas paint.
                RunOnGhUiThread(() =>
                {
                    Subscribe();
                    // The 5 is the delay in milliseconds before Grasshopper starts the scheduled
                    // solve.
                    doc.ScheduleSolution(5);
                });

                bool finished = done.Wait(timeoutMs);

                // Unsubscribes on the UI thread whether or not the solve finished, so the handler
                // never outlives this call and never calls Set on the disposed event.
                RunOnGhUiThread(() => Unsubscribe());

                if (!finished)
                {
                    Logger.Warning($"SolveSynchronously timed out after {timeoutMs}ms; reported data may be stale.");
                }
                return finished;
            }
            catch (Exception ex)
            {
                Logger.Warning($"SolveSynchronously event-wait threw: {ex.Message}");
                // Best-effort cleanup: a second failure while unsubscribing is swallowed so the
                // original failure is what gets logged and reported as false.
                try { RunOnGhUiThread(() => Unsubscribe()); } catch { }
                return false;
            }
            finally
            {
                done.Dispose();
            }
        }

        public static GH_Document ResolveTargetDocument(string documentId, bool ensureReady = true)
        {
            if (ensureReady)
            {
                EnsureGrasshopperReady();
            }

            var server = Grasshopper.Instances.DocumentServer
                         ?? throw new InvalidOperationException("Grasshopper is not loaded. Open Grasshopper before calling GH tools.");

            // An explicit documentId always wins over the active canvas, and a wrong id throws
            // from GetTargetDocument rather than falling back.
            if (!string.IsNullOrEmpty(documentId))
            {
                return GetTargetDocument(server, documentId);
            }

            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas?.Document == null)
            {
                throw new InvalidOperationException("No active Grasshopper canvas. Open a GH document or pass document_id.");
            }
            return canvas.Document;
        }

        /// <summary>
        /// Ensures the Grasshopper editor is visible. If it is not, this loads the Grasshopper plugin,
        /// issues the "_Grasshopper" command and blocks until the editor appears, or until the
        /// timeout elapses. Once the editor is visible, the capability warmer is started.
        /// </summary>
        /// <param name="timeoutMs">How long to wait for the GH window to come up.</param>
        /// <param name="pollMs">Sleep between visibility checks.</param>
        public static void EnsureGrasshopperReady(int timeoutMs = 15000, int pollMs = 100)
        {
            if (IsGrasshopperEditorVisible())
            {
                global::CyreTra.Core.GrasshopperCapabilities.GrasshopperCapabilityWarmer.Shared
                    .WarmInBackground("gh-ready");
                return;
            }

            try
            {
                // Loading is only a probe; failure is logged and the command below still decides
                // whether the editor appears.
                Rhino.PlugIns.PlugIn.LoadPlugIn(GrasshopperPluginId);
            }
            catch (Exception ex)
            {
                Logger.Warning($"GH plugin LoadPlugIn probe threw (continuing): {ex.Message}");
            }

            // RunScript must run on Rhino's UI thread: inline when already there, otherwise marshalled.
            if (!RhinoApp.InvokeRequired)
            {
                RhinoApp.RunScript("_Grasshopper", false);

                if (IsGrasshopperEditorVisible())
                {
                    global::CyreTra.Core.GrasshopperCapabilities.GrasshopperCapabilityWarmer.Shared
                        .WarmInBackground("gh-ready");
                    return;
                }
                // Caps the inline wait at 500 ms even when timeoutMs is larger, e.g. timeoutMs
                // 15000 gives a 500 ms window.
                var racyEditorReadyDeadline = DateTime.UtcNow.AddMilliseconds(
                    Math.Min(timeoutMs, 500));
                while (DateTime.UtcNow < racyEditorReadyDeadline)
                {
                    if (IsGrasshopperEditorVisible())
                    {
                        global::CyreTra.Core.GrasshopperCapabilities.GrasshopperCapabilityWarmer.Shared
                            .WarmInBackground("gh-ready");
                        return;
                    }
                    Thread.Sleep(pollMs);
                }

                throw new InvalidOperationException(
                    "grasshopper_unavailable: GH editor did not become visible after issuing the " +
                    "_Grasshopper command from the UI thread. Rhino may be busy, Grasshopper may " +
                    "not be installed in this Rhino, or the user may have cancelled the editor load.");
            }
            else
            {
                // Off the UI thread the command is queued, not awaited, so the loop below is what
                // detects whether the editor came up.
                RhinoApp.InvokeOnUiThread((Action)(() => RhinoApp.RunScript("_Grasshopper", false)));
            }

            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (IsGrasshopperEditorVisible()) {
                    global::CyreTra.Core.GrasshopperCapabilities.GrasshopperCapabilityWarmer.Shared
                        .WarmInBackground("gh-ready");
                    return;
                }
                Thread.Sleep(pollMs);
            }
            throw new InvalidOperationException(
                $"grasshopper_unavailable: GH editor did not become visible within {timeoutMs}ms " +
                "after issuing the _Grasshopper command. Rhino may be busy, Grasshopper may not " +
                "be installed in this Rhino, or the user may have cancelled the editor load.");
        }

        private static bool IsGrasshopperEditorVisible()
        {
            // Read the editor's Visible property via reflection.
            var editor = Grasshopper.Instances.DocumentEditor;
            if (editor == null) return false;
            try
            {
                var visibleProp = editor.GetType().GetProperty("Visible");
                if (visibleProp != null && visibleProp.CanRead)
                {
                    // The cast throws if Visible is not a bool; the catch turns that into false.
                    return (bool)visibleProp.GetValue(editor);
                }
            }
            catch
            {
                // Treat an unreadable Visible property as not visible.
            }
            return false;
        }

        /// <summary>
        /// Returns true if <paramref name="param"/>'s volatile data carries geometry: either a
        /// top-level <see cref="IGH_GeometricGoo"/>, or a <c>GH_ObjectWrapper</c> whose value is a
        /// nested <c>IGH_Structure</c> holding a <c>GeometryBase</c> or <see cref="IGH_GeometricGoo"/>
        /// one level down.
        /// </summary>
        public static bool HasGeometricGoo(IGH_Param param)
        {
            if (param is null) return false;
            foreach (var path in param.VolatileData.Paths)
            {
                IList list = param.VolatileData.get_Branch(path);
                if (list == null) continue;
                foreach (var value in list)
                {
                    if (value is IGH_GeometricGoo) return true;
                    // Descends only one level into a wrapped structure; deeper nesting is not
                    // checked.
                    if (value is GH_ObjectWrapper wrapper && wrapper.Value is IGH_Structure nested)
                    {
                        foreach (var nestedPath in nested.Paths)
                        {
                            IList nestedList = nested.get_Branch(nestedPath);
                            if (nestedList == null) continue;
                            foreach (var item in nestedList)
                            {
                                if (item is GeometryBase || item is IGH_GeometricGoo) return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True if any branch of <paramref name="param"/>'s volatile data contains an
        /// <see cref="IGH_GeometricGoo"/> instance with
        /// <see cref="IGH_GeometricGoo.IsReferencedGeometry"/> set — i.e. the param holds
        /// Rhino document reference geometry.
        /// </summary>
        public static bool HasReferencedGeometricGoo(IGH_Param param)
        {
            if (param is null) return false;
            foreach (var path in param.VolatileData.Paths)
            {
                IList list = param.VolatileData.get_Branch(path);
                if (list == null) continue;
                foreach (var value in list)
                {
                    if (value is IGH_GeometricGoo geo && geo.IsReferencedGeometry) return true;
                }
            }
            return false;
        }

        /// <summary>Hint for a script input whose values arrive in the script body as a System.Guid
        /// of the GH scratch document. Returns null when <paramref name="willArriveAsGuid"/> is false.</summary>
        public static string GetGuidInputResolutionHint(bool willArriveAsGuid, string nickname)
        {
            if (!willArriveAsGuid) return null;

            var displayNickname = string.IsNullOrEmpty(nickname) ? "<input>" : nickname;
            return $"Geometry on this input arrives in the script body as a System.Guid that " +
                   $"belongs to the GH scratch document (whether doc-referenced or GH-computed). " +
                   $"Resolve with ghdoc.Objects.FindId({displayNickname}).Geometry — " +
                   $"NOT Rhino.RhinoDoc.ActiveDoc, which returns None.";
        }

        /// <summary>True when a script input's type hint lets a Guid through unconverted: an
        /// absent/empty hint, "object", "no type hint" or "ghdoc object".</summary>
        public static bool IsGuidProducingHint(string hintName)
        {
            if (string.IsNullOrWhiteSpace(hintName)) return true;
            var normalized = hintName.Trim().ToLowerInvariant();
            if (normalized == "object" || normalized == "no type hint" || normalized == "ghdoc object")
                return true;
            return false;
        }

        /// <summary>Hint when the param's volatile data holds data that Rhino will NOT render in the
        /// viewport: values wrapped in <c>GH_ObjectWrapper</c>, as script outputs produce. Returns
        /// null if no hint applies.</summary>
        public static string GetGeometryNotVisibleHint(IGH_Param param)
        {
            // Empty data needs no hint, and text outputs never preview, so both return null before
            // scanning.
            if (param == null || param.VolatileData.DataCount == 0) return null;
            // Text output params are not expected to preview anything.
            if (IsScriptStdoutParam(param)) return null;

            bool hasGeometryLeaf = false;
            bool hasOtherObjectLeaf = false;

            foreach (var path in param.VolatileData.Paths)
            {
                IList list = param.VolatileData.get_Branch(path);
                if (list == null) continue;
                foreach (var v in list)
                {
                    if (v is GH_ObjectWrapper wrapper)
                    {
                        var inner = wrapper.Value;
                        if (inner is GeometryBase) hasGeometryLeaf = true;
                        else if (inner != null && !(inner is IGH_Structure) && !(inner is string) && !(inner is double) && !(inner is int))
                        {
                            hasOtherObjectLeaf = true;
                        }
                    }
                }
            }

            // Geometry leaves take precedence: when both kinds are present, only the RunScript
            // hint is returned.
            if (hasGeometryLeaf)
            {
                return "RunScript return — GH Python3 wraps 'def RunScript(...)' return values " +
                       "in GH_ObjectWrapper which is NOT previewed in the Rhino viewport. " +
                       "Fix: REMOVE the RunScript function. Assign output variables directly at " +
                       "MODULE LEVEL (outside any def):   tablero = box.ToBrep()   ← correct (module level, single geometry).   patas = gh.DataTree[rg.Brep](); patas.Add(b, GH_Path(i))   ← correct (module level, list). " +
                       "Do NOT use 'def RunScript(...): return tablero, patas' — returns are NOT previewed.";
            }
            if (hasOtherObjectLeaf)
            {
                return "Python list assigned to output port — GH Python3 wraps Python lists in " +
                       "GH_ObjectWrapper which is NOT previewed in the Rhino viewport. " +
                       "Fix: use DataTree at MODULE LEVEL (NOT inside RunScript):   import Grasshopper as gh    patas = gh.DataTree[rg.Brep]()    patas.Add(brep, gh.Kernel.Data.GH_Path(i))  ← one call per item. " +
                       "Do NOT use 'patas = [brep1, brep2]'. Do NOT wrap in RunScript.";
            }
            return null;
        }

        /// <summary>
        /// Parse a single-port reference token into a <see cref="GhPortRef"/>.
        /// Required: PortName (or name). Optional: PortIndex, Modifiers.
        /// Throws ArgumentException naming the offending field if the token is malformed.
        /// </summary>
        public static GhPortRef ParsePortRef(JToken token, string paramName)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new ArgumentException($"{paramName} is required.");
            }
            if (token.Type != JTokenType.Object)
            {
                throw new ArgumentException($"{paramName} must be an object with at least PortName. Got: {token.Type}.");
            }

            var o = (JObject)token;
            // PortName is tried before name, both ignoring case; an empty PortName string does not
            // fall back to name and is rejected.
            var portName = (o.GetValue("PortName", StringComparison.OrdinalIgnoreCase))?.ToString()
                           ?? o.GetValue("name", StringComparison.OrdinalIgnoreCase)?.ToString();
            if (string.IsNullOrEmpty(portName))
            {
                throw new ArgumentException($"{paramName}.PortName is required. Received: {token.ToString(Newtonsoft.Json.Formatting.None)}");
            }

            var modifiers = o.GetValue("Modifiers", StringComparison.OrdinalIgnoreCase)?.ToObject<List<string>>()
                            ?? new List<string>();
            var portIndexToken = o.GetValue("PortIndex", StringComparison.OrdinalIgnoreCase);
            // PortIndex is kept only when it is a JSON integer; a string such as "1" becomes null
            // rather than failing.
            int? portIndex = portIndexToken is JValue { Type: JTokenType.Integer } jv
                ? (int?)jv.Value<int>()
                : null;

            return new GhPortRef { PortName = portName, PortIndex = portIndex, Modifiers = modifiers };
        }
    }
}
