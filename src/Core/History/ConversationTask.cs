using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.TaskManagement;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Represents a conversation with the AI assistant
    /// Contains messages sent to and from the AI assistant
    /// </summary>
    public class ConversationTask
    {
        /// <summary>
        /// Unique identifier for this conversation
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Display title for the conversation
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Timestamp when the conversation was created
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Array of messages in this conversation
        /// </summary>
        public List<ChatMessage> Messages { get; set; }

        /// <summary>
        /// Creates a new conversation with the given title
        /// </summary>
        public ConversationTask(string title)
        {
            // A fresh GUID per conversation; the deserialization constructor takes the id instead.
            Id = Guid.NewGuid().ToString();
            // A null title falls back to the default text, but an empty string is kept as is.
            Title = title ?? "New conversation";
            // Local time, unlike TaskHistoryManager, which stamps tasks with UtcNow.
            Timestamp = DateTime.Now;
            Messages = new List<ChatMessage>();
        }

        /// <summary>
        /// Creates a conversation from existing data (for deserialization)
        /// </summary>
        public ConversationTask(string id, string title, DateTime timestamp)
        {
            // The id is taken unchecked, so a null id from the source data stays null.
            Id = id;
            Title = title ?? "New conversation";
            Timestamp = timestamp;
            // Messages always starts empty here; the caller fills it after construction.
            Messages = new List<ChatMessage>();
        }
    }
}
