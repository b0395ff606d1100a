using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.History;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Container for displaying task list with cards.
    /// </summary>
    public class TaskListContainer : Panel
    {
        private const int CardSpacing = 9;
        /// <summary>
        /// This must equal TaskCard's collapsed header height, since new cards are created at this
        /// height.
        /// </summary>
        private const int TaskCardHeight = 39;

        private readonly PixelLayout _layout;
        private readonly List<TaskCard> _taskCards;
        private readonly Dictionary<string, ConversationTask> _taskData;
        private string _activeTaskId;
        private string _expandedTaskId; // Track which card is currently expanded (null if none)

        /// <summary>
        /// The loader is called from a thread-pool task. A null result is treated as an empty list.
        /// </summary>
        public Func<string, System.Threading.Tasks.Task<List<ChatMessage>>> MessagesLoader { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TaskListContainer()
        {
            _taskCards = new List<TaskCard>();
            _taskData = new Dictionary<string, ConversationTask>();
            _activeTaskId = null;

            _layout = new PixelLayout();
            Content = _layout;
        }

        /// <summary>
        /// Gets the collection of task cards in the container.
        /// </summary>
        public IReadOnlyList<TaskCard> TaskCards => _taskCards.AsReadOnly();

        /// <summary>
        /// Gets the ID of the currently active task.
        /// </summary>
        public string ActiveTaskId => _activeTaskId;

        /// <summary>
        /// Desired height to fit all task cards without internal scrolling.
        /// </summary>
        public int DesiredContentHeight
        {
            get
            {
                int total = 0;
                foreach (var card in _taskCards)
                {
                    if (!card.Visible) continue;
                    // Each visible card adds its height plus spacing, and the trailing gap is
                    // removed. Two collapsed cards give 39 + 9 + 39 + 9 - 9 = 87.
                    total += card.CalculateHeight() + CardSpacing;
                }
                // Remove trailing spacing after last card (if any)
                return total > 0 ? total - CardSpacing : 0;
            }
        }

        /// <summary>
        /// Event fired when a task card is clicked.
        /// </summary>
        public event EventHandler<string> TaskCardClicked;
        
        /// <summary>
        /// Event fired when the content height changes (e.g. card expanded).
        /// </summary>
        public event EventHandler ContentHeightChanged;

        /// <summary>
        /// Load and display a list of tasks.
        /// </summary>
        /// <param name="tasks">List of tasks to display.</param>
        /// <param name="containerWidth">Container width for card sizing.</param>
        public void LoadTasks(List<ConversationTask> tasks, int containerWidth)
        {
            // ClearTasks leaves _taskData in place. Entries are overwritten by id but never
            // removed here.
            ClearTasks();

            if (tasks == null || tasks.Count == 0)
            {
                // Show empty state message
                ShowEmptyStateMessage(containerWidth);
                return;
            }

            // Store task data for lookup
            foreach (var task in tasks)
            {
                // With duplicate ids, the last task's data wins, but every task still gets its own
                // card.
                _taskData[task.Id] = task;
            }

            // Create cards in the given order
            foreach (var task in tasks)
            {
                var card = new TaskCard(
                    task.Id,
                    task.Title,
                    containerWidth,
                    TaskCardHeight);

                card.Clicked += OnTaskCardClicked;
                card.ExpandedChanged += OnTaskCardExpandedChanged;
                card.HeightChanged += OnCardHeightChanged;
                _taskCards.Add(card);
            }

            // Layout all cards vertically with fixed spacing
            LayoutCards();
        }

        /// <summary>
        /// Add a new task card to the container.
        /// </summary>
        /// <param name="task">Task to add.</param>
        /// <param name="containerWidth">Container width.</param>
        public void AddTask(ConversationTask task, int containerWidth)
        {
            if (task == null)
                return;

            // If this is the first card, clear the "no conversations yet" message
            if (_taskCards.Count == 0)
            {
                // With no cards, the only layout child can be the empty-state label, so the layout
                // is cleared before the first card is added.
                ClearLayout();
            }

            _taskData[task.Id] = task;

            var card = new TaskCard(
                task.Id,
                task.Title,
                containerWidth,
                TaskCardHeight);

            card.Clicked += OnTaskCardClicked;
            card.ExpandedChanged += OnTaskCardExpandedChanged;
            card.HeightChanged += OnCardHeightChanged;
            _taskCards.Add(card);
            
            LayoutCards();
        }

        /// <summary>
        /// Set the active task and highlight its card.
        /// </summary>
        /// <param name="taskId">Task ID to make active.</param>
        public void SetActiveTask(string taskId)
        {
            // Deactivate all cards
            foreach (var card in _taskCards)
            {
                card.IsActive = false;
            }

            // Activate the target card
            var targetCard = _taskCards.FirstOrDefault(c => c.TaskId == taskId);
            if (targetCard != null)
            {
                targetCard.IsActive = true;
                _activeTaskId = taskId;
            }
        }

        /// <summary>
        /// Get task by ID.
        /// </summary>
        public ConversationTask GetTask(string taskId)
        {
            // Dictionary lookup throws on a null taskId.
            _taskData.TryGetValue(taskId, out var task);
            return task;
        }

        /// <summary>
        /// Update task title.
        /// </summary>
        public void UpdateTaskTitle(string taskId, string title)
        {
            var card = _taskCards.FirstOrDefault(c => c.TaskId == taskId);
            if (card != null)
            {
                card.Title = title;
            }

            // Also update in data store
            if (_taskData.TryGetValue(taskId, out var task))
            {
                task.Title = title;
            }
        }

        /// <summary>
        /// Replace a task ID in UI (for local-to-server id hydration).
        /// </summary>
        public void ReplaceTaskId(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId) || oldId == newId)
                return;

            var card = _taskCards.FirstOrDefault(c => c.TaskId == oldId);
            if (card != null)
            {
                card.TaskId = newId;
            }

            if (_taskData.TryGetValue(oldId, out var task))
            {
                // The id is replaced in the card, the data map, and the active and expanded ids,
                // so later lookups by the new id find all of them.
                _taskData.Remove(oldId);
                task.Id = newId;
                _taskData[newId] = task;
            }

            if (_activeTaskId == oldId)
            {
                _activeTaskId = newId;
            }

            if (_expandedTaskId == oldId)
            {
                _expandedTaskId = newId;
            }
        }

        /// <summary>
        /// Collapse all cards and relayout.
        /// </summary>
        public void CollapseAllCards()
        {
            foreach (var card in _taskCards)
            {
                 // Each collapse raises ExpandedChanged, which relayouts per expanded card before
                 // the final layout below.
                 card.IsExpanded = false;
            }
            _expandedTaskId = null;
            LayoutCards(); 
        }

        /// <summary>
        /// Clear all tasks from the container.
        /// </summary>
        public void ClearTasks()
        {
            foreach (var card in _taskCards)
            {
                card.Clicked -= OnTaskCardClicked;
                card.ExpandedChanged -= OnTaskCardExpandedChanged;
                card.HeightChanged -= OnCardHeightChanged;
            }

            _taskCards.Clear();
            ClearLayout();
            // _taskData and _expandedTaskId are not reset here.
            _activeTaskId = null;
        }

        /// <summary>
        /// Override OnSizeChanged to re-layout cards when container size changes (e.g., scrollbar appears/disappears).
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Only re-layout if we have cards
            if (_taskCards.Count > 0 && Width > 0)
            {
                LayoutCards();
            }
        }

        /// <summary>
        /// Clear the PixelLayout.
        /// </summary>
        private void ClearLayout()
        {
            // The children are copied first because removing them while enumerating the live
            // collection would change it mid-loop.
            var children = _layout.Children.ToList();
            foreach (var child in children)
            {
                _layout.Remove(child);
            }
        }

        /// <summary>
        /// Layout all cards vertically with fixed spacing.
        /// </summary>
        private void LayoutCards()
        {
            // Clear existing layout
            ClearLayout();

            // Layout cards vertically, no horizontal offset
            int currentY = 0;
            foreach (var card in _taskCards)
            {
                card.Visible = true;
                
                // Calculate dynamic height based on expanded state
                int cardHeight = card.CalculateHeight();

                // Resize card to match current width (or keep the card's own width)
                int cardWidth = Width > 0 ? Width : card.Width;
                card.Size = new Size(cardWidth, cardHeight);

                _layout.Add(card, 0, currentY);
                currentY += cardHeight + CardSpacing;
            }
            
            // Update the container size to reflect total height
            _layout.Size = new Size(-1, currentY);
            
            ContentHeightChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Show empty state message when no tasks exist.
        /// </summary>
        private void ShowEmptyStateMessage(int containerWidth)
        {
            // Use MelratiaFontDarkColor as base color at half opacity
            var baseColor = MelratiaTheme.MelratiaFontDarkColor;
            
            var emptyLabel = new Label
            {
                Text = "No conversations yet",
                Font = MelratiaTheme.GetFontBold(14),
                TextColor = Eto.Drawing.Color.FromArgb(baseColor.Rb, baseColor.Gb, baseColor.Bb, 128),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Size = new Size(containerWidth, 60)
            };

            _layout.Add(emptyLabel, 0, 0);
            _layout.Size = new Size(containerWidth, 60);
        }

        /// <summary>
        /// Handle task card clicked event.
        /// </summary>
        private void OnTaskCardClicked(object sender, string taskId)
        {
            TaskCardClicked?.Invoke(this, taskId);
        }

        /// <summary>
        /// Handle card height changed (e.g. content added/streaming).
        /// </summary>
        private void OnCardHeightChanged(object sender, EventArgs e)
        {
            LayoutCards();
        }

        /// <summary>
        /// Handle exclusive expansion logic.
        /// Only one card can be expanded at a time.
        /// </summary>
        private void OnTaskCardExpandedChanged(object sender, bool isExpanded)
        {
            if (!(sender is TaskCard card))
                return;

            if (isExpanded)
            {
                // Card is being expanded
                // First, check if this card already has messages loaded
                if (_taskData.TryGetValue(card.TaskId, out var task))
                {
                    // Null means never loaded, while an empty list means loaded with no messages.
                    // Only null triggers the loader.
                    if (task.Messages != null)
                    {
                         // We have messages (maybe empty list), load them
                         card.LoadMessages(task.Messages);
                    }
                    else if (MessagesLoader != null)
                    {
                        // Messages are NULL, so we haven't tried loading yet. Fetch them via the loader.
                        card.LoadMessages(new List<ChatMessage>()); // Temporary loading state
                        
                        // Capture variables for closure
                        var loadingCard = card;
                        var loadingTask = task;
                        
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            // This runs on a thread-pool thread, so every UI and task update below
                            // is marshalled to the UI thread.
                            var messages = await MessagesLoader(loadingCard.TaskId).ConfigureAwait(false);
                            var safeMessages = messages ?? new List<ChatMessage>();
                            
                            // Switch to UI thread to update
                            Rhino.RhinoApp.InvokeOnUiThread(() => 
                            {
                                loadingTask.Messages = safeMessages;
                                
                                // Temporarily unsubscribe to prevent HeightChanged from triggering LayoutCards
                                loadingCard.HeightChanged -= OnCardHeightChanged;
                                loadingCard.LoadMessages(safeMessages);
                                loadingCard.HeightChanged += OnCardHeightChanged;
                                
                                LayoutCards(); // Relayout once to adjust for the newly loaded messages
                            });
                        });
                    }
                    else
                    {
                        // No loader configured, default to empty
                        card.LoadMessages(new List<ChatMessage>());
                    }
                }

                // Collapse all other expanded cards
                foreach (var otherCard in _taskCards)
                {
                    // Setting another card's IsExpanded to false re-enters this handler, which
                    // clears _expandedTaskId and relayouts. For that reason the id is assigned
                    // after this loop.
                    if (otherCard.TaskId != card.TaskId && otherCard.IsExpanded)
                    {
                        otherCard.IsExpanded = false;
                    }
                }
                _expandedTaskId = card.TaskId;
            }
            else
            {
                // Card is being collapsed
                _expandedTaskId = null;
            }
            
            // Relayout to reflect height changes
            LayoutCards();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing detaches every card handler. The cards themselves are not disposed
                // here.
                ClearTasks();
            }

            base.Dispose(disposing);
        }
    }
}
