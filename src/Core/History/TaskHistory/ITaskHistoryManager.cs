/*
 * Contract for a task history holding one current task. Changes that may involve persistence are
 * async, while lookups and the recent-task list are synchronous. Events report adds, deletes,
 * current-task changes, saves and loads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyreTra.Core.History.TaskHistory
{
    /// <summary>
    /// Interface for managing task history
    /// </summary>
    public interface ITaskHistoryManager
    {
        TaskManagement.TaskHistory History { get; }
        TaskManagement.Task CurrentTask { get; }

        Task AddTaskAsync(Core.TaskManagement.Task task);
        TaskManagement.Task GetTask(string taskId);
        Task DeleteTaskAsync(string taskId);
        /// <summary>
        /// When no count is given, at most 20 tasks are requested.
        /// </summary>
        List<TaskManagement.Task> GetRecentTasks(int count = 20);
        Task SetCurrentTaskAsync(string taskId);
        Task<TaskManagement.Task> CreateNewTaskAsync();
        Task UpdateTaskTitleAsync(string taskId, string newTitle);
        /// <summary>
        /// Swaps a provisional task id for the id the backend assigns.
        /// </summary>
        Task ReplaceTaskIdAsync(string provisionalId, string backendId);
        Task SaveAsync();
        Task LoadAsync();

        event EventHandler<TaskEventArgs> TaskAdded;
        event EventHandler<TaskEventArgs> TaskDeleted;
        event EventHandler<CurrentTaskChangedEventArgs> CurrentTaskChanged;
        event EventHandler HistorySaved;
        event EventHandler HistoryLoaded;
    }
}
