namespace CyreTra.Core.Prompting;

/// <summary>
/// Tags the outgoing message with the originating "/" function.
/// Currently always emits <c>function=drawing2d</c> when the prompt is tracked as drawing mode.
/// </summary>
public class DrawingPromptDecorator : IPromptDecorator
{
    public const string TagName = "melratia:system";
    public const string SourceKey = "slash_function";
    public const string Function = "drawing2d";

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        if (ctx.IsToolResultInjection)
        {
            return prompt;
        }
        if (!ctx.IsDrawingMode)
        {
            return prompt;
        }
        // A null or empty prompt passes through without a tag.
        if (string.IsNullOrEmpty(prompt))
        {
            return prompt;
        }
        // For example, "hi" becomes a drawing2d tag, a blank line, then "hi". The tag always comes
        // before the user text.
        return $"<{TagName} source=\"{SourceKey}\">function={Function}</{TagName}>\n\n{prompt}";
    }
}
