// Stand-in for Grasshopper (the CAD host's API): number, text, boolean and colour data items.
using System.Drawing;

namespace Grasshopper.Kernel.Types
{
    public class GH_Number : GH_Goo<double>
    {
        internal GH_Number(double value) : base(value) { }

        public override string TypeName => "Number";
    }

    public class GH_String : GH_Goo<string>
    {
        internal GH_String(string value) : base(value ?? string.Empty) { }

        public override string TypeName => "Text";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        internal GH_Boolean(bool value) : base(value) { }

        public override string TypeName => "Boolean";
    }

    public class GH_Colour : GH_Goo<Color>
    {
        internal GH_Colour(Color value) : base(value) { }

        public override string TypeName => "Colour";
    }

    /// <summary>Wraps any object that has no data item type of its own.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        internal GH_ObjectWrapper(object value) : base(value) { }

        public override string TypeName => "Object Wrapper";
    }
}
