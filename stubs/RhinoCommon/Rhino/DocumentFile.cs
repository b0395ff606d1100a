// Stand-in for RhinoCommon (the CAD host's API): the stand-in's own small document file format (JSON).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// A document file is a JSON object:
    /// <c>{"format":"rhino-stand-in/1","strings":{key:value},"objects":[{"id":guid,"kind":...,"userStrings":{...}, ...geometry}]}</c>.
    /// Geometry by kind: point <c>location</c>; curve <c>points</c>; surface <c>rows</c> (rows of points);
    /// extrusion <c>profile</c> (points), <c>path</c> (vector), <c>capped</c>; brep <c>vertices</c>,
    /// <c>edges</c> (each a list of points), <c>faces</c> (count); mesh and subd <c>vertices</c> and
    /// <c>faces</c> (lists of vertex indices). A point or vector is <c>[x,y,z]</c>.
    /// </summary>
    internal static class DocumentFile
    {
        internal const string Format = "rhino-stand-in/1";

        /// <summary>
        /// Rhino itself saves documents as binary 3dm files, so this JSON text is not a file Rhino
        /// can open.
        /// </summary>
        internal static string Write(RhinoDoc doc)
        {
            var strings = new JsonObject();
            foreach (var pair in doc.Strings.Snapshot())
                strings[pair.Key] = pair.Value;

            var objects = new JsonArray();
            foreach (var obj in doc.Objects)
            {
                var node = WriteGeometry(obj.Geometry);
                node["id"] = obj.Id.ToString();
                var userStrings = new JsonObject();
                foreach (var pair in obj.Attributes.UserStrings)
                    userStrings[pair.Key] = pair.Value;
                node["userStrings"] = userStrings;
                objects.Add(node);
            }

            var root = new JsonObject { ["format"] = Format, ["strings"] = strings, ["objects"] = objects };
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        internal static void Read(RhinoDoc doc, string text)
        {
            JsonObject root;
            try
            {
                root = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException ex)
            {
                throw new FormatException("The file is not a stand-in document: " + ex.Message, ex);
            }
            if (root == null || (string)root["format"] != Format)
                throw new FormatException($"The file is not a stand-in document (expected format '{Format}').");

            if (root["strings"] is JsonObject strings)
                foreach (var pair in strings)
                    doc.Strings.SetString(pair.Key, (string)pair.Value);

            if (root["objects"] is JsonArray objects)
            {
                foreach (var item in objects.OfType<JsonObject>())
                {
                    var attributes = new ObjectAttributes();
                    if (item["userStrings"] is JsonObject userStrings)
                        foreach (var pair in userStrings)
                            attributes.SetUserString(pair.Key, (string)pair.Value);
                    doc.Objects.AddFromFile(Guid.Parse((string)item["id"]), ReadGeometry(item), attributes);
                }
            }
        }

        private static JsonObject WriteGeometry(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point p:
                    return new JsonObject { ["kind"] = "point", ["location"] = P(p.Location) };
                case Curve c:
                    return new JsonObject { ["kind"] = "curve", ["points"] = Ps(c.Points) };
                case Extrusion e:
                    return new JsonObject { ["kind"] = "extrusion", ["profile"] = Ps(e.Profile.Points), ["path"] = V(e.Path), ["capped"] = e.IsCapped };
                case Surface s:
                    return new JsonObject { ["kind"] = "surface", ["rows"] = new JsonArray(s.ControlPointRows.Select(r => (JsonNode)Ps(r)).ToArray()) };
                case Brep b:
                    return new JsonObject
                    {
                        ["kind"] = "brep",
                        ["vertices"] = Ps(b.Vertices),
                        ["edges"] = new JsonArray(b.Edges.All.Select(e => (JsonNode)Ps(e.Points)).ToArray()),
                        ["faces"] = b.FaceCount,
                    };
                case Mesh m:
                    return new JsonObject { ["kind"] = "mesh", ["vertices"] = Ps(m.Vertices), ["faces"] = Faces(m.Faces) };
                case SubD d:
                    return new JsonObject { ["kind"] = "subd", ["vertices"] = Ps(d.Vertices), ["faces"] = Faces(d.Faces) };
                default:
                    throw new NotSupportedException($"Geometry of type {geometry?.GetType().Name ?? "null"} cannot be saved.");
            }
        }

        private static GeometryBase ReadGeometry(JsonObject item)
        {
            string kind = (string)item["kind"];
            switch (kind)
            {
                case "point": return new Point(ToPoint(item["location"]));
                case "curve": return new Curve(ToPoints(item["points"]));
                case "surface": return new Surface(((JsonArray)item["rows"]).Select(ToPoints));
                case "extrusion": return new Extrusion(new Curve(ToPoints(item["profile"])), ToVector(item["path"]), (bool)item["capped"]);
                case "brep": return new Brep(ToPoints(item["vertices"]), ((JsonArray)item["edges"]).Select(e => new Curve(ToPoints(e))), (int)item["faces"]);
                case "mesh": return new Mesh(ToPoints(item["vertices"]), ToFaces(item["faces"]));
                case "subd": return new SubD(ToPoints(item["vertices"]), ToFaces(item["faces"]));
                default: throw new FormatException($"Unknown geometry kind '{kind}'.");
            }
        }

        private static JsonArray P(Point3d p) => new JsonArray(p.X, p.Y, p.Z);
        private static JsonArray V(Vector3d v) => new JsonArray(v.X, v.Y, v.Z);
        private static JsonArray Ps(IEnumerable<Point3d> points) => new JsonArray(points.Select(p => (JsonNode)P(p)).ToArray());
        private static JsonArray Faces(IEnumerable<int[]> faces) =>
            new JsonArray(faces.Select(f => (JsonNode)new JsonArray(f.Select(i => (JsonNode)i).ToArray())).ToArray());

        private static Point3d ToPoint(JsonNode node)
        {
            var a = (JsonArray)node;
            if (a.Count != 3)
                throw new FormatException("A point needs three coordinates.");
            return new Point3d((double)a[0], (double)a[1], (double)a[2]);
        }

        private static Vector3d ToVector(JsonNode node) => ToPoint(node).Minus(Point3d.Origin);

        private static IEnumerable<Point3d> ToPoints(JsonNode node) => ((JsonArray)node).Select(ToPoint).ToArray();

        private static IEnumerable<int[]> ToFaces(JsonNode node) =>
            ((JsonArray)node).Select(f => ((JsonArray)f).Select(i => (int)i).ToArray()).ToArray();
    }
}
