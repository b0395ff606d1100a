using System;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// ServerReached defaults to true, so only results that set it to false report an unreachable
    /// server. MaxConcurrentFiles is 0 unless filled.
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// Whether the license is valid and active
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// License ID
        /// </summary>
        public string LicenseId { get; set; }

        /// <summary>
        /// User ID associated with the license
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// License tier
        /// </summary>
        public string Tier { get; set; }

        /// <summary>
        /// Maximum concurrent files allowed for this license
        /// </summary>
        public int MaxConcurrentFiles { get; set; }

        /// <summary>
        /// License expiration date
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// Email bound to the license
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// True when the license already has an email attached
        /// </summary>
        public bool Claimed { get; set; }

        /// <summary>
        /// True when the license is an unclaimed one whose claim window elapsed
        /// </summary>
        public bool ClaimableExpired { get; set; }

        /// <summary>
        /// False when the server could not be reached.
        /// </summary>
        public bool ServerReached { get; set; } = true;

        /// <summary>
        /// Error message when IsValid is false
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// What the licence covers, e.g. "FULL".
        /// </summary>
        public string Scope { get; set; }
    }

    /// <summary>
    /// RegisteredAt is non-nullable and reads DateTime.MinValue until assigned, while ExpiresAt may
    /// be null.
    /// </summary>
    public class StoredLicenseInfo
    {
        public string LicenseId { get; set; }
        public string LicenseKey { get; set; }
        public string UserId { get; set; }
        public string MachineFingerprint { get; set; }
        public string Tier { get; set; }
        public int MaxConcurrentFiles { get; set; }
        public DateTime RegisteredAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
