using System;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Looks up a live Grasshopper component — one actually present in an open definition.
    /// </summary>
    internal interface IGhLiveComponentLookup
    {
        /// <summary>True once a Grasshopper editor is loaded in this process to search.</summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Resolves an instance <c>ComponentGuid</c> against the open definition. Null when that
        /// component is not on the canvas.
        /// </summary>
        GhLiveComponentInfo? FindByGuid(Guid guid);

        /// <summary>
        /// The component whose name matches <paramref name="name"/>, for a caller that has no guid.
        /// </summary>
        GhLiveComponentInfo? FindByName(string name);

        /// <summary>
        /// Every component the open definition carries.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<GhLiveComponentInfo> EnumerateAll();
    }
}
