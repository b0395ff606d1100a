// Stand-in for RhinoCommon (the CAD host's API): a boundary representation (faces joined along edges).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Brep : GeometryBase
    {
        internal Brep(IEnumerable<Point3d> vertices, IEnumerable<Curve> edges, int faceCount)
        {
            Vertices = vertices?.ToArray() ?? throw new ArgumentNullException(nameof(vertices));
            Edges = new BrepEdgeList(edges ?? throw new ArgumentNullException(nameof(edges)));
            if (faceCount < 0)
                throw new ArgumentOutOfRangeException(nameof(faceCount));
            FaceCount = faceCount;
        }

        public BrepEdgeList Edges { get; }

        /// <summary>
        /// These are bare points, whereas RhinoCommon's Brep.Vertices is a list of BrepVertex
        /// objects.
        /// </summary>
        internal IReadOnlyList<Point3d> Vertices { get; }

        /// <summary>
        /// RhinoCommon's Brep exposes a Faces list of BrepFace objects; this stub keeps only a
        /// count.
        /// </summary>
        internal int FaceCount { get; }

        /// <summary>The closed box spanned by two opposite corners: 8 vertices, 12 edges, 6 faces.</summary>
        internal static Brep CreateBox(Point3d cornerA, Point3d cornerB)
        {
            double[] xs = { Math.Min(cornerA.X, cornerB.X), Math.Max(cornerA.X, cornerB.X) };
            double[] ys = { Math.Min(cornerA.Y, cornerB.Y), Math.Max(cornerA.Y, cornerB.Y) };
            double[] zs = { Math.Min(cornerA.Z, cornerB.Z), Math.Max(cornerA.Z, cornerB.Z) };
            var v = new Point3d[8];
            for (int k = 0; k < 2; k++)
            {
                v[4 * k + 0] = new Point3d(xs[0], ys[0], zs[k]);
                v[4 * k + 1] = new Point3d(xs[1], ys[0], zs[k]);
                v[4 * k + 2] = new Point3d(xs[1], ys[1], zs[k]);
                v[4 * k + 3] = new Point3d(xs[0], ys[1], zs[k]);
            }
            var edges = new List<Curve>();
            for (int i = 0; i < 4; i++)
            {
                edges.Add(new Curve(new[] { v[i], v[(i + 1) % 4] }));
                edges.Add(new Curve(new[] { v[4 + i], v[4 + (i + 1) % 4] }));
                edges.Add(new Curve(new[] { v[i], v[4 + i] }));
            }
            return new Brep(v, edges, faceCount: 6);
        }

        internal override ObjectType ObjectType => ObjectType.Brep;

        internal override IEnumerable<Point3d> DefiningPoints => Vertices.Concat(Edges.All.SelectMany(e => e.Points));
    }
}
