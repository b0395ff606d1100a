namespace CyreTra.UI.Views
{
    /// <summary>
    /// Represents the window display mode for the chat panel.
    /// </summary>
    public enum ChatWindowMode
    {
        /// <summary>Window is collapsed (shows only input field)</summary>
        Collapsed,
        
        /// <summary>Window is expanded (shows conversation history)</summary>
        Expanded
    }
}
