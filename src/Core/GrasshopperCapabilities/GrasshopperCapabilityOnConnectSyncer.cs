using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core.Logging;

namespace CyreTra.Core.GrasshopperCapabilities
{
    /// <summary>
    /// Fire-and-forget background task that runs the Grasshopper capability scan and
    /// refresh on a .NET threadpool thread when a session connects.
    ///
    /// <para><b>Failure-mode policy:</b> every exception is caught and logged at
    /// Debug; nothing is ever bubbled to the caller. A failed scan on one session
    /// must not affect other sessions or the next reconnect.</para>
    ///
    /// <para><b>Deduplication:</b> dedup of "did we already scan for this session?"
    /// is the caller's responsibility; the syncer trusts the trigger it receives.</para>
    /// </summary>
    public class GrasshopperCapabilityOnConnectSyncer
    {
        private readonly Func<CancellationToken, Task<GrasshopperCapabilityRefreshResult>> refreshAsync;
        private readonly GrasshopperCapabilityCompactSummaryCache summaryCache;
        private readonly Func<DateTime> utcNow;

        public GrasshopperCapabilityOnConnectSyncer()
            : this(
                ct => new GrasshopperCapabilityRefreshService().RefreshAsync(), GrasshopperCapabilityCompactSummaryCache.Shared)
        { }

        public GrasshopperCapabilityOnConnectSyncer(
            Func<CancellationToken, Task<GrasshopperCapabilityRefreshResult>> refreshAsync,
            GrasshopperCapabilityCompactSummaryCache summaryCache = null,
            Func<DateTime> utcNow = null)
        {
            // The summary cache and clock are optional so tests can inject their own.
            this.refreshAsync = refreshAsync ?? throw new ArgumentNullException(nameof(refreshAsync));
            this.summaryCache = summaryCache ?? GrasshopperCapabilityCompactSummaryCache.Shared;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Schedules a background scan + refresh on the .NET threadpool. Returns
        /// immediately; the caller never awaits the inner task. All failure modes
        /// are caught and logged inside the spawned task.
        ///
        /// <para>The session id is logged (masked) at Debug; it is not stored anywhere
        /// from this layer.</para>
        /// </summary>
        public void SyncInBackground(string sessionId)
        {
            // Blank session ids schedule nothing and are not logged.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            // Warm-cache short-circuit: a compact summary is already cached, so the
            // scan is skipped.
            if (summaryCache.TryGet(utcNow(), TimeSpan.MaxValue, out var warmCachedSummary))
            {
                Logger.Debug(
                    $"GrasshopperCapabilityOnConnectSyncer: cache warm " +
                    $"(fingerprint={warmCachedSummary?.CurrentIndexFingerprint}) — " +
                    $"skipping scan for session {Logger.MaskSessionId(sessionId)}");
                return;
            }

            Logger.Debug(
                $"GrasshopperCapabilityOnConnectSyncer: scheduling background scan for session " +
                $"{Logger.MaskSessionId(sessionId)}");

            // Fire and forget on the .NET threadpool. Use ConfigureAwait(false): this
            // task is independent of any caller's synchronization context.
            _ = Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    var result = await refreshAsync(CancellationToken.None).ConfigureAwait(false);
                    sw.Stop();
                    // Only a non-null summary is cached; a refresh without one leaves the cache
                    // cold so the next connect scans again.
                    if (result?.CompactSummary != null)
                    {
                        summaryCache.Store(result.CompactSummary, utcNow());
                    }

                    Logger.Debug(
                        $"GrasshopperCapabilityOnConnectSyncer: scan complete in " +
                        $"{sw.ElapsedMilliseconds}ms — " +
                        $"components={result?.CurrentIndex?.ComponentCount}, " +
                        $"libraries={result?.CurrentIndex?.LibraryCount}, " +
                        $"fingerprint={result?.CompactSummary?.CurrentIndexFingerprint}");
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Logger.Debug(
                        $"GrasshopperCapabilityOnConnectSyncer: scan failed after " +
                        $"{sw.ElapsedMilliseconds}ms: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }
    }
}
