// Stand-in for Grasshopper (the CAD host's API): saving documents to files and opening them again.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using RhinoCodePlatform.GH;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Reads and writes documents. The stand-in's file format is its own plain JSON (not the host's
    /// .gh archive):
    /// <code>
    /// { "format": "melratia-gh-standin", "version": 1, "document_id": "...",
    ///   "objects": [ { "type_id", "instance_id", "name", "nickname", "pivot": [x, y], "hidden"?,
    ///                  "slider": {min, max, value}?, "panel_text"?, "toggle"?, "button"?, "script"?,
    ///                  "param": {port}?  (free-standing parameters), "inputs": [port], "outputs": [port] } ],
    ///   "wires": [ { "source", "source_output", "target", "target_input" } ] }
    /// </code>
    /// A port is <c>{ name, nickname, mapping, simplify, reverse, type_hint?, stdout?, persistent? }</c>;
    /// persistent data is a list of <c>{ path: [..], items: [goo] }</c>; a goo is <c>{number}</c>,
    /// <c>{text}</c>, <c>{boolean}</c>, <c>{point: [x,y,z]}</c>, <c>{colour: argb}</c> or
    /// <c>{ref: kind, id, edge?}</c>. Wires name objects by instance id and ports by index (-1: the
    /// object itself is the parameter).
    /// </summary>
    public class GH_DocumentIO
    {
        internal const string FormatName = "melratia-gh-standin";
        internal const int FormatVersion = 1;

        public GH_DocumentIO()
        {
        }

        public GH_DocumentIO(GH_Document doc)
        {
            Document = doc;
        }

        public GH_Document Document { get; private set; }

        /// <summary>Writes <see cref="Document"/> to its <see cref="GH_Document.FilePath"/>; false when that fails.</summary>
        public bool Save()
        {
            var doc = Document;
            if (doc == null || string.IsNullOrWhiteSpace(doc.FilePath)) return false;
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(doc.FilePath));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                string json = Write(doc).ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                File.WriteAllText(doc.FilePath, json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Reads a document written by <see cref="Save"/> into <see cref="Document"/>; false when it cannot.</summary>
        public bool Open(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                if (root == null || (string)root["format"] != FormatName) return false;
                var doc = Read(root);
                doc.FilePath = path;
                Document = doc;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static JsonObject Write(GH_Document doc)
        {
            var objects = new JsonArray();
            var wires = new JsonArray();
            var topLevel = doc.Objects;

            foreach (var obj in topLevel)
            {
                var o = new JsonObject
                {
                    ["type_id"] = obj.ComponentGuid.ToString(),
                    ["class"] = obj.GetType().FullName,
                    ["instance_id"] = obj.InstanceGuid.ToString(),
                    ["name"] = obj.Name,
                    ["nickname"] = obj.NickName
                };
                if (obj.Attributes != null)
                    o["pivot"] = new JsonArray(obj.Attributes.Pivot.X, obj.Attributes.Pivot.Y);
                switch (obj)
                {
                    case GH_Component c: o["hidden"] = c.Hidden; break;
                    case Param_Point p: o["hidden"] = p.Hidden; break;
                }
                switch (obj)
                {
                    case GH_NumberSlider s:
                        o["slider"] = new JsonObject { ["min"] = s.Slider.Minimum, ["max"] = s.Slider.Maximum, ["value"] = s.Slider.Value };
                        break;
                    case GH_Panel panel: o["panel_text"] = panel.UserText; break;
                    case GH_BooleanToggle toggle: o["toggle"] = toggle.Value; break;
                    case GH_ButtonObject button: o["button"] = button.ButtonDown; break;
                    case GH_ColourSwatch swatch: o["colour"] = swatch.SwatchColour.ToArgb(); break;
                }
                if (obj is ScriptComponent script) o["script"] = script.Text;
                if (obj is IGH_Component component)
                {
                    o["inputs"] = new JsonArray(component.Params.Input.Select(p => (JsonNode)WritePort(p, component)).ToArray());
                    o["outputs"] = new JsonArray(component.Params.Output.Select(p => (JsonNode)WritePort(p, component)).ToArray());
                }
                else if (obj is IGH_Param param)
                {
                    o["param"] = WritePort(param, null);
                }
                objects.Add(o);

                // Wires are written from their target side.
                var targets = obj is IGH_Component comp
                    ? comp.Params.Input.Select((p, i) => (Param: p, Index: i))
                    : obj is IGH_Param own ? new[] { (Param: own, Index: -1) } : Enumerable.Empty<(IGH_Param, int)>();
                foreach (var (target, targetIndex) in targets)
                {
                    foreach (var source in target.Sources)
                    {
                        if (!TryLocate(source, topLevel, out var sourceObject, out int sourceIndex)) continue;
                        wires.Add(new JsonObject
                        {
                            ["source"] = sourceObject.InstanceGuid.ToString(),
                            ["source_output"] = sourceIndex,
                            ["target"] = obj.InstanceGuid.ToString(),
                            ["target_input"] = targetIndex
                        });
                    }
                }
            }

            return new JsonObject
            {
                ["format"] = FormatName,
                ["version"] = FormatVersion,
                ["document_id"] = doc.DocumentID.ToString(),
                ["objects"] = objects,
                ["wires"] = wires
            };
        }

        private static bool TryLocate(IGH_Param param, IList<IGH_DocumentObject> topLevel, out IGH_DocumentObject owner, out int outputIndex)
        {
            foreach (var obj in topLevel)
            {
                if (ReferenceEquals(obj, param))
                {
                    owner = obj;
                    outputIndex = -1;
                    return true;
                }
                if (obj is IGH_Component component)
                {
                    int index = component.Params.Output.IndexOf(param);
                    if (index >= 0)
                    {
                        owner = obj;
                        outputIndex = index;
                        return true;
                    }
                }
            }
            owner = null;
            outputIndex = -1;
            return false;
        }

        private static JsonObject WritePort(IGH_Param param, IGH_Component owner)
        {
            var o = new JsonObject
            {
                ["name"] = param.Name,
                ["nickname"] = param.NickName,
                ["mapping"] = param.DataMapping.ToString(),
                ["simplify"] = param.Simplify,
                ["reverse"] = param.Reverse
            };
            if (param is ScriptVariableParam variable) o["type_hint"] = variable.TypeHints.GetSelected().TypeName;
            if (owner is ScriptComponent script && ReferenceEquals(script.StdOut, param)) o["stdout"] = true;
            var persistent = param.GetType().GetProperty("PersistentData")?.GetValue(param) as IGH_Structure;
            if (persistent != null && persistent.DataCount > 0)
            {
                var branches = new JsonArray();
                foreach (var path in persistent.Paths)
                {
                    var items = new JsonArray();
                    foreach (var item in persistent.get_Branch(path))
                        items.Add(WriteGoo(item as IGH_Goo));
                    branches.Add(new JsonObject
                    {
                        ["path"] = new JsonArray(path.Indices.Select(i => (JsonNode)i).ToArray()),
                        ["items"] = items
                    });
                }
                o["persistent"] = branches;
            }
            return o;
        }

        private static JsonNode WriteGoo(IGH_Goo goo)
        {
            if (goo is IGH_GeometricGoo geo && geo.IsReferencedGeometry)
            {
                var reference = new JsonObject
                {
                    ["ref"] = goo.TypeName.ToLowerInvariant(),
                    ["id"] = geo.ReferenceID.ToString()
                };
                if (goo is GH_Curve curve && curve.EdgeIndex >= 0) reference["edge"] = curve.EdgeIndex;
                return reference;
            }
            switch (goo)
            {
                case GH_Number n: return new JsonObject { ["number"] = n.Value };
                case GH_String s: return new JsonObject { ["text"] = s.Value };
                case GH_Boolean b: return new JsonObject { ["boolean"] = b.Value };
                case GH_Point p when p.HasValue: return new JsonObject { ["point"] = new JsonArray(p.Value.X, p.Value.Y, p.Value.Z) };
                case GH_Colour c: return new JsonObject { ["colour"] = c.Value.ToArgb() };
                // Goo of any other type is saved as null in this stub, whereas the host's archive
                // stores every item of persistent data through that item's own serialization.
                default: return null;
            }
        }

        private static GH_Document Read(JsonObject root)
        {
            var doc = new GH_Document();
            if (Guid.TryParse((string)root["document_id"], out Guid id) && !IsOpenDocumentId(id))
                doc.DocumentID = id;

            var server = GH_ComponentServer.Standard;
            var byId = new Dictionary<Guid, IGH_DocumentObject>();
            foreach (var node in root["objects"] as JsonArray ?? new JsonArray())
            {
                if (!(node is JsonObject o)) continue;
                if (!Guid.TryParse((string)o["type_id"], out Guid typeId)) continue;
                var proxy = server.EmitObjectProxy(typeId);
                if (proxy == null) continue;
                var obj = proxy.CreateInstance();
                if (obj is GH_DocumentObject docObject && Guid.TryParse((string)o["instance_id"], out Guid instanceId))
                    docObject.InstanceGuid = instanceId;
                obj.Name = (string)o["name"] ?? obj.Name;
                obj.NickName = (string)o["nickname"] ?? obj.NickName;
                obj.CreateAttributes();
                if (o["pivot"] is JsonArray pivot && pivot.Count == 2)
                    obj.Attributes.Pivot = new PointF(pivot[0].GetValue<float>(), pivot[1].GetValue<float>());
                ReadObjectState(obj, o);
                doc.AddObject(obj, false);
                byId[obj.InstanceGuid] = obj;
            }

            foreach (var node in root["wires"] as JsonArray ?? new JsonArray())
            {
                if (!(node is JsonObject w)) continue;
                if (!Guid.TryParse((string)w["source"], out Guid sourceId) || !Guid.TryParse((string)w["target"], out Guid targetId)) continue;
                if (!byId.TryGetValue(sourceId, out var sourceObject) || !byId.TryGetValue(targetId, out var targetObject)) continue;
                var source = PortOf(sourceObject, w["source_output"]?.GetValue<int>() ?? -1, output: true);
                var target = PortOf(targetObject, w["target_input"]?.GetValue<int>() ?? -1, output: false);
                if (source != null && target != null && !ReferenceEquals(source, target)) target.AddSource(source);
            }
            return doc;
        }

        private static bool IsOpenDocumentId(Guid id) =>
            Instances.DocumentServer != null && Instances.DocumentServer.Any(d => d.DocumentID == id);

        private static IGH_Param PortOf(IGH_DocumentObject obj, int index, bool output)
        {
            if (index < 0) return obj as IGH_Param;
            if (!(obj is IGH_Component component)) return null;
            var list = output ? component.Params.Output : component.Params.Input;
            return index < list.Count ? list[index] : null;
        }

        private static void ReadObjectState(IGH_DocumentObject obj, JsonObject o)
        {
            bool hidden = o["hidden"]?.GetValue<bool>() ?? false;
            switch (obj)
            {
                case GH_Component c: c.Hidden = hidden; break;
                case Param_Point p: p.Hidden = hidden; break;
            }
            switch (obj)
            {
                case GH_NumberSlider slider when o["slider"] is JsonObject s:
                    slider.Slider.Minimum = s["min"]?.GetValue<decimal>() ?? slider.Slider.Minimum;
                    slider.Slider.Maximum = s["max"]?.GetValue<decimal>() ?? slider.Slider.Maximum;
                    slider.Slider.Value = s["value"]?.GetValue<decimal>() ?? slider.Slider.Value;
                    break;
                case GH_Panel panel: panel.UserText = (string)o["panel_text"] ?? string.Empty; break;
                case GH_BooleanToggle toggle: toggle.Value = o["toggle"]?.GetValue<bool>() ?? false; break;
                case GH_ButtonObject button: button.ButtonDown = o["button"]?.GetValue<bool>() ?? false; break;
                case GH_ColourSwatch swatch when o["colour"] != null: swatch.SwatchColour = Color.FromArgb(o["colour"].GetValue<int>()); break;
            }
            if (obj is ScriptComponent script)
            {
                script.Text = (string)o["script"] ?? string.Empty;
                RebuildScriptPorts(script, o["inputs"] as JsonArray, o["outputs"] as JsonArray);
            }
            if (obj is IGH_Component component)
            {
                ReadPorts(component.Params.Input, o["inputs"] as JsonArray);
                ReadPorts(component.Params.Output, o["outputs"] as JsonArray);
            }
            else if (obj is IGH_Param param && o["param"] is JsonObject port)
            {
                ReadPort(param, port);
            }
        }

        private static void RebuildScriptPorts(ScriptComponent script, JsonArray inputs, JsonArray outputs)
        {
            if (inputs != null)
            {
                foreach (var old in script.Params.Input.ToList()) script.Params.UnregisterInputParameter(old);
                for (int i = 0; i < inputs.Count; i++)
                    script.Params.RegisterInputParam(script.CreateParameter(GH_ParameterSide.Input, i), i);
            }
            if (outputs != null)
            {
                foreach (var old in script.Params.Output.ToList()) script.Params.UnregisterOutputParameter(old);
                for (int i = 0; i < outputs.Count; i++)
                {
                    bool stdout = outputs[i]?["stdout"]?.GetValue<bool>() ?? false;
                    var param = stdout ? script.StdOut : script.CreateParameter(GH_ParameterSide.Output, i);
                    script.Params.RegisterOutputParam(param, i);
                }
            }
        }

        private static void ReadPorts(List<IGH_Param> ports, JsonArray saved)
        {
            if (saved == null) return;
            for (int i = 0; i < ports.Count && i < saved.Count; i++)
                if (saved[i] is JsonObject port) ReadPort(ports[i], port);
        }

        private static void ReadPort(IGH_Param param, JsonObject o)
        {
            param.Name = (string)o["name"] ?? param.Name;
            param.NickName = (string)o["nickname"] ?? param.NickName;
            if (Enum.TryParse((string)o["mapping"], out GH_DataMapping mapping)) param.DataMapping = mapping;
            param.Simplify = o["simplify"]?.GetValue<bool>() ?? false;
            param.Reverse = o["reverse"]?.GetValue<bool>() ?? false;
            if (param is ScriptVariableParam variable && o["type_hint"] != null)
                variable.TypeHints.Select((string)o["type_hint"]);
            if (o["persistent"] is JsonArray branches)
            {
                // Only number, string and point parameters get their persistent data back in this
                // stub; in the host, each parameter reads back its own persistent data whatever
                // its type.
                switch (param)
                {
                    case Param_Number n: ReadPersistent(n.PersistentData, branches); break;
                    case Param_String s: ReadPersistent(s.PersistentData, branches); break;
                    case Param_Point p: ReadPersistent(p.PersistentData, branches); break;
                }
            }
        }

        private static void ReadPersistent<T>(GH_Structure<T> data, JsonArray branches) where T : class, IGH_Goo
        {
            data.Clear();
            foreach (var node in branches)
            {
                if (!(node is JsonObject branch)) continue;
                var indices = (branch["path"] as JsonArray)?.Select(i => i.GetValue<int>()).ToArray() ?? new[] { 0 };
                var target = data.EnsurePath(new GH_Path(indices));
                foreach (var item in branch["items"] as JsonArray ?? new JsonArray())
                {
                    var goo = ReadGoo(item as JsonObject);
                    if (goo == null) target.Add(null);
                    else if (goo is T typed) target.Add(typed);
                }
            }
        }

        private static IGH_Goo ReadGoo(JsonObject o)
        {
            if (o == null) return null;
            if (o["number"] != null) return new GH_Number(o["number"].GetValue<double>());
            if (o["text"] != null) return new GH_String((string)o["text"]);
            if (o["boolean"] != null) return new GH_Boolean(o["boolean"].GetValue<bool>());
            if (o["point"] is JsonArray p && p.Count == 3)
                return new GH_Point(new Rhino.Geometry.Point3d(p[0].GetValue<double>(), p[1].GetValue<double>(), p[2].GetValue<double>()));
            if (o["colour"] != null) return new GH_Colour(Color.FromArgb(o["colour"].GetValue<int>()));
            if (o["ref"] != null && Guid.TryParse((string)o["id"], out Guid id))
            {
                switch ((string)o["ref"])
                {
                    case "point": return new GH_Point { ReferenceID = id };
                    case "brep": return new GH_Brep { ReferenceID = id };
                    case "surface": return new GH_Surface { ReferenceID = id };
                    case "mesh": return new GH_Mesh { ReferenceID = id };
                    case "subd": return new GH_SubD { ReferenceID = id };
                    case "curve":
                        return o["edge"] != null ? new GH_Curve(id, o["edge"].GetValue<int>()) : new GH_Curve { ReferenceID = id };
                }
            }
            return null;
        }
    }
}
