// Stand-in for RhinoCommon (the CAD host's API): a curve, held here as the polyline through its points.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Curve : GeometryBase
    {
        internal Curve(IEnumerable<Point3d> points)
        {
            Points = points?.ToArray() ?? throw new ArgumentNullException(nameof(points));
            if (Points.Count < 2)
                throw new ArgumentException("A curve needs at least two points.", nameof(points));
        }

        /// <summary>The polyline's points, in order; a closed curve repeats its first point at the end.</summary>
        internal IReadOnlyList<Point3d> Points { get; }

        internal bool IsClosed => Points.Count > 2 && Points[0].Equals(Points[Points.Count - 1]);

        /// <summary>The straight pieces of the polyline.</summary>
        internal int SegmentCount => Points.Count - 1;

        internal Point3d PointAtStart => Points[0];

        internal Point3d PointAtEnd => Points[Points.Count - 1];

        internal override ObjectType ObjectType => ObjectType.Curve;

        internal override IEnumerable<Point3d> DefiningPoints => Points;
    }
}
