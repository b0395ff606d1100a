// Stand-in for Grasshopper (the CAD host's API): event arguments of documents.
using System;

namespace Grasshopper.Kernel
{
    /// <summary>Raised with <see cref="GH_Document.FilePathChanged"/>.</summary>
    public class GH_DocFilePathEventArgs : EventArgs
    {
        internal GH_DocFilePathEventArgs(GH_Document document, string oldPath, string newPath)
        {
            Document = document;
            OldFilePath = oldPath;
            NewFilePath = newPath;
        }

        internal GH_Document Document { get; }
        internal string OldFilePath { get; }
        internal string NewFilePath { get; }
    }

    /// <summary>Raised with <see cref="GH_Document.SolutionEnd"/>.</summary>
    public class GH_SolutionEventArgs : EventArgs
    {
        internal GH_SolutionEventArgs(GH_Document document, TimeSpan duration)
        {
            Document = document;
            Duration = duration;
        }

        internal GH_Document Document { get; }
        internal TimeSpan Duration { get; }
    }
}
