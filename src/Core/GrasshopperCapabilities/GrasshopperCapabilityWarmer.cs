using System;
using System.Threading;
using CyreTra.Core.Logging;

namespace CyreTra.Core.GrasshopperCapabilities;

/// <summary>
/// Warms <see cref="GrasshopperCapabilityCompactSummaryCache"/> off the calling thread, so that a later
/// foreground call can be served from the cache instead of running the scan itself.
///
/// Only one warm-up runs at a time (Interlocked flag). The scan is skipped when the compact
/// summary cache still has a hit (<see cref="TimeSpan.MaxValue"/> TTL here).
///
/// The warmer also skips the scan while the Grasshopper editor is not open. In that case
/// the scan happens later, when a Grasshopper feature actually needs it.
/// </summary>
public class GrasshopperCapabilityWarmer
{
    private readonly Func<GrasshopperCapabilityCompactSummary> refreshSummary;
    private readonly Func<DateTime> utcNow;
    private readonly GrasshopperCapabilityCompactSummaryCache summaryCache;
    private readonly Func<bool> isGrasshopperEditorOpen;
    private readonly Func<bool> isRegistryEnabled;
    private readonly Action<Action> runInBackground;
    private int warmInFlight;

    /// <summary>Shared singleton wired to the production scan path.</summary>
    public static GrasshopperCapabilityWarmer Shared { get; } = new();

    /// <summary>
    /// Blocks on the async refresh, which by default already runs on a Task.Run worker; GetResult
    /// rethrows the original exception rather than an AggregateException.
    /// </summary>
    public GrasshopperCapabilityWarmer()
        : this(
            refreshSummary: () => new GrasshopperCapabilityRefreshService()
                .RefreshAsync().GetAwaiter().GetResult().CompactSummary,
            utcNow: null,
            summaryCache: null,
            isGrasshopperEditorOpen: null,
            isRegistryEnabled: null,
            runInBackground: null)
    {
    }

    public GrasshopperCapabilityWarmer(
        Func<GrasshopperCapabilityCompactSummary> refreshSummary,
        Func<DateTime> utcNow = null,
        GrasshopperCapabilityCompactSummaryCache summaryCache = null,
        Func<bool> isGrasshopperEditorOpen = null,
        Func<bool> isRegistryEnabled = null,
        Action<Action> runInBackground = null)
    {
        // Only the scan delegate is required; every other dependency falls back to the production
        // default.
        this.refreshSummary = refreshSummary ?? throw new ArgumentNullException(nameof(refreshSummary));
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.summaryCache = summaryCache ?? GrasshopperCapabilityCompactSummaryCache.Shared;
        this.isGrasshopperEditorOpen = isGrasshopperEditorOpen ?? GrasshopperPlugInProbe.IsGrasshopperEditorOpen;
        this.isRegistryEnabled = isRegistryEnabled ?? (() => GrasshopperCapabilityFeatures.RegistryEnabled);
        this.runInBackground = runInBackground ?? (work => System.Threading.Tasks.Task.Run(work));
    }

    /// <summary>
    /// Fire-and-forget warm-up. By default the scan itself is queued to
    /// <see cref="System.Threading.Tasks.Task.Run(Action)"/>.
    /// </summary>
    public void WarmInBackground(string reason = null)
    {
        try
        {
            if (!isRegistryEnabled())
            {
                return;
            }

            // A cache hit means there is no need to scan now.
            if (summaryCache.TryGet(utcNow(), TimeSpan.MaxValue, out _))
            {
                return;
            }

            // Skip while the Grasshopper editor is not open.
            if (!isGrasshopperEditorOpen())
            {
                Logger.Debug($"Grasshopper capability warm skipped ({reason}) — GH editor not open.");
                return;
            }

            // Claims the flag 0→1 atomically only after the cheap checks pass, so skipped calls
            // never hold it; a losing caller returns without queuing.
            if (Interlocked.CompareExchange(ref warmInFlight, 1, 0) != 0)
            {
                Logger.Debug($"Grasshopper capability warm skipped ({reason}) — a scan is already in flight.");
                return;
            }

            // The returned task is discarded; all failures inside the work are caught and logged
            // there.
            runInBackground(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    var summary = refreshSummary();
                    sw.Stop();
                    // A null summary is not cached, so the next warm-up scans again.
                    if (summary is not null)
                    {
                        // The timestamp is taken after the scan finishes, not when it started.
                        summaryCache.Store(summary, utcNow());
                        Logger.Debug(
                            $"Grasshopper capability cache warmed in background ({reason}) in {sw.ElapsedMilliseconds}ms " +
                            $"(fingerprint={summary.CurrentIndexFingerprint}).");
                    }
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Logger.Debug($"Background capability warm failed ({reason}) after {sw.ElapsedMilliseconds}ms: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // Runs on success, null result or exception, so a later warm-up can start.
                    Interlocked.Exchange(ref warmInFlight, 0);
                }
            });
        }
        catch (Exception ex)
        {
            // Failures in the checks or while queuing are logged, never thrown to the caller.
            Logger.Debug($"Grasshopper capability warm skipped ({reason}): {ex.GetType().Name}: {ex.Message}");
        }
    }
}
