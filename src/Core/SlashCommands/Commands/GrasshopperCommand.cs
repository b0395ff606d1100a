/*
 * Defines the /grasshopper slash command, usable without an open document; executing it only
 * returns an already-completed success result carrying no data.
 */
using System.Threading.Tasks;

namespace CyreTra.Core.SlashCommands.Commands
{
    public class GrasshopperCommand : ISlashCommand
    {
        public string Name => "grasshopper";
        public string Description => "work with Grasshopper and installed plug-ins";
        public bool RequiresDocument => false;

        public string? FullInputText { get; set; }

        public Task<SlashCommandResult> ExecuteAsync()
        {
            return Task.FromResult(SlashCommandResult.Succeeded("Grasshopper mode activated"));
        }
    }
}
