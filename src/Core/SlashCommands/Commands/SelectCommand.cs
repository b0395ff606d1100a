/*
 * Captures the current Rhino selection into a SelectionContext returned as the result's Data,
 * recording each selected id and a per-type tally; an empty selection still succeeds, with an
 * empty context and a selection-mode message.
 */
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using CyreTra.Core.Logging;

namespace CyreTra.Core.SlashCommands.Commands
{
    public class SelectCommand : ISlashCommand
    {
        public string Name => "select";
        public string Description => "filter the agent to selected objects";
        public bool RequiresDocument => true;

        public string? FullInputText { get; set; }

        public Task<SlashCommandResult> ExecuteAsync()
        {
            var doc = RhinoDoc.ActiveDoc;
            // Returns a failed result instead of throwing when no document is active.
            if (doc == null)
            {
                return Task.FromResult(SlashCommandResult.Failed("No active document"));
            }

            var context = SelectionContext.Create();

            // Get selected objects in the Rhino document
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false);

            // Both a null and an empty selection take this path, so Data is a context with zero
            // ids whose ToSummary would read "No objects selected".
            if (selectedObjects == null || !selectedObjects.Any())
            {
                Logger.Info("No objects currently selected. Entering selection mode...");
                
                return Task.FromResult(SlashCommandResult.Succeeded(
                    "Selection mode activated. Select objects and click the selection button.", 
                    context));
            }

            // Populate context from selection
            foreach (var obj in selectedObjects)
            {
                context.ObjectIds.Add(obj.Id);
                
                // Counts are keyed by the object-type enum name; e.g. three curves and one brep
                // give Curve -> 3, Brep -> 1 and a "Selected 4 objects" summary.
                var typeName = obj.ObjectType.ToString();
                if (context.TypeCounts.ContainsKey(typeName))
                {
                    context.TypeCounts[typeName]++;
                }
                else
                {
                    context.TypeCounts[typeName] = 1;
                }
            }

            var summary = context.ToSummary();
            Logger.Info($"Selection captured: {summary}");

            return Task.FromResult(SlashCommandResult.Succeeded(
                $"{summary}. Selection mode activated.", 
                context));
        }
    }
}
