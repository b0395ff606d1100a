namespace CyreTra.UI.Views
{
    /// <summary>
    /// Represents the current mode of the chat input panel.
    /// Each mode determines which UI components are visible/enabled.
    /// </summary>
    public enum ChatInputMode
    {
        /// <summary>Standard text input ready for user queries</summary>
        AgentMode,
        
        /// <summary>Selection mode activated - user should select objects in Rhino</summary>
        SelectionMode,
        
        /// <summary>Render mode activated - render settings panel opens</summary>
        RenderMode,

        /// <summary>Grasshopper mode activated - backend Rhino-Grasshopper tools are scoped in</summary>
        GrasshopperMode,
        
        /// <summary>Waiting for response from AI agent</summary>
        WaitingMode,
        
        /// <summary>Showing collapsed result with submit button</summary>
        CollapsedResultMode
    }
}
