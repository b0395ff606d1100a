namespace CyreTra.Core.Client
{
    /// <summary>
    /// Represents an image attachment to be sent to the agent
    /// </summary>
    public class ImageAttachmentData
    {
        public string FileName { get; set; }
        /// <summary>
        /// Filled by callers and passed unchanged through StartAsync to the client.
        /// </summary>
        public string Data { get; set; } // base64 encoded
        public string MediaType { get; set; } // e.g., "image/png", "image/jpeg"
    }
}
