// Stand-in for Grasshopper (the CAD host's API): parameters, their wires and their data.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>What the document, components and other parameters reach inside a parameter.</summary>
    internal interface IParamInternals
    {
        /// <summary>The component this parameter is an input or output of (null for a free-standing parameter).</summary>
        GH_Component Owner { get; set; }

        void AddRecipient(IGH_Param recipient);

        void RemoveRecipient(IGH_Param recipient);

        /// <summary>Fills the volatile data from the sources, or from the parameter's own data when it has none.</summary>
        void CollectData();

        /// <summary>Applies Flatten/Graft, Simplify and Reverse to the volatile data.</summary>
        void PostProcessData();

        void ClearData();

        /// <summary>Adds an item (converted to the parameter's type) to the volatile data at <paramref name="path"/>.</summary>
        void AppendVolatile(IGH_Goo goo, GH_Path path);
    }

    /// <summary>A parameter holding items of type <typeparamref name="T"/>.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IParamInternals where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private readonly GH_Structure<T> _data = new GH_Structure<T>();

        private protected GH_Param(string name, string nickname, string description, string category, string subCategory,
            GH_ParamAccess access = GH_ParamAccess.item)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        /// <summary>
        /// Returns a read-only copy taken under the lock, so adding to it throws and wires made
        /// later are not reflected in it; Grasshopper's Sources returns the parameter's own list.
        /// </summary>
        public IList<IGH_Param> Sources
        {
            get { lock (_sources) return _sources.ToList().AsReadOnly(); }
        }

        public IList<IGH_Param> Recipients
        {
            get { lock (_recipients) return _recipients.ToList().AsReadOnly(); }
        }

        public void AddSource(IGH_Param source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (ReferenceEquals(source, this)) throw new ArgumentException("A parameter cannot be its own source.", nameof(source));
            lock (_sources)
            {
                if (_sources.Contains(source)) return;
                _sources.Add(source);
            }
            (source as IParamInternals)?.AddRecipient(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (source == null) return;
            bool removed;
            lock (_sources) removed = _sources.Remove(source);
            if (removed) (source as IParamInternals)?.RemoveRecipient(this);
        }

        public GH_DataMapping DataMapping { get; set; }

        public bool Simplify { get; set; }

        public bool Reverse { get; set; }

        /// <summary>
        /// The setter is internal in this stub, unlike Grasshopper, where plug-in code can set
        /// Optional, for example on an input it has just registered.
        /// </summary>
        public bool Optional { get; internal set; }

        public GH_ParamAccess Access { get; }

        public abstract string TypeName { get; }

        public IGH_Structure VolatileData => _data;

        internal GH_Structure<T> Data => _data;

        GH_Component IParamInternals.Owner { get; set; }

        internal GH_Component Owner => ((IParamInternals)this).Owner;

        public override GH_Document OnPingDocument() => Owner != null ? Owner.OnPingDocument() : Document;

        void IParamInternals.AddRecipient(IGH_Param recipient)
        {
            lock (_recipients)
                if (!_recipients.Contains(recipient)) _recipients.Add(recipient);
        }

        void IParamInternals.RemoveRecipient(IGH_Param recipient)
        {
            lock (_recipients) _recipients.Remove(recipient);
        }

        /// <summary>Removes every wire into and out of this parameter.</summary>
        internal void Isolate()
        {
            foreach (var source in Sources) RemoveSource(source);
            foreach (var recipient in Recipients) recipient.RemoveSource(this);
        }

        internal override IEnumerable<IGH_Param> SolveInputs => new IGH_Param[] { this };

        internal override void ClearVolatileData() => _data.Clear();

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            CollectData();
            PostProcessData();
        }

        void IParamInternals.CollectData() => CollectData();

        void IParamInternals.PostProcessData() => PostProcessData();

        void IParamInternals.ClearData() => _data.Clear();

        void IParamInternals.AppendVolatile(IGH_Goo goo, GH_Path path)
        {
            if (goo == null)
            {
                _data.Append(null, path);
                return;
            }
            if (TryConvert(goo, out T item)) _data.Append(item, path);
            else ReportConversionFailure(goo);
        }

        private void CollectData()
        {
            _data.Clear();
            var document = OnPingDocument();
            var sources = TakesSources
                ? Sources.Where(s => document == null || s.OnPingDocument() == document).ToList()
                : new List<IGH_Param>();
            if (sources.Count == 0)
            {
                CollectOwnData(_data);
                return;
            }
            foreach (var source in sources)
            {
                var tree = source.VolatileData;
                foreach (var path in tree.Paths)
                {
                    var target = _data.EnsurePath(path);
                    var branch = tree.get_Branch(path);
                    if (branch == null) continue;
                    foreach (var item in branch)
                    {
                        var goo = item as IGH_Goo;
                        if (goo == null)
                        {
                            target.Add(null);
                            continue;
                        }
                        if (TryConvert(goo, out T converted)) target.Add(converted);
                        else ReportConversionFailure(goo);
                    }
                }
            }
        }

        private void PostProcessData()
        {
            if (DataMapping == GH_DataMapping.Flatten) _data.Flatten();
            else if (DataMapping == GH_DataMapping.Graft) _data.Graft();
            if (Simplify) _data.Simplify();
            if (Reverse) _data.ReverseBranches();
        }

        private void ReportConversionFailure(IGH_Goo goo)
        {
            string text = $"Data conversion failed from {goo.TypeName} to {TypeName}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, text);
            Owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{NickName}: {text}");
        }

        /// <summary>False for input objects (sliders, toggles, ...), whose data is always their own.</summary>
        private protected virtual bool TakesSources => true;

        /// <summary>The data of a parameter without sources (persistent data, a slider's value, ...).</summary>
        private protected virtual void CollectOwnData(GH_Structure<T> target)
        {
        }

        /// <summary>Converts an incoming item to this parameter's item type.</summary>
        private protected virtual bool TryConvert(IGH_Goo goo, out T result)
        {
            result = goo as T;
            return result != null;
        }
    }

    /// <summary>A parameter that keeps data of its own, used when it has no sources.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory,
            GH_ParamAccess access = GH_ParamAccess.item)
            : base(name, nickname, description, category, subCategory, access)
        {
        }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        private protected override void CollectOwnData(GH_Structure<T> target)
        {
            foreach (var path in PersistentData.Paths)
                target.EnsurePath(path).AddRange(PersistentData.Branch(path));
        }
    }
}
