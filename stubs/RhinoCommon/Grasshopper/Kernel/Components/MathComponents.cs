// Stand-in for Grasshopper (the CAD host's API): a few computing components (Addition, Multiplication, Construct Point).
using System;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Components
{
    /// <summary>Result = A (operator) B, on numbers.</summary>
    internal abstract class BinaryNumberComponent : GH_Component
    {
        private readonly Func<double, double, double> _operation;

        protected BinaryNumberComponent(string name, string nickname, string description, Func<double, double, double> operation)
            : base(name, nickname, description, "Maths", "Operators")
        {
            _operation = operation;
            Params.RegisterInputParam(new Param_Number { Name = "A", NickName = "A" });
            Params.RegisterInputParam(new Param_Number { Name = "B", NickName = "B" });
            Params.RegisterOutputParam(new Param_Number { Name = "Result", NickName = "R" });
        }

        /// <summary>
        /// Only numbers are taken here; Grasshopper's own Addition and Multiplication also combine
        /// other kinds of data, such as vectors and points.
        /// </summary>
        private protected override IGH_Goo[] SolveItem(IGH_Goo[] inputs)
        {
            if (!TryGetNumber(inputs[0], 0, out double a) || !TryGetNumber(inputs[1], 1, out double b)) return null;
            return new IGH_Goo[] { new GH_Number(_operation(a, b)) };
        }
    }

    /// <summary>Result = A + B.</summary>
    internal sealed class AdditionComponent : BinaryNumberComponent
    {
        internal static readonly Guid TypeId = new Guid("a7d4c2e9-6b31-4f8a-8c05-3e9f1b7d2a64");

        public AdditionComponent() : base("Addition", "A+B", "Mathematical addition", (a, b) => a + b) { }

        public override Guid ComponentGuid => TypeId;
    }

    /// <summary>Result = A × B.</summary>
    internal sealed class MultiplicationComponent : BinaryNumberComponent
    {
        internal static readonly Guid TypeId = new Guid("4b8e1f36-d2a7-4c59-b0e4-7a6c3d9f1e82");

        public MultiplicationComponent() : base("Multiplication", "A×B", "Mathematical multiplication", (a, b) => a * b) { }

        public override Guid ComponentGuid => TypeId;
    }

    /// <summary>Point = (X, Y, Z); each coordinate is 0 unless given.</summary>
    internal sealed class ConstructPointComponent : GH_Component
    {
        internal static readonly Guid TypeId = new Guid("f05a7c4d-91e3-4b26-a8d7-6c2e0b5f93a1");

        public ConstructPointComponent()
            : base("Construct Point", "Pt", "Construct a point from {xyz} coordinates", "Vector", "Point")
        {
            Params.RegisterInputParam(Coordinate("X coordinate", "X"));
            Params.RegisterInputParam(Coordinate("Y coordinate", "Y"));
            Params.RegisterInputParam(Coordinate("Z coordinate", "Z"));
            Params.RegisterOutputParam(new Param_Point { Name = "Point", NickName = "Pt" });
        }

        public override Guid ComponentGuid => TypeId;

        private static Param_Number Coordinate(string name, string nickname)
        {
            var param = new Param_Number { Name = name, NickName = nickname, Optional = true };
            param.PersistentData.Append(new GH_Number(0.0));
            return param;
        }

        private protected override IGH_Goo[] SolveItem(IGH_Goo[] inputs)
        {
            if (!TryGetNumber(inputs[0], 0, out double x) || !TryGetNumber(inputs[1], 1, out double y)
                || !TryGetNumber(inputs[2], 2, out double z))
                return null;
            return new IGH_Goo[] { new GH_Point(new Point3d(x, y, z)) };
        }
    }
}
