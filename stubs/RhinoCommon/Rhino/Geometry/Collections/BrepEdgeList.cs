// Stand-in for RhinoCommon (the CAD host's API): the edges of a brep.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public class BrepEdgeList
    {
        private readonly Curve[] _edges;

        internal BrepEdgeList(IEnumerable<Curve> edges)
        {
            _edges = edges.ToArray();
            if (_edges.Any(e => e == null))
                throw new ArgumentException("An edge cannot be null.", nameof(edges));
        }

        public int Count => _edges.Length;

        /// <summary>The curve along edge <paramref name="index"/> (zero-based).</summary>
        internal Curve this[int index] => _edges[index];

        internal IEnumerable<Curve> All => _edges;
    }
}
