// Stand-in for RhinoCommon (the CAD host's API): a direction and length in 3-D space.
using System;

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// X, Y and Z are read-only in this stub, while RhinoCommon's Vector3d lets each of them be
        /// set.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);

        internal static Vector3d Unset => new Vector3d(Point3d.UnsetValue, Point3d.UnsetValue, Point3d.UnsetValue);

        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        internal bool IsValid =>
            X != Point3d.UnsetValue && Y != Point3d.UnsetValue && Z != Point3d.UnsetValue &&
            double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

        internal bool IsZero => X == 0 && Y == 0 && Z == 0;

        /// <summary>This vector scaled to length 1, or <see cref="Zero"/> when it has no length.</summary>
        internal Vector3d Unitized()
        {
            double length = Length;
            return length > 0 && double.IsFinite(length) ? new Vector3d(X / length, Y / length, Z / length) : Zero;
        }

        internal static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        internal static double DotProduct(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        internal Vector3d Scaled(double t) => new Vector3d(X * t, Y * t, Z * t);

        internal bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }
}
