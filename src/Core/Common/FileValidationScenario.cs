namespace CyreTra.Core.Common
{
    /// <summary>
    /// Represents the validation scenario for file-session linking
    /// </summary>
    public enum FileValidationScenario
    {
        /// <summary>
        /// Document GUID matches linked session - perfect match
        /// </summary>
        PerfectMatch,

        /// <summary>
        /// File path changed but document GUID matches - needs registry update
        /// </summary>
        FilePathChanged,

        /// <summary>
        /// File is linked to a different session - needs user decision
        /// </summary>
        FileLinkConflict,

        /// <summary>
        /// No link exists for this file
        /// </summary>
        NoLinkFound,

        /// <summary>
        /// A duplicated copy of a linked document.
        /// </summary>
        DuplicateFork,
    }
}
