/*
 * Describes one library in the index; Fingerprint is overwritten whenever the fingerprinter runs
 * over the index that holds it.
 */
namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityLibrary
    {
        public string LibraryId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string AssemblyName { get; set; } = string.Empty;
        public string SourceKind { get; set; } = "unknown";
        public string SourceLocation { get; set; } = string.Empty;
        public bool IsCoreLibrary { get; set; }
        /// <summary>
        /// Has three values; null is hashed as an empty field, distinct from True and False.
        /// </summary>
        public bool? SdkCompliant { get; set; }
        public int ComponentCount { get; set; }
        public int UserObjectCount { get; set; }
    }
}
