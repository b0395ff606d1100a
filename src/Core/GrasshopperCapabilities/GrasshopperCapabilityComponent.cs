/*
 * Plain data records for one Grasshopper component and for a change between two snapshots of it.
 * Most string properties start as empty strings and SourceKind starts as "unknown", the same
 * fallback the summary builder writes. The builder reads the change's kind and name, reads Current
 * first with Previous as fallback, and uses IsUserObject to drop user-object changes.
 */
using System.Collections.Generic;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityComponent
    {
        public string ComponentGuid { get; set; } = string.Empty;
        public string MetadataFingerprint { get; set; } = string.Empty;

        public string LibraryId { get; set; } = string.Empty;
        public string LibraryName { get; set; } = string.Empty;

        public string SourceKind { get; set; } = "unknown";
        public string SourceLocation { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Subcategory { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public bool Obsolete { get; set; }
        public bool SdkCompliant { get; set; }
        /// <summary>
        /// When this is true on the snapshot the builder checks, the change is left out of the
        /// component samples and the component truncation check.
        /// </summary>
        public bool IsUserObject { get; set; }

        public string Exposure { get; set; } = string.Empty;

        public List<GrasshopperCapabilityPort> Inputs { get; set; } = new List<GrasshopperCapabilityPort>();
        public List<GrasshopperCapabilityPort> Outputs { get; set; } = new List<GrasshopperCapabilityPort>();

        public bool PortsExtracted { get; set; }
    }

    /// <summary>
    /// ChangeKind defaults to "changed". The builder ranks "added", "removed" and "changed" in that
    /// order, ignoring case. Previous and Current are each nullable, and the builder uses whichever
    /// snapshot is present, preferring Current.
    /// </summary>
    public class GrasshopperCapabilityComponentChange
    {
        public string ChangeKind { get; set; } = "changed";
        public string ComponentKey { get; set; } = string.Empty;
        public string ComponentGuid { get; set; } = string.Empty;
        public string LibraryId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string PreviousFingerprint { get; set; } = string.Empty;
        public string CurrentFingerprint { get; set; } = string.Empty;
        public GrasshopperCapabilityComponent? Previous { get; set; }
        public GrasshopperCapabilityComponent? Current { get; set; }
    }
}
