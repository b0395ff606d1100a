namespace CyreTra.Core.Common
{
    /// <summary>
    /// The user's answer when a saved-as file is linked to another file's session
    /// </summary>
    public enum SaveAsUserChoice
    {
        /// <summary>
        /// This is the zero value. The launch flow treats any unlisted value as Cancel.
        /// </summary>
        ContinueWithNewFile,
        StartNewLinkage,
        Cancel
    }
}
