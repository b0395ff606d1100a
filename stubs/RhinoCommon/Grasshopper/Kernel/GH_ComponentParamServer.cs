// Stand-in for Grasshopper (the CAD host's API): the ordered inputs and outputs of a component.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// A component's parameters, in order. Registering inserts at an index (an index outside
    /// 0..Count throws <see cref="ArgumentOutOfRangeException"/>). Unregistering an input drops its
    /// wires; unregistering an output leaves its recipients' wires to the caller.
    /// </summary>
    public class GH_ComponentParamServer
    {
        internal GH_ComponentParamServer(GH_Component owner)
        {
            Owner = owner;
        }

        internal GH_Component Owner { get; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();

        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        internal bool RegisterInputParam(IGH_Param new_param) => RegisterInputParam(new_param, Input.Count);

        internal bool RegisterOutputParam(IGH_Param new_param) => RegisterOutputParam(new_param, Output.Count);

        public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);

        public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

        public bool UnregisterInputParameter(IGH_Param param)
        {
            if (param == null || !Input.Remove(param)) return false;
            foreach (var source in param.Sources) param.RemoveSource(source);
            ((IParamInternals)param).Owner = null;
            return true;
        }

        public bool UnregisterOutputParameter(IGH_Param param)
        {
            if (param == null || !Output.Remove(param)) return false;
            ((IParamInternals)param).Owner = null;
            return true;
        }

        /// <summary>Tells the component its parameter layout changed; its data is out of date until the next solution.</summary>
        public void OnParametersChanged()
        {
            foreach (var param in Input.Concat(Output)) ((IParamInternals)param).ClearData();
        }

        private bool Register(List<IGH_Param> list, IGH_Param param, int index)
        {
            if (param == null) throw new ArgumentNullException(nameof(param));
            if (!(param is IParamInternals internals))
                throw new ArgumentException("Only parameters of this library can be registered.", nameof(param));
            if (index < 0 || index > list.Count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"Index must lie between 0 and {list.Count}.");
            if (Input.Contains(param) || Output.Contains(param)) return false;
            if (internals.Owner != null && internals.Owner != Owner) return false;
            if (param is GH_DocumentObject obj && obj.Document != null) return false;
            list.Insert(index, param);
            internals.Owner = Owner;
            return true;
        }
    }
}
