// Stand-in for RhinoCommon (the CAD host's API): a subdivision surface, held here as its control net.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>
    /// This stub keeps only the control points and each face's vertex indices; RhinoCommon's SubD
    /// also has an edge list, which this stub lacks.
    /// </summary>
    public class SubD : GeometryBase
    {
        internal SubD(IEnumerable<Point3d> vertices, IEnumerable<int[]> faces)
        {
            Vertices = vertices?.ToArray() ?? throw new ArgumentNullException(nameof(vertices));
            Faces = faces?.Select(f => (int[])f.Clone()).ToArray() ?? throw new ArgumentNullException(nameof(faces));
            foreach (int[] face in Faces)
            {
                if (face.Length < 3 || face.Any(i => i < 0 || i >= Vertices.Count))
                    throw new ArgumentException("Each face needs at least 3 indices of existing vertices.", nameof(faces));
            }
        }

        internal IReadOnlyList<Point3d> Vertices { get; }

        internal IReadOnlyList<int[]> Faces { get; }

        internal override ObjectType ObjectType => ObjectType.SubD;

        internal override IEnumerable<Point3d> DefiningPoints => Vertices;
    }
}
