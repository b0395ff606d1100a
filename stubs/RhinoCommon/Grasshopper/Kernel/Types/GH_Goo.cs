// Stand-in for Grasshopper (the CAD host's API): the base classes of data items.
using System;

namespace Grasshopper.Kernel.Types
{
    /// <summary>A data item wrapping a value of type <typeparamref name="T"/>.</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        private T _value;

        private protected GH_Goo()
        {
        }

        private protected GH_Goo(T value)
        {
            _value = value;
            HasValue = true;
        }

        public virtual T Value
        {
            get => _value;
            set
            {
                _value = value;
                HasValue = true;
            }
        }

        /// <summary>False while no value was set (or a referenced geometry could not be loaded).</summary>
        internal bool HasValue { get; private protected set; }

        public abstract string TypeName { get; }

        public virtual object ScriptVariable()
        {
            T value = Value;
            return HasValue ? (object)value : null;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            if (GooConvert.TryConvert(ScriptVariable(), typeof(Q), out object converted))
            {
                target = (Q)converted;
                return true;
            }
            target = default;
            return false;
        }

        public override string ToString()
        {
            object value = ScriptVariable();
            return value == null ? "Null " + TypeName : GooConvert.Format(value);
        }
    }
}
