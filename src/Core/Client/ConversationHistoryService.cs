using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.History;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using CyreTra.Core.Common.Storage;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// Fetches conversation history from the backend and caches it OUTSIDE the Grasshopper
    /// document so GH's cleanup cannot wipe it.
    ///
    /// Cache keys:
    ///   conv_titles_&lt;sessionId&gt;          – TitlesResponse (conversation list)
    ///   conv_task_&lt;sessionId&gt;_&lt;taskId&gt;   – List&lt;ChatMessage&gt; (task messages)
    /// </summary>
    public static class ConversationHistoryService
    {
        /// <summary>
        /// Keys are scoped per session, so sessions never read each other's cached titles.
        /// </summary>
        private static string TitlesCacheKey(string sessionId) => $"conv_titles_{sessionId}";
        private static string TaskCacheKey(string sessionId, string taskId) =>
            $"conv_task_{sessionId}_{taskId}";

        public static void OverrideHttpClientForTesting(HttpClient? client)
        {
            MelratiaHttpClient.OverrideForTesting(client);
        }

        /// <summary>
        /// Non-success status codes return null instead of throwing; network and parse errors still
        /// throw and are caught by the callers.
        /// </summary>
        private static async Task<T?> GetJsonAsync<T>(string url, string callerName) where T : class
        {
            var response = await MelratiaHttpClient.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Logger.Debug($"{callerName}: {response.StatusCode}");
                return null;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Unknown JSON fields are ignored, so extra backend fields do not break
            // deserialization.
            return JsonConvert.DeserializeObject<T>(json, _jsonSettings);
        }

        // ------------------------------------------------------------------ //
        // Titles
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Fetches conversation titles from backend and stores them in external cache.
        /// </summary>
        public static async Task<TitlesResponse?> FetchTitlesAsync(string baseUrl, string sessionId)
        {
            try
            {
                // Only the first 50 titles are requested; older conversations are not listed.
                var url = $"{baseUrl}/conversations/{sessionId}/titles?limit=50";
                Logger.Debug("Fetching conversation titles");

                var result = await GetJsonAsync<TitlesResponse>(url, "ConversationHistoryService.FetchTitlesAsync").ConfigureAwait(false);
                if (result != null)
                {
                    Logger.Success($"✓ Titles fetched: {result.Tasks?.Count ?? 0} task(s)");
                    // Titles are cached only on success, so a failed fetch leaves the previous
                    // cache in place.
                    await CrossPlatformStorage.StoreDataAsync(TitlesCacheKey(sessionId), result).ConfigureAwait(false);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warning($"ConversationHistoryService.FetchTitlesAsync: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads titles from external cache (no network call).
        /// Returns null if not yet fetched this session.
        /// </summary>
        public static Task<TitlesResponse?> GetCachedTitlesAsync(string sessionId)
            => CrossPlatformStorage.RetrieveDataAsync<TitlesResponse>(TitlesCacheKey(sessionId));

        // ------------------------------------------------------------------ //
        // Task detail
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Fetches chat history for a specific task via GET /conversations/{sessionId}/tasks/{taskId}.
        /// </summary>
        public static async Task<List<ChatMessage>> FetchTaskDetailAsync(
            string baseUrl, string sessionId, string taskId, string? taskStatus = null)
        {
            try
            {
                // Return cached version only when task is not active — active tasks may have new messages
                var cacheKey = TaskCacheKey(sessionId, taskId);
                // Any status other than exactly "active", including null, may be served from the
                // cache.
                if (taskStatus != "active")
                {
                    var cached = await CrossPlatformStorage
                        .RetrieveDataAsync<List<ChatMessage>>(cacheKey).ConfigureAwait(false);
                    if (cached != null)
                    {
                        Logger.Debug($"ConversationHistoryService: task {taskId} loaded from cache");
                        return cached;
                    }
                }

                var url = $"{baseUrl}/conversations/{sessionId}/tasks/{taskId}";
                Logger.Debug("Fetching task detail");

                var task = await GetJsonAsync<ConversationTaskDetail>(url, "ConversationHistoryService.FetchTaskDetailAsync").ConfigureAwait(false);
                // A failed fetch returns an empty list and is not cached, so the next call tries
                // the network again.
                if (task == null)
                    return new List<ChatMessage>();

                var messages = MapTurnsToMessages(task);
                // This overwrites the cache, so an active task's latest fetch is what later loads
                // will return.
                await CrossPlatformStorage.StoreDataAsync(cacheKey, messages).ConfigureAwait(false);
                return messages;
            }
            catch (Exception ex)
            {
                Logger.Warning($"ConversationHistoryService.FetchTaskDetailAsync: {ex.Message}");
                // Any failure, including a cache read error, returns an empty list and never null.
                return new List<ChatMessage>();
            }
        }

        // ------------------------------------------------------------------ //
        // Mapping helpers
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Converts raw backend TaskSummary records into ConversationTask stub objects
        /// with Messages=null (lazy — loaded on click).
        /// </summary>
        public static List<ConversationTask> MapSummariesToTasks(TitlesResponse response)
        {
            var result = new List<ConversationTask>();
            if (response?.Tasks == null) return result;

            foreach (var summary in response.Tasks)
            {
                // A missing ID gets a random GUID, so that task's cache key changes on every
                // mapping and its cache entry can never be hit again.
                var task = new ConversationTask(
                    summary.Id ?? Guid.NewGuid().ToString(),
                    summary.Title,
                    summary.CreatedAt ?? DateTime.UtcNow)
                {
                    Messages = null  // lazy-load
                };
                result.Add(task);
            }

            // Backend returns DESC (newest first); UI appends and renders bottom-up, so reverse
            // to display oldest at top → newest at bottom like a normal chat
            result.Reverse();

            return result;
        }

        /// <summary>
        /// Converts a backend ConversationTaskDetail into a linear list of ChatMessages.
        /// User messages and agent responses are rebuilt from the turns array.
        /// </summary>
        public static List<ChatMessage> MapTurnsToMessages(ConversationTaskDetail task)
        {
            var messages = new List<ChatMessage>();
            if (task?.Turns == null) return messages;

            // Add user prompt as the root message — stored on the task record, not each turn
            if (!string.IsNullOrEmpty(task.Prompt))
            {
                // Every rebuilt message gets the time of loading, not the original time, so the
                // order in the list is the only timeline.
                messages.Add(new ChatMessage
                {
                    Role = MessageRole.User,
                    Content = task.Prompt,
                    Timestamp = DateTime.UtcNow
                });
            }

            foreach (var turn in task.Turns)
            {
                // Add user prompt per turn (for follow-ups within a task)
                if (!string.IsNullOrEmpty(turn.Prompt))
                {
                    messages.Add(new ChatMessage
                    {
                        Role = MessageRole.User,
                        Content = turn.Prompt,
                        Timestamp = DateTime.UtcNow
                    });
                }

                // This is reset for each turn, so a render image only attaches to the response in
                // the same turn.
                string? pendingRenderImageData = null;

                // Add completed tool messages from StepRecords (all turns, including the last)
                if (turn.Steps != null)
                {
                    foreach (var step in turn.Steps)
                    {
                        // Actions (tool calls with cached result/image for persistence)
                        if (step.Actions != null)
                        {
                            foreach (var action in step.Actions)
                            {
                                JObject? resultJson = null;
                                // A result that is not JSON is passed on as null rather than
                                // stopping the mapping.
                                if (!string.IsNullOrEmpty(action.Result))
                                {
                                    try { resultJson = JObject.Parse(action.Result); }
                                    catch { resultJson = null; }
                                }

                                var label = ToolLabelHelper.GetToolCompleteLabel(action.ToolName, action.Parameters, resultJson);
                                // A null label means the tool should not be shown, so no image or
                                // badge is kept for it either.
                                if (label == null) continue;

                                var toolMsg = new ChatMessage
                                {
                                    Role = MessageRole.AgentTask,
                                    Content = label,
                                    Timestamp = DateTime.UtcNow
                                };

                                // Restore viewport screenshot from cached ImageData
                                if (ToolLabelHelper.IsViewportCaptureTool(action.ToolName)
                                    && !string.IsNullOrEmpty(action.ImageData))
                                {
                                    // Only viewport capture tools get a screenshot restored, even
                                    // when other actions carry image data.
                                    toolMsg.ScreenshotUrl = action.ImageData;
                                }

                                // Restore script execution badge for execute_rhino_script
                                if (action.ToolName == "execute_rhino_script")
                                {
                                    toolMsg.ScriptCode = action.Parameters?["code"]?.ToString();
                                }

                                // Track rendered image so it can be inlined in the response bubble
                                if (action.ToolName == "ai_render_rhino_scene"
                                    && !string.IsNullOrEmpty(action.ImageData))
                                {
                                    // If a turn has several renders, the last one with image data
                                    // is the one inlined.
                                    pendingRenderImageData = action.ImageData;
                                }

                                messages.Add(toolMsg);
                            }
                        }

                        // Step content is added as its own task message
                        if (!string.IsNullOrEmpty(step.Content))
                        {
                            messages.Add(new ChatMessage
                            {
                                Role = MessageRole.AgentTask,
                                Content = step.Content,
                                Timestamp = DateTime.UtcNow
                            });
                        }

                        // Synthesize a label from the step's tool field
                        if (!string.IsNullOrEmpty(step.Tool))
                        {
                            var label = ToolLabelHelper.GetToolCompleteLabel(step.Tool, null, null);
                            if (label != null)
                            {
                                messages.Add(new ChatMessage
                                {
                                    Role = MessageRole.AgentTask,
                                    Content = label,
                                    Timestamp = DateTime.UtcNow
                                });
                            }
                        }
                    }
                }

                // Add agent response
                if (!string.IsNullOrEmpty(turn.Response))
                {
                    // Detect a daily-token-limit reply and restore the inline banner
                    if (IsDailyTokenLimitResponse(turn.Response))
                    {
                        messages.Add(new ChatMessage
                        {
                            Role = MessageRole.AgentTask,
                            Content = "You've reached the usage limit.",
                            InterruptionType = InterruptionType.DailyTokenLimitReached,
                            Timestamp = DateTime.UtcNow
                        });
                        // This skips the normal response bubble for this turn, so any pending
                        // render image is dropped.
                        continue;
                    }

                    var responseMsg = new ChatMessage
                    {
                        Role = MessageRole.AgentDirect,
                        Content = turn.Response,
                        Timestamp = DateTime.UtcNow
                    };

                    if (!string.IsNullOrEmpty(pendingRenderImageData))
                    {
                        responseMsg.InlineImageUrl = pendingRenderImageData;
                    }

                    messages.Add(responseMsg);
                }
            }

            return messages;
        }

        /// <summary>
        /// Case is ignored; any response with one of these phrases is shown as the limit banner,
        /// including ordinary replies that mention them.
        /// </summary>
        private static bool IsDailyTokenLimitResponse(string response)
        {
            if (string.IsNullOrEmpty(response)) return false;
            var lower = response.ToLowerInvariant();
            return lower.Contains("daily token")
                || lower.Contains("token budget")
                || lower.Contains("usage limit")
                || lower.Contains("try again tomorrow");
        }

        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
    }
}
