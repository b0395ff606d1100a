/*
 * Two agent tools live here: a Grasshopper component search and a switch for the active
 * Grasshopper document. For a search, Execute first checks for a 'guid' parameter and, if one is
 * given, does a single live lookup. Otherwise it reads the capability index through the shared
 * cache when the registry is enabled. If there is no usable index it scans the live component
 * server, and if neither source exists it returns a not_indexed reply. Port extraction writes into
 * the cached index records, so later calls that share the cache reuse those ports. The document
 * tool resolves and checks the target document before it does any canvas work on the Grasshopper
 * UI thread.
 */
using System;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.GrasshopperCapabilities;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Searches the local capability index for Grasshopper components by library, name keywords
    /// and source kind. User objects have session-unstable IDs, so they are placed by name.
    /// Falls back to the live component catalogue when the index is unavailable.
    /// </summary>
    [MelratiaAgentTool("search_gh_components",
        "Search Grasshopper components installed on this machine. Filter by 'library' (e.g. Pufferfish, Anemone), " +
        "'query' (component name keywords), and/or 'source_kind' (third_party_plugin, user_object, native_grasshopper) — " +
        "or pass 'guid' for an exact live availability check of one component (returns metadata + placement_code). Returns " +
        "name, component_guid, category, subcategory, library, source_kind, is_user_object; small result sets include a " +
        "live-verified 'available' flag. Small result sets also include 'inputs'/'outputs' (default port names), so you can " +
        "wire with create_gh_edges without a separate inspect_gh_node call. Ports are the component's construction defaults; " +
        "for variable-parameter components (Merge, Entwine, zoomable UIs), or when inputs/outputs are empty, call " +
        "inspect_gh_node after placing. Set include_ports=false to omit them, or true to force them on a larger page. " +
        "To place a result with create_gh_nodes (node_type='component'): pass component_guid in data for compiled " +
        "components; for user objects (is_user_object=true) place by node_name, since their GUIDs are session-unstable. " +
        "Replaces the deprecated find_gh_component.",
        RequiresDocument = false)]
    public class SearchGhComponents : ITool
    {
        /// <summary>
        /// ResolveLimit uses this when 'limit' is absent, zero, negative or unparsable; MaxLimit
        /// caps larger values, so a requested 500 comes back as a 200-row page.
        /// </summary>
        private const int DefaultLimit = 50;
        private const int MaxLimit = 200;

        /// <summary>
        /// Execute never calls the loader directly: it runs through TryLoadIndex inside
        /// indexCache.GetOrLoad, and a failed load becomes null instead of an exception.
        /// </summary>
        private readonly Func<GrasshopperCapabilityIndex> loadIndex;
        private readonly IGhLiveComponentLookup liveLookup;
        /// <summary>
        /// When this returns false the index is skipped entirely and the search goes straight to
        /// the live scan.
        /// </summary>
        private readonly Func<bool> registryEnabled;
        private readonly IGhPortExtractor portExtractor;
        /// <summary>
        /// Defaults to the shared cache, so records mutated by ExtractPortsForPage are visible to
        /// every instance that uses the same cache.
        /// </summary>
        private readonly GrasshopperCapabilityIndexCache indexCache;

        /// <summary>At or below this result count, the index path spends extra live-availability lookups per row.</summary>
        private const int LiveVerificationMaxResults = 3;

        /// <summary>Max page size at which ports are extracted by default: results at or below
        /// this count run the extractor inline, so broad scans skip it to stay fast.</summary>
        private const int PortsDefaultMaxResults = 10;

        /// <summary>
        /// The default loader blocks the calling thread on LoadAsync through
        /// GetAwaiter().GetResult(); any exception it throws is absorbed by TryLoadIndex.
        /// </summary>
        public SearchGhComponents()
            : this(
                () => new GrasshopperCapabilityIndexStore("grasshopper_capability_index_v1").LoadAsync().GetAwaiter().GetResult(),
                new GhLiveComponentLookup(),
                () => GrasshopperCapabilityFeatures.RegistryEnabled,
                new GhPortExtractor())
        {
        }

        /// <summary>
        /// Only the loader is required. The other dependencies fall back to the Null*
        /// implementations, an always-enabled registry and the shared cache.
        /// </summary>
        internal SearchGhComponents(
            Func<GrasshopperCapabilityIndex> loadIndex,
            IGhLiveComponentLookup liveLookup = null,
            Func<bool> registryEnabled = null,
            IGhPortExtractor portExtractor = null,
            GrasshopperCapabilityIndexCache indexCache = null)
        {
            // A null loader fails here at construction, not later during a search.
            this.loadIndex = loadIndex ?? throw new ArgumentNullException(nameof(loadIndex));
            this.liveLookup = liveLookup ?? new NullGhLiveComponentLookup();
            this.registryEnabled = registryEnabled ?? (() => true);
            this.portExtractor = portExtractor ?? new NullGhPortExtractor();
            this.indexCache = indexCache ?? GrasshopperCapabilityIndexCache.Shared;
        }

        public JObject Execute(JObject parameters)
        {
            // Every branch, including the argument checks, sits inside this try, so failures come
            // back as a classified error object and are not thrown to the caller.
            try
            {
                // Optional tri-state: absent → auto (page size decides), true/false → forced.
                bool? includePortsParam = ParseOptionalBool(parameters?["include_ports"]);

                // Exact GUID lookup: "is this specific component installed here?" — the server
                // answers in one call, no analysis, no index rebuild.
                string exactGuid = parameters?["guid"]?.ToString();
                // A non-blank guid takes priority: library, query, source_kind and limit are
                // ignored. A whitespace-only guid falls through to the normal search.
                if (!string.IsNullOrWhiteSpace(exactGuid))
                {
                    // The ArgumentException is caught below and turned into a classified error
                    // response.
                    if (!Guid.TryParse(exactGuid, out var guidValue))
                        throw new ArgumentException("'guid' is not a valid GUID: " + exactGuid);
                    // 'name' is only consulted inside ExecuteExactLookup when the GUID lookup
                    // returns nothing.
                    return ExecuteExactLookup(guidValue, parameters?["name"]?.ToString(), includePortsParam);
                }

                string library = parameters?["library"]?.ToString();
                string query = parameters?["query"]?.ToString();
                string sourceKind = parameters?["source_kind"]?.ToString();
                // 'limit' is normalised before any data source is touched, so the index search and
                // the live scan page the same way.
                int limit = ResolveLimit(parameters?["limit"]);

                // A null index and an index with null Components are treated alike and both fall
                // through to the live scan.
                var index = registryEnabled() ? indexCache.GetOrLoad(TryLoadIndex) : null;
                if (index?.Components != null)
                    return ExecuteIndexSearch(index, library, query, sourceKind, limit, includePortsParam);

                // This is the second fallback: a live server without an index still gives results,
                // reported with source 'live_scan'.
                if (liveLookup.IsAvailable)
                    return ExecuteLiveScan(library, query, sourceKind, limit, includePortsParam);

                // The no-data case is a normal reply carrying a 'not_indexed' status, not an error
                // from ErrorClassifier.
                return new JObject
                {
                    ["status"] = "not_indexed",
                    ["hint"] = "No local Grasshopper capability index and no live component server. Open Grasshopper " +
                               "(the index is scanned automatically when GH loads), or connect a session.",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }
            catch (Exception ex)
            {
                // Logged at debug level only; the caller sees the classified error object built on
                // the next line.
                Logger.Debug($"search_gh_components failed: {ex.GetType().Name}: {ex.Message}");
                return ErrorClassifier.Classify(ex, "search_gh_components", parameters);
            }
        }

        /// <summary>
        /// Answers "is this specific component installed right now?" with one direct lookup —
        /// no full-catalogue analysis, no cache touch. Returns the component's metadata plus a
        /// ready <c>placement_code</c> when live (hit or miss).
        /// </summary>
        internal JObject ExecuteExactLookup(Guid? guid, string name, bool? includePorts = null)
        {
            // Thrown rather than returned, so Execute's catch turns it into a classified error.
            if (!liveLookup.IsAvailable)
                throw new InvalidOperationException("Grasshopper component server is not available.");

            GhLiveComponentInfo info = null;
            // The GUID is tried first and the name is only a fallback, so a GUID hit wins even
            // when a different name is also supplied.
            if (guid.HasValue && guid.Value != Guid.Empty)
                info = liveLookup.FindByGuid(guid.Value);
            if (info == null && !string.IsNullOrWhiteSpace(name))
                info = liveLookup.FindByName(name);

            // A miss still reports status 'success', with available=false and an empty components
            // array. The message shows the GUID when one was given, otherwise the name.
            if (info == null)
            {
                return new JObject
                {
                    ["status"] = "success",
                    ["mode"] = "exact_lookup",
                    ["available"] = false,
                    ["components"] = new JArray(),
                    ["message"] = $"Component '{(guid.HasValue ? guid.Value.ToString() : name)}' is not installed in this Rhino.",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
            }

            // Exposure and deprecation are added only in exact-lookup mode; search results built
            // by ToResultItem do not carry them.
            var item = ToResultItem(info);
            item["exposure"] = info.Exposure;
            item["is_deprecated"] = info.IsDeprecated;
            // placement_code is added only when the component's GUID string parses, so an item
            // whose GUID does not parse has no placement code.
            if (Guid.TryParse(info.ComponentGuid, out var parsedGuid))
                item["placement_code"] = CreateGhComponentCatalogue.BuildComponentPlacementCode(parsedGuid);
            // Exact lookup is low volume (one component), so ports are on unless opted out.
            if (includePorts ?? true)
                AttachPortsFromLive(item, info);

            return new JObject
            {
                ["status"] = "success",
                ["mode"] = "exact_lookup",
                ["available"] = true,
                ["components"] = new JArray(item),
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            };
        }

        /// <summary>
        /// Swallowing the exception lets Execute move on to the live scan instead of failing the
        /// whole call.
        /// </summary>
        private GrasshopperCapabilityIndex TryLoadIndex()
        {
            try
            {
                return loadIndex();
            }
            catch (Exception ex)
            {
                Logger.Debug("search_gh_components: index load failed, falling back to live scan: " + ex.Message);
                return null;
            }
        }

        private JObject ExecuteIndexSearch(
            GrasshopperCapabilityIndex index,
            string library,
            string query,
            string sourceKind,
            int limit,
            bool? includePorts)
        {
            // Library is a case-insensitive substring match, query is matched per keyword, and
            // source_kind needs a case-insensitive exact match. The ordering is library, then
            // name, then non-obsolete before obsolete (false sorts first), then GUID, which keeps
            // pages stable between calls.
            var matched = index.Components
                .Where(c => c != null)
                .Where(c => string.IsNullOrWhiteSpace(library) || Contains(c.LibraryName, library))
                .Where(c => MatchesQuery(c.Name, c.Nickname, query))
                .Where(c => string.IsNullOrWhiteSpace(sourceKind)
                            || string.Equals(c.SourceKind, sourceKind, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.LibraryName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Obsolete)
                .ThenBy(c => c.ComponentGuid, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Verification depends on the page size, not the match count. With limit=3 and 40
            // matches, the page holds 3 rows, so each row still gets a live lookup.
            var page = matched.Take(limit).ToList();
            var verify = page.Count <= LiveVerificationMaxResults && liveLookup.IsAvailable;
            // An explicit include_ports overrides the size rule. In auto mode an 11-row page gets
            // no ports, while a 10-row page does.
            var tryPorts = includePorts ?? page.Count <= PortsDefaultMaxResults;

            // Extraction first, so the ports written onto the cached index records are the ones
            // returned, and the same compiled component is not inspected again on later calls.
            if (tryPorts)
                ExtractPortsForPage(page);

            // Rows are built from the index records after extraction, so the port lists read below
            // are the freshly cached ones.
            var components = new JArray();
            foreach (var c in page)
            {
                var item = new JObject
                {
                    ["name"] = c.Name,
                    ["nickname"] = c.Nickname,
                    ["component_guid"] = c.ComponentGuid,
                    ["category"] = c.Category,
                    ["subcategory"] = c.Subcategory,
                    ["library"] = c.LibraryName,
                    ["source_kind"] = c.SourceKind,
                    ["is_user_object"] = c.IsUserObject,
                    ["obsolete"] = c.Obsolete
                };
                // The 'available' key is left out entirely, not set to false, when the page is too
                // large or the live server is down.
                if (verify)
                    item["available"] = IsLiveAvailable(c);
                // User-object records are never extracted, so their inputs and outputs come from
                // whatever the index already holds; a null list becomes an empty array.
                if (tryPorts)
                {
                    item["inputs"] = PortsToJson(c.Inputs);
                    item["outputs"] = PortsToJson(c.Outputs);
                }
                components.Add(item);
            }

            // The log shows both the full match count and the returned page size, so truncation is
            // visible in the log too.
            Logger.Info($"search_gh_components: {matched.Count} match(es) (library='{library}', query='{query}', source_kind='{sourceKind}'), returning {page.Count}");
            return BuildSearchResponse("index", matched.Count, page.Count, library, query, sourceKind, components);
        }

        /// <summary>
        /// Fallback scan used when no usable index exists but the component server is up.
        /// </summary>
        private JObject ExecuteLiveScan(string library, string query, string sourceKind, int limit, bool? includePorts)
        {
            // The filters and sort order mirror ExecuteIndexSearch, so the same parameters give
            // comparably ordered results from either source.
            var matched = liveLookup.EnumerateAll()
                .Where(i => i != null)
                .Where(i => string.IsNullOrWhiteSpace(library) || Contains(i.LibraryName, library))
                .Where(i => MatchesQuery(i.Name, i.Nickname, query))
                .Where(i => string.IsNullOrWhiteSpace(sourceKind)
                            || string.Equals(i.SourceKind, sourceKind, StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => i.LibraryName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Obsolete)
                .ThenBy(i => i.ComponentGuid, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // No 'available' flag is added here because every row already comes from the live
            // server.
            var page = matched.Take(limit).ToList();
            // The same auto rule as the index path applies, but ports are extracted again on each
            // call because nothing is cached in this mode.
            var tryPorts = includePorts ?? page.Count <= PortsDefaultMaxResults;

            var components = new JArray();
            foreach (var info in page)
            {
                var item = ToResultItem(info);
                if (tryPorts)
                    AttachPortsFromLive(item, info);
                components.Add(item);
            }

            Logger.Info($"search_gh_components (live scan): {matched.Count} match(es) (library='{library}', query='{query}', source_kind='{sourceKind}'), returning {page.Count}");
            return BuildSearchResponse("live_scan", matched.Count, page.Count, library, query, sourceKind, components);
        }

        /// <summary>
        /// truncated is true whenever the page is smaller than the match count, and null filters
        /// are echoed back as empty strings.
        /// </summary>
        private static JObject BuildSearchResponse(
            string source, int totalMatched, int returned, string library, string query, string sourceKind, JArray components)
        {
            return new JObject
            {
                ["status"] = "success",
                ["source"] = source,
                ["total_matched"] = totalMatched,
                ["returned"] = returned,
                ["truncated"] = totalMatched > returned,
                ["filters"] = new JObject
                {
                    ["library"] = library ?? string.Empty,
                    ["query"] = query ?? string.Empty,
                    ["source_kind"] = sourceKind ?? string.Empty
                },
                ["components"] = components,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
        }

        /// <summary>
        /// Shared by the exact lookup and the live scan, so both emit the same base fields as the
        /// index rows.
        /// </summary>
        private static JObject ToResultItem(GhLiveComponentInfo info)
        {
            return new JObject
            {
                ["name"] = info.Name,
                ["nickname"] = info.Nickname,
                ["component_guid"] = info.ComponentGuid,
                ["category"] = info.Category,
                ["subcategory"] = info.Subcategory,
                ["library"] = info.LibraryName,
                ["source_kind"] = info.SourceKind,
                ["is_user_object"] = info.IsUserObject,
                ["obsolete"] = info.Obsolete
            };
        }

        /// <summary>
        /// Extracts default ports for the page's unextracted compiled (non-user-object)
        /// components, mutating the (cached) index records so results and the cache agree.
        /// </summary>
        private void ExtractPortsForPage(System.Collections.Generic.IReadOnlyList<GrasshopperCapabilityComponent> page)
        {
            // With no extractor the records stay unextracted, so a later call with an extractor
            // available will still fill them.
            if (!portExtractor.IsAvailable) return;
            var total = System.Diagnostics.Stopwatch.StartNew();
            int extracted = 0;
            foreach (var c in page)
            {
                // Skipping already-extracted records makes repeated searches cheap; user objects
                // are skipped because their IDs are session-unstable.
                if (c.PortsExtracted || c.IsUserObject)
                    continue;
                // A record with an unparsable GUID stays unextracted, and later calls retry and
                // skip it again.
                if (!Guid.TryParse(c.ComponentGuid, out var guid))
                    continue;
                Logger.Debug($"search_gh_components: extracting ports for '{c.Name}' ({c.LibraryName}, {c.ComponentGuid})");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var ports = portExtractor.ExtractPorts(guid);
                sw.Stop();
                // A null extractor result is stored as empty lists and still marked extracted, so
                // that component is not tried again.
                c.Inputs = ports?.Inputs ?? new System.Collections.Generic.List<GrasshopperCapabilityPort>();
                c.Outputs = ports?.Outputs ?? new System.Collections.Generic.List<GrasshopperCapabilityPort>();
                c.PortsExtracted = true;
                extracted++;
                Logger.Debug($"search_gh_components: '{c.Name}' ports in {sw.ElapsedMilliseconds}ms " +
                             $"(in={c.Inputs.Count}, out={c.Outputs.Count})");
            }
            total.Stop();
            if (extracted > 0)
                Logger.Info($"search_gh_components: extracted ports for {extracted} component(s) in {total.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Extracts fresh (default) ports for one live component and attaches them.
        /// User objects and unavailable extractors are skipped.
        /// </summary>
        private void AttachPortsFromLive(JObject item, GhLiveComponentInfo info)
        {
            // Nothing is cached here. When a row is skipped, the item simply has no inputs or
            // outputs keys.
            if (info == null || info.IsUserObject || !portExtractor.IsAvailable) return;
            if (!Guid.TryParse(info.ComponentGuid, out var guid)) return;
            var ports = portExtractor.ExtractPorts(guid);
            item["inputs"] = PortsToJson(ports?.Inputs ?? new System.Collections.Generic.List<GrasshopperCapabilityPort>());
            item["outputs"] = PortsToJson(ports?.Outputs ?? new System.Collections.Generic.List<GrasshopperCapabilityPort>());
        }

        /// <summary>
        /// A null port list becomes an empty array, so callers can pass unextracted records without
        /// checking first.
        /// </summary>
        private static JArray PortsToJson(System.Collections.Generic.List<GrasshopperCapabilityPort> ports)
        {
            var array = new JArray();
            if (ports == null) return array;
            foreach (var p in ports)
                array.Add(new JObject
                {
                    ["name"] = p.Name,
                    ["nickname"] = p.Nickname,
                    ["type"] = p.TypeName,
                    ["access"] = p.Access
                });
            return array;
        }

        /// <summary>
        /// Compiled components are checked by GUID. User objects and records with unparsable GUIDs
        /// are checked by name, because their IDs are not stable.
        /// </summary>
        private bool IsLiveAvailable(GrasshopperCapabilityComponent c)
        {
            if (!c.IsUserObject && Guid.TryParse(c.ComponentGuid, out var guid))
                return liveLookup.FindByGuid(guid) != null;
            return liveLookup.FindByName(c.Name) != null;
        }

        /// <summary>
        /// A null haystack counts as no match. Callers only pass non-blank needles, so the needle
        /// is not null here.
        /// </summary>
        private static bool Contains(string haystack, string needle)
        {
            return haystack != null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Whitespace-separated keyword match across component name and nickname.</summary>
        internal static bool MatchesQuery(string name, string nickname, string query)
        {
            // Every keyword must appear somewhere in name plus nickname, in any order. For
            // example, query 'curve offset' matches name 'Offset Curve'.
            if (string.IsNullOrWhiteSpace(query))
                return true;
            var haystack = (name ?? string.Empty) + " " + (nickname ?? string.Empty);
            // An empty separator array makes Split break on any whitespace, and RemoveEmptyEntries
            // drops the gaps left by repeated spaces.
            var keywords = query.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            return keywords.All(k => haystack.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Tri-state bool param: null/absent or unparseable → null (auto), else the value.</summary>
        internal static bool? ParseOptionalBool(Newtonsoft.Json.Linq.JToken token)
        {
            // An absent or JSON-null value means auto, so the page-size rules decide.
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token.Type == JTokenType.Boolean)
                return (bool)token;
            // Strings such as 'True' parse case-insensitively; '1' or 'yes' fail TryParse and fall
            // back to auto, not to false.
            return bool.TryParse(token.ToString(), out var parsed) ? parsed : (bool?)null;
        }

        private static int ResolveLimit(JToken token)
        {
            if (token == null)
                return DefaultLimit;
            try
            {
                // Integer tokens are cast directly and anything else is parsed as text. An
                // out-of-range integer or non-numeric text throws here and ends in the catch.
                int value = token.Type == JTokenType.Integer ? (int)token : int.Parse(token.ToString());
                // Zero and negative values mean 'use the default', not 'return nothing'.
                if (value <= 0) return DefaultLimit;
                return Math.Min(value, MaxLimit);
            }
            catch
            {
                return DefaultLimit;
            }
        }
    }

    /// <summary>
    /// Sets the active Grasshopper document.
    /// </summary>
    [MelratiaAgentTool("set_active_doc", "Set the active grasshopper document")]
    public class setGhActiveDocument : ITool
    {
        /// <summary>
        /// Returns the resolved document's ID and name, taken from targetDoc rather than read back
        /// from the canvas.
        /// </summary>
        public JObject Execute(JObject parameters)
        {
            try
            {
                Logger.Info("Setting active document on grasshopper...");

                // A missing or empty document_id is passed through as-is, and resolving it is left
                // to ResolveTargetDocument.
                var documentId = parameters?["document_id"]?.ToString();
                // The document is resolved, and checked by ensureReady, before any UI work, so
                // an unknown id fails without touching the canvas.
                GH_Document targetDoc = Utils.ResolveTargetDocument(documentId, ensureReady: true);

                // Canvas changes must run on the Grasshopper UI thread. The canvas is reached
                // through reflection, and a missing Document property or Refresh method is skipped
                // silently through the null-conditional calls.
                Utils.RunOnGhUiThread(() =>
                {
                    object canvasObj = Instances.ActiveCanvas;
                    if (canvasObj == null)
                        throw new InvalidOperationException("Cannot change active document — GH canvas not available.");

                    var type = canvasObj.GetType();

                    // The canvas is switched to the new document before Refresh, so the redraw
                    // shows the target document.
                    var docProp = type.GetProperty("Document");
                    docProp?.SetValue(canvasObj, targetDoc);

                    var refreshMethod = type.GetMethod("Refresh", Type.EmptyTypes);
                    refreshMethod?.Invoke(canvasObj, null);

                    // Force a fresh solution
                    targetDoc.NewSolution(false);
                });

                return new JObject
                {
                    ["status"] = "success",
                    ["document_id"] = targetDoc.DocumentID.ToString(),
                    ["document_name"] = targetDoc.DisplayName ?? "",
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, is logged at error level, unlike
                // the search tool's debug message.
                Logger.Error($"set_active_doc failed: {ex}");
                return ErrorClassifier.Classify(ex, "set_active_doc", parameters);
            }
        }
    }
}
