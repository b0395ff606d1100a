/*
 * Builds a GrasshopperCapabilityIndex of every object proxy the Grasshopper component server has
 * loaded, grouped into libraries. The scan has two phases: TakeSnapshot copies proxy references,
 * per-library assembly lookups and loading errors, on the Eto UI thread when an application
 * exists. BuildIndex then reads each proxy's description, type and location on the calling thread,
 * classifies it as user object, native, third-party or unknown, and files it under a library id.
 * Failures become LoadErrors entries at the level of one proxy, the whole build or the whole scan,
 * so the public method returns an index instead of throwing. Every returned index passes through
 * ApplyFingerprints once its contents are final.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using CyreTra.Core.Logging;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public class GrasshopperCapabilityScanner
    {
        /// <summary>
        /// Scans the currently loaded Grasshopper component universe.
        /// Grasshopper's component server proxies are not safe to read from this add-on's refresh
        /// background thread, so a short snapshot of the server state is taken on the Eto/UI thread
        /// and the expensive Desc/Type/Location reads and index assembly happen off-thread.
        /// </summary>
        public GrasshopperCapabilityIndex ScanLoadedCapabilities()
        {
            // Any exception escaping ScanTwoPhase, such as one raised by app.Invoke, yields an
            // index with GrasshopperAvailable false, no components and no Grasshopper version,
            // with the exception recorded as its only added load error.
            try
            {
                return ScanTwoPhase();
            }
            catch (Exception exception)
            {
                var index = new GrasshopperCapabilityIndex
                {
                    CreatedAtUtc = DateTime.UtcNow,
                    RhinoVersion = GetRhinoVersion(),
                    GrasshopperAvailable = false
                };

                index.LoadErrors.Add(new GrasshopperCapabilityLoadError
                {
                    ErrorType = exception.GetType().Name,
                    Message = exception.Message
                });

                Logger.Debug($"Grasshopper capability scan failed: {exception.Message}");
                GrasshopperCapabilityFingerprinter.ApplyFingerprints(index);
                return index;
            }
        }

        /// <summary>
        /// Two-phase scan used to avoid cross-thread reads of Grasshopper's GUI-owned object proxies:
        /// phase 1 snapshots the loaded proxies and assemblies on the UI thread, phase 2 builds the
        /// index and hashes from that snapshot on the calling thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private GrasshopperCapabilityIndex ScanTwoPhase()
        {
            // This timer spans the Invoke call, so the logged snapshot time includes any wait
            // before the UI thread runs the lambda.
            var snapshotWatch = Stopwatch.StartNew();
            ScanSnapshot? snapshot = null;
            var app = Eto.Forms.Application.Instance;
            if (app == null)
            {
                // Without an Eto application there is no GUI thread to marshal to.
                snapshot = TakeSnapshot();
            }
            else
            {
                // Eto's Invoke blocks until the delegate has run, which is why snapshot is already
                // assigned when BuildIndex reads it below.
                app.Invoke(() => snapshot = TakeSnapshot());
            }
            snapshotWatch.Stop();

            var buildWatch = Stopwatch.StartNew();
            // The null-forgiving operator relies on TakeSnapshot returning a snapshot object on
            // every path, including its failure paths.
            var index = BuildIndex(snapshot!);
            buildWatch.Stop();

            Logger.Debug($"Grasshopper capability scan: ui-thread snapshot {snapshotWatch.ElapsedMilliseconds}ms " +
                $"(proxies={snapshot?.Proxies?.Count ?? 0}, libraries={snapshot?.Assemblies?.Count ?? 0}), " +
                $"off-thread build {buildWatch.ElapsedMilliseconds}ms");
            return index;
        }

        /// <summary>
        /// Shallow copy of the loaded component server state. Only cheap, mostly-immutable reads are
        /// done here; anything that forces proxies to load (Desc, Type, Location) stays off-thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ScanSnapshot TakeSnapshot()
        {
            // Creation time and Rhino version are set outside the try, so they survive a failed
            // snapshot.
            var snapshot = new ScanSnapshot
            {
                CreatedAtUtc = DateTime.UtcNow,
                RhinoVersion = GetRhinoVersion()
            };

            try
            {
                snapshot.GrasshopperVersion = GetGrasshopperVersion();
                // A null server returns with GrasshopperAvailable still false and no load errors,
                // so BuildIndex yields an empty, error-free index.
                var server = Instances.ComponentServer;
                if (server == null)
                {
                    return snapshot;
                }

                snapshot.GrasshopperAvailable = true;

                AddLoadingErrors(snapshot.LoadErrors, server);

                foreach (var proxy in server.ObjectProxies)
                {
                    if (proxy == null)
                    {
                        continue;
                    }

                    // The proxy is kept before its library lookup, so a throwing LibraryGuid read
                    // loses only the assembly entry. ResolveAssembly later returns null for that
                    // proxy.
                    snapshot.Proxies.Add(proxy);

                    try
                    {
                        var libraryGuid = proxy.LibraryGuid;
                        // Each library guid is looked up once. A failed lookup still stores null,
                        // which marks the guid as seen so it is not retried. For example, forty
                        // proxies from one plugin cause a single FindAssembly call.
                        if (libraryGuid != Guid.Empty && !snapshot.Assemblies.ContainsKey(libraryGuid))
                        {
                            snapshot.Assemblies[libraryGuid] = TryFindAssembly(server, libraryGuid);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception exception)
            {
                // Proxies copied before the failure stay in the snapshot, but with
                // GrasshopperAvailable false BuildIndex ignores them and returns only the errors.
                snapshot.GrasshopperAvailable = false;
                snapshot.LoadErrors.Add(new GrasshopperCapabilityLoadError
                {
                    ErrorType = exception.GetType().Name,
                    Message = exception.Message
                });
                Logger.Debug($"Grasshopper capability snapshot failed: {exception.Message}");
            }

            return snapshot;
        }

        /// <summary>
        /// Plain-data copy of the loaded component server state, taken on the Eto/UI thread and
        /// consumed off-thread to assemble the index.
        /// </summary>
        private sealed class ScanSnapshot
        {
            public DateTime CreatedAtUtc;
            public string RhinoVersion = string.Empty;
            public string GrasshopperVersion = string.Empty;
            public bool GrasshopperAvailable;
            public List<IGH_ObjectProxy> Proxies = new List<IGH_ObjectProxy>();
            /// <summary>
            /// A null value means the lookup for that guid was made and returned nothing or threw.
            /// </summary>
            public Dictionary<Guid, GH_AssemblyInfo?> Assemblies = new Dictionary<Guid, GH_AssemblyInfo?>();
            public List<GrasshopperCapabilityLoadError> LoadErrors = new List<GrasshopperCapabilityLoadError>();
        }

        private static GrasshopperCapabilityIndex BuildIndex(ScanSnapshot snapshot)
        {
            var index = new GrasshopperCapabilityIndex
            {
                CreatedAtUtc = snapshot.CreatedAtUtc,
                RhinoVersion = snapshot.RhinoVersion,
                GrasshopperVersion = snapshot.GrasshopperVersion,
                GrasshopperAvailable = snapshot.GrasshopperAvailable
            };

            // Snapshot errors are copied first, so they come before any per-proxy errors added
            // during the build.
            foreach (var error in snapshot.LoadErrors)
            {
                index.LoadErrors.Add(error);
            }

            if (!snapshot.GrasshopperAvailable)
            {
                GrasshopperCapabilityFingerprinter.ApplyFingerprints(index);
                return index;
            }

            try
            {
                // Keys are compared case-insensitively, matching the OrdinalIgnoreCase comparison
                // used when counting components per library below.
                var libraries = new Dictionary<string, GrasshopperCapabilityLibrary>(StringComparer.OrdinalIgnoreCase);

                foreach (var proxy in snapshot.Proxies)
                {
                    try
                    {
                        var componentInfo = CreateComponentInfo(proxy, snapshot.Assemblies, libraries);
                        if (componentInfo == null)
                        {
                            continue;
                        }

                        index.Components.Add(componentInfo);
                    }
                    catch (Exception exception)
                    {
                        // A proxy whose reads throw is skipped and labelled from whatever still
                        // reads. GetOrCreateLibrary runs before Desc and the other proxy reads, so
                        // a skipped proxy can leave behind a library with no components.
                        var label = DescribeProxySafe(proxy, snapshot.Assemblies);
                        index.LoadErrors.Add(new GrasshopperCapabilityLoadError
                        {
                            ErrorType = exception.GetType().Name,
                            Message = $"Proxy scan skipped [{label}]: {exception.Message}"
                        });
                        Logger.Debug($"Grasshopper capability proxy skipped [{label}]: {exception.Message}");
                    }
                }

                foreach (var library in libraries.Values)
                {
                    // Counts come from the components that made it into the index, not from the
                    // proxies. Each library scans the full component list, so the cost grows with
                    // libraries times components.
                    library.ComponentCount = index.Components
                        .Count(c => string.Equals(c.LibraryId, library.LibraryId, StringComparison.OrdinalIgnoreCase));
                    library.UserObjectCount = index.Components
                        .Count(c => string.Equals(c.LibraryId, library.LibraryId, StringComparison.OrdinalIgnoreCase)
                            && c.IsUserObject);
                }

                // Sorting by case-insensitive keys gives an order that does not depend on the
                // order in which the server enumerates proxies.
                index.Libraries = libraries.Values
                    .OrderBy(l => l.SourceKind, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                index.Components = index.Components
                    .OrderBy(c => c.LibraryName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.Category, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.Subcategory, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Totals are set after sorting, and UserObjectCount counts user objects across all
                // libraries.
                index.LibraryCount = index.Libraries.Count;
                index.ComponentCount = index.Components.Count;
                index.UserObjectCount = index.Components.Count(c => c.IsUserObject);
                GrasshopperCapabilityFingerprinter.ApplyFingerprints(index);
                return index;
            }
            catch (Exception exception)
            {
                // A failure here, for example during counting or sorting, keeps any components
                // already added but flags Grasshopper as unavailable and leaves the totals unset.
                index.GrasshopperAvailable = false;
                index.LoadErrors.Add(new GrasshopperCapabilityLoadError
                {
                    ErrorType = exception.GetType().Name,
                    Message = exception.Message
                });
                Logger.Debug($"Grasshopper capability scan failed: {exception.Message}");
                GrasshopperCapabilityFingerprinter.ApplyFingerprints(index);
                return index;
            }
        }

        private static GrasshopperCapabilityComponent? CreateComponentInfo(
            IGH_ObjectProxy proxy,
            IReadOnlyDictionary<Guid, GH_AssemblyInfo?> assemblies,
            IDictionary<string, GrasshopperCapabilityLibrary> libraries)
        {
            // This reads only the snapshot's dictionary and makes no call to the component server.
            var libraryInfo = ResolveAssembly(assemblies, proxy);

            // The user-object test comes first because both the source kind and the library id
            // depend on it.
            var isUserObject = IsUserObject(proxy);
            var sourceKind = ClassifySourceKind(proxy, libraryInfo, isUserObject);
            var libraryId = BuildLibraryId(proxy, libraryInfo, sourceKind);
            // The library is created or found before Desc is read, and Desc may be null, in which
            // case each text field below falls back to an empty string.
            var library = GetOrCreateLibrary(libraries, libraryId, proxy, libraryInfo, sourceKind, isUserObject);
            var description = proxy.Desc;

            // TypeName is empty exactly when Type is null, which is also the case IsUserObject
            // treats as a user object.
            var component = new GrasshopperCapabilityComponent
            {
                ComponentGuid = proxy.Guid.ToString(),
                LibraryId = library.LibraryId,
                LibraryName = library.Name,
                Name = description?.Name ?? string.Empty,
                Nickname = description?.NickName ?? string.Empty,
                Category = description?.Category ?? string.Empty,
                Subcategory = description?.SubCategory ?? string.Empty,
                Description = description?.Description ?? string.Empty,
                Kind = proxy.Kind.ToString(),
                SourceKind = sourceKind,
                TypeName = proxy.Type?.FullName ?? string.Empty,
                SourceLocation = NormalizeSourceLocation(proxy.Location),
                Exposure = proxy.Exposure.ToString(),
                Obsolete = proxy.Obsolete,
                SdkCompliant = proxy.SDKCompliant,
                IsUserObject = isUserObject
            };

            return component;
        }

        private static GrasshopperCapabilityLibrary GetOrCreateLibrary(
            IDictionary<string, GrasshopperCapabilityLibrary> libraries,
            string libraryId,
            IGH_ObjectProxy proxy,
            GH_AssemblyInfo? libraryInfo,
            string sourceKind,
            bool isUserObject)
        {
            // The first proxy seen for an id sets the library's name, location, version and
            // SdkCompliant. Later proxies that share the id reuse that entry unchanged.
            if (libraries.TryGetValue(libraryId, out var existing))
            {
                return existing;
            }

            var libraryName = libraryInfo?.Name;
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                // Without an assembly name, user objects get a fixed label and other proxies use
                // their file name, so a location ending in Foo.gha gives the name Foo.
                libraryName = isUserObject ? "Grasshopper User Objects" : InferNameFromLocation(proxy.Location);
            }

            var sourceLocation = libraryInfo?.Location;
            if (string.IsNullOrWhiteSpace(sourceLocation))
            {
                sourceLocation = proxy.Location;
            }

            var library = new GrasshopperCapabilityLibrary
            {
                LibraryId = libraryId,
                Name = libraryName ?? string.Empty,
                Version = libraryInfo?.Version?.ToString() ?? string.Empty,
                AssemblyName = libraryInfo?.Assembly?.GetName()?.Name ?? string.Empty,
                SourceKind = sourceKind,
                SourceLocation = NormalizeSourceLocation(sourceLocation),
                IsCoreLibrary = libraryInfo?.IsCoreLibrary ?? false,
                SdkCompliant = proxy.SDKCompliant
            };

            libraries[libraryId] = library;
            return library;
        }

        /// <summary>
        /// The checks run in order, so a user object is reported as user_object even when its
        /// assembly is a core library. Any assembly info, or a non-blank proxy location, is enough
        /// for third_party_plugin.
        /// </summary>
        internal static string ClassifySourceKind(IGH_ObjectProxy proxy, GH_AssemblyInfo? libraryInfo, bool isUserObject)
        {
            if (isUserObject)
            {
                return "user_object";
            }

            if (libraryInfo?.IsCoreLibrary == true)
            {
                return "native_grasshopper";
            }

            if (libraryInfo != null || !string.IsNullOrWhiteSpace(proxy?.Location))
            {
                return "third_party_plugin";
            }

            return "unknown";
        }

        /// <summary>
        /// A proxy with no Type counts as a user object. Otherwise the test is whether the Kind
        /// value's name contains UserObject, ignoring case.
        /// </summary>
        internal static bool IsUserObject(IGH_ObjectProxy? proxy)
        {
            if (proxy == null)
            {
                return false;
            }

            if (proxy.Type == null)
            {
                return true;
            }

            var kind = proxy.Kind.ToString();
            return kind.IndexOf("UserObject", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Backslashes become forward slashes, and a leading user-profile path is replaced by
        /// %USERPROFILE%. For example, C:\Users\name\Libraries\Foo.gha becomes
        /// %USERPROFILE%/Libraries/Foo.gha when the profile is C:\Users\name. A blank location
        /// gives an empty string.
        /// </summary>
        internal static string NormalizeSourceLocation(string? location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return string.Empty;
            }

            var normalized = location.Replace('\\', '/');
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)?.Replace('\\', '/');
            if (!string.IsNullOrWhiteSpace(userProfile)
                && normalized.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
            {
                normalized = "%USERPROFILE%" + normalized.Substring(userProfile.Length);
            }

            return normalized;
        }

        /// <summary>
        /// Resolves the assembly that owns the proxy library while the component server is being read.
        /// This intentionally uses the public Grasshopper assembly lookup API rather than duplicating internals.
        /// </summary>
        private static GH_AssemblyInfo? TryFindAssembly(GH_ComponentServer? server, Guid libraryGuid)
        {
            // A null server, an empty guid or any exception from FindAssembly all give null. This
            // is called only from TakeSnapshot, so on the UI thread when one exists.
            try
            {
                if (server == null || libraryGuid == Guid.Empty)
                {
                    return null;
                }

                return server.FindAssembly(libraryGuid);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An empty guid, a guid missing from the snapshot, or a null snapshot value all give null.
        /// </summary>
        private static GH_AssemblyInfo? ResolveAssembly(
            IReadOnlyDictionary<Guid, GH_AssemblyInfo?> assemblies,
            IGH_ObjectProxy? proxy)
        {
            try
            {
                var libraryGuid = proxy?.LibraryGuid ?? Guid.Empty;
                if (libraryGuid == Guid.Empty || assemblies == null)
                {
                    return null;
                }

                return assemblies.TryGetValue(libraryGuid, out var assembly)
                    ? assembly
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ids are tried in order. Every user object shares user_objects. Otherwise the proxy's
        /// library guid is used, then the assembly id, then the lowercased normalized location
        /// prefixed with location:, and as a last resort unknown.
        /// </summary>
        private static string BuildLibraryId(IGH_ObjectProxy proxy, GH_AssemblyInfo? libraryInfo, string sourceKind)
        {
            if (sourceKind == "user_object")
            {
                return "user_objects";
            }

            if (proxy?.LibraryGuid != Guid.Empty)
            {
                return proxy!.LibraryGuid.ToString();
            }

            if (libraryInfo != null && libraryInfo.Id != Guid.Empty)
            {
                return libraryInfo.Id.ToString();
            }

            var normalizedLocation = NormalizeSourceLocation(proxy?.Location);
            if (!string.IsNullOrWhiteSpace(normalizedLocation))
            {
                return $"location:{normalizedLocation.ToLowerInvariant()}";
            }

            return "unknown";
        }

        /// <summary>
        /// Null entries are skipped. If enumerating LoadingExceptions throws, the errors already
        /// added stay and the rest are dropped.
        /// </summary>
        private static void AddLoadingErrors(
            List<GrasshopperCapabilityLoadError> loadErrors,
            GH_ComponentServer server)
        {
            try
            {
                foreach (var exception in server.LoadingExceptions)
                {
                    if (exception == null)
                    {
                        continue;
                    }

                    loadErrors.Add(new GrasshopperCapabilityLoadError
                    {
                        ErrorType = exception.GetType().Name,
                        Message = exception.Message ?? string.Empty
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A blank location, or one that Path cannot parse, gives the generic unknown-library name.
        /// </summary>
        private static string InferNameFromLocation(string? location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return "Unknown Grasshopper Library";
            }

            try
            {
                return Path.GetFileNameWithoutExtension(location) ?? "Unknown Grasshopper Library";
            }
            catch
            {
                return "Unknown Grasshopper Library";
            }
        }

        private static string DescribeProxySafe(IGH_ObjectProxy? proxy, IReadOnlyDictionary<Guid, GH_AssemblyInfo?> assemblies)
        {
            if (proxy == null)
            {
                return "proxy=null";
            }

            // Reading Desc, Type, Location, LibraryGuid etc. on a proxy can throw for components
            // whose data cannot be loaded. This only runs while building an error message, so each
            // piece degrades to a placeholder instead of masking the original failure.
            string guid = TryDescribe(() => proxy.Guid.ToString());
            string name = TryDescribe(() => proxy.Desc?.Name);
            string nickname = TryDescribe(() => proxy.Desc?.NickName);
            string category = TryDescribe(() => proxy.Desc?.Category);
            string subcategory = TryDescribe(() => proxy.Desc?.SubCategory);
            string kind = TryDescribe(() => proxy.Kind.ToString());
            string libraryGuid = TryDescribe(() => proxy.LibraryGuid.ToString());
            string library = TryDescribe(() => ResolveAssembly(assemblies, proxy)?.Name);
            string location = TryDescribe(() => NormalizeSourceLocation(proxy.Location));
            // Each field shows <null> when the value is missing and <error> when reading it threw,
            // so one bad read does not hide the other fields.
            return $"guid={guid}, name={name}, nickname={nickname}, " +
                $"category={category}/{subcategory}, kind={kind}, " +
                $"library={library} ({libraryGuid}), location={location}";
        }

        /// <summary>
        /// Null and empty values both become &lt;null&gt;, while an exception becomes
        /// &lt;error&gt;, so a label separates absent data from failing reads.
        /// </summary>
        private static string TryDescribe(Func<string?> getter)
        {
            try
            {
                var value = getter();
                return string.IsNullOrEmpty(value) ? "<null>" : value;
            }
            catch
            {
                return "<error>";
            }
        }

        /// <summary>
        /// An empty string stands for both a missing version and a failed read.
        /// </summary>
        private static string GetRhinoVersion()
        {
            try
            {
                return RhinoApp.Version?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The version comes from the assembly that defines Instances, read straight from its
        /// metadata rather than through the component server.
        /// </summary>
        private static string GetGrasshopperVersion()
        {
            try
            {
                return typeof(Instances).Assembly.GetName().Version?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
