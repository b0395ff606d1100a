// Stand-in for Grasshopper (the CAD host's API): the script component, which stores source text and ports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace RhinoCodePlatform.GH
{
    /// <summary>A component whose behaviour is a script; <see cref="Text"/> is the script's source.</summary>
    internal interface IScriptComponent
    {
        string Text { get; set; }
    }

    /// <summary>
    /// A script component. It keeps its source text and its variable inputs and outputs (with type
    /// hints on the inputs); the first output, "out", is the script's text output. The stand-in does
    /// not run scripts: a solution collects the inputs, leaves the outputs empty and says so in a remark.
    /// </summary>
    internal sealed class ScriptComponent : GH_Component, IGH_VariableParameterComponent, IScriptComponent
    {
        internal static readonly Guid TypeId = new Guid("b3c85e2a-7d14-4f96-a1e0-5c9b2d8f4e37");

        internal const string NotRunRemark = "Scripts do not run in this stand-in; the outputs stay empty.";

        private static readonly string[] InputNames = { "x", "y", "z", "u", "v", "w" };
        private static readonly string[] OutputNames = { "a", "b", "c", "d", "e", "f" };

        private readonly Param_String _stdout;

        public ScriptComponent()
            : base("Script", "Script", "A scripted component (source text, variable inputs and outputs)", "Maths", "Script")
        {
            _stdout = new Param_String { Name = "out", NickName = "out", Optional = true };
            Params.RegisterInputParam(CreateParameter(GH_ParameterSide.Input, 0), 0);
            Params.RegisterInputParam(CreateParameter(GH_ParameterSide.Input, 1), 1);
            Params.RegisterOutputParam(_stdout, 0);
            Params.RegisterOutputParam(CreateParameter(GH_ParameterSide.Output, 1), 1);
        }

        public override Guid ComponentGuid => TypeId;

        public string Text { get; set; } = string.Empty;

        /// <summary>The "out" output (script text output); it always stays first.</summary>
        internal Param_String StdOut => _stdout;

        public bool CanInsertParameter(GH_ParameterSide side, int index)
        {
            var list = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
            int first = side == GH_ParameterSide.Output ? 1 : 0;
            return index >= first && index <= list.Count;
        }

        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        {
            var list = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
            return index >= 0 && index < list.Count && !ReferenceEquals(list[index], _stdout);
        }

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            bool input = side == GH_ParameterSide.Input;
            var list = input ? Params.Input : Params.Output;
            var taken = new HashSet<string>(list.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            string name = (input ? InputNames : OutputNames).FirstOrDefault(n => !taken.Contains(n));
            for (int i = 1; name == null; i++)
            {
                string candidate = (input ? "x" : "a") + i;
                if (!taken.Contains(candidate)) name = candidate;
            }
            return new ScriptVariableParam { Name = name, NickName = name, Optional = input };
        }

        public void VariableParameterMaintenance()
        {
            foreach (var param in Params.Input.Concat(Params.Output))
            {
                if (string.IsNullOrEmpty(param.NickName)) param.NickName = param.Name;
            }
        }

        private protected override void SolveInstances()
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, NotRunRemark);
        }

        private protected override IGH_Goo[] SolveItem(IGH_Goo[] inputs) => null;
    }

    /// <summary>A script variable (input or output) with a selectable type hint.</summary>
    internal sealed class ScriptVariableParam : GH_Param<IGH_Goo>
    {
        internal static readonly Guid TypeId = new Guid("6e1d9b47-c02f-4a83-b5e8-9f3a7c1d2b60");

        public ScriptVariableParam()
            : base("Variable", "var", "A script variable", "Maths", "Script")
        {
        }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Generic Data";

        /// <summary>The available type hints and the selected one.</summary>
        public ScriptTypeHints TypeHints { get; } = new ScriptTypeHints();

        private protected override bool TryConvert(IGH_Goo goo, out IGH_Goo result)
        {
            result = null;
            switch (TypeHints.GetSelected().TypeName)
            {
                case "float":
                case "int":
                    if (!goo.CastTo(out double number)) return false;
                    result = new GH_Number(TypeHints.GetSelected().TypeName == "int" ? Math.Round(number) : number);
                    return true;
                case "str":
                    if (!goo.CastTo(out string text) || text == null) return false;
                    result = new GH_String(text);
                    return true;
                case "bool":
                    if (!goo.CastTo(out bool flag)) return false;
                    result = new GH_Boolean(flag);
                    return true;
                case "Point3d":
                    if (goo is GH_Point) { result = goo; return true; }
                    if (!goo.CastTo(out Rhino.Geometry.Point3d point)) return false;
                    result = new GH_Point(point);
                    return true;
                case "Curve": result = goo as GH_Curve; return result != null;
                case "Surface": result = goo as GH_Surface; return result != null;
                case "Brep": result = goo as GH_Brep; return result != null;
                case "Mesh": result = goo as GH_Mesh; return result != null;
                case "SubD": result = goo as GH_SubD; return result != null;
                case "GeometryBase": result = goo as IGH_GeometricGoo; return result != null;
                // Hints without a case here, such as Vector3d, Plane and Line, pass the item
                // through unchanged, whereas the host's script component converts it to that type.
                default:
                    result = goo;
                    return true;
            }
        }
    }

    /// <summary>One type hint option.</summary>
    internal sealed class ScriptTypeHint
    {
        internal ScriptTypeHint(string typeName)
        {
            TypeName = typeName;
        }

        public string TypeName { get; }

        public override string ToString() => TypeName;
    }

    /// <summary>The type hints a script variable offers, with the selected one.</summary>
    internal sealed class ScriptTypeHints : IEnumerable<ScriptTypeHint>
    {
        internal const string NoTypeHint = "No Type Hint";

        /// <summary>
        /// This is a fixed set of sixteen hints, while the host's script component offers more, so
        /// Select returns false for any hint name not listed here.
        /// </summary>
        private static readonly string[] Names =
        {
            NoTypeHint, "object", "bool", "int", "float", "str", "Point3d", "Vector3d", "Plane", "Line",
            "Curve", "Surface", "Brep", "Mesh", "SubD", "GeometryBase"
        };

        private readonly List<ScriptTypeHint> _hints = Names.Select(n => new ScriptTypeHint(n)).ToList();
        private ScriptTypeHint _selected;

        internal ScriptTypeHints()
        {
            _selected = _hints[0];
        }

        public ScriptTypeHint GetSelected() => _selected;

        /// <summary>Selects the hint named <paramref name="typeName"/> (ignoring case); false when there is none.</summary>
        public bool Select(string typeName)
        {
            var hint = _hints.FirstOrDefault(h => string.Equals(h.TypeName, typeName, StringComparison.OrdinalIgnoreCase));
            if (hint == null) return false;
            _selected = hint;
            return true;
        }

        public IEnumerator<ScriptTypeHint> GetEnumerator() => _hints.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
