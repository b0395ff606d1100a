// Stand-in for Grasshopper (the CAD host's API): the interfaces of data items ("goo").
using System;

namespace Grasshopper.Kernel.Types
{
    /// <summary>One item of data flowing through a document.</summary>
    public interface IGH_Goo
    {
        /// <summary>A readable name of the item's type ("Number", "Text", "Point", ...).</summary>
        string TypeName { get; }

        /// <summary>The plain .NET value a script sees for this item (double, string, Point3d, geometry, ...).</summary>
        object ScriptVariable();

        /// <summary>Converts the item to <typeparamref name="Q"/> when a conversion exists.</summary>
        bool CastTo<Q>(out Q target);
    }

    /// <summary>A geometric item, possibly referencing an object of the Rhino document.</summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        /// <summary>The id of the Rhino object this item references (Guid.Empty when it references none).</summary>
        Guid ReferenceID { get; set; }

        bool IsReferencedGeometry { get; }
    }
}
