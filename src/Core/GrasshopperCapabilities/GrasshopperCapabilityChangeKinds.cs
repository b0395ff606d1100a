namespace CyreTra.Core.GrasshopperCapabilities
{
    /// <summary>
    /// Wire spelling for capability delta rows.
    /// </summary>
    public static class GrasshopperCapabilityChangeKind
    {
        /// <summary>
        /// These strings go on the wire exactly as spelled, so changing one changes what the
        /// receiver gets.
        /// </summary>
        public const string Added = "added";
        public const string Removed = "removed";
        public const string Changed = "changed";
    }

    /// <summary>
    /// Wire spelling for the origin of a capability component.
    /// </summary>
    public static class GrasshopperCapabilitySourceKind
    {
        /// <summary>
        /// Sent verbatim. Unknown covers a component whose origin fits none of the others.
        /// </summary>
        public const string NativeGrasshopper = "native_grasshopper";
        public const string ThirdPartyPlugin = "third_party_plugin";
        public const string UserObject = "user_object";
        public const string Unknown = "unknown";
    }
}
