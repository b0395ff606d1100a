// Stand-in for Grasshopper (the CAD host's API): a data tree seen without its item type.
using System.Collections;
using System.Collections.Generic;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A data tree: branches of items, each branch addressed by a <see cref="GH_Path"/>.</summary>
    public interface IGH_Structure
    {
        /// <summary>Total number of items over all branches (null items included).</summary>
        int DataCount { get; }

        int PathCount { get; }

        IList<GH_Path> Paths { get; }

        /// <summary>The branch at <paramref name="path"/>, or null when there is none.</summary>
        IList get_Branch(GH_Path path);
    }
}
