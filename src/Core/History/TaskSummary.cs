/*
 * Defines JSON shapes for conversation task data: a short summary per task, and a detail record
 * that nests turns, each turn's steps and each step's actions. Newtonsoft JsonProperty attributes
 * fix the camelCase wire names, so renaming a C# property leaves the JSON unchanged, but editing
 * an attribute string breaks matching with existing data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Summary representation of a conversation task.
    /// </summary>
    public class TaskSummary
    {
        [JsonProperty("id")] public string Id { get; set; }

        [JsonProperty("title")] public string Title { get; set; }

        [JsonProperty("status")] public string Status { get; set; }

        [JsonProperty("turnCount")] public int TurnCount { get; set; }

        /// <summary>
        /// Nullable, so an absent or null createdAt stays null instead of becoming
        /// DateTime.MinValue; CompletedAt works the same way.
        /// </summary>
        [JsonProperty("createdAt")] public DateTime? CreatedAt { get; set; }

        [JsonProperty("completedAt")] public DateTime? CompletedAt { get; set; }
    }

    /// <summary>
    /// Detailed conversation task representation with full turn history.
    /// </summary>
    public class ConversationTaskDetail
    {
        /// <summary>
        /// The C# name is TaskId, but it maps to the JSON key id, the same key that TaskSummary.Id
        /// uses.
        /// </summary>
        [JsonProperty("id")] public string TaskId { get; set; }

        [JsonProperty("title")] public string Title { get; set; }

        [JsonProperty("status")] public string Status { get; set; }

        [JsonProperty("prompt")] public string Prompt { get; set; }

        /// <summary>
        /// This list has no default, so it may be null when the JSON has no turns.
        /// </summary>
        [JsonProperty("turns")] public List<ConversationTurn> Turns { get; set; }
    }

    /// <summary>
    /// Individual conversation turn containing user input, agent response, and execution steps.
    /// </summary>
    public class ConversationTurn
    {
        [JsonProperty("prompt")] public string Prompt { get; set; }

        [JsonProperty("response")] public string Response { get; set; }

        [JsonProperty("thinking")] public string Thinking { get; set; }

        /// <summary>
        /// Starts empty, so code can add steps to a new turn without a null check; Actions below
        /// follows the same rule.
        /// </summary>
        [JsonProperty("steps")] public List<StepRecord> Steps { get; set; } = new();
    }

    /// <summary>
    /// Individual execution step within a conversation turn.
    /// </summary>
    public class StepRecord
    {
        [JsonProperty("iteration")] public int Iteration { get; set; }

        [JsonProperty("content")] public string Content { get; set; }

        [JsonProperty("tool")] public string Tool { get; set; }

        [JsonProperty("actions")] public List<ActionRecord> Actions { get; set; } = new();
    }

    /// <summary>
    /// JSON-serializable action record.
    /// </summary>
    public class ActionRecord
    {
        [JsonProperty("toolName")] public string ToolName { get; set; }

        /// <summary>
        /// Kept as a raw JObject, so parameters of any shape pass through without a typed model.
        /// </summary>
        [JsonProperty("parameters")] public Newtonsoft.Json.Linq.JObject Parameters { get; set; }

        [JsonProperty("result")] public string Result { get; set; }

        /// <summary>
        /// Nullable, so a record can leave success unset instead of reporting false.
        /// </summary>
        [JsonProperty("success")] public bool? Success { get; set; }

        [JsonProperty("imageData")] public string ImageData { get; set; }

        /// <summary>
        /// Typed as a string, unlike the DateTime? fields in TaskSummary.
        /// </summary>
        [JsonProperty("timestamp")] public string Timestamp { get; set; }
    }
}
