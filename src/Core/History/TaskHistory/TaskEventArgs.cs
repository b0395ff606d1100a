using System;
using CyreTra.Core.TaskManagement;

namespace CyreTra.Core.History.TaskHistory
{
    /// <summary>
    /// Event args for task lifecycle events
    /// </summary>
    public class TaskEventArgs : EventArgs
    {
        /// <summary>
        /// Task is CyreTra.Core.TaskManagement.Task, not System.Threading.Tasks.Task.
        /// </summary>
        public Task Task { get; set; }

        public TaskEventArgs(Task task)
        {
            Task = task;
        }
    }

    /// <summary>
    /// Event args for current task change event
    /// </summary>
    public class CurrentTaskChangedEventArgs : EventArgs
    {
        public Task PreviousTask { get; set; }
        public Task NewTask { get; set; }
        /// <summary>
        /// True when switching away from an empty current task removed it, so PreviousTask is no
        /// longer in the history.
        /// </summary>
        public bool PreviousTaskDeleted { get; set; }

        public CurrentTaskChangedEventArgs(Task previousTask, Task newTask, bool previousTaskDeleted = false)
        {
            PreviousTask = previousTask;
            NewTask = newTask;
            PreviousTaskDeleted = previousTaskDeleted;
        }
    }
}
