using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Functions;
using CyreTra.Core.Logging;

namespace CyreTra.Core
{
    /// <summary>
    /// Runs the agent's tools: the <see cref="ITool"/> classes marked
    /// <see cref="MelratiaAgentToolAttribute"/>, found by tool name or alias. Each call gets a
    /// fresh tool instance and returns the tool's JSON result as a string.
    /// </summary>
    public class ToolExecutor
    {
        private const int DefaultTimeoutMs = 30000;

        private readonly Dictionary<string, (Type Type, MelratiaAgentToolAttribute Attribute)> _tools =
            new Dictionary<string, (Type, MelratiaAgentToolAttribute)>(StringComparer.Ordinal);

        public ToolExecutor()
        {
            var toolTypes = typeof(ToolExecutor).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(ITool).IsAssignableFrom(t));
            foreach (var type in toolTypes)
            {
                var attribute = type.GetCustomAttribute<MelratiaAgentToolAttribute>();
                if (attribute == null)
                    continue;
                foreach (var name in new[] { attribute.ToolName }.Concat(attribute.Aliases ?? Array.Empty<string>()))
                    _tools[name] = (type, attribute);
            }
        }

        /// <summary>
        /// Runs <c>command["type"]</c> with <c>command["params"]</c>. An unknown tool, a tool
        /// behind a feature gate, a tool that needs a document when none is open, and a tool that
        /// throws all give the classified error result.
        /// </summary>
        public string ProcessTool(JObject command, string source)
        {
            var toolName = command?["type"]?.ToString() ?? string.Empty;
            var parameters = command?["params"] as JObject ?? new JObject();
            Logger.Debug($"ToolExecutor: {toolName} (source: {source})");

            try
            {
                if (!_tools.TryGetValue(toolName, out var tool))
                    throw new InvalidOperationException($"Unknown tool '{toolName}'.");
                if (!string.IsNullOrEmpty(tool.Attribute.FeatureGate))
                    throw new InvalidOperationException($"Tool '{toolName}' is behind the feature gate '{tool.Attribute.FeatureGate}', which is not enabled.");
                if (tool.Attribute.RequiresDocument && Rhino.RhinoDoc.ActiveDoc == null)
                    throw new InvalidOperationException($"Tool '{toolName}' needs an open Rhino document: no active document.");

                var instance = (ITool)Activator.CreateInstance(tool.Type);
                var result = instance.Execute(parameters) ?? new JObject { ["status"] = "success" };
                return result.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                Logger.Error($"Tool '{toolName}' failed: {ex.Message}");
                return ErrorClassifier.Classify(ex, toolName, parameters).ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        public bool ModifiesDocument(string tool)
            => _tools.TryGetValue(tool ?? string.Empty, out var entry) && entry.Attribute.ModifiesDocument;

        public int GetTimeoutMs(string tool)
            => _tools.TryGetValue(tool ?? string.Empty, out var entry) && entry.Attribute.TimeoutMs > 0
                ? entry.Attribute.TimeoutMs
                : DefaultTimeoutMs;
    }
}
