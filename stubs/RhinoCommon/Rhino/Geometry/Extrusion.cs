// Stand-in for RhinoCommon (the CAD host's API): a profile curve swept along a straight path, optionally capped.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Extrusion : Surface
    {
        internal Extrusion(Curve profile, Vector3d path, bool capped)
        {
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            if (path.IsZero || !path.IsValid)
                throw new ArgumentException("The extrusion path must have a length.", nameof(path));
            Path = path;
            IsCapped = capped && profile.IsClosed;
        }

        internal Curve Profile { get; }

        internal Vector3d Path { get; }

        /// <summary>Only a closed profile can be capped.</summary>
        internal bool IsCapped { get; }

        /// <summary>
        /// The extrusion as a brep. With <paramref name="splitKinkyFaces"/> every straight piece of the
        /// profile becomes its own side face, with a vertical edge at each kink; otherwise the whole
        /// profile gives one side face, with a bottom edge, a top edge and, for a closed profile, one
        /// seam edge (an open profile has two end edges instead).
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            IReadOnlyList<Point3d> bottom = Profile.Points;
            Point3d[] top = bottom.Select(p => p.Plus(Path)).ToArray();
            bool closed = Profile.IsClosed;
            int corners = closed ? bottom.Count - 1 : bottom.Count;

            var vertices = new List<Point3d>();
            var edges = new List<Curve>();
            int sideFaces;
            if (splitKinkyFaces)
            {
                for (int i = 0; i < corners; i++)
                {
                    vertices.Add(bottom[i]);
                    vertices.Add(top[i]);
                    edges.Add(new Curve(new[] { bottom[i], top[i] }));
                }
                for (int i = 0; i < bottom.Count - 1; i++)
                {
                    edges.Add(new Curve(new[] { bottom[i], bottom[i + 1] }));
                    edges.Add(new Curve(new[] { top[i], top[i + 1] }));
                }
                sideFaces = Profile.SegmentCount;
            }
            else
            {
                vertices.Add(bottom[0]);
                vertices.Add(top[0]);
                edges.Add(new Curve(bottom));
                edges.Add(new Curve(top));
                edges.Add(new Curve(new[] { bottom[0], top[0] }));
                if (!closed)
                {
                    vertices.Add(bottom[bottom.Count - 1]);
                    vertices.Add(top[top.Length - 1]);
                    edges.Add(new Curve(new[] { bottom[bottom.Count - 1], top[top.Length - 1] }));
                }
                sideFaces = 1;
            }
            return new Brep(vertices, edges, sideFaces + (IsCapped ? 2 : 0));
        }

        internal override ObjectType ObjectType => ObjectType.Extrusion;

        internal override IEnumerable<Point3d> DefiningPoints => Profile.Points.Concat(Profile.Points.Select(p => p.Plus(Path)));
    }
}
