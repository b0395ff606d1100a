using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// Handles streaming responses from the Agent API.
    /// Supports text chunks, progress messages, image URLs, and tool completions.
    /// </summary>
    public class AgentStreamingService
    {
        /// <summary>
        /// Source of raw stream events; each one reaches HandleRawEvent through the callback passed
        /// in StartAsync.
        /// </summary>
        private readonly MelratiaClient _client;

        // Set when the backend reports the task id in its stream_start event.
        public string CurrentBackendTaskId { get; private set; }
        // Fires once per streamed text delta.
        public event Action<string> OnTextChunk;
        // Fires for progress events that carry content.
        public event Action<MelratiaClient.StreamEventInfo> OnProgressMessage;
        // Typed hook for tool-result events.
        public event Action<MelratiaClient.StreamEventInfo> OnToolCompleted;
        // Fires with image URL
        public event Action<string> OnRenderImage;
        // Fires at each iteration boundary.
        public event Action OnThinkingStarted;
        // Fires for terminal and non-text content events.
        public event Action OnThinkingDismissed;

        public AgentStreamingService(MelratiaClient client)
        {
            // Rejected here so StartAsync never runs against a null client.
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        // Fires with the backend task id received from the stream_start event.
        public event Action<string> OnBackendTaskIdReceived;

        /// <summary>
        /// This class only ever sets these to true and never clears them, so once an
        /// approval-timeout or budget event arrives the flag stays true for this instance.
        /// </summary>
        public bool ApprovalTimedOut { get; private set; }
        public bool BudgetExceeded { get; private set; }

        /// <summary>
        /// Copied as is from the token_budget_exceeded event, so it is null whenever that event has
        /// no reset time.
        /// </summary>
        public DateTime? DailyLimitResetAt { get; private set; }
        public string DailyLimitReason { get; private set; }

        // Fires when the synthetic stop-timeout event is received.
        public event Action OnStopTimedOut;

        /// <summary>
        /// Returns the client's task unchanged; all handlers fire from inside the client's event
        /// callback.
        /// </summary>
        public Task<string> StartAsync(string prompt, CancellationToken ct, bool isNewTask, List<ImageAttachmentData> images = null, Newtonsoft.Json.Linq.JObject toolResultInjection = null)
        {
            return _client.SendPromptAsync(prompt, HandleRawEvent, ct, isNewTask, images, toolResultInjection);
        }

        // Synthetic post-cancel signal. Routed to OnStopTimedOut and otherwise dropped.
        internal const string SyntheticStopTimeoutEvent = "agent_stop_timeout";

        // `title_generated` events are silently consumed.
        private void HandleRawEvent(string type, Newtonsoft.Json.Linq.JObject data)
        {
            // Any exception, including one thrown by a subscriber, is logged and swallowed so it
            // never propagates back to the client. Handlers after the throwing one are skipped for
            // that event.
            try
            {
                // Matched on the raw type, before ProcessStreamEvent runs.
                if (type == "title_generated")
                {
                    return;
                }

                // Synthetic post-cancel sentinel.
                if (type == SyntheticStopTimeoutEvent)
                {
                    OnStopTimedOut?.Invoke();
                    return;
                }

                // If data or its taskId is missing, the stored id is overwritten with null and
                // subscribers still receive null.
                if (type == "stream_start")
                {
                    var startEvent = data?.ToObject<StreamEvent>();
                    CurrentBackendTaskId = startEvent?.Data?["taskId"]?.ToString();
                    OnBackendTaskIdReceived?.Invoke(CurrentBackendTaskId);
                    return;
                }

                // Route through the shared processor so subscribers receive the shaped payload.
                var info = MelratiaClient.ProcessStreamEvent(data);
                if (info == null) return;

                // Iteration boundary.
                if (info.EventType == "react_iteration")
                {
                    OnThinkingStarted?.Invoke();
                    return;
                }

                // Checked before the content filter below, so these flags are recorded even when
                // the event has no content.
                if (info.EventType == "approval_timed_out")
                {
                    ApprovalTimedOut = true;
                    return;
                }
                else if (info.EventType == "token_budget_exceeded")
                {
                    BudgetExceeded = true;
                    DailyLimitResetAt = info.NextResetAt;
                    DailyLimitReason = info.Reason;
                    return;
                }

                // Drop events with neither text nor a tool-complete side-effect, except render_image.
                if (string.IsNullOrEmpty(info.Content) && !info.IsToolComplete && info.EventType != "render_image") return;

                // Only events with Content or IsToolComplete, or render_image events, get here.
                switch (info.EventType)
                {
                    case "start":
                    case "complete":
                    case "react_approval_required":
                    case "message_snapshot":
                    case "token_usage":
                    case "image_render":
                    case "api_response":
                    case "image_complete":
                    case "react_complete":
                    case "image_data":
                    case "success":
                        OnThinkingDismissed?.Invoke();
                        return;
                    case "render_image":
                        if (!string.IsNullOrEmpty(info.ImageUrl))
                            OnRenderImage?.Invoke(info.ImageUrl);
                        return;
                    case "react_tool_complete":
                        OnToolCompleted?.Invoke(info);
                        return;
                    // react_text fires once per streamed content delta.
                    case "react_text":
                        if (!string.IsNullOrEmpty(info.Content)) OnTextChunk?.Invoke(info.Content);
                        return;
                    case "error":
                    case "react_tool_start":
                    case "react_tool_error":
                    case "react_error":
                    case "react_thinking":
                    case "stopped":
                    case "react_tool_progress":
                        // Needed because tool-complete events can pass the filter above with empty
                        // content.
                        if (!string.IsNullOrEmpty(info.Content))
                            OnProgressMessage?.Invoke(info);
                        return;
                    case "memory_load_start":
                    case "memory_load_complete":
                    case "memory_write_start":
                    case "summarize_complete":
                    case "memory_write_complete":
                    case "react_needs_summarization":
                    case "summarize_start":
                        // These events carry a user-visible status.
                        if (!string.IsNullOrEmpty(info.Content))
                            OnProgressMessage?.Invoke(info);
                        return;
                    default:
                        // Unknown types are only logged at debug level and no handler fires.
                        Logger.Debug($"AgentStreamingService: unrecognised event type '{info.EventType}'");
                        return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("AgentStreamingService.HandleRawEvent: " + ex.Message);
            }
        }
    }
}
