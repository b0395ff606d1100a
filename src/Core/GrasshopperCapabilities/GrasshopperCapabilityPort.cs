/*
 * Plain data holder for a port's name, nickname, type name and access text.
 */
namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityPort
    {
        public string Name { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string Access { get; set; } = string.Empty;
    }
}
