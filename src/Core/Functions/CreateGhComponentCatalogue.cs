/*
 * Scans every object proxy registered with the Grasshopper component server and writes a catalogue
 * of the visible components and parameters to gh_catalogue.json in the user's Documents folder.
 * BuildComponentCatalog filters the proxies. It creates an instance of each component so
 * BuildPortList can read its input and output ports, and it records parameters from their
 * descriptors alone. Each entry carries a placement snippet (GUID-based for components,
 * class-based for parameters), a dotted slug and a deprecation flag. Execute serialises the list
 * as indented JSON and reports the entry count and the output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("get_gh_component_cataloge",
        "One-time command: scans all registered Grasshopper components and writes a JSON catalogue to disk.",
        TimeoutMs = 20_000)]
    public class CreateGhComponentCatalogue : ITool
    {
        public JObject Execute(JObject parameters)
        {
            try
            {
                // The file name is fixed, so each run overwrites the previous catalogue.
                var outputPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "gh_catalogue.json"
                );
                var catalog = BuildComponentCatalog();
                string json = JsonConvert.SerializeObject(catalog, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(outputPath, json);

                return new JObject
                {
                    ["status"] = "success",
                    ["component_count"] = catalog.Count,
                    ["output_path"] = outputPath,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
            }
            catch (Exception ex)
            {
                Core.Logging.Logger.Error($"get_gh_component_cataloge failed: {ex}");
                return ErrorClassifier.Classify(ex, "get_gh_component_cataloge", parameters);
            }
        }

        private static List<Dictionary<string, object>> BuildComponentCatalog()
        {
            var allComponents = new List<Dictionary<string, object>>();

            // Entries keep the order in which ObjectProxies enumerates them, and a proxy that
            // fails at any step is skipped rather than aborting the scan.
            foreach (var proxy in Instances.ComponentServer.ObjectProxies)
            {
                if (proxy.Exposure == GH_Exposure.hidden) continue;
                if (proxy.Type == null) continue;

                // isParam is only tested when isComponent is false, so a type that implements both
                // interfaces is catalogued as a component.
                bool isComponent = typeof(IGH_Component).IsAssignableFrom(proxy.Type);
                bool isParam = !isComponent && typeof(IGH_Param).IsAssignableFrom(proxy.Type);
                if (!isComponent && !isParam) continue;

                // Missing descriptor fields become empty strings, so every entry has the same
                // string-valued keys.
                string name = proxy.Desc?.Name ?? "";
                string nickName = proxy.Desc?.NickName ?? "";
                string category = proxy.Desc?.Category ?? "";
                string subCategory = proxy.Desc?.SubCategory ?? "";
                string description = proxy.Desc?.Description ?? "";
                string className = proxy.Type.Name;
                // Example: category "Maths", subcategory "Script & Eval" and name "Expression"
                // give "maths.script_and_eval.expression". The "&" step turns "script_&_eval" into
                // "script_and_eval".
                string refSlug = $"{Slugify(category)}.{Slugify(subCategory)}.{Slugify(name)}";

                // Any exception while building an entry, for example from BuildPortList or
                // IsDeprecated, drops only that proxy and moves on to the next one.
                try
                {
                    // Components are instantiated so that comp.Params.Input and comp.Params.Output
                    // can be read. Parameters are described from the proxy without creating an
                    // instance.
                    if (isComponent)
                    {
                        IGH_DocumentObject instance;
                        // A constructor that throws, or one that returns null, drops just this
                        // proxy.
                        try { instance = proxy.CreateInstance(); }
                        catch { continue; }
                        if (instance == null) continue;

                        // An instance that is not an IGH_Component adds no entry and raises no
                        // error.
                        if (instance is IGH_Component comp)
                        {
                            // lookup_name keeps the descriptor name. name and nickname prefer the
                            // live instance's values and fall back to the descriptor's.
                            allComponents.Add(new Dictionary<string, object>
                            {
                                ["lookup_name"] = name,
                                ["name"] = instance.Name ?? name,
                                ["nickname"] = instance.NickName ?? nickName,
                                ["component_guid"] = proxy.Guid.ToString(),
                                ["node_type"] = "component",
                                ["gh_doc_ref"] = refSlug,
                                ["category"] = category,
                                ["sub_category"] = subCategory,
                                ["description"] = description,
                                ["input_ports"] = BuildPortList(comp.Params.Input),
                                ["output_ports"] = BuildPortList(comp.Params.Output),
                                ["placement_code"] = BuildComponentPlacementCode(proxy.Guid),
                                ["is_deprecated"] = IsDeprecated(proxy),
                                ["notes"] = ""
                            });
                        }
                    }
                    else
                    {
                        // Parameter entries get empty port lists and a class_name key, which
                        // component entries lack. Their placement code is chosen by that class
                        // name.
                        allComponents.Add(new Dictionary<string, object>
                        {
                            ["lookup_name"] = name,
                            ["name"] = name,
                            ["nickname"] = nickName,
                            ["component_guid"] = proxy.Guid.ToString(),
                            ["node_type"] = "param",
                            ["gh_doc_ref"] = refSlug,
                            ["category"] = category,
                            ["sub_category"] = subCategory,
                            ["description"] = description,
                            ["class_name"] = className,
                            ["input_ports"] = new List<object>(),
                            ["output_ports"] = new List<object>(),
                            ["placement_code"] = GetParamPlacementCode(className),
                            ["is_deprecated"] = IsDeprecated(proxy),
                            ["notes"] = ""
                        });
                    }
                }
                catch { continue; }
            }

            return allComponents;
        }

        /// <summary>
        /// Maps each port to a dictionary of index, name, nickname, type name and optional flag.
        /// index is the port's position in the list, so the first input is 0. Null strings become
        /// "".
        /// </summary>
        private static List<Dictionary<string, object>> BuildPortList(IList<IGH_Param> ports)
        {
            var result = new List<Dictionary<string, object>>();
            for (int i = 0; i < ports.Count; i++)
            {
                var p = ports[i];
                result.Add(new Dictionary<string, object>
                {
                    ["index"] = i,
                    ["name"] = p.Name ?? "",
                    ["nickname"] = p.NickName ?? "",
                    ["type"] = p.TypeName ?? "",
                    ["optional"] = p.Optional
                });
            }
            return result;
        }

        /// <summary>
        /// Returns C# source text for placing a parameter; it is not run here. The snippet expects
        /// x, y, doc and result to be in scope wherever it is executed, and also data for the
        /// slider, panel and toggle cases.
        /// </summary>
        private static string GetParamPlacementCode(string className)
        {
            // If data lacks the keys, the slider snippet uses minimum 0, maximum 100 and value 0.
            // A data value of 2.5 is read as a double and then cast to 2.5m. Any class name not
            // listed is emitted verbatim after new, using the unqualified proxy type name.
            return className switch
            {
                "GH_NumberSlider" =>
                    "var s = new GH_NumberSlider();\n" +
                    "s.CreateAttributes();\n" +
                    "s.Attributes.Pivot = new PointF(x, y);\n" +
                    "s.Slider.Minimum = data[\"min\"]   != null ? (decimal)(double)data[\"min\"]   : 0m;\n" +
                    "s.Slider.Maximum = data[\"max\"]   != null ? (decimal)(double)data[\"max\"]   : 100m;\n" +
                    "s.Slider.Value   = data[\"value\"] != null ? (decimal)(double)data[\"value\"] : 0m;\n" +
                    "doc.AddObject(s, false);\n" +
                    "result = s;",

                "GH_Panel" =>
                    "var p = new GH_Panel();\n" +
                    "p.CreateAttributes();\n" +
                    "p.Attributes.Pivot = new PointF(x, y);\n" +
                    "if (data[\"text\"] != null) p.UserText = data[\"text\"].ToString();\n" +
                    "doc.AddObject(p, false);\n" +
                    "result = p;",

                "GH_BooleanToggle" =>
                    "var t = new GH_BooleanToggle();\n" +
                    "t.CreateAttributes();\n" +
                    "t.Attributes.Pivot = new PointF(x, y);\n" +
                    "if (data[\"value\"] != null) t.Value = (bool)data[\"value\"];\n" +
                    "doc.AddObject(t, false);\n" +
                    "result = t;",

                "GH_ColourSwatch" =>
                    "var c = new GH_ColourSwatch();\n" +
                    "c.CreateAttributes();\n" +
                    "c.Attributes.Pivot = new PointF(x, y);\n" +
                    "doc.AddObject(c, false);\n" +
                    "result = c;",

                "GH_ValueList" =>
                    "var vl = new GH_ValueList();\n" +
                    "vl.CreateAttributes();\n" +
                    "vl.Attributes.Pivot = new PointF(x, y);\n" +
                    "doc.AddObject(vl, false);\n" +
                    "result = vl;",

                _ =>
                    $"var obj = new {className}();\n" +
                    "obj.CreateAttributes();\n" +
                    "obj.Attributes.Pivot = new PointF(x, y);\n" +
                    "doc.AddObject(obj, false);\n" +
                    "result = obj;"
            };
        }

        /// <summary>
        /// Lowercases the text, turns spaces and slashes into underscores and "&amp;" into "and",
        /// then trims underscores from the two ends only. "Curve/Surface" becomes "curve_surface",
        /// and null becomes "".
        /// </summary>
        private static string Slugify(string s) =>
            (s ?? "").ToLower().Replace(" ", "_").Replace("/", "_").Replace("&", "and").Trim('_');

        /// <summary>
        /// Emits a snippet that looks the component up by GUID when the snippet is run. If
        /// EmitObjectProxy returns null, the snippet throws with the GUID in the message. It uses
        /// the same x, y, doc and result variables as the parameter snippets.
        /// </summary>
        internal static string BuildComponentPlacementCode(Guid componentGuid)
        {
            return
                $"var guid = new System.Guid(\"{componentGuid}\");\n" +
                "var proxy = Instances.ComponentServer.EmitObjectProxy(guid);\n" +
                "if (proxy == null)\n" +
                "    throw new System.Exception(\"Component with GUID \" + guid + \" is not installed.\");\n" +
                "var obj = proxy.CreateInstance();\n" +
                "obj.CreateAttributes();\n" +
                "obj.Attributes.Pivot = new PointF(x, y);\n" +
                "doc.AddObject(obj, false);\n" +
                "result = obj;";
        }

        /// <summary>
        /// A null proxy counts as not deprecated and a hidden proxy counts as deprecated. Otherwise
        /// the descriptor name must contain "(Legacy)" or "(Obsolete)" in any letter case: "Loft
        /// (OBSOLETE)" returns true, but "Legacy Loft" returns false.
        /// </summary>
        internal static bool IsDeprecated(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return false;
            if (proxy.Exposure == GH_Exposure.hidden) return true;
            var name = proxy.Desc?.Name ?? "";
            return name.IndexOf("(Legacy)", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("(Obsolete)", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
