namespace CyreTra.Core.Prompting
{
    /// <summary>
    /// Enriches a prompt with plugin-known context.
    /// </summary>
    public interface IPromptDecorator
    {
        /// <summary>
        /// The pipeline always passes a context.
        /// </summary>
        string Decorate(string prompt, PromptDecorationContext ctx);
    }
}
