// Stand-in for Grasshopper (the CAD host's API): the address of a branch in a data tree.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;1}; compared by its indices.</summary>
    public sealed class GH_Path : IEquatable<GH_Path>, IComparable<GH_Path>
    {
        private readonly int[] _indices;

        internal GH_Path(params int[] indices)
        {
            _indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone();
        }

        /// <summary>Number of indices (the path's depth).</summary>
        public int Length => _indices.Length;

        internal int this[int index] => _indices[index];

        internal int[] Indices => (int[])_indices.Clone();

        internal GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

        internal GH_Path CullFirst(int count) => new GH_Path(_indices.Skip(count).ToArray());

        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);

        public override bool Equals(object obj) => obj is GH_Path p && Equals(p);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (int i in _indices) hash.Add(i);
            return hash.ToHashCode();
        }

        public int CompareTo(GH_Path other)
        {
            if (other == null) return 1;
            for (int i = 0; i < Math.Min(_indices.Length, other._indices.Length); i++)
            {
                int c = _indices[i].CompareTo(other._indices[i]);
                if (c != 0) return c;
            }
            return _indices.Length.CompareTo(other._indices.Length);
        }

        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }
}
