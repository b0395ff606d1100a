/*
 * Turns a capability index and its diff into a compact summary: it copies counts, fingerprints and
 * availability flags, keeps a sorted sample of library and component changes for each change kind,
 * flags whether any kind was cut short, and lists the installed libraries that are not native.
 * Component changes for user objects are filtered out before sampling and before the truncation
 * check. A separate cache keeps the latest summary behind a lock, checks its age against a
 * caller-given time-to-live, and raises an event after each store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityCompactSummaryBuilder
    {
        /// <summary>
        /// Cap on kept items for each change kind. Zero is allowed: every sample list comes out
        /// empty, and truncation is reported for any kind that has at least one change.
        /// </summary>
        public const int DefaultMaxItemsPerChangeKind = 5;

        private readonly int maxItemsPerChangeKind;

        public GrasshopperCapabilityCompactSummaryBuilder(int maxItemsPerChangeKind = DefaultMaxItemsPerChangeKind)
        {
            // A negative cap is rejected here, so Take and the count comparison later never see
            // one.
            if (maxItemsPerChangeKind < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxItemsPerChangeKind));
            }

            this.maxItemsPerChangeKind = maxItemsPerChangeKind;
        }

        /// <summary>
        /// Delegates to the two-argument overload. A null CurrentIndex or Diff on the result is
        /// rejected there.
        /// </summary>
        public GrasshopperCapabilityCompactSummary Build(GrasshopperCapabilityRefreshResult refreshResult)
        {
            if (refreshResult == null)
            {
                throw new ArgumentNullException(nameof(refreshResult));
            }

            return Build(refreshResult.CurrentIndex, refreshResult.Diff);
        }

        public GrasshopperCapabilityCompactSummary Build(
            GrasshopperCapabilityIndex currentIndex,
            GrasshopperCapabilityIndexDiff diff)
        {
            if (currentIndex == null)
            {
                throw new ArgumentNullException(nameof(currentIndex));
            }

            if (diff == null)
            {
                throw new ArgumentNullException(nameof(diff));
            }

            // CreatedAtUtc is read from the clock at build time, not taken from the index. The
            // added, removed and changed counts are copied from the diff and are not recomputed
            // after the user-object filter below.
            GrasshopperCapabilityCompactSummary summary = new GrasshopperCapabilityCompactSummary
            {
                CreatedAtUtc = DateTime.UtcNow,
                HasChanges = diff.HasChanges,
                IsInitialSnapshot = diff.IsInitialSnapshot,
                GrasshopperAvailable = currentIndex.GrasshopperAvailable,
                GrasshopperAvailabilityChanged = diff.GrasshopperAvailabilityChanged,
                PreviousIndexFingerprint = diff.PreviousIndexFingerprint,
                CurrentIndexFingerprint = diff.CurrentIndexFingerprint,
                CurrentLibraryCount = currentIndex.LibraryCount,
                CurrentComponentCount = currentIndex.ComponentCount,
                CurrentUserObjectCount = currentIndex.UserObjectCount,
                AddedLibraryCount = diff.AddedLibraryCount,
                RemovedLibraryCount = diff.RemovedLibraryCount,
                ChangedLibraryCount = diff.ChangedLibraryCount,
                AddedComponentCount = diff.AddedComponentCount,
                RemovedComponentCount = diff.RemovedComponentCount,
                ChangedComponentCount = diff.ChangedComponentCount,
                MaxItemsPerChangeKind = maxItemsPerChangeKind
            };

            // Drop user objects from the component summary.
            IEnumerable<GrasshopperCapabilityComponentChange> filteredComponents =
                diff.Components
                .Where(c =>
                {
                    // Current decides when present. When Current is null, Previous decides. A
                    // change with neither is kept as a non-user-object.
                    GrasshopperCapabilityComponent? current = c.Current;
                    GrasshopperCapabilityComponent? previous = c.Previous;
                    bool isUserObject = current is not null
                        ? current.IsUserObject
                        : previous is not null && previous.IsUserObject;
                    return !isUserObject;
                })
                .ToList();

            // Library changes are sampled without the user-object filter. Each call materializes
            // its result so the summary holds fixed lists.
            summary.Libraries = TakeSamples(diff.Libraries, change => CreateLibraryItem(change))
                .ToList();
            summary.Components = TakeSamples(filteredComponents, change => CreateComponentItem(change))
                .ToList();
            // Uses the same case-insensitive grouping as TakeSamples, so it is true when at least
            // one kind lost items to the cap. The component filter was materialized with ToList
            // above so that both passes see the same items.
            summary.LibrariesTruncated = IsTruncated(diff.Libraries);
            summary.ComponentsTruncated = IsTruncated(filteredComponents);
            // A null library list yields an empty list. Libraries whose SourceKind equals
            // "native_grasshopper" in any casing are dropped; a null SourceKind is kept and
            // written as "unknown". Sorting runs before nulls are replaced, so it sees the raw
            // Name and SourceKind values.
            summary.InstalledLibraries = (currentIndex.Libraries ?? Enumerable.Empty<GrasshopperCapabilityLibrary>())
                .Where(library => !string.Equals(
                    library.SourceKind,
                    "native_grasshopper",
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(library => library.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(library => library.SourceKind, StringComparer.OrdinalIgnoreCase)
                .Select(library => new GrasshopperCapabilityInstalledLibrary
                {
                    Name = library.Name ?? string.Empty,
                    SourceKind = library.SourceKind ?? "unknown",
                    Version = library.Version ?? string.Empty,
                    ComponentCount = library.ComponentCount,
                    UserObjectCount = library.UserObjectCount
                })
                .ToList();

            return summary;
        }

        /// <summary>
        /// Groups changes by kind, ignoring case. Groups come in the order added, removed, changed,
        /// then any other kind sorted alphabetically. Within each group, items are sorted by name
        /// and at most the cap is kept. Example with a cap of 5: seven "added" and two "Removed"
        /// changes give the first five added names in alphabetical order, followed by both removed
        /// ones.
        /// </summary>
        private IEnumerable<TResult> TakeSamples<TChange, TResult>(
            IEnumerable<TChange>? changes,
            Func<TChange, TResult> createItem)
        {
            return (changes ?? Array.Empty<TChange>())
                .GroupBy(GetChangeKind, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => GetChangeKindOrder(group.Key))
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .SelectMany(group => group
                    .OrderBy(GetChangeName, StringComparer.OrdinalIgnoreCase)
                    .Take(maxItemsPerChangeKind)
                    .Select(createItem));
        }

        /// <summary>
        /// True when any kind has more changes than the cap. With a cap of 5, a kind holding 6
        /// changes makes this true and a kind holding exactly 5 does not.
        /// </summary>
        private bool IsTruncated<TChange>(IEnumerable<TChange>? changes)
        {
            return (changes ?? Array.Empty<TChange>())
                .GroupBy(GetChangeKind, StringComparer.OrdinalIgnoreCase)
                .Any(group => group.Count() > maxItemsPerChangeKind);
        }

        /// <summary>
        /// Reads from Current, falling back to Previous. Name and LibraryName both use the change's
        /// own name first. The user-object flag is derived from a SourceKind of "user_object",
        /// because libraries carry no IsUserObject flag.
        /// </summary>
        private static GrasshopperCapabilitySummaryItem CreateLibraryItem(GrasshopperCapabilityLibraryChange change)
        {
            GrasshopperCapabilityLibrary? source = change?.Current ?? change?.Previous;

            return new GrasshopperCapabilitySummaryItem
            {
                ChangeKind = change?.ChangeKind ?? string.Empty,
                Name = change?.Name ?? source?.Name ?? string.Empty,
                LibraryName = change?.Name ?? source?.Name ?? string.Empty,
                SourceKind = source?.SourceKind ?? "unknown",
                IsUserObject = string.Equals(
                    source?.SourceKind,
                    "user_object",
                    StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Unlike library items, LibraryName, Category and Subcategory come from the component
        /// snapshot, and IsUserObject is its flag. With no snapshot, these fall back to empty
        /// strings, "unknown", and false.
        /// </summary>
        private static GrasshopperCapabilitySummaryItem CreateComponentItem(GrasshopperCapabilityComponentChange change)
        {
            GrasshopperCapabilityComponent? source = change?.Current ?? change?.Previous;

            return new GrasshopperCapabilitySummaryItem
            {
                ChangeKind = change?.ChangeKind ?? string.Empty,
                Name = change?.Name ?? source?.Name ?? string.Empty,
                LibraryName = source?.LibraryName ?? string.Empty,
                Category = source?.Category ?? string.Empty,
                Subcategory = source?.Subcategory ?? string.Empty,
                SourceKind = source?.SourceKind ?? "unknown",
                IsUserObject = source?.IsUserObject == true
            };
        }

        /// <summary>
        /// Types other than the two change classes map to an empty kind. GetChangeKindOrder ranks
        /// an empty kind with all the others, after added, removed and changed.
        /// </summary>
        private static string GetChangeKind<TChange>(TChange change)
        {
            return change is GrasshopperCapabilityLibraryChange library
                ? library.ChangeKind
                : change is GrasshopperCapabilityComponentChange component
                    ? component.ChangeKind
                    : string.Empty;
        }

        private static string GetChangeName<TChange>(TChange change)
        {
            return change is GrasshopperCapabilityLibraryChange library
                ? library.Name
                : change is GrasshopperCapabilityComponentChange component
                    ? component.Name
                    : string.Empty;
        }

        /// <summary>
        /// Matching ignores case, so "Added" and "ADDED" both rank 0. Null or unknown kinds rank 3.
        /// </summary>
        private static int GetChangeKindOrder(string? changeKind)
        {
            if (string.Equals(changeKind, "added", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(changeKind, "removed", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(changeKind, "changed", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 3;
        }
    }

    public class GrasshopperCapabilityCompactSummaryCache
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// Paired with cachedSummary. Both are reset together by Clear and written together by
        /// Store, always under syncRoot.
        /// </summary>
        private DateTime cachedAtUtc = DateTime.MinValue;
        private GrasshopperCapabilityCompactSummary? cachedSummary;

        /// <summary>
        /// A single process-wide instance for callers that do not make their own.
        /// </summary>
        public static GrasshopperCapabilityCompactSummaryCache Shared { get; } = new GrasshopperCapabilityCompactSummaryCache();

        /// <summary>
        /// Raised after each successful Store with the stored summary.
        /// </summary>
        internal event Action<GrasshopperCapabilityCompactSummary>? Stored;

        /// <summary>
        /// A hit needs a stored summary, a positive ttl, and an age no greater than ttl, so the
        /// boundary counts as fresh. Example: stored at t with a 30 s ttl, now = t+30 s hits and
        /// t+31 s misses. A zero ttl always misses. A nowUtc earlier than the store time gives a
        /// negative age and counts as a hit.
        /// </summary>
        public bool TryGet(DateTime nowUtc, TimeSpan ttl, out GrasshopperCapabilityCompactSummary? summary)
        {
            lock (syncRoot)
            {
                if (cachedSummary != null &&
                    ttl > TimeSpan.Zero &&
                    nowUtc - cachedAtUtc <= ttl)
                {
                    summary = cachedSummary;
                    return true;
                }
            }

            summary = null;
            return false;
        }

        public void Store(GrasshopperCapabilityCompactSummary summary, DateTime nowUtc)
        {
            if (summary == null)
            {
                throw new ArgumentNullException(nameof(summary));
            }

            // Summary and timestamp are replaced together, so TryGet never sees a new summary
            // paired with an old time.
            lock (syncRoot)
            {
                cachedSummary = summary;
                cachedAtUtc = nowUtc;
            }

            // The event is raised outside the lock, so handlers do not run while the cache is
            // locked.
            try
            {
                Stored?.Invoke(summary);
            }
            catch
            {
                // Hint publishing must never break summary generation.
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                cachedSummary = null;
                cachedAtUtc = DateTime.MinValue;
            }
        }
    }
}
