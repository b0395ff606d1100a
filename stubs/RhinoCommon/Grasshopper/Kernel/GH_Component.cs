// Stand-in for Grasshopper (the CAD host's API): components, which compute outputs from inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// A component. A solution collects each input, then runs <see cref="SolveItem"/> once per item
    /// combination (branches matched by index, items by longest list: the shorter list repeats its
    /// last item) and puts the results in the outputs at the paths of the input with the most branches
    /// (on a tie, the deepest paths).
    /// </summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        private protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>True when the component's preview is switched off.</summary>
        public bool Hidden { get; set; }

        internal override IEnumerable<IGH_Param> SolveInputs => Params.Input.ToList();

        internal override void ClearVolatileData()
        {
            foreach (var param in Params.Input.Concat(Params.Output)) ((IParamInternals)param).ClearData();
        }

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var param in Params.Input.Concat(Params.Output))
                (param as GH_ActiveObject)?.ClearRuntimeMessages();
            foreach (var input in Params.Input)
            {
                var internals = (IParamInternals)input;
                internals.CollectData();
                internals.PostProcessData();
            }
            foreach (var output in Params.Output) ((IParamInternals)output).ClearData();
            SolveInstances();
            foreach (var output in Params.Output) ((IParamInternals)output).PostProcessData();
        }

        /// <summary>Runs the item iterations over the collected inputs.</summary>
        private protected virtual void SolveInstances()
        {
            var inputs = Params.Input.ToList();
            var outputs = Params.Output.ToList();

            bool missing = false;
            foreach (var input in inputs)
            {
                if (input.VolatileData.DataCount == 0 && !input.Optional)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    missing = true;
                }
            }
            if (missing) return;

            var paths = inputs.Select(p => p.VolatileData.Paths.ToList()).ToList();
            int branchCount = paths.Count == 0 ? 1 : paths.Max(p => p.Count);
            // The outputs take the paths of the input with the most branches (on a tie, the deepest paths).
            int master = 0;
            for (int i = 1; i < paths.Count; i++)
            {
                if (paths[i].Count > paths[master].Count
                    || (paths[i].Count == paths[master].Count && paths[i].Count > 0 && paths[i][0].Length > paths[master][0].Length))
                    master = i;
            }

            for (int b = 0; b < branchCount; b++)
            {
                var lists = new List<IList>();
                for (int i = 0; i < inputs.Count; i++)
                {
                    var inputPaths = paths[i];
                    IList branch = inputPaths.Count == 0
                        ? null
                        : inputs[i].VolatileData.get_Branch(inputPaths[Math.Min(b, inputPaths.Count - 1)]);
                    lists.Add(branch ?? Array.Empty<IGH_Goo>());
                }
                GH_Path outPath = paths.Count > 0 && paths[master].Count > 0 ? paths[master][b] : new GH_Path(0);
                int itemCount = lists.Count == 0 ? 1 : lists.Max(l => l.Count);
                if (itemCount == 0) continue;

                for (int k = 0; k < itemCount; k++)
                {
                    var args = new IGH_Goo[inputs.Count];
                    for (int i = 0; i < inputs.Count; i++)
                        args[i] = lists[i].Count == 0 ? null : lists[i][Math.Min(k, lists[i].Count - 1)] as IGH_Goo;

                    IGH_Goo[] results;
                    try
                    {
                        results = SolveItem(args);
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                        continue;
                    }
                    if (results == null) continue;
                    for (int j = 0; j < outputs.Count && j < results.Length; j++)
                        ((IParamInternals)outputs[j]).AppendVolatile(results[j], outPath);
                }
            }
        }

        /// <summary>
        /// Computes one iteration: one item per input (null where an input has none), one result per
        /// output. Returns null to skip the iteration; throws to report an error.
        /// </summary>
        private protected abstract IGH_Goo[] SolveItem(IGH_Goo[] inputs);

        /// <summary>The number an input item holds, or a warning when it holds none.</summary>
        private protected bool TryGetNumber(IGH_Goo goo, int inputIndex, out double value)
        {
            value = 0;
            if (goo != null && goo.CastTo(out value)) return true;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {Params.Input[inputIndex].NickName} holds a null item");
            return false;
        }
    }
}
