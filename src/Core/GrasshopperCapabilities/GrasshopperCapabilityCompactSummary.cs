/*
 * Holds a plain mutable record comparing one capability index snapshot with the previous one. It
 * carries fingerprints of both indexes, current totals, counts of added, removed and changed
 * libraries and components, and lists of items. Every property has a public setter and no logic,
 * so whoever fills it must keep the counts, flags and lists consistent.
 */
using System;
using System.Collections.Generic;

namespace CyreTra.Core.GrasshopperCapabilities
{
    /// <summary>
    /// Compact summary metadata describing changes between capability index snapshots.
    /// </summary>
    public class GrasshopperCapabilityCompactSummary
    {
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Defaults to the UTC clock reading taken when the object is constructed.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

        public bool HasChanges { get; set; }

        public bool IsInitialSnapshot { get; set; }

        public bool GrasshopperAvailable { get; set; }

        public bool GrasshopperAvailabilityChanged { get; set; }

        /// <summary>
        /// Both fingerprints start as empty strings rather than null, so readers can compare them
        /// without a null check.
        /// </summary>
        public string PreviousIndexFingerprint { get; set; } = string.Empty;

        public string CurrentIndexFingerprint { get; set; } = string.Empty;

        public int CurrentLibraryCount { get; set; }

        public int CurrentComponentCount { get; set; }

        public int CurrentUserObjectCount { get; set; }

        public int AddedLibraryCount { get; set; }

        public int RemovedLibraryCount { get; set; }

        public int ChangedLibraryCount { get; set; }

        public int AddedComponentCount { get; set; }

        public int RemovedComponentCount { get; set; }

        public int ChangedComponentCount { get; set; }

        public int MaxItemsPerChangeKind { get; set; }

        public bool LibrariesTruncated { get; set; }

        public bool ComponentsTruncated { get; set; }

        /// <summary>
        /// All three lists start empty, so they are not null after construction unless a caller
        /// assigns null.
        /// </summary>
        public List<GrasshopperCapabilitySummaryItem> Libraries { get; set; } = new List<GrasshopperCapabilitySummaryItem>();

        public List<GrasshopperCapabilitySummaryItem> Components { get; set; } = new List<GrasshopperCapabilitySummaryItem>();

        public List<GrasshopperCapabilityInstalledLibrary> InstalledLibraries { get; set; } = new List<GrasshopperCapabilityInstalledLibrary>();
    }
}
