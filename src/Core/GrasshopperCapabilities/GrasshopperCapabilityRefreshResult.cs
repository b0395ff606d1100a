/*
 * Carries the outcome of one refresh: flags about the earlier snapshot and about whether a
 * baseline was saved, the previous and current indexes, their diff, and a compact summary.
 */
using System;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityRefreshResult
    {
        public DateTime RefreshedAtUtc { get; set; } = DateTime.UtcNow;
        public bool PreviousSnapshotExisted { get; set; }
        public bool PreviousSnapshotLoaded { get; set; }
        public bool BaselineSaved { get; set; }
        public GrasshopperCapabilityIndex PreviousIndex { get; set; }
        public GrasshopperCapabilityIndex CurrentIndex { get; set; }
        public GrasshopperCapabilityIndexDiff Diff { get; set; }
        public GrasshopperCapabilityCompactSummary CompactSummary { get; set; }
    }
}
