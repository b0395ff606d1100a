// Stand-in for RhinoCommon (the CAD host's API): the base of a plug-in, its settings, and how the host loads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        /// <summary>Grasshopper's plug-in id; Grasshopper is always installed with the stand-in host.</summary>
        internal static readonly Guid GrasshopperId = new Guid("b45a29b1-4343-4035-989e-044e8580d9cf");

        private const string SettingsFileName = "settings-Scheme__Default.xml";

        private static readonly List<PlugIn> Loaded = new List<PlugIn>();

        private PersistentSettings _settings;
        private IReadOnlyList<Command> _commands = Array.Empty<Command>();

        protected PlugIn() { }

        /// <summary>
        /// The folder the host keeps per-plug-in settings in; set by the host program or a test.
        /// Default: the stand-in host's folder under the user's application-data folder.
        /// </summary>
        internal static string SettingsRoot { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Rhino stand-in", "8.0", "Plug-ins");

        /// <summary>The plug-in's saved settings; null until the host has loaded the plug-in.</summary>
        public PersistentSettings Settings => _settings;

        /// <summary>The host's settings folder, beside the plug-ins folder (created when first asked for).</summary>
        public string SettingsDirectory
        {
            get
            {
                string dir = Path.Combine(Path.GetDirectoryName(SettingsRoot.TrimEnd(Path.DirectorySeparatorChar)), "settings");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The plug-in's saved settings file: Plug-ins/&lt;name&gt;/settings/settings-Scheme__Default.xml.</summary>
        private string SettingsFile =>
            Path.Combine(SettingsRoot, Id == Guid.Empty ? Name : $"{Name} ({Id})", "settings", SettingsFileName);

        /// <summary>The plug-in assembly's name.</summary>
        internal string Name => GetType().Assembly.GetName().Name;

        /// <summary>The plug-in's id: the assembly's <see cref="GuidAttribute"/>, or empty.</summary>
        internal Guid Id =>
            Guid.TryParse(GetType().Assembly.GetCustomAttribute<GuidAttribute>()?.Value, out var id) ? id : Guid.Empty;

        /// <summary>The commands the plug-in's assembly declares, created when it was loaded.</summary>
        internal IReadOnlyList<Command> Commands => _commands;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        /// <summary>
        /// Asks the host to load a plug-in: Grasshopper (always installed) is loaded (its kernel, not
        /// its editor) and true returned; true for plug-ins already loaded; false for any other id.
        /// </summary>
        public static bool LoadPlugIn(Guid pluginId)
        {
            if (pluginId == GrasshopperId)
            {
                Grasshopper.Instances.LoadFromHost();
                return true;
            }
            lock (Loaded) return pluginId != Guid.Empty && Loaded.Any(p => p.Id == pluginId);
        }

        /// <summary>The loaded plug-ins, in load order.</summary>
        internal static IReadOnlyList<PlugIn> All
        {
            get { lock (Loaded) return Loaded.ToArray(); }
        }

        /// <summary>
        /// Loads the plug-in in <paramref name="assembly"/> as the host does: creates the one concrete
        /// <see cref="PlugIn"/> subclass, reads its settings, creates and registers its commands, then
        /// calls <see cref="OnLoad"/>. On a load failure the commands are removed again and null is
        /// returned with the plug-in's <paramref name="errorMessage"/>.
        /// </summary>
        internal static PlugIn Load(Assembly assembly, out string errorMessage)
        {
            var types = assembly.GetTypes().Where(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            if (types.Count != 1)
                throw new InvalidOperationException($"{assembly.GetName().Name} declares {types.Count} plug-in classes; exactly one is needed.");

            var plugIn = (PlugIn)Activator.CreateInstance(types[0], nonPublic: true);
            plugIn._settings = PersistentSettings.Load(plugIn.SettingsFile);
            plugIn._commands = Command.CreateAll(assembly, plugIn);

            errorMessage = string.Empty;
            LoadReturnCode code;
            try
            {
                code = plugIn.OnLoad(ref errorMessage);
            }
            catch
            {
                Command.RemoveAll(plugIn);
                throw;
            }
            if (code != LoadReturnCode.Success)
            {
                Command.RemoveAll(plugIn);
                return null;
            }
            lock (Loaded) Loaded.Add(plugIn);
            return plugIn;
        }

        /// <summary>Shuts the plug-in down as the host does at exit: <see cref="OnShutdown"/>, then its settings are saved and its commands removed.</summary>
        internal void Shutdown()
        {
            lock (Loaded)
            {
                if (!Loaded.Remove(this))
                    return;
            }
            try
            {
                OnShutdown();
            }
            finally
            {
                _settings?.Save(SettingsFile);
                Command.RemoveAll(this);
            }
        }
    }

    public enum LoadReturnCode
    {
        Success = 0,
        ErrorShowDialog = 1,
        ErrorNoDialog = 2,
    }
}
