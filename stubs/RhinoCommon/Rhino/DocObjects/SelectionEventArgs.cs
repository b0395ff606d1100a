// Stand-in for RhinoCommon (the CAD host's API): the arguments of the document's selection events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.DocObjects
{
    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc document, IEnumerable<RhinoObject> objects, bool selected)
        {
            Document = document;
            RhinoObjects = objects.ToArray();
            Selected = selected;
        }

        internal RhinoDoc Document { get; }

        internal RhinoObject[] RhinoObjects { get; }

        /// <summary>True for a selection, false for a deselection.</summary>
        internal bool Selected { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc document, int objectCount)
        {
            Document = document;
            ObjectCount = objectCount;
        }

        internal RhinoDoc Document { get; }

        /// <summary>How many objects were deselected.</summary>
        internal int ObjectCount { get; }
    }
}
