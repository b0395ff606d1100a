/*
 * Saves, loads, checks and deletes one capability index under a single CrossPlatformStorage key,
 * clearing the shared index cache on save and on delete.
 */
using System.Threading.Tasks;
using CyreTra.Core.Common.Storage;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityIndexStore
    {
        public const string DefaultStorageKey = "grasshopper_capability_index_v1";

        private readonly string storageKey;

        public GrasshopperCapabilityIndexStore(string storageKey = DefaultStorageKey)
        {
            this.storageKey = storageKey;
        }

        public Task SaveAsync(GrasshopperCapabilityIndex index)
        {
            // Recomputes fingerprints on the caller's object before writing it, so the stored copy
            // carries current fingerprints.
            GrasshopperCapabilityFingerprinter.ApplyFingerprints(index);
            GrasshopperCapabilityIndexCache.Shared.Clear();
            return CrossPlatformStorage.StoreDataAsync(storageKey, index);
        }

        public Task<GrasshopperCapabilityIndex> LoadAsync()
        {
            // Passes null as the fallback value for when nothing is stored under the key.
            return CrossPlatformStorage.RetrieveDataAsync<GrasshopperCapabilityIndex>(storageKey, null);
        }

        public bool Exists()
        {
            return CrossPlatformStorage.DataExists(storageKey);
        }

        public void Delete()
        {
            GrasshopperCapabilityIndexCache.Shared.Clear();
            CrossPlatformStorage.DeleteData(storageKey);
        }
    }
}
