// Stand-in for Grasshopper (the CAD host's API): geometric data items, which may reference Rhino objects.
using System;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// A geometric item. When <see cref="ReferenceID"/> is set and no value was given, the value is
    /// loaded from the object of that id in the active Rhino document the first time it is read.
    /// </summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        private bool _loadTried;

        private protected GH_GeometricGoo()
        {
        }

        private protected GH_GeometricGoo(T value) : base(value)
        {
        }

        public Guid ReferenceID { get; set; }

        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;

        public override T Value
        {
            get
            {
                if (!HasValue && !_loadTried && IsReferencedGeometry)
                {
                    // The flag is set before the lookup, so loading is tried once per item, from
                    // whichever Rhino document is active at the first read. It is never tried
                    // again, even if ReferenceID changes. Grasshopper instead loads referenced
                    // geometry through LoadGeometry, which can be called again.
                    _loadTried = true;
                    var geometry = Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(ReferenceID)?.Geometry;
                    if (geometry != null && TryFromGeometry(geometry, out T loaded))
                        base.Value = loaded;
                }
                return base.Value;
            }
            set => base.Value = value;
        }

        /// <summary>The value this item takes from a referenced Rhino object's geometry.</summary>
        private protected abstract bool TryFromGeometry(GeometryBase geometry, out T value);

        public override object ScriptVariable()
        {
            T value = Value;
            return HasValue ? (object)value : null;
        }

        public override string ToString()
        {
            T value = Value;
            if (HasValue) return IsReferencedGeometry ? $"Referenced {TypeName}" : base.ToString();
            return IsReferencedGeometry ? $"Referenced {TypeName} (object {ReferenceID} not found)" : "Null " + TypeName;
        }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }

        /// <summary>
        /// Internal in this stub, unlike Grasshopper, where GH_Point(Point3d) is a public
        /// constructor that plug-ins use to wrap points.
        /// </summary>
        internal GH_Point(Point3d value) : base(value) { }

        public override string TypeName => "Point";

        private protected override bool TryFromGeometry(GeometryBase geometry, out Point3d value)
        {
            if (geometry is Point point)
            {
                value = point.Location;
                return true;
            }
            value = default;
            return false;
        }

        public override string ToString()
        {
            Point3d value = Value;
            return HasValue ? Grasshopper.Kernel.Types.GooConvert.Format(value) : base.ToString();
        }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        /// <summary>
        /// Only a parameterless constructor, as for the curve, surface and mesh types below.
        /// Grasshopper also gives these types public constructors that take the geometry itself.
        /// </summary>
        public GH_Brep() { }

        public override string TypeName => "Brep";

        private protected override bool TryFromGeometry(GeometryBase geometry, out Brep value)
        {
            value = BrepOf(geometry);
            return value != null;
        }

        /// <summary>The geometry as a brep: a brep itself, or an extrusion or surface converted; null for anything else.</summary>
        internal static Brep BrepOf(GeometryBase geometry) => geometry switch
        {
            Brep b => b,
            Extrusion e => e.ToBrep(true),
            Surface s => s.ToBrep(),
            _ => null
        };
    }

    public class GH_Surface : GH_GeometricGoo<Surface>
    {
        public GH_Surface() { }

        public override string TypeName => "Surface";

        private protected override bool TryFromGeometry(GeometryBase geometry, out Surface value)
        {
            value = geometry as Surface;
            return value != null;
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }

        /// <summary>References edge <paramref name="ref_edge"/> of the brep (or surface, extrusion) <paramref name="ref_guid"/>.</summary>
        public GH_Curve(Guid ref_guid, int ref_edge)
        {
            ReferenceID = ref_guid;
            EdgeIndex = ref_edge;
        }

        /// <summary>The referenced brep edge, or -1 when the whole object is referenced.</summary>
        internal int EdgeIndex { get; } = -1;

        public override string TypeName => "Curve";

        private protected override bool TryFromGeometry(GeometryBase geometry, out Curve value)
        {
            value = null;
            if (EdgeIndex < 0)
            {
                value = geometry as Curve;
                return value != null;
            }
            Brep brep = GH_Brep.BrepOf(geometry);
            if (brep == null || EdgeIndex >= brep.Edges.Count) return false;
            value = brep.Edges[EdgeIndex];
            return value != null;
        }

        public override string ToString()
        {
            if (EdgeIndex >= 0 && IsReferencedGeometry)
            {
                Curve value = Value;
                return HasValue
                    ? $"Referenced Curve (edge {EdgeIndex} of {ReferenceID})"
                    : $"Referenced Curve (edge {EdgeIndex} of {ReferenceID} not found)";
            }
            return base.ToString();
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }

        public override string TypeName => "Mesh";

        private protected override bool TryFromGeometry(GeometryBase geometry, out Mesh value)
        {
            value = geometry as Mesh;
            return value != null;
        }
    }

    public class GH_SubD : GH_GeometricGoo<SubD>
    {
        public GH_SubD() { }

        public override string TypeName => "SubD";

        private protected override bool TryFromGeometry(GeometryBase geometry, out SubD value)
        {
            value = geometry as SubD;
            return value != null;
        }
    }
}
