// Stand-in for Grasshopper (the CAD host's API): a typed data tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>
    /// A data tree whose items are of type <typeparamref name="T"/>. Branches keep the order in which
    /// they were first added. <see cref="Append(IGH_Goo)"/> refuses an item that is not a
    /// <typeparamref name="T"/> by throwing.
    /// </summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        internal GH_Structure()
        {
        }

        public int DataCount
        {
            get
            {
                int count = 0;
                foreach (var branch in _branches.Values) count += branch.Count;
                return count;
            }
        }

        public int PathCount => _paths.Count;

        public IList<GH_Path> Paths => _paths.ToList().AsReadOnly();

        public IList get_Branch(GH_Path path)
        {
            if (path == null) return null;
            return _branches.TryGetValue(path, out var branch) ? branch : null;
        }

        /// <summary>
        /// Appends an item (or a null item) to the first branch ({0} when the tree is empty). An item
        /// that is not a <typeparamref name="T"/> is refused with an <see cref="ArgumentException"/>.
        /// </summary>
        public void Append(IGH_Goo data)
        {
            if (data != null && !(data is T))
                throw new ArgumentException($"A {data.GetType().Name} cannot be added to a tree of {typeof(T).Name}.", nameof(data));
            Append((T)data, _paths.Count > 0 ? _paths[0] : new GH_Path(0));
        }

        public void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }

        internal void Append(T data, GH_Path path)
        {
            EnsurePath(path).Add(data);
        }

        internal List<T> EnsurePath(GH_Path path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (!_branches.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                _branches[path] = branch;
                _paths.Add(path);
            }
            return branch;
        }

        internal List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;

        internal IEnumerable<T> AllData() => _paths.SelectMany(p => _branches[p]);

        /// <summary>A copy with the same paths and item references.</summary>
        internal GH_Structure<T> Duplicate()
        {
            var copy = new GH_Structure<T>();
            foreach (var path in _paths)
                copy.EnsurePath(path).AddRange(_branches[path]);
            return copy;
        }

        /// <summary>All items in one branch {0}.</summary>
        internal void Flatten()
        {
            var items = AllData().ToList();
            Clear();
            if (items.Count > 0) EnsurePath(new GH_Path(0)).AddRange(items);
        }

        /// <summary>Each item in a branch of its own: the item's path with its index appended.</summary>
        internal void Graft()
        {
            var old = _paths.Select(p => (p, _branches[p])).ToList();
            Clear();
            foreach (var (path, items) in old)
            {
                if (items.Count == 0) EnsurePath(path);
                for (int i = 0; i < items.Count; i++)
                    EnsurePath(path.AppendElement(i)).Add(items[i]);
            }
        }

        /// <summary>Drops the leading indices that every path shares (each path keeps at least one index).</summary>
        internal void Simplify()
        {
            if (_paths.Count == 0) return;
            int minLength = _paths.Min(p => p.Length);
            int shared = 0;
            while (shared < minLength - 1 && _paths.All(p => p[shared] == _paths[0][shared]))
                shared++;
            if (shared == 0) return;
            var old = _paths.Select(p => (p, _branches[p])).ToList();
            Clear();
            foreach (var (path, items) in old)
                EnsurePath(path.CullFirst(shared)).AddRange(items);
        }

        /// <summary>Reverses the order of the items inside every branch.</summary>
        internal void ReverseBranches()
        {
            foreach (var branch in _branches.Values) branch.Reverse();
        }

        public override string ToString() => $"{PathCount} branches, {DataCount} items";
    }
}
