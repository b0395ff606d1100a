// Stand-in for Grasshopper (the CAD host's API): the canvas state of a document object.
using System.Drawing;

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>Where an object sits on the canvas.</summary>
    public class GH_ObjectAttributes : IGH_Attributes
    {
        internal GH_ObjectAttributes(IGH_DocumentObject owner)
        {
            Owner = owner;
        }

        internal IGH_DocumentObject Owner { get; }

        public PointF Pivot { get; set; }
    }
}
