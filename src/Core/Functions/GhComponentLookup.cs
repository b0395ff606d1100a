/*
 * Reads component metadata from Grasshopper's component server and turns each object proxy into a
 * GhLiveComponentInfo record. GhLiveComponentLookup offers an availability check, lookup by GUID,
 * lookup by exact case-insensitive name, and enumeration of every proxy. All four catch exceptions
 * and report absence as false, null or a possibly partial list. Each lookup passes its proxy to
 * ToInfo, which resolves the owning assembly, classifies source kind and deprecation, and fills
 * the record. NullGhLiveComponentLookup implements the same interface and reports nothing at all.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using CyreTra.Core.GrasshopperCapabilities;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Live view of a single Grasshopper component as resolved by <see cref="Grasshopper.Kernel.GH_ComponentServer"/>,
    /// already projected onto the agreed JSON shape: identity, library, source kind, deprecation, user-object flag.
    /// Everything downstream treats these fields as facts about the user's installation.
    /// </summary>
    internal class GhLiveComponentInfo
    {
        /// <summary>
        /// String properties start as empty strings, and ToInfo substitutes empty strings for null
        /// descriptor or assembly values, so consumers need not null-check them.
        /// </summary>
        public string ComponentGuid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Subcategory { get; set; } = string.Empty;
        public string LibraryName { get; set; } = string.Empty;
        public string SourceKind { get; set; } = "unknown";
        public string Exposure { get; set; } = string.Empty;
        /// <summary>
        /// IsDeprecated comes from CreateGhComponentCatalogue.IsDeprecated, while Obsolete copies
        /// the proxy's own flag, so the two can differ.
        /// </summary>
        public bool IsDeprecated { get; set; }
        public bool IsUserObject { get; set; }
        public bool Obsolete { get; set; }
    }

    internal class GhLiveComponentLookup : IGhLiveComponentLookup
    {
        public bool IsAvailable
        {
            get
            {
                // Any exception thrown while reading the server counts as unavailable instead of
                // propagating.
                try { return Instances.ComponentServer != null; }
                catch { return false; }
            }
        }

        public GhLiveComponentInfo? FindByGuid(Guid guid)
        {
            try
            {
                var server = Instances.ComponentServer;
                // Never throw for an unknown GUID — return null so the caller
                // can produce a not-installed answer.
                return ToInfo(server?.EmitObjectProxy(guid), server);
            }
            catch { return null; }
        }

        public GhLiveComponentInfo? FindByName(string name)
        {
            try
            {
                var server = Instances.ComponentServer;
                // A null server yields a null proxy, which ToInfo turns into a null result just
                // like an unmatched name.
                return ToInfo(server?.FindObjectByName(name, exact: true, ignoreCase: true), server);
            }
            catch { return null; }
        }

        public IReadOnlyList<GhLiveComponentInfo> EnumerateAll()
        {
            var result = new List<GhLiveComponentInfo>();
            try
            {
                var server = Instances.ComponentServer;
                if (server == null) return result;

                // Assembly lookups are cached by library GUID for this one enumeration; for
                // example, 500 proxies from 3 libraries cost 3 FindAssembly calls instead of 500.
                var assemblyCache = new Dictionary<Guid, GH_AssemblyInfo>();
                foreach (var proxy in server.ObjectProxies)
                {
                    try
                    {
                        var info = ToInfo(proxy, server, assemblyCache);
                        if (info != null) result.Add(info);
                    }
                    catch
                    {
                        // Single bad proxy (e.g. stale assembly) must not derail the whole catalog.
                    }
                }
            }
            catch
            {
                // Server could throw mid-enumeration; return what we have.
            }
            // If the server threw partway through, this list holds only the proxies converted
            // before the failure.
            return result;
        }

        private static GhLiveComponentInfo? ToInfo(IGH_ObjectProxy? proxy, GH_ComponentServer? server,
            Dictionary<Guid, GH_AssemblyInfo>? assemblyCache = null)
        {
            if (proxy == null) return null;

            GH_AssemblyInfo? assemblyInfo = null;
            try
            {
                // Proxies with an empty library GUID skip the assembly lookup, which leaves
                // LibraryName empty.
                if (proxy.LibraryGuid != Guid.Empty)
                {
                    if (assemblyCache == null || !assemblyCache.TryGetValue(proxy.LibraryGuid, out assemblyInfo))
                    {
                        assemblyInfo = server?.FindAssembly(proxy.LibraryGuid);
                        // A null result is cached as well, so a library the server cannot find is
                        // not queried again for later proxies in the same enumeration.
                        if (assemblyCache != null) assemblyCache[proxy.LibraryGuid] = assemblyInfo!;
                    }
                }
            }
            catch
            {
                // When FindAssembly throws, nothing is cached, so later proxies from the same
                // library try the lookup again; this proxy is still returned, with no library
                // name.
                assemblyInfo = null;
            }

            // Computed once and used both for source-kind classification and for the IsUserObject
            // field.
            bool isUserObject = GrasshopperCapabilityScanner.IsUserObject(proxy);

            return new GhLiveComponentInfo
            {
                ComponentGuid = proxy.Guid.ToString(),
                Name = proxy.Desc?.Name ?? string.Empty,
                Nickname = proxy.Desc?.NickName ?? string.Empty,
                Category = proxy.Desc?.Category ?? string.Empty,
                Subcategory = proxy.Desc?.SubCategory ?? string.Empty,
                LibraryName = assemblyInfo?.Name ?? string.Empty,
                SourceKind = GrasshopperCapabilityScanner.ClassifySourceKind(proxy, assemblyInfo, isUserObject),
                Exposure = proxy.Exposure.ToString(),
                IsDeprecated = CreateGhComponentCatalogue.IsDeprecated(proxy),
                IsUserObject = isUserObject,
                Obsolete = proxy.Obsolete,
            };
        }
    }

    /// <summary>
    /// Fallback when <see cref="Grasshopper.Instances.ComponentServer"/> isn't accessible.
    /// Reports nothing available instead of crashing the whole tool call.
    /// </summary>
    internal class NullGhLiveComponentLookup : IGhLiveComponentLookup
    {
        /// <summary>
        /// Every member reports absence, so callers take the same not-installed paths as when a
        /// real lookup finds nothing.
        /// </summary>
        public bool IsAvailable => false;
        public GhLiveComponentInfo? FindByGuid(Guid guid) => null;
        public GhLiveComponentInfo? FindByName(string name) => null;
        public IReadOnlyList<GhLiveComponentInfo> EnumerateAll() => Array.Empty<GhLiveComponentInfo>();
    }
}
