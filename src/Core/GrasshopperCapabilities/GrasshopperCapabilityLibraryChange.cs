/*
 * Describes one library entry in a diff: identity fields, both fingerprints, and the objects
 * before and after.
 */
namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityLibraryChange
    {
        /// <summary>
        /// The differ sets this to "added", "removed" or "changed".
        /// </summary>
        public string ChangeKind { get; set; } = "changed";
        public string LibraryKey { get; set; } = string.Empty;
        public string LibraryId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string PreviousFingerprint { get; set; } = string.Empty;
        public string CurrentFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Null for an added library, while Current is null for a removed one.
        /// </summary>
        public GrasshopperCapabilityLibrary Previous { get; set; }
        public GrasshopperCapabilityLibrary Current { get; set; }
    }
}
