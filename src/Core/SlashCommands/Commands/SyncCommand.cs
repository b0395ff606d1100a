/*
 * Defines the /sync slash command, which requires an open document; ExecuteAsync does no syncing
 * itself and returns a completed success result with no data.
 */
using System.Threading.Tasks;

namespace CyreTra.Core.SlashCommands.Commands
{
    public class SyncCommand : ISlashCommand
    {
        public string Name => "sync";
        public string Description => "update project context with Melratia";
        public bool RequiresDocument => true;

        public string? FullInputText { get; set; }

        public Task<SlashCommandResult> ExecuteAsync()
        {
            return Task.FromResult(SlashCommandResult.Succeeded("Sync initiated"));
        }
    }
}
