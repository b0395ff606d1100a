using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Interface for storing and retrieving command history
    /// </summary>
    public interface ICommandHistoryStore
    {
        /// <summary>
        /// Gets the current session ID
        /// </summary>
        string CurrentSessionId { get; }
        
        /// <summary>
        /// Start a new session, clearing the current one in memory
        /// </summary>
        void StartNewSession();
        
        /// <summary>
        /// Adds a command to the history
        /// </summary>
        /// <param name="command">The command text to add</param>
        /// <param name="sessionId">Session ID</param>
        /// <returns>True if the command was added, false if it was a duplicate</returns>
        bool AddCommand(string command, string sessionId);
        
        /// <summary>
        /// Gets all commands for the specified session
        /// </summary>
        /// <param name="sessionId">Session ID</param>
        /// <returns>List of commands, newest first</returns>
        IReadOnlyList<string> GetAllCommands(string sessionId);
        
        /// <summary>
        /// Gets the total number of commands in memory
        /// </summary>
        int TotalCommandCount { get; }
        
        /// <summary>
        /// Loads command history from persistent storage
        /// </summary>
        Task LoadAsync();
        
        /// <summary>
        /// Saves command history to persistent storage
        /// </summary>
        Task SaveAsync();
        
        /// <summary>
        /// Clears all history and persistent storage
        /// </summary>
        Task ClearAllAsync();
    }
}
