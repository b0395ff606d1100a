// Stand-in for RhinoCommon (the CAD host's API): the base of every geometry kind a document object can hold.
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        private protected GeometryBase() { }

        /// <summary>The object type a document object holding this geometry reports.</summary>
        internal abstract ObjectType ObjectType { get; }

        /// <summary>The points that define this geometry (locations, control points or vertices).</summary>
        internal abstract IEnumerable<Point3d> DefiningPoints { get; }
    }
}
