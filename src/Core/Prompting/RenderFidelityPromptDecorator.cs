namespace CyreTra.Core.Prompting;

/// <summary>
/// Tags the outgoing message with the agent function behind the client's "/" preset chord
/// (<c>function=render</c> for now), plus the Rhino viewport context for render turns —
/// viewport name, display mode. Skipped when render mode is off.
/// </summary>
public class RenderFidelityPromptDecorator : IPromptDecorator
{
    /// <summary>
    /// These are the same tag and source as the drawing decorator. With both modes on, the message
    /// carries two slash_function tags.
    /// </summary>
    public const string TagName = "melratia:system";
    public const string SourceKey = "slash_function";
    public const string Function = "render";
    public const string FidelityInstruction = "always keep rendering true to model unless user asks otherwise";

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        if (ctx.IsToolResultInjection)
        {
            return prompt;
        }

        if (!ctx.IsRenderMode)
        {
            return prompt;
        }
        if (string.IsNullOrEmpty(prompt))
        {
            return prompt;
        }

        // For example, viewport "Perspective" and mode "Rendered" give "function=render;
        // viewport=Perspective; mode=Rendered; " followed by the fidelity instruction. Empty
        // fields are left out.
        var sb = new System.Text.StringBuilder();
        sb.Append($"function={Function}");
        if (!string.IsNullOrEmpty(ctx.ActiveViewportName))
        {
            sb.Append("; viewport=" + ctx.ActiveViewportName);
        }
        if (!string.IsNullOrEmpty(ctx.ActiveDisplayMode))
        {
            sb.Append("; mode=" + ctx.ActiveDisplayMode);
        }
        sb.Append("; " + FidelityInstruction);

        return $"<{TagName} source=\"{SourceKey}\">{sb}</{TagName}>\n\n{prompt}";
    }
}
