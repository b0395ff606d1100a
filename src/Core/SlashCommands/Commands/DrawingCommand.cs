/*
 * Defines the /drawing slash command, which requires an open document and whose execution only
 * returns a completed success result without touching the model.
 */
using System.Threading.Tasks;
using Rhino;

namespace CyreTra.Core.SlashCommands.Commands
{
    /// <summary>
    /// /drawing - Create 2D drawings & sheets from a 3D Rhino model.
    /// </summary>
    public class DrawingCommand : ISlashCommand
    {
        public const int MinimumRhinoVersion = 8;

        /// <summary>
        /// True only when the running Rhino executable's major version is 8 or later; ExecuteAsync
        /// does not check it.
        /// </summary>
        public static bool IsSupportedHost => RhinoApp.ExeVersion >= MinimumRhinoVersion;

        public string Name => "drawing";
        public string Description => "create 2D drawings & sheets from a 3D model";
        public bool RequiresDocument => true;

        public string? FullInputText { get; set; }

        public Task<SlashCommandResult> ExecuteAsync()
        {
            return Task.FromResult(SlashCommandResult.Succeeded("Drawing workflow triggered"));
        }
    }
}
