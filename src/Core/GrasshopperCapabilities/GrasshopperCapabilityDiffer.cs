/*
 * Compares two capability indexes and reports which libraries and components were added, removed
 * or changed. Compare first recomputes fingerprints on both indexes through
 * GrasshopperCapabilityFingerprinter, which overwrites the fingerprint fields on the objects
 * passed in. It then keys each side's libraries and components into case-insensitive maps and
 * walks them. An item present on both sides counts as changed only when its fingerprint differs,
 * so the fields the fingerprinter hashes decide what a change is. SetCounts runs last because it
 * tallies the change lists that the two compare passes fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTra.Core.GrasshopperCapabilities
{
    /// <summary>
    /// Holds no state of its own; Compare can be called repeatedly, but it rewrites fingerprint
    /// fields on the indexes it is given.
    /// </summary>
    public class GrasshopperCapabilityDiffer
    {
        /// <summary>
        /// A null previous index is treated as an initial snapshot: every current library and
        /// component is reported as added, and PreviousIndexFingerprint is left empty.
        /// </summary>
        public GrasshopperCapabilityIndexDiff Compare(
            GrasshopperCapabilityIndex previousIndex,
            GrasshopperCapabilityIndex currentIndex)
        {
            if (currentIndex == null)
            {
                throw new ArgumentNullException(nameof(currentIndex));
            }

            // Fingerprinting the previous side too replaces any fingerprints stored by an earlier
            // computation, so both sides are hashed the same way before they are compared.
            if (previousIndex != null)
            {
                GrasshopperCapabilityFingerprinter.ApplyFingerprints(previousIndex);
            }

            GrasshopperCapabilityFingerprinter.ApplyFingerprints(currentIndex);

            // Availability counts as changed only when a previous index exists; for an initial
            // snapshot it stays false.
            var diff = new GrasshopperCapabilityIndexDiff
            {
                ComparedAtUtc = DateTime.UtcNow,
                IsInitialSnapshot = previousIndex == null,
                PreviousIndexFingerprint = previousIndex?.IndexFingerprint ?? string.Empty,
                CurrentIndexFingerprint = currentIndex.IndexFingerprint,
                GrasshopperAvailabilityChanged = previousIndex != null &&
                    previousIndex.GrasshopperAvailable != currentIndex.GrasshopperAvailable,
            };

            CompareLibraries(previousIndex, currentIndex, diff);
            CompareComponents(previousIndex, currentIndex, diff);
            // Must follow both compare passes, because the counts are tallied from the filled
            // lists and HasChanges on the diff reads the counts rather than the lists.
            SetCounts(diff);

            return diff;
        }

        /// <summary>
        /// Emits added and changed entries in case-insensitive key order over the current side,
        /// then removed entries in key order over the previous side, so the output order does not
        /// depend on input list order.
        /// </summary>
        private static void CompareLibraries(
            GrasshopperCapabilityIndex previousIndex,
            GrasshopperCapabilityIndex currentIndex,
            GrasshopperCapabilityIndexDiff diff)
        {
            var previous = BuildMap(previousIndex?.Libraries, BuildLibraryKey);
            var current = BuildMap(currentIndex.Libraries, BuildLibraryKey);

            foreach (var pair in current.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!previous.TryGetValue(pair.Key, out var previousLibrary))
                {
                    diff.Libraries.Add(CreateLibraryChange("added", pair.Key, null, pair.Value));
                    continue;
                }

                // Fingerprints compare ignoring case; a library whose fingerprint is equal on both
                // sides produces no entry.
                if (!string.Equals(previousLibrary.Fingerprint, pair.Value.Fingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    diff.Libraries.Add(CreateLibraryChange("changed", pair.Key, previousLibrary, pair.Value));
                }
            }

            foreach (var pair in previous.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!current.ContainsKey(pair.Key))
                {
                    diff.Libraries.Add(CreateLibraryChange("removed", pair.Key, pair.Value, null));
                }
            }
        }

        /// <summary>
        /// Uses the same two-pass scheme as CompareLibraries, but keys items with BuildComponentKey
        /// and compares MetadataFingerprint.
        /// </summary>
        private static void CompareComponents(
            GrasshopperCapabilityIndex previousIndex,
            GrasshopperCapabilityIndex currentIndex,
            GrasshopperCapabilityIndexDiff diff)
        {
            var previous = BuildMap(previousIndex?.Components, BuildComponentKey);
            var current = BuildMap(currentIndex.Components, BuildComponentKey);

            foreach (var pair in current.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!previous.TryGetValue(pair.Key, out var previousComponent))
                {
                    diff.Components.Add(CreateComponentChange("added", pair.Key, null, pair.Value));
                    continue;
                }

                if (!string.Equals(previousComponent.MetadataFingerprint, pair.Value.MetadataFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    diff.Components.Add(CreateComponentChange("changed", pair.Key, previousComponent, pair.Value));
                }
            }

            foreach (var pair in previous.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!current.ContainsKey(pair.Key))
                {
                    diff.Components.Add(CreateComponentChange("removed", pair.Key, pair.Value, null));
                }
            }
        }

        /// <summary>
        /// A null list becomes an empty map. Null items and blank keys are dropped, and the rest
        /// are grouped by key ignoring case, keeping the first item of each group. Example:
        /// libraries with LibraryId "Foo" and "foo" give keys library:Foo and library:foo, which
        /// collide, so only the one listed first is compared.
        /// </summary>
        private static Dictionary<string, TValue> BuildMap<TValue>(
            IEnumerable<TValue> values,
            Func<TValue, string> buildKey)
        {
            var items = values ?? Array.Empty<TValue>();
            return items
                .Where(value => value != null)
                .GroupBy(buildKey, StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Id and name come from the current item when there is one, otherwise from the previous,
        /// so a removed entry still carries them; the fingerprint missing on one side is reported
        /// as empty.
        /// </summary>
        private static GrasshopperCapabilityLibraryChange CreateLibraryChange(
            string changeKind,
            string libraryKey,
            GrasshopperCapabilityLibrary previous,
            GrasshopperCapabilityLibrary current)
        {
            var library = current ?? previous;
            return new GrasshopperCapabilityLibraryChange
            {
                ChangeKind = changeKind,
                LibraryKey = libraryKey,
                LibraryId = library?.LibraryId ?? string.Empty,
                Name = library?.Name ?? string.Empty,
                PreviousFingerprint = previous?.Fingerprint ?? string.Empty,
                CurrentFingerprint = current?.Fingerprint ?? string.Empty,
                Previous = previous,
                Current = current,
            };
        }

        /// <summary>
        /// Works like CreateLibraryChange: ComponentGuid, LibraryId and Name come from the current
        /// side when it exists, otherwise from the previous.
        /// </summary>
        private static GrasshopperCapabilityComponentChange CreateComponentChange(
            string changeKind,
            string componentKey,
            GrasshopperCapabilityComponent previous,
            GrasshopperCapabilityComponent current)
        {
            var component = current ?? previous;
            return new GrasshopperCapabilityComponentChange
            {
                ChangeKind = changeKind,
                ComponentKey = componentKey,
                ComponentGuid = component?.ComponentGuid ?? string.Empty,
                LibraryId = component?.LibraryId ?? string.Empty,
                Name = component?.Name ?? string.Empty,
                PreviousFingerprint = previous?.MetadataFingerprint ?? string.Empty,
                CurrentFingerprint = current?.MetadataFingerprint ?? string.Empty,
                Previous = previous,
                Current = current,
            };
        }

        private static void SetCounts(GrasshopperCapabilityIndexDiff diff)
        {
            diff.AddedLibraryCount = diff.Libraries.Count(change => change.ChangeKind == "added");
            diff.RemovedLibraryCount = diff.Libraries.Count(change => change.ChangeKind == "removed");
            diff.ChangedLibraryCount = diff.Libraries.Count(change => change.ChangeKind == "changed");
            diff.AddedComponentCount = diff.Components.Count(change => change.ChangeKind == "added");
            diff.RemovedComponentCount = diff.Components.Count(change => change.ChangeKind == "removed");
            diff.ChangedComponentCount = diff.Components.Count(change => change.ChangeKind == "changed");
        }

        /// <summary>
        /// Identity falls back from LibraryId to AssemblyName to name plus source location, and the
        /// prefix keeps keys from different fallbacks from matching. A library that gains a
        /// LibraryId between scans therefore changes key and is reported as one removal and one
        /// addition.
        /// </summary>
        private static string BuildLibraryKey(GrasshopperCapabilityLibrary library)
        {
            if (library == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(library.LibraryId))
            {
                return "library:" + library.LibraryId;
            }

            if (!string.IsNullOrWhiteSpace(library.AssemblyName))
            {
                return "assembly:" + library.AssemblyName;
            }

            // Example: Name "Kit" with SourceLocation "C:\x" gives library_name:Kit:C:\x, and
            // blank values still give the non-empty key library_name::.
            return "library_name:" + library.Name + ":" + library.SourceLocation;
        }

        /// <summary>
        /// User objects are keyed by category, subcategory and name even when they carry a GUID,
        /// and the fingerprinter also leaves their GUID out. Other components key by GUID, then by
        /// type name, then by a library-qualified name.
        /// </summary>
        private static string BuildComponentKey(GrasshopperCapabilityComponent component)
        {
            if (component == null)
            {
                return string.Empty;
            }

            if (component.IsUserObject)
            {
                return "user_object:" + component.Category + ":" + component.Subcategory + ":" + component.Name;
            }

            if (!string.IsNullOrWhiteSpace(component.ComponentGuid))
            {
                return "component:" + component.ComponentGuid;
            }

            if (!string.IsNullOrWhiteSpace(component.TypeName))
            {
                return "type:" + component.TypeName;
            }

            // Example: LibraryId "lib", Category "Maths", Subcategory "Util" and Name "Add" give
            // component_name:lib:Maths:Util:Add.
            return "component_name:" + component.LibraryId + ":" + component.Category + ":" + component.Subcategory + ":" + component.Name;
        }
    }
}
