using System;

namespace CyreTra.Core.Common
{
    /// <summary>
    /// A local record linking a saved document (by path and document GUID) to a session.
    /// </summary>
    public class LinkedFileInfo
    {
        public string SessionId { get; set; }
        public string FilePath { get; set; }
        public string DocumentGUID { get; set; }
        public string UserId { get; set; }
        public string LicenseId { get; set; }
        public DateTime LinkedAt { get; set; }
    }
}
