using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using CyreTra.Core.GrasshopperCapabilities;

namespace CyreTra.Core.Functions
{
    /// <summary>A component type's declared input and output ports.</summary>
    internal class GhPortSet
    {
        public List<GrasshopperCapabilityPort> Inputs { get; set; } = new List<GrasshopperCapabilityPort>();
        public List<GrasshopperCapabilityPort> Outputs { get; set; } = new List<GrasshopperCapabilityPort>();
    }

    /// <summary>
    /// Reads ports from a fresh instance that <see cref="GH_ComponentServer"/> creates for the
    /// component type. A standalone param reports itself as its one output.
    /// </summary>
    internal class GhPortExtractor : IGhPortExtractor
    {
        public bool IsAvailable
        {
            get
            {
                try { return Instances.ComponentServer != null; }
                catch { return false; }
            }
        }

        public GhPortSet ExtractPorts(Guid componentGuid)
        {
            var instance = Instances.ComponentServer?.EmitObjectProxy(componentGuid)?.CreateInstance();
            switch (instance)
            {
                case IGH_Component component:
                    return new GhPortSet
                    {
                        Inputs = component.Params.Input.Select(ToPort).ToList(),
                        Outputs = component.Params.Output.Select(ToPort).ToList()
                    };
                case IGH_Param param:
                    return new GhPortSet { Outputs = { ToPort(param) } };
                default:
                    return null;
            }
        }

        private static GrasshopperCapabilityPort ToPort(IGH_Param param) => new GrasshopperCapabilityPort
        {
            Name = param.Name ?? string.Empty,
            Nickname = param.NickName ?? string.Empty,
            TypeName = param.TypeName ?? string.Empty,
            Access = param.Access.ToString()
        };
    }

    /// <summary>Fallback when no component server can be reached: no ports are known.</summary>
    internal class NullGhPortExtractor : IGhPortExtractor
    {
        public bool IsAvailable => false;
        public GhPortSet ExtractPorts(Guid componentGuid) => null;
    }
}
