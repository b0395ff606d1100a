using System.Threading.Tasks;

namespace CyreTra.Core.SlashCommands
{
    /// <summary>
    /// Interface for all slash commands
    /// All commands must implement this interface to be registered
    /// </summary>
    public interface ISlashCommand
    {
        /// <summary>
        /// Command name without the "/" prefix (e.g., "sync", "select")
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Human-readable description shown in autocomplete
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Whether the command requires an active Rhino document
        /// </summary>
        bool RequiresDocument { get; }

        /// <summary>
        /// Full input text as typed by the user (e.g., "/sync MyProject")
        /// Set before ExecuteAsync is called. Useful for commands that need
        /// to parse arguments from the input.
        /// </summary>
        string? FullInputText { get; set; }

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <returns>Result of the command execution</returns>
        Task<SlashCommandResult> ExecuteAsync();
    }
}
