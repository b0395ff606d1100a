/*
 * Restores a chat session's history in two stages: the titles and the newest task's messages are
 * fetched off the UI thread, and the results are applied in a single UI-thread callback. The
 * caller passes a load epoch, which is compared with _historyLoadEpoch so that a superseded load
 * changes nothing. Callbacks report whether nothing was found, an interrupted new task was
 * resumed, or history was restored. Older tasks become cards, and their messages are fetched later
 * on demand through the MessagesLoader installed here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using CyreTra.Core.Client;
using CyreTra.Core.History;
using CyreTra.Core.Logging;
using static CyreTra.Core.MelratiaDependencyInjection;
using CyreTra.UI.Views.Base;
using ChatMessage = CyreTra.Core.TaskManagement.ChatMessage;

namespace CyreTra.UI.Views
{
    public partial class AgentChatView : BaseFloatingDialog
    {
        /// <summary>
        /// Fetches the conversation titles for the session, loads the most recent task's
        /// messages and restores them on the UI thread. Older tasks become task cards.
        /// The result is discarded when the dialog was disposed, a newer history load
        /// started, or cards are already present.
        /// </summary>
        private async Task FetchAndRestoreRecentHistoryAsync(
            string baseUrl,
            string sessionId,
            int loadEpoch,
            Action onNoHistory,
            Action onResumedAfterInterruption,
            Action onRestored)
        {
            TitlesResponse titles = await ConversationHistoryService.FetchTitlesAsync(baseUrl, sessionId).ConfigureAwait(false);
            if (titles == null || titles.Tasks == null || titles.Tasks.Count == 0)
            {
                // Only a null response clears _historyLoadStarted; an empty task list leaves it
                // set but still reports no history.
                if (titles == null)
                    _historyLoadStarted = false;
                RhinoApp.InvokeOnUiThread(onNoHistory);
                return;
            }

            List<ConversationTask> tasks = ConversationHistoryService.MapSummariesToTasks(titles);
            // If mapping yields no tasks, the method returns without invoking any of the
            // callbacks.
            if (tasks.Count == 0)
                return;

            // The last mapped task is treated as the most recent; for example, with 4 tasks, index
            // 3 is restored into the conversation and indexes 0–2 become older cards.
            ConversationTask mostRecent = tasks[tasks.Count - 1];
            List<ConversationTask> olderTasks = tasks.GetRange(0, tasks.Count - 1);

            // The restored task is fetched with the "active" status, while the lazy card loader
            // below passes null.
            List<ChatMessage> recentMessages = await ConversationHistoryService
                .FetchTaskDetailAsync(baseUrl, sessionId, mostRecent.Id, "active")
                .ConfigureAwait(false);

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (IsDisposed)
                    return;
                if (loadEpoch != _historyLoadEpoch)
                    return;
                if (_taskListContainer == null || _taskListContainer.TaskCards.Count > 0)
                    return;

                // Before layout the container width can be 0, so the card width falls back to
                // DialogWidth - 18.
                int width = _taskListContainer.Width > 0 ? _taskListContainer.Width : DialogWidth - 18;
                // Card messages are fetched through this loader on demand and stripped of
                // decorations, the same way the restored conversation is.
                _taskListContainer.MessagesLoader = async taskId =>
                {
                    var messages = await ConversationHistoryService
                        .FetchTaskDetailAsync(baseUrl, sessionId, taskId, null)
                        .ConfigureAwait(false);
                    return StripDecorationsFromLoadedMessages(messages);
                };

                var currentTask = TaskHistoryManager.CurrentTask;
                // A current task whose Id lacks the "task_" prefix counts as resumed after
                // interruption; then every task, including the most recent, becomes a card and the
                // active conversation is emptied.
                bool resumedAfterInterruption = currentTask != null
                    && !currentTask.Id.StartsWith("task_", StringComparison.Ordinal);

                if (resumedAfterInterruption)
                {
                    _activeConversation.Clear();
                    _activeConversationTitle = string.Empty;
                    _taskListContainer.LoadTasks(tasks, width);
                    TryRevealAfterHistoryLoad();
                    Logger.Info($"History loaded: {tasks.Count} card(s) — resumed after interrupted new task");
                    Application.Instance.AsyncInvoke(onResumedAfterInterruption);
                    return;
                }

                // An existing active conversation is never overwritten, and in that case the older
                // cards are not loaded either.
                if (_activeConversation.Count > 0)
                    return;

                if (olderTasks.Count > 0)
                    _taskListContainer.LoadTasks(olderTasks, width);

                if (recentMessages != null && recentMessages.Count > 0)
                {
                    List<ChatMessage> restored = StripDecorationsFromLoadedMessages(recentMessages);
                    _activeConversation.AddRange(restored);
                    _activeConversationTitle = mostRecent.Title ?? string.Empty;
                    _conversationTitleLabel?.Invalidate();
                    // Restored messages switch the input to agent mode and redraw the conversation
                    // area so they show at once.
                    ApplyState(ChatInputMode.AgentMode);
                    RefreshConversationArea();
                }

                TryRevealAfterHistoryLoad();
                Logger.Info($"History loaded: {olderTasks.Count} card(s) + current task '{mostRecent.Title}' restored");
                // AsyncInvoke queues onRestored to run after this UI callback has finished, rather
                // than inside it.
                Application.Instance.AsyncInvoke(onRestored);
            }));
        }
    }
}
