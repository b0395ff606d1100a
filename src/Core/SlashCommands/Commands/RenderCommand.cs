/*
 * Defines the /render slash command, which requires an open document; ExecuteAsync only returns a
 * completed success result with a message and no data.
 */
using System.Threading.Tasks;

namespace CyreTra.Core.SlashCommands.Commands
{
    public class RenderCommand : ISlashCommand
    {
        public string Name => "render";
        public string Description => "render straight from your viewport";
        public bool RequiresDocument => true;

        public string? FullInputText { get; set; }

        public Task<SlashCommandResult> ExecuteAsync()
        {
            return Task.FromResult(SlashCommandResult.Succeeded("Render mode activated"));
        }
    }
}
