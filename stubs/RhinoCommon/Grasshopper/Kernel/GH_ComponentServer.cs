// Stand-in for Grasshopper (the CAD host's API): the catalogue of installed object types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// The installed object types (one proxy each) and the libraries they come from. The stand-in
    /// holds a small fixed set: input objects, three parameters, three computing components and a
    /// script component, all from the core library.
    /// </summary>
    public sealed class GH_ComponentServer
    {
        private static readonly Lazy<GH_ComponentServer> StandardServer = new Lazy<GH_ComponentServer>(CreateStandard);

        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
        private readonly List<GH_AssemblyInfo> _libraries = new List<GH_AssemblyInfo>();

        internal GH_ComponentServer()
        {
        }

        /// <summary>The server with the stand-in's component set (also used to read documents from files).</summary>
        internal static GH_ComponentServer Standard => StandardServer.Value;

        public List<IGH_ObjectProxy> ObjectProxies => _proxies.ToList();

        /// <summary>Libraries that failed to load. The stand-in loads no external libraries, so the list stays empty.</summary>
        public List<GH_LoadingException> LoadingExceptions { get; } = new List<GH_LoadingException>();

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);

        /// <summary>
        /// The proxy whose name (else nickname) equals <paramref name="name"/>, or with
        /// <paramref name="exact"/> false contains it; null when none does.
        /// </summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool exact, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool Matches(string candidate) =>
                candidate != null && (exact ? string.Equals(candidate, name, comparison) : candidate.IndexOf(name, comparison) >= 0);
            return _proxies.FirstOrDefault(p => Matches(p.Desc.Name)) ?? _proxies.FirstOrDefault(p => Matches(p.Desc.NickName));
        }

        public GH_AssemblyInfo FindAssembly(Guid id) => _libraries.FirstOrDefault(l => l.Id == id);

        internal void AddLibrary(GH_AssemblyInfo library) => _libraries.Add(library);

        internal void AddProxy(IGH_ObjectProxy proxy) => _proxies.Add(proxy);

        private static GH_ComponentServer CreateStandard()
        {
            var server = new GH_ComponentServer();
            var core = new CoreLibraryInfo();
            server.AddLibrary(core);

            void Add<T>(GH_Exposure exposure, Func<T> create) where T : GH_DocumentObject
            {
                var sample = create();
                server.AddProxy(new ObjectProxy(sample.ComponentGuid, typeof(T), exposure, core,
                    new GH_InstanceDescription(sample.Name, sample.NickName, sample.Description, sample.Category, sample.SubCategory),
                    () => create()));
            }

            Add(GH_Exposure.primary, () => new GH_NumberSlider());
            Add(GH_Exposure.primary, () => new GH_Panel());
            Add(GH_Exposure.primary, () => new GH_BooleanToggle());
            Add(GH_Exposure.primary, () => new GH_ButtonObject());
            Add(GH_Exposure.primary, () => new Param_Number());
            Add(GH_Exposure.primary, () => new Param_String());
            Add(GH_Exposure.primary, () => new Param_Point());
            Add(GH_Exposure.primary, () => new AdditionComponent());
            Add(GH_Exposure.primary, () => new MultiplicationComponent());
            Add(GH_Exposure.primary, () => new ConstructPointComponent());
            Add(GH_Exposure.primary, () => new RhinoCodePlatform.GH.ScriptComponent());
            return server;
        }

        /// <summary>A compiled object type of a library.</summary>
        private sealed class ObjectProxy : IGH_ObjectProxy
        {
            private readonly Func<IGH_DocumentObject> _create;

            internal ObjectProxy(Guid guid, Type type, GH_Exposure exposure, GH_AssemblyInfo library,
                IGH_InstanceDescription desc, Func<IGH_DocumentObject> create)
            {
                Guid = guid;
                Type = type;
                Exposure = exposure;
                LibraryGuid = library.Id;
                Location = library.Location;
                Desc = desc;
                _create = create;
            }

            public Guid Guid { get; }
            public IGH_InstanceDescription Desc { get; }
            public GH_Exposure Exposure { get; }
            public GH_ObjectType Kind => GH_ObjectType.CompiledObject;
            public Type Type { get; }
            public Guid LibraryGuid { get; }
            public string Location { get; }
            public bool Obsolete => false;
            public bool SDKCompliant => true;

            public IGH_DocumentObject CreateInstance() => _create();

            public override string ToString() => $"{Desc.Name} ({Guid})";
        }

        /// <summary>The core library: this assembly.</summary>
        private sealed class CoreLibraryInfo : GH_AssemblyInfo
        {
            internal CoreLibraryInfo()
            {
                Assembly = typeof(Instances).Assembly;
                Location = Assembly.Location;
                IsCoreLibrary = true;
            }

            public override string Name => "Grasshopper";

            public override string Version => Assembly.GetName().Version?.ToString() ?? string.Empty;

            public override Guid Id => new Guid("6c2a4e1b-8f3d-4b7a-9e25-0d1f3c5a7b90");
        }
    }

    /// <summary>A library of object types.</summary>
    public abstract class GH_AssemblyInfo
    {
        private protected GH_AssemblyInfo()
        {
        }

        public virtual string Name => Assembly?.GetName().Name ?? string.Empty;

        public virtual string Version => Assembly?.GetName().Version?.ToString() ?? string.Empty;

        public virtual Guid Id => Guid.Empty;

        public Assembly Assembly { get; private protected set; }

        public string Location { get; private protected set; }

        /// <summary>True for the libraries that ship with Grasshopper itself.</summary>
        public bool IsCoreLibrary { get; private protected set; }
    }

    /// <summary>A library that failed to load.</summary>
    public class GH_LoadingException
    {
        internal GH_LoadingException(string fileName, string message)
        {
            FileName = fileName;
            Message = message;
        }

        internal string FileName { get; }

        public string Message { get; }
    }

    /// <summary>The names of an object type, as a proxy describes it.</summary>
    internal class GH_InstanceDescription : IGH_InstanceDescription
    {
        internal GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public Guid InstanceGuid => Guid.Empty;
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
    }
}
