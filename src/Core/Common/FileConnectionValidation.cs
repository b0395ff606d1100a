namespace CyreTra.Core.Common
{
    /// <summary>
    /// The outcome of checking a document against the linked-file registry before it connects.
    /// </summary>
    public class FileConnectionValidation
    {
        public string FilePath { get; set; }
        public string DocumentGUID { get; set; }
        public string SessionId { get; set; }
        public FileValidationScenario ValidationScenario { get; set; } = FileValidationScenario.NoLinkFound;

        /// <summary>True when a linked-file record backs this validation.</summary>
        public bool IsValid { get; set; }

        public LinkedFileInfo LinkedFileInfo { get; set; }

        /// <summary>Report the document to Desktop without registering it.</summary>
        public bool PresenceOnly { get; set; }

        /// <summary>True when the check itself failed; <see cref="Message"/> says why.</summary>
        public bool ValidationError { get; set; }
        public string Message { get; set; }
    }
}
