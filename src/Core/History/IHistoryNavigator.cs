namespace CyreTra.Core.History
{
    /// <summary>
    /// Interface for navigating command history with up/down arrows (like CMD)
    /// </summary>
    public interface IHistoryNavigator
    {
        /// <summary>
        /// Returns whether user can navigate to a previous (older) command
        /// </summary>
        bool CanNavigatePrevious { get; }
        
        /// <summary>
        /// Returns whether user can navigate to a next (newer) command or back to draft
        /// </summary>
        bool CanNavigateNext { get; }
        
        /// <summary>
        /// Returns whether the current position is at the draft (not in history)
        /// </summary>
        bool IsAtDraft { get; }
        
        /// <summary>
        /// Navigates to the previous (older) command in history
        /// </summary>
        /// <param name="currentText">Current prompt text being edited</param>
        /// <returns>The text to display in the prompt</returns>
        string NavigatePrevious(string currentText);
        
        /// <summary>
        /// Navigates to the next (newer) command in history or back to draft
        /// </summary>
        /// <returns>The text to display in the prompt</returns>
        string NavigateNext();
        
        /// <summary>
        /// Resets the navigation position to the draft
        /// </summary>
        void Reset();
        
        /// <summary>
        /// Gets the current draft text
        /// </summary>
        string DraftText { get; }
        
        /// <summary>
        /// Refresh the navigator with a new history list
        /// </summary>
        /// <param name="sessionId">Session ID to load</param>
        void RefreshHistory(string sessionId);
    }
}
