using System;
using System.Threading.Tasks;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Logging;

namespace CyreTra.Core.GrasshopperCapabilities
{
    /// <summary>
    /// Compact item that can be embedded into the Melratia bridge session start context.
    /// This is intentionally not the full Grasshopper component inventory.
    /// </summary>
    public class GrasshopperCapabilitySummaryItem
    {
        public string Name { get; set; } = string.Empty;
        public string LibraryName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Subcategory { get; set; } = string.Empty;
        public string SourceKind { get; set; } = "unknown";
        public bool IsUserObject { get; set; }
        public string ChangeKind { get; set; } = string.Empty;
    }

    /// <summary>
    /// Tracks which capability snapshot has been injected for the current Melratia bridge session.
    /// </summary>
    public class GrasshopperCapabilitySummarySyncState
    {
        /// <summary>
        /// The default is the time of construction, so a state made without setting this field
        /// counts as freshly synced.
        /// </summary>
        public DateTime LastSyncedAtUtc { get; set; } = DateTime.UtcNow;
        public string SessionId { get; set; } = string.Empty;
        public string CurrentIndexFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Stores only session-injection state. The full index remains in grasshopper_capability_index_v1.
    /// </summary>
    public class GrasshopperCapabilitySummarySyncStore
    {
        public const string DefaultStorageKey = "grasshopper_capability_summary_sync_state_v1";

        private readonly string storageKey;

        public GrasshopperCapabilitySummarySyncStore(string storageKey = DefaultStorageKey)
        {
            this.storageKey = storageKey;
        }

        public Task<GrasshopperCapabilitySummarySyncState?> LoadAsync()
        {
            return CrossPlatformStorage.RetrieveDataAsync<GrasshopperCapabilitySummarySyncState>(storageKey);
        }

        public Task SaveAsync(GrasshopperCapabilitySummarySyncState state)
        {
            return CrossPlatformStorage.StoreDataAsync(storageKey, state);
        }
    }

    /// <summary>
    /// Decides whether the latest compact Grasshopper snapshot still needs to be injected.
    /// Fully injected once per Melratia session per unique snapshot, then quietly re-injected after the stale interval.
    /// During an already-injected session the same snapshot resolves to no-op (see ShouldAttachAsync).
    /// </summary>
    public class GrasshopperCapabilitySyncStateMachine
    {
        public static readonly TimeSpan DefaultResyncInterval = TimeSpan.FromMinutes(30);

        private readonly Func<Task<GrasshopperCapabilitySummarySyncState?>> loadStateAsync;
        private readonly Func<GrasshopperCapabilitySummarySyncState, Task> saveStateAsync;
        private readonly TimeSpan resyncInterval;
        private readonly Func<DateTime> utcNow;

        /// <summary>
        /// The load and save delegates each come from a separate store instance, but both use the
        /// default key, so they read and write the same entry.
        /// </summary>
        public GrasshopperCapabilitySyncStateMachine()
            : this(
                new GrasshopperCapabilitySummarySyncStore().LoadAsync,
                new GrasshopperCapabilitySummarySyncStore().SaveAsync,
                DefaultResyncInterval,
                () => DateTime.UtcNow)
        {
        }

        public GrasshopperCapabilitySyncStateMachine(
            Func<Task<GrasshopperCapabilitySummarySyncState?>> loadStateAsync,
            Func<GrasshopperCapabilitySummarySyncState, Task> saveStateAsync,
            TimeSpan? resyncInterval = null,
            Func<DateTime>? utcNow = null)
        {
            this.loadStateAsync = loadStateAsync ?? throw new ArgumentNullException(nameof(loadStateAsync));
            this.saveStateAsync = saveStateAsync ?? throw new ArgumentNullException(nameof(saveStateAsync));
            this.resyncInterval = resyncInterval ?? DefaultResyncInterval;
            // Zero is allowed and means resync on every call, as handled in NeedsStaleResync.
            if (this.resyncInterval < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(resyncInterval));
            }

            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Attach for every unique snapshot once per Melratia bridge session.
        /// If the same session repeats the same snapshot, skip quietly.
        /// After resyncInterval has elapsed, attach once more for long-running sessions.
        /// </summary>
        public async Task<bool> ShouldAttachAsync(string? sessionId, string? fingerprint)
        {
            // Without a session id or a fingerprint there is nothing to match against, so nothing
            // is attached.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(fingerprint))
            {
                return false;
            }

            GrasshopperCapabilitySummarySyncState? previousState = null;
            // If the state fails to load, it is treated as absent, so the summary is attached
            // instead of skipped.
            try
            {
                previousState = await loadStateAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.Debug($"Grasshopper capability sync state load failed: {exception.Message}");
            }

            // Only one state is stored, so moving to another session or fingerprint replaces the
            // old record, and switching back attaches again.
            if (previousState != null
                && string.Equals(previousState.SessionId, sessionId, StringComparison.Ordinal)
                && string.Equals(previousState.CurrentIndexFingerprint, fingerprint, StringComparison.Ordinal)
                && !NeedsStaleResync(previousState.LastSyncedAtUtc))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Call this only after a successful attach. Failures are only logged, so the next
        /// ShouldAttachAsync for the same session and snapshot may return true again.
        /// </summary>
        public async Task MarkAttachedAsync(string? sessionId, string? fingerprint)
        {
            try
            {
                await saveStateAsync(new GrasshopperCapabilitySummarySyncState
                {
                    LastSyncedAtUtc = utcNow(),
                    SessionId = sessionId!,
                    CurrentIndexFingerprint = fingerprint!
                }).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.Debug($"Grasshopper capability sync state save failed: {exception.Message}");
            }
        }

        private bool NeedsStaleResync(DateTime lastSyncedAtUtc)
        {
            if (resyncInterval == TimeSpan.Zero)
            {
                return true;
            }

            var now = utcNow();
            // A timestamp with Local or Unspecified kind is relabelled as UTC without any
            // conversion.
            var lastSync = lastSyncedAtUtc.Kind == DateTimeKind.Utc
                ? lastSyncedAtUtc
                : DateTime.SpecifyKind(lastSyncedAtUtc, DateTimeKind.Utc);
            // The check is inclusive: with a 30 minute interval, a sync at 10:00 is due again at
            // exactly 10:30.
            return now - lastSync >= resyncInterval;
        }
    }
}
