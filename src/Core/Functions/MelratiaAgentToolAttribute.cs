/*
 * Declares class-level tool metadata: a name and description set once in the constructor, plus
 * settable flags for document use, feature gating, aliases and timeout.
 */
using System;

namespace CyreTra.Core.Functions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MelratiaAgentToolAttribute : Attribute
    {
        public string ToolName { get; }
        public string Description { get; }
        public bool RequiresDocument { get; set; } = true;
        public bool ModifiesDocument { get; set; } = false;
        public string FeatureGate { get; set; }
        public string[] Aliases { get; set; } = System.Array.Empty<string>();
        public int TimeoutMs { get; set; }

        /// <summary>
        /// Only name and description come through here; the rest are given as named attribute
        /// arguments.
        /// </summary>
        public MelratiaAgentToolAttribute(string toolName, string description = "")
        {
            ToolName = toolName;
            Description = description;
        }
    }
}
