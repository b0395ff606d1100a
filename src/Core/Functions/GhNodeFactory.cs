using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// The names a node's placement_code snippet sees (see CreateGhComponentCatalogue): where to
    /// put the node, its data, the target document, and the placed object it leaves in result.
    /// </summary>
    public class GhPlacementGlobals
    {
        public float x;
        public float y;
        public JObject data;
        public GH_Document doc;
        public IGH_DocumentObject result;
    }

    /// <summary>
    /// Places Grasshopper nodes and applies their data fields.
    /// </summary>
    public static class GhNodeFactory
    {
        private static readonly ScriptOptions PlacementOptions = ScriptOptions.Default
            .AddReferences(typeof(GH_Document).Assembly, typeof(JObject).Assembly, typeof(PointF).Assembly)
            .AddImports("System", "System.Drawing", "Grasshopper", "Grasshopper.Kernel",
                "Grasshopper.Kernel.Special", "Grasshopper.Kernel.Parameters", "Newtonsoft.Json.Linq");

        private static readonly ConcurrentDictionary<string, Script<object>> CompiledSnippets =
            new ConcurrentDictionary<string, Script<object>>(StringComparer.Ordinal);

        /// <summary>
        /// Runs <paramref name="placementCode"/> when given; otherwise creates the component or
        /// param named <paramref name="nodeName"/> from the component server and adds it at
        /// (x, y). The slider, panel and toggle fields of <paramref name="data"/> are applied to
        /// the placed node. Must run on the Grasshopper UI thread.
        /// </summary>
        public static IGH_DocumentObject PlaceNode(string nodeName, string nodeType, float x, float y, JObject data, string placementCode, GH_Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            IGH_DocumentObject obj;
            if (!string.IsNullOrWhiteSpace(placementCode))
            {
                var globals = new GhPlacementGlobals { x = x, y = y, data = data ?? new JObject(), doc = doc };
                var script = CompiledSnippets.GetOrAdd(placementCode,
                    code => CSharpScript.Create<object>(code, PlacementOptions, typeof(GhPlacementGlobals)));
                script.RunAsync(globals).GetAwaiter().GetResult();
                obj = globals.result ?? throw new InvalidOperationException("placement_code did not assign result.");
            }
            else
            {
                var proxy = Instances.ComponentServer.FindObjectByName(nodeName, true, true);
                obj = CreateInstance(proxy);
                obj.CreateAttributes();
                obj.Attributes.Pivot = new PointF(x, y);
                doc.AddObject(obj, false);
            }

            if (data != null)
                ApplyData(obj, data);
            return obj;
        }

        private static IGH_DocumentObject CreateInstance(IGH_ObjectProxy proxy) => proxy.CreateInstance();

        /// <summary>
        /// Applies the fields a node type supports — slider min/max/value/name/nickname, panel
        /// text, toggle value — and expires the node so the next solution reads them. Returns the
        /// fields it could not apply.
        /// </summary>
        public static List<string> ApplyData(IGH_DocumentObject obj, JObject data)
        {
            var notApplied = new List<string>();
            if (data == null)
                return notApplied;

            foreach (var field in data.Properties())
            {
                var value = field.Value;
                switch (obj)
                {
                    case GH_NumberSlider slider when field.Name == "min":
                        slider.Slider.Minimum = value.Value<decimal>();
                        break;
                    case GH_NumberSlider slider when field.Name == "max":
                        slider.Slider.Maximum = value.Value<decimal>();
                        break;
                    case GH_NumberSlider slider when field.Name == "value":
                        slider.Slider.Value = value.Value<decimal>();
                        break;
                    case GH_NumberSlider slider when field.Name == "name":
                        slider.Name = value.ToString();
                        break;
                    case GH_NumberSlider slider when field.Name == "nickname":
                        slider.NickName = value.ToString();
                        break;
                    case GH_Panel panel when field.Name == "text":
                        panel.UserText = value.ToString();
                        break;
                    case GH_BooleanToggle toggle when field.Name == "value":
                        toggle.Value = value.Value<bool>();
                        break;
                    default:
                        notApplied.Add(field.Name);
                        continue;
                }
            }

            if (notApplied.Count < data.Count)
                (obj as IGH_ActiveObject)?.ExpireSolution(false);
            return notApplied;
        }
    }
}
