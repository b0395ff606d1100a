/*
 * Plain data types that describe a Grasshopper document as a graph with no behaviour of their own:
 * a graph holds clusters, each cluster holds its own nodes and edges, and each edge names its end
 * nodes by string plus a port reference on each side.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;

namespace CyreTra.Core
{
    public class GhPortRef
    {
        public string PortName { get; set; } = "";
        /// <summary>
        /// Nullable, so a port can be given by name alone with no index.
        /// </summary>
        public int? PortIndex { get; set; }
        public List<string> Modifiers { get; set; } = new List<string>();
    }

    public class GhEdge
    {
        public string FromNode { get; set; } = "";
        public string ToNode { get; set; } = "";
        /// <summary>
        /// Unlike the string properties, the two port references start as null rather than empty.
        /// </summary>
        public GhPortRef From { get; set; }
        public GhPortRef To { get; set; }
    }

    public class GhNode
    {
        public string Uid { get; set; } = "";
        public string Name { get; set; } = "";
        public string NickName { get; set; } = "";
        public string NodeType { get; set; } = "";
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Defaults to "Blank", while RuntimeMessage defaults to an empty string.
        /// </summary>
        public string RuntimeState { get; set; } = "Blank";
        public string RuntimeMessage { get; set; } = "";
    }

    public class GhCluster
    {
        public int ClusterId { get; set; }
        public List<GhNode> Nodes { get; set; } = new List<GhNode>();
        public List<GhEdge> Edges { get; set; } = new List<GhEdge>();
    }

    public class GhGraph
    {
        public string DocumentId { get; set; } = "";
        public List<GhCluster> Clusters { get; set; } = new List<GhCluster>();
    }
}
