// Stand-in for RhinoCommon (the CAD host's API): the kinds of document objects, as bit flags.
using System;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceReference = 0x1000,
        Grip = 0x4000,
        Hatch = 0x10000,
        SubD = 0x40000,
        Extrusion = 0x40000000,
    }
}
