/*
 * Holds a gate name constant and a settable static switch that starts true.
 */
namespace CyreTra.Core.GrasshopperCapabilities
{
    internal static class GrasshopperCapabilityFeatures
    {
        internal const string RegistryGate = "grasshopper_registry";

        internal static bool RegistryEnabled = true;
    }
}
