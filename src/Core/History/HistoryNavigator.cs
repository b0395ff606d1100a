using System;
using System.Collections.Generic;

namespace CyreTra.Core.History
{
    /// <summary>
    /// Implements history navigation state machine
    /// Manages current position in command history and draft text preservation
    /// </summary>
    public class HistoryNavigator : IHistoryNavigator
    {
        private readonly ICommandHistoryStore _store;
        private IReadOnlyList<string> _history;
        /// <summary>
        /// Index 0 is the first entry the store returns, and each NavigatePrevious step moves one
        /// entry further down the list.
        /// </summary>
        private int _currentIndex = -1; // -1 = at draft, 0+ = in history
        private string _draftText = string.Empty;

        /// <summary>
        /// Initializes a new instance of the HistoryNavigator class
        /// </summary>
        /// <param name="store">The command history store to retrieve history from</param>
        public HistoryNavigator(ICommandHistoryStore store)
        {
            // Throws at construction so a missing store fails early rather than on the first
            // refresh.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // Starts empty, so navigation returns null until RefreshHistory runs.
            _history = Array.Empty<string>();
        }

        /// <summary>
        /// Gets whether it is possible to navigate to an older command in history
        /// </summary>
        public bool CanNavigatePrevious => _history.Count > 0 && _currentIndex < _history.Count - 1;

        /// <summary>
        /// Gets whether it is possible to navigate to a newer command in history
        /// </summary>
        public bool CanNavigateNext => _currentIndex >= 0;

        /// <summary>
        /// Gets whether the navigator is at the draft position (not in history)
        /// </summary>
        public bool IsAtDraft => _currentIndex == -1;

        /// <summary>
        /// Gets the saved draft text for preservation
        /// </summary>
        public string DraftText => _draftText;

        /// <summary>
        /// Navigates to the previous (older) command in history
        /// </summary>
        public string NavigatePrevious(string currentText)
        {
            if (_history.Count == 0)
                return null;

            // Save draft if at draft position
            if (IsAtDraft)
            {
                // The draft is captured only on leaving the draft position; later calls while
                // browsing history must not overwrite it with a history entry.
                _draftText = currentText ?? string.Empty;
            }

            // Move to older command if able
            if (_currentIndex < _history.Count - 1)
            {
                _currentIndex++;
                return _history[_currentIndex];
            }

            // Returns null at the oldest entry without moving, so the caller keeps the text
            // already shown.
            return null; // Already at oldest
        }

        /// <summary>
        /// Navigates to the next (newer) command in history
        /// </summary>
        public string NavigateNext()
        {
            if (IsAtDraft)
            {
                // At the draft, moving newer is a no-op that returns the saved draft instead of
                // null.
                return _draftText; // Already at draft
            }

            _currentIndex--;

            if (IsAtDraft)
            {
                return _draftText; // Back at draft
            }

            // The draft is not touched here; it comes back unchanged once the index returns to -1.
            return _history[_currentIndex];
        }

        /// <summary>
        /// Resets the navigator to the draft position
        /// </summary>
        public void Reset()
        {
            _currentIndex = -1;
            // Clears the saved draft too, so text typed before browsing is lost after a reset.
            _draftText = string.Empty;
        }

        /// <summary>
        /// Refreshes the history from the store and clamps the current index
        /// </summary>
        /// <param name="sessionId">The session ID to filter history by</param>
        public void RefreshHistory(string sessionId)
        {
            _history = _store.GetAllCommands(sessionId);
            
            // Clamp current index if history changed
            if (_currentIndex >= _history.Count)
            {
                // With 5 entries and index 4, a refresh to 3 entries clamps to 2; an empty refresh
                // gives -1, the draft position.
                _currentIndex = _history.Count - 1;
            }
        }
    }
}
