// Stand-in for RhinoCommon (the CAD host's API): names one part (face, edge, vertex, …) of a piece of geometry.
namespace Rhino.Geometry
{
    public struct ComponentIndex
    {
        internal ComponentIndex(ComponentIndexType type, int index)
        {
            ComponentIndexType = type;
            Index = index;
        }

        public ComponentIndexType ComponentIndexType { get; }

        internal int Index { get; }

        public override string ToString() => $"{ComponentIndexType}[{Index}]";
    }

    public enum ComponentIndexType
    {
        InvalidType = 0,
        BrepVertex,
        BrepEdge,
        BrepFace,
        MeshVertex,
        MeshTopologyVertex,
        MeshTopologyEdge,
        MeshFace,
        PolycurveSegment,
        SubdVertex,
        SubdEdge,
        SubdFace,
    }
}
