/*
 * Holds one scan's versions, availability, counts, library and component lists and load errors,
 * with IndexFingerprint filled in by GrasshopperCapabilityFingerprinter.
 */
using System;
using System.Collections.Generic;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityIndex
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// CreatedAtUtc, the counts and LoadErrors are not hashed into the index fingerprint, so
        /// indexes that differ only in these fields share one fingerprint.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public string IndexFingerprint { get; set; } = string.Empty;
        public string RhinoVersion { get; set; } = string.Empty;
        public string GrasshopperVersion { get; set; } = string.Empty;
        public bool GrasshopperAvailable { get; set; }
        public int LibraryCount { get; set; }
        public int ComponentCount { get; set; }
        public int UserObjectCount { get; set; }
        public List<GrasshopperCapabilityLibrary> Libraries { get; set; } = new();
        public List<GrasshopperCapabilityComponent> Components { get; set; } = new();
        public List<GrasshopperCapabilityLoadError> LoadErrors { get; set; } = new();
    }
}
