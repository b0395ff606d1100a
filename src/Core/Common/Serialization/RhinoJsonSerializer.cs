/*
 * Formats a Rhino plane as compact single-line JSON, writing its origin and each of its three axes
 * as an [x, y, z] array, for storage in user strings.
 */
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace CyreTra.Core.Common.Serialization
{
    /// <summary>
    /// JSON text of Rhino values, as they are stored in user strings.
    /// </summary>
    public static class RhinoJsonSerializer
    {
        /// <summary>{"origin":[x,y,z],"x_axis":[…],"y_axis":[…],"z_axis":[…]}</summary>
        public static string FormatFrame(Plane frame)
        {
            // Formatting.None leaves out all whitespace and line breaks, so the text fits in one
            // user string value.
            return new JObject
            {
                ["origin"] = new JArray(frame.Origin.X, frame.Origin.Y, frame.Origin.Z),
                ["x_axis"] = new JArray(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z),
                ["y_axis"] = new JArray(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z),
                ["z_axis"] = new JArray(frame.ZAxis.X, frame.ZAxis.Y, frame.ZAxis.Z)
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
