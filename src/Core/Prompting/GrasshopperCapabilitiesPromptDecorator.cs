using System;
using CyreTra.Core.GrasshopperCapabilities;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Prompting;

/// <summary>
/// Kicks off a background capability warm-up whenever a user message flows through the prompt
/// pipeline while Grasshopper mode is on or the GH editor window is open. The message itself is
/// unchanged. See <see cref="GrasshopperCapabilityWarmer"/>.
/// </summary>
public class GrasshopperCapabilitiesPromptDecorator : IPromptDecorator
{
    private readonly GrasshopperCapabilityWarmer warmer;

    /// <summary>
    /// The default refresh blocks on RefreshAsync, and only its CompactSummary is kept. The warmer
    /// decides when this runs.
    /// </summary>
    public GrasshopperCapabilitiesPromptDecorator()
        : this(() => new GrasshopperCapabilityRefreshService().RefreshAsync().GetAwaiter().GetResult().CompactSummary)
    {
    }

    public GrasshopperCapabilitiesPromptDecorator(
        Func<GrasshopperCapabilityCompactSummary> refreshSummary,
        Func<DateTime>? utcNow = null,
        GrasshopperCapabilityCompactSummaryCache? summaryCache = null,
        Func<bool>? isGrasshopperEditorOpen = null,
        Action<Action>? runInBackground = null)
    {
        if (refreshSummary is null) throw new ArgumentNullException(nameof(refreshSummary));
        warmer = new GrasshopperCapabilityWarmer(
            refreshSummary, utcNow, summaryCache, isGrasshopperEditorOpen, null, runInBackground);
    }

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        if (ctx.IsToolResultInjection)
        {
            return prompt;
        }

        // A warm-up starts only for a non-empty, non-relay prompt while Grasshopper mode is on or
        // the editor window is open.
        if (!string.IsNullOrEmpty(prompt) &&
            (ctx.IsGrasshopperMode || ctx.IsGrasshopperWindowOpen))
        {
            warmer.WarmInBackground("prompt-path");
        }

        // The prompt is always returned unchanged. This decorator only has side effects.
        return prompt;
    }
}
