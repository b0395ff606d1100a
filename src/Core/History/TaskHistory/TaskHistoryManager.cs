using System;
using System.Collections.Generic;
using System.Linq;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using CyreTra.Core.Common.Storage;
using Task = CyreTra.Core.TaskManagement.Task;

namespace CyreTra.Core.History.TaskHistory
{
    /// <summary>
    /// Manages task lifecycle (add, delete, get recent, set current).
    /// - FIFO deletion at 20-task limit on add.
    /// - Auto-delete empty previous current task on navigation switch.
    /// - Title updates stored on Task.Title.
    /// </summary>
    public class TaskHistoryManager : ITaskHistoryManager
    {
        private const int MaxTaskCount = 20;
        private readonly ITaskStorage _storage;
        /// <summary>
        /// Guards _history and its task list; events and saves run outside it so handlers can call
        /// back in without deadlocking.
        /// </summary>
        private readonly object _lock = new();
        private TaskManagement.TaskHistory _history;

        public TaskManagement.TaskHistory History
        {
            get { lock (_lock) { return _history; } }
        }

        public Task CurrentTask
        {
            get
            {
                lock (_lock)
                {
                    // CurrentTaskId can name a task that was removed; the lookup then gives null.
                    if (_history.CurrentTaskId == null) return null;
                    return _history.Tasks.FirstOrDefault(t => t.Id == _history.CurrentTaskId);
                }
            }
        }

        public event EventHandler<TaskEventArgs> TaskAdded;
        public event EventHandler<TaskEventArgs> TaskDeleted;
        public event EventHandler<CurrentTaskChangedEventArgs> CurrentTaskChanged;
        public event EventHandler HistorySaved;
        public event EventHandler HistoryLoaded;

        public TaskHistoryManager(ITaskStorage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _history = new TaskManagement.TaskHistory();
        }

        #region Task Lifecycle

        /// <summary>
        /// Add a new task. Triggers FIFO deletion if at capacity.
        /// </summary>
        public async System.Threading.Tasks.Task AddTaskAsync(Task task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));

            lock (_lock)
            {
                _history.Tasks.Add(task);
                Logger.Info($"Task added: {task.Title} ({task.Id})");

                // A loop rather than one removal, so loaded histories already over the limit are
                // trimmed down to 20 too.
                while (_history.Tasks.Count > MaxTaskCount)
                {
                    // Sorted by CreatedAt, not list position, so an id swapped in place keeps its
                    // age; the new task itself is removed if it is the oldest.
                    var oldestTask = _history.Tasks.OrderBy(t => t.CreatedAt).First();
                    _history.Tasks.Remove(oldestTask);
                    Logger.Info($"FIFO deletion: Removed oldest task {oldestTask.Title} ({oldestTask.Id})");

                    if (_history.CurrentTaskId == oldestTask.Id)
                        _history.CurrentTaskId = null;

                    // Deletion events for trimmed tasks fire on the thread pool, so handlers may
                    // run before or after TaskAdded.
                    System.Threading.Tasks.Task.Run(() => TaskDeleted?.Invoke(this, new TaskEventArgs(oldestTask)));
                }
            }

