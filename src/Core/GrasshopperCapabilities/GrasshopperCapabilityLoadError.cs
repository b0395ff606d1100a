/*
 * Plain data holder pairing an error type string with a message.
 */
namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityLoadError
    {
        public string ErrorType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
