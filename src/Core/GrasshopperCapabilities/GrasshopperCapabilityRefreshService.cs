/*
 * Runs one capability refresh cycle. It checks whether a stored baseline index exists and loads it
 * if so, then scans the currently loaded capabilities and has the differ compare the two. It
 * builds a compact summary from the current index and that diff, and saves the current index as
 * the new baseline. Dependencies are held as delegates: the parameterless constructor wires in the
 * real scanner and store, and the other constructor accepts substitutes. The returned result
 * carries both indexes, the diff, the summary, and flags that record whether a baseline existed
 * and whether it loaded.
 */
using System;
using System.Threading.Tasks;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityRefreshService
    {
        private readonly Func<GrasshopperCapabilityIndex> scanIndex;
        private readonly Func<bool> indexExists;
        private readonly Func<Task<GrasshopperCapabilityIndex>> loadIndexAsync;
        private readonly Func<GrasshopperCapabilityIndex, Task> saveIndexAsync;
        private readonly GrasshopperCapabilityDiffer differ;
        private readonly GrasshopperCapabilityCompactSummaryBuilder summaryBuilder;

        public GrasshopperCapabilityRefreshService()
        {
            var scanner = new GrasshopperCapabilityScanner();
            // Exists, LoadAsync and SaveAsync are all bound to this one store, so changing the key
            // moves all three to a different stored baseline together.
            var indexStore = new GrasshopperCapabilityIndexStore("grasshopper_capability_index_v1");

            scanIndex = scanner.ScanLoadedCapabilities;
            indexExists = indexStore.Exists;
            loadIndexAsync = indexStore.LoadAsync;
            saveIndexAsync = indexStore.SaveAsync;
            differ = new GrasshopperCapabilityDiffer();
            // The other constructor defaults to the same argument 5, so keep the two in step.
            summaryBuilder = new GrasshopperCapabilityCompactSummaryBuilder(5);
        }

        public GrasshopperCapabilityRefreshService(
            Func<GrasshopperCapabilityIndex> scanIndex,
            Func<bool> indexExists,
            Func<Task<GrasshopperCapabilityIndex>> loadIndexAsync,
            Func<GrasshopperCapabilityIndex, Task> saveIndexAsync,
            GrasshopperCapabilityDiffer? differ = null,
            GrasshopperCapabilityCompactSummaryBuilder? summaryBuilder = null)
        {
            // The four delegates are required. Differ and summary builder are optional and fall
            // back to the same defaults the parameterless constructor uses.
            this.scanIndex = scanIndex ?? throw new ArgumentNullException(nameof(scanIndex));
            this.indexExists = indexExists ?? throw new ArgumentNullException(nameof(indexExists));
            this.loadIndexAsync = loadIndexAsync ?? throw new ArgumentNullException(nameof(loadIndexAsync));
            this.saveIndexAsync = saveIndexAsync ?? throw new ArgumentNullException(nameof(saveIndexAsync));
            this.differ = differ ?? new GrasshopperCapabilityDiffer();
            this.summaryBuilder = summaryBuilder ?? new GrasshopperCapabilityCompactSummaryBuilder(5);
        }

        public async Task<GrasshopperCapabilityRefreshResult> RefreshAsync()
        {
            // Existence is checked apart from loading so the result can tell the two cases apart.
            // If the store reports a baseline but LoadAsync yields null, the result has
            // PreviousSnapshotExisted true and PreviousSnapshotLoaded false, and the diff sees no
            // previous index.
            var previousSnapshotExisted = indexExists();
            GrasshopperCapabilityIndex? previousIndex = null;

            if (previousSnapshotExisted)
            {
                previousIndex = await loadIndexAsync();
            }

            // A null scan throws here, before anything is saved, so the stored baseline is left as
            // it was.
            var currentIndex = scanIndex();
            if (currentIndex == null)
            {
                throw new InvalidOperationException("Grasshopper capability scanner returned no index.");
            }

            // On a first run previousIndex is null, so Compare must accept a missing previous
            // index.
            var diff = differ.Compare(previousIndex, currentIndex);
            var compactSummary = summaryBuilder.Build(currentIndex, diff);

            // Saving comes after Compare and Build, so an exception in either leaves the old
            // baseline in place. BaselineSaved is set to true without a check because a failing
            // save throws instead of reaching the return.
            await saveIndexAsync(currentIndex);

            return new GrasshopperCapabilityRefreshResult
            {
                RefreshedAtUtc = DateTime.UtcNow,
                PreviousSnapshotExisted = previousSnapshotExisted,
                PreviousSnapshotLoaded = previousIndex != null,
                BaselineSaved = true,
                PreviousIndex = previousIndex,
                CurrentIndex = currentIndex,
                Diff = diff,
                CompactSummary = compactSummary
            };
        }
    }
}
