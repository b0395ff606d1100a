using System.Threading.Tasks;

namespace CyreTra.Core.Common.Storage
{
    /// <summary>
    /// Exists is the only synchronous member. Every other member returns a task that must be
    /// awaited.
    /// </summary>
    public interface ITaskStorage
    {
        /// <summary>
        /// Saves the task history asynchronously
        /// </summary>
        Task SaveAsync(TaskManagement.TaskHistory taskHistory);

        /// <summary>
        /// Loads the task history asynchronously
        /// </summary>
        Task<TaskManagement.TaskHistory> LoadAsync();

        /// <summary>
        /// Checks if history exists
        /// </summary>
        bool Exists();

        /// <summary>
        /// Deletes the history file
        /// </summary>
        Task DeleteAsync();

        /// <summary>
        /// Creates a backup of the current history
        /// </summary>
        Task<string> CreateBackupAsync(string backupSuffix = null);
    }
}
