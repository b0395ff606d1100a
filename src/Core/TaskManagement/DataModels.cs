using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CyreTra.Core.TaskManagement
{
    // Data models for task and message management with JSON persistence

    /// <summary>
    /// Lightweight reference to an attached file
    /// </summary>
    public class AttachmentReference
    {
        /// <summary>
        /// The JSON names are camelCase and are the persisted format. Renaming one drops that field
        /// from existing saved tasks.
        /// </summary>
        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("fileSize")]
        public long FileSize { get; set; }
    }

    public class ChatMessage
    {
        [JsonProperty("role")]
        public MessageRole Role { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// This is not marked as UTC, so its Kind after a round trip depends on Newtonsoft's date
        /// settings.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Whether this message is currently being streamed (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public bool IsStreaming { get; set; } = false;

        /// <summary>
        /// Whether a tool is currently being executed (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public bool IsToolInProgress { get; set; } = false;

        /// <summary>
        /// Whether the tool was bypassed via "Yes to All" (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public bool IsToolBypassed { get; set; } = false;

        /// <summary>
        /// The time when the tool execution started (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public DateTime? ToolStartTime { get; set; } = null;

        /// <summary>
        /// The type of interruption that occurred (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public InterruptionType InterruptionType { get; set; } = InterruptionType.None;

        /// <summary>
        /// The exact time the limit resets, if applicable (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public DateTime? NextResetAt { get; set; } = null;

        /// <summary>
        /// The reason provided by the backend for the limit interruption (not persisted to JSON)
        /// </summary>
        [JsonIgnore]
        public string LimitReason { get; set; } = null;

        /// <summary>
        /// URL of the uploaded inline image (rendered in the chat bubble). Persisted.
        /// </summary>
        [JsonProperty("inlineImageUrl")]
        public string InlineImageUrl { get; set; }

        /// <summary>
        /// URL of the uploaded screenshot (separate from inline images). Persisted.
        /// </summary>
        [JsonProperty("screenshotUrl")]
        public string ScreenshotUrl { get; set; }

        /// <summary>
        /// Cached screenshot bitmap for rendering (not persisted to JSON).
        /// </summary>
        [JsonIgnore]
        public Eto.Drawing.Bitmap CachedScreenshot { get; set; }

        /// <summary>
        /// Script code associated with a tool execution bubble (not persisted to JSON).
        /// </summary>
        [JsonIgnore]
        public string ScriptCode { get; set; }

        /// <summary>
        /// Decoded thumbnail bitmaps for attached images (not persisted to JSON).
        /// </summary>
        [JsonIgnore]
        public List<Eto.Drawing.Bitmap> AttachedImageThumbnails { get; set; }

        /// <summary>
        /// Secondary content for tool execution bubbles (not persisted to JSON).
        /// </summary>
        [JsonIgnore]
        public string SecondaryContent { get; set; }
    }

    public class Task
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("inputText")]
        public string InputText { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("lastModified")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// The initializer only covers new objects. Explicit "messages": null in JSON would leave
        /// this null, and IsEmpty would then throw.
        /// </summary>
        [JsonProperty("messages")]
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

        /// <summary>
        /// Attachment references for this task (file paths only)
        /// </summary>
        [JsonProperty("attachments")]
        public List<AttachmentReference> Attachments { get; set; } = new List<AttachmentReference>();

        /// <summary>
        /// Whitespace-only input with no messages counts as empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrWhiteSpace(InputText) && Messages.Count == 0;

        /// <summary>
        /// Generates a title from the first line of input or creates a default title
        /// </summary>
        /// <param name="inputText">The current input text</param>
        /// <param name="messages">The conversation messages, used as a fallback source</param>
        /// <param name="timestamp">The task timestamp</param>
        /// <returns>Generated title</returns>
        public static string GenerateTitle(string inputText, List<ChatMessage> messages, DateTime timestamp)
        {
            // First, try to use the input text from textbox
            if (!string.IsNullOrWhiteSpace(inputText))
            {
                // RemoveEmptyEntries skips leading blank lines, but a first line of spaces makes
                // the fallback to messages run.
                var lines = inputText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    var firstLine = lines.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(firstLine))
                    {
                        // Limit title length for UI display
                        return firstLine.Length > 50 ? firstLine.Substring(0, 47) + "..." : firstLine;
                    }
                }
            }

            // Fallback: Use first user message from chat
            var firstUserMessage = messages?.FirstOrDefault(m => m.Role == MessageRole.User);
            if (firstUserMessage != null && !string.IsNullOrWhiteSpace(firstUserMessage.Content))
            {
                var content = firstUserMessage.Content;
                // The message content is not split into lines, so a multi-line first message can
                // yield a title containing line breaks.
                return content.Length > 50 ? content.Substring(0, 47) + "..." : content;
            }

            // Final fallback: Create a generic title with time
            return $"Task at {timestamp.ToLocalTime():HH:mm}";
        }
    }

    public class TaskHistory
    {
        [JsonProperty("currentTaskId")]
        public string CurrentTaskId { get; set; }

        [JsonProperty("tasks")]
        public List<Task> Tasks { get; set; } = new List<Task>();
    }
}
