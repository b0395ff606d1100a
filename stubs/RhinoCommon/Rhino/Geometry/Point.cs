// Stand-in for RhinoCommon (the CAD host's API): a point object's geometry.
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        internal Point(Point3d location)
        {
            Location = location;
        }

        internal Point3d Location { get; }

        internal override ObjectType ObjectType => ObjectType.Point;

        internal override IEnumerable<Point3d> DefiningPoints => new[] { Location };
    }
}
