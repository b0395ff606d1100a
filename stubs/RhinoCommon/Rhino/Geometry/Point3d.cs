// Stand-in for RhinoCommon (the CAD host's API): a location in 3-D space.
using System;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        internal Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }

        /// <summary>
        /// X, Y and Z are read-only in this stub, and the three-number constructor is internal; in
        /// RhinoCommon both the coordinates' setters and that constructor are public.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>The host's "unset" marker value for coordinates.</summary>
        internal const double UnsetValue = -1.23432101234321e+308;

        internal static Point3d Unset => new Point3d(UnsetValue, UnsetValue, UnsetValue);

        internal static Point3d Origin => new Point3d(0, 0, 0);

        internal bool IsValid =>
            X != UnsetValue && Y != UnsetValue && Z != UnsetValue &&
            double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

        /// <summary>The vector from <paramref name="from"/> to this point.</summary>
        internal Vector3d Minus(Point3d from) => new Vector3d(X - from.X, Y - from.Y, Z - from.Z);

        internal Point3d Plus(Vector3d v) => new Point3d(X + v.X, Y + v.Y, Z + v.Z);

        internal double DistanceTo(Point3d other) => Minus(other).Length;

        internal bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }
}
