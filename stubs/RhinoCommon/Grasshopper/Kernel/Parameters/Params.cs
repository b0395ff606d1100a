// Stand-in for Grasshopper (the CAD host's API): the number, text and point parameters.
using System;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>A number parameter; converts text, booleans and integers to numbers.</summary>
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        internal static readonly Guid TypeId = new Guid("3e0f7a52-9c41-4d86-b2a7-5f18c6d90e13");

        public Param_Number()
            : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")
        {
        }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Number";

        private protected override bool TryConvert(IGH_Goo goo, out GH_Number result)
        {
            result = goo as GH_Number;
            if (result != null) return true;
            if (goo.CastTo(out double value))
            {
                result = new GH_Number(value);
                return true;
            }
            return false;
        }
    }

    /// <summary>A text parameter; any item converts to its text.</summary>
    public class Param_String : GH_PersistentParam<GH_String>
    {
        internal static readonly Guid TypeId = new Guid("8b5d2c17-4e6a-4f09-a3c8-71e2b94d0f56");

        public Param_String()
            : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")
        {
        }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Text";

        private protected override bool TryConvert(IGH_Goo goo, out GH_String result)
        {
            result = goo as GH_String;
            if (result != null) return true;
            if (goo.CastTo(out string text) && text != null)
            {
                result = new GH_String(text);
                return true;
            }
            return false;
        }
    }

    /// <summary>A point parameter; can hold references to point objects of the Rhino document.</summary>
    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        internal static readonly Guid TypeId = new Guid("c47e91a0-2d5b-4b3f-8e6c-09a1f7d2b845");

        public Param_Point()
            : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry")
        {
        }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Point";

        /// <summary>True when the point preview is switched off.</summary>
        public bool Hidden { get; set; }

        private protected override bool TryConvert(IGH_Goo goo, out GH_Point result)
        {
            result = goo as GH_Point;
            if (result != null) return true;
            if (goo.CastTo(out Point3d point))
            {
                result = new GH_Point(point);
                return true;
            }
            return false;
        }
    }
}
