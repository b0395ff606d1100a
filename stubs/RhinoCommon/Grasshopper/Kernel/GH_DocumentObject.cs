// Stand-in for Grasshopper (the CAD host's API): the base classes of document objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    /// <summary>An object that can be placed in a <see cref="GH_Document"/>.</summary>
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        private protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string NickName { get; set; }

        public string Description { get; }

        public string Category { get; }

        public string SubCategory { get; }

        public abstract Guid ComponentGuid { get; }

        public IGH_Attributes Attributes { get; private set; }

        public void CreateAttributes()
        {
            Attributes = new GH_ObjectAttributes(this);
        }

        /// <summary>The document this object was added to (top-level objects only).</summary>
        internal GH_Document Document { get; set; }

        public virtual GH_Document OnPingDocument() => Document;

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public override string ToString() => $"{Name} ({NickName}) {InstanceGuid}";
    }

    /// <summary>A document object that takes part in solutions and keeps runtime messages.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        private protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                lock (_messages)
                    return _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages)
                return _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        }

        internal void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages)
            {
                if (!_messages.Contains((level, text))) _messages.Add((level, text));
            }
        }

        internal void ClearRuntimeMessages()
        {
            lock (_messages) _messages.Clear();
        }

        /// <summary>Recomputes this object's data during a solution (its sources are already solved).</summary>
        internal abstract void ComputeData();

        /// <summary>The parameters whose sources must be solved before this object.</summary>
        internal abstract IEnumerable<IGH_Param> SolveInputs { get; }

        /// <summary>Drops all data of the last solution.</summary>
        internal abstract void ClearVolatileData();
    }
}
