using System;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Reads a Grasshopper component type's declared input/output ports out of Grasshopper's
    /// own registry.
    /// </summary>
    internal interface IGhPortExtractor
    {
        /// <summary>True once a Grasshopper editor is loaded in this process to query.</summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Reads one component type's parameters out of the live registry.
        /// </summary>
        GhPortSet ExtractPorts(Guid componentGuid);
    }
}
