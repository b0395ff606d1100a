namespace CyreTra.Core.Prompting
{
    /// <summary>
    /// Enriches a prompt with plugin-known context.
    /// </summary>
    public interface IPromptDecorator
    {
        /// <summary>
        /// ctx is nullable, so an implementation must also handle a call with no context.
        /// </summary>
        string Decorate(string prompt, PromptDecorationContext? ctx);
    }
}
