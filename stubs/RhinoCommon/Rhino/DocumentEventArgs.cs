// Stand-in for RhinoCommon (the CAD host's API): the arguments of the document open and save events.
using System;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc document)
        {
            Document = document;
            DocumentSerialNumber = document?.RuntimeSerialNumber ?? 0;
        }

        public RhinoDoc Document { get; }

        internal uint DocumentSerialNumber { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc document, string fileName) : base(document)
        {
            FileName = fileName;
        }

        /// <summary>
        /// Unlike RhinoCommon, this stub keeps FileName internal and has no Merge or Reference
        /// flags.
        /// </summary>
        internal string FileName { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc document, string fileName) : base(document)
        {
            FileName = fileName;
        }

        internal string FileName { get; }
    }
}