            // Raised after the lock is released so handlers can read the manager without blocking.
            TaskAdded?.Invoke(this, new TaskEventArgs(task));
            await SaveAsync();
        }

        /// <summary>
        /// Get a task by ID
        /// </summary>
        public Task GetTask(string taskId)
        {
            lock (_lock)
            {
                return _history.Tasks.FirstOrDefault(t => t.Id == taskId);
            }
        }

        /// <summary>
        /// Delete a task by ID
        /// </summary>
        public async System.Threading.Tasks.Task DeleteTaskAsync(string taskId)
        {
            Task deletedTask = null;

            lock (_lock)
            {
                deletedTask = _history.Tasks.FirstOrDefault(t => t.Id == taskId);
                if (deletedTask == null)
                {
                    Logger.Warning($"Cannot delete task {taskId}: not found");
                    return;
                }

                _history.Tasks.Remove(deletedTask);
                Logger.Info($"Task deleted: {deletedTask.Title} ({deletedTask.Id})");

                // Clears the current pointer instead of picking another task; callers choose the
                // next current task.
                if (_history.CurrentTaskId == taskId)
                    _history.CurrentTaskId = null;
            }

            TaskDeleted?.Invoke(this, new TaskEventArgs(deletedTask));
            await SaveAsync();
        }

        /// <summary>
        /// Get the most recent N tasks, sorted by CreatedAt descending
        /// </summary>
        public List<Task> GetRecentTasks(int count = MaxTaskCount)
        {
            lock (_lock)
            {
                return _history.Tasks
                    .OrderByDescending(t => t.CreatedAt)
                    .Take(count)
                    .ToList();
            }
        }

        #endregion

        #region Current Task Management

        /// <summary>
        /// Set the current task. Auto-deletes the previous current task if empty.
        /// </summary>
        public async System.Threading.Tasks.Task SetCurrentTaskAsync(string taskId)
        {
            Task previousTask = null;
            Task newTask = null;
            bool previousTaskDeleted = false;

            lock (_lock)
            {
                if (_history.CurrentTaskId != null)
                {
                    previousTask = _history.Tasks.FirstOrDefault(t => t.Id == _history.CurrentTaskId);
                }

                newTask = _history.Tasks.FirstOrDefault(t => t.Id == taskId);
                if (newTask == null)
                {
                    Logger.Warning($"Cannot set current task {taskId}: not found");
                    // An unknown id leaves the current task and the previous task unchanged, with
                    // no event and no save.
                    return;
                }

                // Auto-delete empty previous current task on switch
                if (previousTask != null && previousTask.IsEmpty && previousTask.Id != taskId)
                {
                    _history.Tasks.Remove(previousTask);
                    previousTaskDeleted = true;
                    Logger.Info($"Auto-deleted empty task: {previousTask.Title} ({previousTask.Id})");

                    // Deletion is raised asynchronously, while CurrentTaskChanged below fires on
                    // the calling thread.
                    System.Threading.Tasks.Task.Run(() =>
                        TaskDeleted?.Invoke(this, new TaskEventArgs(previousTask)));
                }

                _history.CurrentTaskId = taskId;
                Logger.Info($"Current task changed to: {newTask.Title} ({newTask.Id})");
            }

            CurrentTaskChanged?.Invoke(this, new CurrentTaskChangedEventArgs(previousTask, newTask, previousTaskDeleted));
            await SaveAsync();
        }

        /// <summary>
        /// Create and persist a brand-new task, then set it as current.
        /// Returns the new task.
        /// </summary>
        public async System.Threading.Tasks.Task<Task> CreateNewTaskAsync()
        {
            // One UTC instant for every timestamp, so CreatedAt and LastModified match on
            // creation.
            var now = DateTime.UtcNow;
            var newTask = new Task
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = now,
                CreatedAt = now,
                LastModified = now,
                Title = TaskManagement.Task.GenerateTitle(null, null, now),
                InputText = string.Empty,
                Messages = new List<ChatMessage>(),
                Attachments = new List<AttachmentReference>()
            };

            // Added before it is made current, because SetCurrentTaskAsync returns early for an id
            // not in the list.
            await AddTaskAsync(newTask);
            // The previous task is only judged empty at this switch, so a blank current task is
            // dropped once a new task is made current.
            await SetCurrentTaskAsync(newTask.Id);

            Logger.Info($"Created new task: {newTask.Title} ({newTask.Id})");
            return newTask;
        }

        /// <summary>
        /// Update an existing task's title.
        /// No-op if the task no longer exists.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateTaskTitleAsync(string taskId, string newTitle)
        {
            lock (_lock)
            {
                var task = _history.Tasks.FirstOrDefault(t => t.Id == taskId);
                if (task == null)
                {
                    Logger.Warning($"UpdateTaskTitleAsync: task {taskId} not found");
                    return;
                }
                task.Title = newTitle;
                task.LastModified = DateTime.UtcNow;
            }

            // The save is written to storage only after the lock is released.
            Logger.Info($"Task title updated: {taskId} → \"{newTitle}\"");
            await SaveAsync();
        }

        /// <summary>
        /// Replace a provisional task's ID with the real backend task ID in place.
        /// The task's position in the Tasks list, CreatedAt, and title
        /// are all preserved; only the Id changes. No-op if provisionalId is not
        /// found or if either ID is empty.
        /// </summary>
        public async System.Threading.Tasks.Task ReplaceTaskIdAsync(string provisionalId, string backendId)
        {
            if (string.IsNullOrEmpty(provisionalId) || string.IsNullOrEmpty(backendId)) return;
            if (provisionalId == backendId) return; // nothing to do

            lock (_lock)
            {
                var task = _history.Tasks.FirstOrDefault(t => t.Id == provisionalId);
                if (task == null) return;

                // Only the Id changes in place, so list order and the CreatedAt used for trimming
                // stay the same.
                task.Id = backendId;
                if (_history.CurrentTaskId == provisionalId)
                    _history.CurrentTaskId = backendId;
            }

            Logger.Debug($"Task ID swapped: {provisionalId} → {backendId}");
            await SaveAsync();
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Save the current history to storage
        /// </summary>
        public async System.Threading.Tasks.Task SaveAsync()
        {
            TaskManagement.TaskHistory snapshot;
            lock (_lock)
            {
                // Copies the task list under the lock, so changes made during the write do not
                // reach this save.
                snapshot = new TaskManagement.TaskHistory { CurrentTaskId = _history.CurrentTaskId, Tasks = new List<Task>(_history.Tasks) };
            }

            try
            {
                await _storage.SaveAsync(snapshot);
                HistorySaved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to save task history: {ex.Message}");
                // Rethrown after logging, so callers that await the save see the failure.
                throw;
            }
        }

        /// <summary>
        /// Load the history from storage
        /// </summary>
        public async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var loadedHistory = await _storage.LoadAsync();
                lock (_lock)
                {
                    // A null load becomes an empty history rather than keeping the previous one.
                    _history = loadedHistory ?? new TaskManagement.TaskHistory();
                }

                Logger.Info($"Task history loaded: {_history.Tasks.Count} tasks");
                HistoryLoaded?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to load task history: {ex.Message}");
                throw;
            }
        }

        #endregion
    }
}
