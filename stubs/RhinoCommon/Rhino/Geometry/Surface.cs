// Stand-in for RhinoCommon (the CAD host's API): an untrimmed surface, held here as a grid of control points.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        private readonly Point3d[][] _rows;

        /// <summary>A surface through a grid of control points: rows run along v, each row along u.</summary>
        internal Surface(IEnumerable<IEnumerable<Point3d>> controlPointRows)
        {
            _rows = controlPointRows?.Select(r => r.ToArray()).ToArray()
                ?? throw new ArgumentNullException(nameof(controlPointRows));
            if (_rows.Length < 2 || _rows.Any(r => r.Length < 2) || _rows.Any(r => r.Length != _rows[0].Length))
                throw new ArgumentException("A surface needs a rectangular grid of at least 2 x 2 points.", nameof(controlPointRows));
        }

        private protected Surface() { }

        internal IReadOnlyList<IReadOnlyList<Point3d>> ControlPointRows => _rows;

        /// <summary>
        /// The surface as a one-face brep: its four corners are the vertices and its four sides
        /// (the outer rows and columns of the grid) are the edges.
        /// </summary>
        public Brep ToBrep()
        {
            Point3d[] first = _rows[0];
            Point3d[] last = _rows[_rows.Length - 1];
            var vertices = new[] { first[0], first[first.Length - 1], last[last.Length - 1], last[0] };
            var edges = new List<Curve>
            {
                new Curve(first),
                new Curve(_rows.Select(r => r[r.Length - 1])),
                new Curve(last.Reverse()),
                new Curve(_rows.Reverse().Select(r => r[0])),
            };
            return new Brep(vertices, edges, faceCount: 1);
        }

        internal override ObjectType ObjectType => ObjectType.Surface;

        internal override IEnumerable<Point3d> DefiningPoints => _rows.SelectMany(r => r);
    }
}
