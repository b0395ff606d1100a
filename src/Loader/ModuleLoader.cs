using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CyreTra.Loader
{
    /// <summary>
    /// Registers an <see cref="AppDomain.AssemblyResolve"/> handler that lets the
    /// CLR find plugin-side dependencies shipped next to the loader assembly.
    ///
    /// Versions are deliberately ignored: an already-loaded assembly with the same
    /// simple name is reused, otherwise the copy in the plugin folder is loaded.
    /// </summary>
    internal static class ModuleLoader
    {
        /// <summary>
        /// Empty when the assembly has no file location; Resolve then only reuses already-loaded
        /// assemblies.
        /// </summary>
        private static readonly string PluginDir =
            Path.GetDirectoryName(typeof(ModuleLoader).Assembly.Location) ?? string.Empty;

        /// <summary>
        /// Runs once when this module loads, before any other code in it, so the handler is
        /// registered before dependent types are first touched.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            // An exception escaping a module initializer would break loading of this assembly, so
            // failures are only logged.
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                LoaderDiagnostics.WriteLine(
                    $"ModuleInitializer registered AssemblyResolve handler (pluginDir='{PluginDir}')");
            }
            catch (Exception ex)
            {
                LoaderDiagnostics.WriteLine($"ModuleInitializer failed: {ex}");
            }
        }

        private static Assembly? Resolve(object? sender, ResolveEventArgs args)
        {
            try
            {
                string simpleName = new AssemblyName(args.Name).Name ?? string.Empty;
                // Satellite resource lookups are left to the runtime; returning null lets resource
                // fallback continue.
                if (string.IsNullOrEmpty(simpleName) ||
                    simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // 1. Already loaded under any context?  Reuse it (no version duplicates).
                Assembly? alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, simpleName,
                        StringComparison.OrdinalIgnoreCase));

                // Matched by simple name only, ignoring case, so an already-loaded copy wins even
                // if its version differs from the request.
                if (alreadyLoaded != null)
                {
                    LoaderDiagnostics.WriteLine($"AssemblyResolve '{simpleName}' → reused already-loaded copy");
                    return alreadyLoaded;
                }

                if (string.IsNullOrEmpty(PluginDir))
                {
                    LoaderDiagnostics.WriteLine($"AssemblyResolve '{simpleName}' → no plugin directory available");
                    return null;
                }

                string candidate = Path.Combine(PluginDir, simpleName + ".dll");
                if (!File.Exists(candidate))
                {
                    // Not in our local folder — defer to the default loader.
                    LoaderDiagnostics.WriteLine($"AssemblyResolve '{simpleName}' → not present in plugin folder");
                    return null;
                }

                // Later requests for this name are then answered by the already-loaded lookup
                // above.
                Assembly loaded = Assembly.LoadFrom(candidate);
                LoaderDiagnostics.WriteLine($"AssemblyResolve '{simpleName}' → loaded from '{candidate}'");
                return loaded;
            }
            catch (Exception ex)
            {
                // The handler must not throw; null makes the runtime report its normal load
                // failure.
                LoaderDiagnostics.WriteLine($"AssemblyResolve '{args?.Name}' → exception: {ex.Message}");
                return null;
            }
        }
    }
}
