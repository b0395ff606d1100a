// Stand-in for Grasshopper (the CAD host's API): the kernel's object interfaces.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel
{
    /// <summary>Names and identity of an object or of a component type.</summary>
    public interface IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
    }

    /// <summary>The display state of a document object (its place on the canvas).</summary>
    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
    }

    /// <summary>Any object that can live in a Grasshopper document.</summary>
    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        /// <summary>The id of the object's type (the component server's proxy id).</summary>
        Guid ComponentGuid { get; }

        /// <summary>Null until <see cref="CreateAttributes"/> is called (or the object is added to a document).</summary>
        IGH_Attributes Attributes { get; }

        void CreateAttributes();

        /// <summary>Marks the object's data out of date; with <paramref name="recompute"/> a new solution runs.</summary>
        void ExpireSolution(bool recompute);

        /// <summary>The document that holds the object, or null.</summary>
        GH_Document OnPingDocument();
    }

    /// <summary>A document object that takes part in solutions and reports runtime messages.</summary>
    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        /// <summary>The most severe level among the current runtime messages (Blank when none).</summary>
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }

        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    }

    /// <summary>A parameter: a free-standing object or an input/output of a component.</summary>
    public interface IGH_Param : IGH_ActiveObject
    {
        /// <summary>Parameters this one takes data from (its incoming wires).</summary>
        IList<IGH_Param> Sources { get; }

        /// <summary>Parameters that take data from this one (its outgoing wires).</summary>
        IList<IGH_Param> Recipients { get; }

        void AddSource(IGH_Param source);

        void RemoveSource(IGH_Param source);

        GH_DataMapping DataMapping { get; set; }

        bool Simplify { get; set; }

        bool Reverse { get; set; }

        bool Optional { get; }

        GH_ParamAccess Access { get; }

        string TypeName { get; }

        /// <summary>The data of the last solution.</summary>
        IGH_Structure VolatileData { get; }
    }

    /// <summary>A component: an object with input and output parameters.</summary>
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>A component whose parameters can be added and removed.</summary>
    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);

        bool CanRemoveParameter(GH_ParameterSide side, int index);

        /// <summary>A new parameter suitable for that side and index; the caller registers it.</summary>
        IGH_Param CreateParameter(GH_ParameterSide side, int index);

        void VariableParameterMaintenance();
    }

    /// <summary>The component server's entry for one object type.</summary>
    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; }
        GH_ObjectType Kind { get; }
        Type Type { get; }
        Guid LibraryGuid { get; }
        string Location { get; }
        bool Obsolete { get; }
        bool SDKCompliant { get; }

        IGH_DocumentObject CreateInstance();
    }
}
