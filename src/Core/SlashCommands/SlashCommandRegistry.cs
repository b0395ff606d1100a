using System;
using System.Linq;
using System.Collections.Generic;

namespace CyreTra.Core.SlashCommands
{
    /// <summary>
    /// Registry interface for slash commands
    /// </summary>
    public interface ISlashCommandRegistry
    {
        /// <summary>
        /// Registers a command in the registry
        /// </summary>
        void Register(ISlashCommand command);

        /// <summary>
        /// Gets a command by its exact name
        /// </summary>
        ISlashCommand GetCommand(string name);

        /// <summary>
        /// Gets all registered commands
        /// </summary>
        IEnumerable<ISlashCommand> GetAllCommands();

        /// <summary>
        /// Gets commands matching the given prefix (for autocomplete)
        /// </summary>
        IEnumerable<ISlashCommand> GetCommandsMatching(string prefix);

        /// <summary>
        /// Checks if a command with the given name exists
        /// </summary>
        bool HasCommand(string name);
    }

    /// <summary>
    /// Central registry for all slash commands in Melratia
    /// 
    /// Manages command registration, lookup, and provides data for autocomplete.
    /// Commands are stored with a case-insensitive comparer for case-insensitive lookup.
    /// 
    /// SUPPORTED COMMANDS:
    /// - /sync: Update project context
    /// - /select: Select specific elements
    /// - /render: Open render settings panel
    /// - /drawing: Create drawings and sheets
    /// - /grasshopper: Switch to Grasshopper mode
    /// </summary>
    public class SlashCommandRegistry : ISlashCommandRegistry
    {
        #region Private Fields

        /// <summary>
        /// The case-insensitive comparer lets "/Sync" and "/sync" resolve to the same command.
        /// </summary>
        private readonly Dictionary<string, ISlashCommand> _commands = new(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Public Methods

        public void Register(ISlashCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            if (string.IsNullOrWhiteSpace(command.Name))
                throw new ArgumentException("Command name cannot be null or empty", nameof(command));

            // A second command with the same name, in any case, replaces the first without an
            // error.
            _commands[command.Name] = command;
        }

        public ISlashCommand GetCommand(string name)
        {
            // Blank or whitespace names return null before the lookup, so the dictionary never
            // sees a null key.
            if (string.IsNullOrWhiteSpace(name))
                return null;

            _commands.TryGetValue(name, out var command);
            return command;
        }

        public IEnumerable<ISlashCommand> GetAllCommands()
        {
            // This returns the live value collection in dictionary order, unsorted, unlike the
            // prefix search.
            return _commands.Values;
        }

        public IEnumerable<ISlashCommand> GetCommandsMatching(string prefix)
        {
            // An empty prefix, as when only "/" has been typed, lists every command, but unsorted.
            if (string.IsNullOrEmpty(prefix))
                return GetAllCommands();

            // The prefix match ignores case, like lookups, and results are sorted by name for
            // autocomplete.
            return _commands.Values
                .Where(c => c.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Name);
        }

        public bool HasCommand(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Whitespace-only names were already rejected, so this key is never null.
            return _commands.ContainsKey(name);
        }

        #endregion
    }
}
