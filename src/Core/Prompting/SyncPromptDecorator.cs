using Rhino;
using CyreTra.Core.Common;

namespace CyreTra.Core.Prompting
{
    /// <summary>
    /// Decorator that wraps user prompts with <c>&lt;melratia:system source="slash_function"&gt;function=sync&lt;/melratia:system&gt;</c>.
    /// </summary>
    public class SyncPromptDecorator : IPromptDecorator
    {
        /// <summary>XML tag name emitted around the function manifest.</summary>
        public const string TagName = "melratia:system";

        /// <summary>Source attribute written into the open tag.</summary>
        public const string SourceKey = "slash_function";

        /// <summary>Slash-function name -- written as the body of the manifest element.</summary>
        public const string Function = "sync";

        /// <summary>
        /// Prepends the sync marker, then a blank line, then the body. Skipped on
        /// tool-result injection, outside sync mode, or for null/empty bodies.
        /// </summary>
        public string Decorate(string prompt, PromptDecorationContext ctx)
        {
            // Tool results are passed through untouched so the sync marker is only ever attached
            // to user-authored prompts.
            if (ctx.IsToolResultInjection)
            {
                return prompt;
            }

            if (!ctx.IsSyncMode)
            {
                return prompt;
            }

            if (string.IsNullOrEmpty(prompt))
            {
                return prompt;
            }

            // The blank line separates the marker from the body so the body is left exactly as it
            // was written.
            return $"<{TagName} source=\"{SourceKey}\">function={Function}</{TagName}>\n\n{prompt}";
        }
    }
}
