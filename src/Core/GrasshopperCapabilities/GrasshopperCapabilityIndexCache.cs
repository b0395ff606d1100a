using System;

namespace CyreTra.Core.GrasshopperCapabilities
{
    /// <summary>
    /// Process-wide in-memory cache for the effective Grasshopper capability index.
    /// Invokes the supplied loader on a miss; subsequent reads return the cached
    /// index without touching storage.
    ///
    /// <para><b>Cache policy:</b> populate-once-and-hold. Once an index with a
    /// fingerprint has been cached, it is kept until something explicitly invalidates
    /// it via <see cref="Clear"/> (or via <see cref="GrasshopperCapabilityIndexStore.SaveAsync"/>
    /// / <see cref="GrasshopperCapabilityIndexStore.Delete"/>, which clear the shared
    /// instance).</para>
    ///
    /// <para><b>What this class deliberately does NOT do:</b></para>
    /// <list type="bullet">
    /// <item>Does NOT expire entries on a timer.</item>
    /// <item>Does NOT auto-invalidate when the index is refreshed elsewhere. The
    /// refresh pipeline must call <see cref="Clear"/> explicitly.</item>
    /// </list>
    /// </summary>
    public class GrasshopperCapabilityIndexCache
    {
        /// <summary>
        /// Process-wide shared instance. Suitable for read-mostly call sites in a
        /// long-lived process. Tests or isolated callers may construct their own
        /// instance to avoid state leakage across runs.
        /// </summary>
        public static GrasshopperCapabilityIndexCache Shared { get; } = new GrasshopperCapabilityIndexCache();

        private readonly object syncRoot = new object();
        private GrasshopperCapabilityIndex cached;
        private long generation;

        /// <summary>
        /// Returns the cached index, or invokes <paramref name="loader"/> on a miss
        /// and caches the loader's result.
        ///
        /// <para>The loader is invoked outside the cache lock so a slow disk read
        /// does not block other threads. Two concurrent misses can therefore both
        /// invoke the loader; the last non-null, fingerprinted result written wins.</para>
        ///
        /// <para>Note: a null result or a result with an empty fingerprint is returned
        /// to the caller but not cached, so the next call invokes the loader again.</para>
        /// </summary>
        public GrasshopperCapabilityIndex GetOrLoad(Func<GrasshopperCapabilityIndex> loader)
        {
            if (loader == null)
            {
                throw new ArgumentNullException(nameof(loader));
            }

            // The lock only guards reading and writing the reference and generation; the loader runs outside it.
            long startGeneration;
            lock (syncRoot)
            {
                if (cached != null)
                {
                    return cached;
                }
                startGeneration = generation;
            }

            // Load outside the lock; see method summary above.
            var loaded = loader();

            // An index without a fingerprint is never cached, so a loader returning
            // unfingerprinted data is called again on every request.
            if (loaded != null && !string.IsNullOrEmpty(loaded.IndexFingerprint))
            {
                lock (syncRoot)
                {
                    if (generation == startGeneration)
                    {
                        cached = loaded;
                    }
                }
            }

            return loaded;
        }

        /// <summary>
        /// Drops any cached index. The next <see cref="GetOrLoad"/> call will reload.
        /// Safe to call when nothing is cached.
        /// </summary>
        public void Clear()
        {
            lock (syncRoot)
            {
                cached = null;
                generation++;
            }
        }
    }
}
