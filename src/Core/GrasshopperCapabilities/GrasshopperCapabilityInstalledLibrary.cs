/*
 * Plain data holder naming an installed library with its version, its component and user-object
 * counts, and a source kind that defaults to "unknown".
 */
namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityInstalledLibrary
    {
        public string Name { get; set; } = string.Empty;
        public string SourceKind { get; set; } = "unknown";
        public string Version { get; set; } = string.Empty;
        public int ComponentCount { get; set; }
        public int UserObjectCount { get; set; }
    }
}
