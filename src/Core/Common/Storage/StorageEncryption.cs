using System;
using System.Security.Cryptography;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Common.Storage
{
    /// <summary>
    /// Thrown when a storage file exists but cannot be decrypted (key missing, file corrupt,
    /// or encrypted with an incompatible algorithm). Lets callers distinguish real data loss
    /// from genuine first-run default fallbacks.
    /// </summary>
    internal sealed class StorageDecryptionException : Exception
    {
        /// <summary>
        /// The inner exception is optional; pass the underlying cryptographic or I/O error when
        /// there is one so the cause survives.
        /// </summary>
        public StorageDecryptionException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Thrown when the machine key cannot be retrieved and no fresh key can be written,
    /// leaving no usable key to persist or read encrypted data with.
    /// </summary>
    internal sealed class MachineKeyUnavailableException : Exception
    {
        /// <summary>
        /// Inner is optional, as above, so callers can report both the failed read and the failed
        /// write.
        /// </summary>
        public MachineKeyUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
