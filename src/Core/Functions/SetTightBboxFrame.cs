/*
 * Sets or removes, on one or more Rhino objects, a user string holding the orientation frame for
 * the tight bounding box. Execute reads the active document and collects IDs through GetObjectIds.
 * Unless clearing, it builds a plane from three [x,y,z] arrays via TryReadPlane and TryVec. Each
 * ID then goes through Apply, which returns its own result entry, so a missing or unmodifiable
 * object does not stop the rest. Any thrown exception becomes a single error object.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using CyreTra.Core.Common.Serialization;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Set or clear the orientation frame attached to an object, which is used for
    /// its `tight_bbox` (oriented bounding box). Stored as a user string on the object.
    /// </summary>
    [MelratiaAgentTool("set_tight_bbox_frame",
        "Set or clear the orientation frame used for an object's tight_bbox. " +
        "Provide origin, x_axis and y_axis to set a frame, or clear=true to remove it " +
        "and fall back to the automatic (world/PCA) frame.",
        RequiresDocument = true, ModifiesDocument = true)]
    public class SetTightBboxFrame : ITool
    {
        /// <summary>
        /// User string key under which the formatted frame is stored; clearing deletes this key.
        /// </summary>
        private const string FrameKey = "MELRATIA_TIGHT_BBOX_FRAME";

        public JObject Execute(JObject parameters)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return new JObject { ["error"] = "No active document" };

                var objectIds = GetObjectIds(parameters);
                if (objectIds.Length == 0)
                    return new JObject { ["error"] = "No object IDs provided" };

                // When clear is true the plane stays Plane.Unset and is never written, so any
                // origin or axes sent with it are ignored.
                bool clear = parameters["clear"]?.ToObject<bool>() ?? false;
                Plane frame = Plane.Unset;
                if (!clear && !TryReadPlane(parameters, out frame))
                    return new JObject { ["error"] = "Provide origin, x_axis and y_axis (each [x,y,z]) to set a frame, or clear=true to remove it" };

                var results = new JArray();
                foreach (var id in objectIds)
                    results.Add(Apply(doc, id, clear, frame));

                // objects_processed counts every result entry, including per-object errors, so it
                // equals the number of parsed IDs.
                return new JObject
                {
                    ["status"] = "success",
                    ["objects_processed"] = results.Count,
                    ["results"] = results
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"Error setting tight_bbox frame: {ex.Message}");
                return new JObject { ["error"] = $"Error setting tight_bbox frame: {ex.Message}" };
            }
        }

        private JObject Apply(RhinoDoc doc, Guid objectId, bool clear, Plane frame)
        {
            var obj = doc.Objects.Find(objectId);
            if (obj == null)
                return new JObject { ["object_id"] = objectId.ToString(), ["status"] = "error", ["error"] = "Object not found" };

            // Edits go on a copy of the attributes, which ModifyAttributes then commits to the
            // document.
            var attrs = obj.Attributes.Duplicate();
            if (clear)
                attrs.DeleteUserString(FrameKey);
            else
                attrs.SetUserString(FrameKey, RhinoJsonSerializer.FormatFrame(frame));

            // A false return is reported for this object only; the other objects in the batch are
            // unaffected.
            if (!doc.Objects.ModifyAttributes(obj, attrs, quiet: true))
                return new JObject { ["object_id"] = objectId.ToString(), ["status"] = "error", ["error"] = "Failed to modify object attributes" };

            return new JObject
            {
                ["object_id"] = objectId.ToString(),
                ["status"] = "success",
                ["frame"] = clear ? "cleared" : "set"
            };
        }

        private static bool TryReadPlane(JObject parameters, out Plane plane)
        {
            plane = Plane.Unset;
            if (!TryVec(parameters["origin"], out var o) ||
                !TryVec(parameters["x_axis"], out var x) ||
                !TryVec(parameters["y_axis"], out var y))
                return false;

            // If the three vectors do not form a valid plane, IsValid fails and the caller gets
            // the same usage error as for missing arrays.
            var p = new Plane(new Point3d(o), x, y);
            if (!p.IsValid)
                return false;
            plane = p;
            return true;
        }

        private static bool TryVec(JToken token, out Vector3d vec)
        {
            vec = Vector3d.Zero;
            // Only a three-element array is accepted; an element that cannot convert to double
            // throws, and Execute's catch returns that as the error.
            if (!(token is JArray arr) || arr.Count != 3)
                return false;
            vec = new Vector3d(
                arr[0].ToObject<double>(),
                arr[1].ToObject<double>(),
                arr[2].ToObject<double>());
            return true;
        }

        private Guid[] GetObjectIds(JObject parameters)
        {
            // A parseable object_id wins and object_ids is ignored; an unparseable object_id falls
            // through to the list.
            if (parameters["object_id"] != null && Guid.TryParse(parameters["object_id"].ToString(), out var single))
                return new[] { single };

            // Unparseable entries are dropped silently and duplicates are kept, so ["bad", g, g]
            // yields two IDs and g is processed twice.
            if (parameters["object_ids"] is JArray arr)
                return arr.Where(t => Guid.TryParse(t.ToString(), out var _))
                          .Select(t => Guid.Parse(t.ToString()))
                          .ToArray();

            return Array.Empty<Guid>();
        }
    }
}
