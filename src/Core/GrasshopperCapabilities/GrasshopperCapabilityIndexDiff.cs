/*
 * Result of GrasshopperCapabilityDiffer.Compare: per-item change lists, added, removed and changed
 * counts, and the fingerprints of both indexes.
 */
using System;
using System.Collections.Generic;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityIndexDiff
    {
        public DateTime ComparedAtUtc { get; set; } = DateTime.UtcNow;
        public bool IsInitialSnapshot { get; set; }
        public string PreviousIndexFingerprint { get; set; } = string.Empty;
        public string CurrentIndexFingerprint { get; set; } = string.Empty;
        public bool GrasshopperAvailabilityChanged { get; set; }
        public int AddedLibraryCount { get; set; }
        public int RemovedLibraryCount { get; set; }
        public int ChangedLibraryCount { get; set; }
        public int AddedComponentCount { get; set; }
        public int RemovedComponentCount { get; set; }
        public int ChangedComponentCount { get; set; }
        public List<GrasshopperCapabilityLibraryChange> Libraries { get; set; } = new();
        public List<GrasshopperCapabilityComponentChange> Components { get; set; } = new();

        /// <summary>
        /// Reads the counts rather than the lists, so it depends on the counts having been set. The
        /// closing fingerprint check catches index-level differences, such as a new RhinoVersion,
        /// that produce no library or component entry.
        /// </summary>
        public bool HasChanges =>
            IsInitialSnapshot ||
            GrasshopperAvailabilityChanged ||
            AddedLibraryCount > 0 ||
            RemovedLibraryCount > 0 ||
            ChangedLibraryCount > 0 ||
            AddedComponentCount > 0 ||
            RemovedComponentCount > 0 ||
            ChangedComponentCount > 0 ||
            !string.Equals(PreviousIndexFingerprint, CurrentIndexFingerprint, StringComparison.OrdinalIgnoreCase);
    }
}
