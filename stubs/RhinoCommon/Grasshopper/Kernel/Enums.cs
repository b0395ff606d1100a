// Stand-in for Grasshopper (the CAD host's API): the kernel's enumerations.
using System;

namespace Grasshopper.Kernel
{
    /// <summary>How a parameter reshapes the data tree it collects.</summary>
    public enum GH_DataMapping
    {
        None = 0,
        Flatten = 1,
        Graft = 2
    }

    /// <summary>Where a component shows on its toolbar tab; hidden objects are not shown at all.</summary>
    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
        septenary = 128,
        obscure = 65536
    }

    /// <summary>What kind of object a component-server proxy creates.</summary>
    public enum GH_ObjectType
    {
        CompiledObject = 0,
        UserObject = 1
    }

    /// <summary>The side of a component a parameter sits on.</summary>
    public enum GH_ParameterSide
    {
        Input = 0,
        Output = 1
    }

    /// <summary>Severity of a runtime message; higher values are more severe.</summary>
    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Remark = 1,
        Warning = 10,
        Error = 20
    }

    /// <summary>How a component parameter takes its data.</summary>
    public enum GH_ParamAccess
    {
        item = 0,
        list = 1,
        tree = 2
    }
}
