// Stand-in for RhinoCommon (the CAD host's API): an oriented plane (origin and three orthonormal axes).
using System;

namespace Rhino.Geometry
{
    public struct Plane
    {
        /// <summary>
        /// A plane through <paramref name="origin"/> whose X axis runs along
        /// <paramref name="xDirection"/> and whose Y axis lies in the plane of the two directions.
        /// Zero-length or parallel directions give an invalid plane.
        /// </summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            Vector3d x = xDirection.Unitized();
            Vector3d z = Vector3d.CrossProduct(xDirection, yDirection).Unitized();
            if (x.IsZero || z.IsZero || !xDirection.IsValid || !yDirection.IsValid)
            {
                XAxis = YAxis = ZAxis = Vector3d.Zero;
                return;
            }
            XAxis = x;
            ZAxis = z;
            YAxis = Vector3d.CrossProduct(z, x).Unitized();
        }

        private Plane(Point3d origin, Vector3d x, Vector3d y, Vector3d z)
        {
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = z;
        }

        public static Plane Unset => new Plane(Point3d.Unset, Vector3d.Unset, Vector3d.Unset, Vector3d.Unset);

        public Point3d Origin { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }

        /// <summary>True when the origin is set and the three axes are unit length and mutually perpendicular.</summary>
        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid)
                    return false;
                const double tol = 1e-9;
                return Math.Abs(XAxis.Length - 1) < tol && Math.Abs(YAxis.Length - 1) < tol && Math.Abs(ZAxis.Length - 1) < tol
                    && Math.Abs(Vector3d.DotProduct(XAxis, YAxis)) < tol
                    && Math.Abs(Vector3d.DotProduct(YAxis, ZAxis)) < tol
                    && Math.Abs(Vector3d.DotProduct(ZAxis, XAxis)) < tol;
            }
        }

        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }
}
