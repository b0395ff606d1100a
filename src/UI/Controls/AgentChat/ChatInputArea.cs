using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Runtime;
using CyreTra.UI.Styles;
using CyreTra.UI.Helpers;
using CyreTra.Core;
using CyreTra.Core.SlashCommands;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

namespace CyreTra.UI.Controls.AgentChat
{
    public class ChatInputArea : TextArea
    {
        private const string DefaultPlaceholder = "How can I help?";

        public const int LineHeight = 20;
        private const int MinLines = 1;
        private const int MaxLines = 5;

        private bool _suppressHeightChange = false;
        private bool _commandConfirmed = false;
        private bool _lastKeyWasDeletion = false;

        // AppKit reflection cache — resolved once per focus session, reused on every keystroke
        private object _nativeMacTextView;
        private MethodInfo _macUnregisterDraggedTypes;

        // Temp workaround: macOS bug - single character insert in NSTextView
        // Detect empty character insertions and remove them
        private int _previousRawTextLength = 0;
        private int _rawTextGrowth = 0;

        // Cache Clipboard instance and track inserted clipboard content to avoid false positives
        // (e.g. typing a single space counted as a paste gesture).
        private Clipboard _clipboard;

        public bool IsAutocompleteActive { get; set; }
        public bool IsNavigatingHistory { get; set; }

        /// <summary>
        /// Gets the user's actual text, excluding the placeholder.
        /// Returns empty string if placeholder is active.
        /// </summary>
        public string UserText => _isPlaceholderActive ? "" : Text;

        /// <summary>
        /// Changes the placeholder text, updating the display if the placeholder is showing.
        /// </summary>
        public void SetPlaceholder(string text)
        {
            _placeholderText = text;
            if (_isPlaceholderActive)
            {
                Text = _placeholderText;
                CaretIndex = 0;
            }
        }

        /// <summary>
        /// Replaces the user's text. Empty or whitespace text restores the placeholder.
        /// </summary>
        public void SetUserText(string text)
        {
            // Whitespace-only text is treated as empty and shows the placeholder.
            if (string.IsNullOrWhiteSpace(text))
            {
                _isPlaceholderActive = true;
                _suppressHeightChange = true;
                Text = _placeholderText;
                TextColor = MelratiaTheme.MelratiaAccentTextColor;
                CaretIndex = 0;
                _suppressHeightChange = false;

                HeightChangeRequested?.Invoke(this, LineHeight);
                Invalidate();
                return;
            }

            _isPlaceholderActive = false;
            _suppressHeightChange = true;
            Text = text;
            TextColor = MelratiaTheme.MelratiaFontDarkColor;
            _suppressHeightChange = false;

            // Measurement is deferred so it runs after the native view has applied the new text
            // and width.
            Application.Instance.AsyncInvoke(() =>
            {
                int desired = CalculateDesiredHeight();
                HeightChangeRequested?.Invoke(this, desired);
                Invalidate();
            });
        }

        public event EventHandler EnterPressed;
        public event EventHandler<string> SlashCommandSubmitted;
        public event EventHandler HistoryPrevious;
        public event EventHandler HistoryNext;
        public event EventHandler<string> SlashCommandTyping;
        public event EventHandler EscapePressed;
        public event EventHandler TabPressed;
        public event EventHandler<MouseEventArgs> RightClick;

        /// <summary>
        /// Raised when the desired input height changes (e.g. grows with text).
        /// </summary>
        public event EventHandler<int> HeightChangeRequested;

        public int SlashCommandStartIndex { get; private set; } = -1;

        private bool _isPlaceholderActive = true;

        // Track last fired desired height to avoid redundant events
        private int _lastFiredDesiredHeight = -1;

        // Timestamp (ms) of the last key press
        private long _lastKeyDownTick = -1;

        // Cache of the previous text value to detect single-char IME insertions before
        // the OS has a chance to commit a multi-char block as one undo-able transaction.
        private string _previousText = "";

        private bool _loadCompleted = false;
        private Font _measuredFont = null;
        private float _cachedSpaceWidth = -1;
        private readonly Dictionary<string, float> _wordWidthCache = new(64);
        private string _placeholderText = DefaultPlaceholder;

        /// <summary>
        /// Stopwatch ticks are converted to milliseconds for the 500 ms key-recency checks.
        /// </summary>
        private static long NowTick() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

        public ChatInputArea(string placeholderText = DefaultPlaceholder)
        {
            Wrap = true;
            Font = MelratiaTheme.GetFontRegular(14, true);  
            BackgroundColor = MelratiaTheme.MelratiaDarkBackgroundColor;
            ReadOnly = false; 

            _placeholderText = placeholderText;
            Text = _placeholderText;
            TextColor = MelratiaTheme.MelratiaAccentTextColor;
            CaretIndex = 0;
            _isPlaceholderActive = true;

            // Prevent email icon from appearing on drag-over
            AllowDrop = false;
            
            // Set an empty drag provider to prevent native email icon on macOS
            DragOver += (s, e) => 
            {
                e.Effects = DragEffects.None;
            };
            
            DragDrop += (s, e) => 
            {
                // Do nothing - just prevent the default drag behavior
            };

            TextChanged += OnTextChanged;
            KeyDown += OnKeyDown;
           // Keep text areas non-drag-capable on macOS to avoid the email drag-force icon.
            GotFocus += OnGotFocus;
            LostFocus += OnLostFocus;
            SizeChanged += OnSizeChanged;
            LoadComplete += OnLoadComplete;

        }

        /// <summary>
        /// Clears placeholder text and prepares for user input.
        /// </summary>
        private void ClearPlaceholder()
        {
            if (!_isPlaceholderActive)
                return;

            _isPlaceholderActive = false;
            _suppressHeightChange = true;
            Text = "";
            TextColor = MelratiaTheme.MelratiaFontDarkColor;
            _suppressHeightChange = false;

            Application.Instance.AsyncInvoke(() =>
            {
                Invalidate();
            });
        }

        private void OnGotFocus(object sender, EventArgs e)
        {
            // Focus events that arrive before ConfigureMacNativeView has run are ignored, so the
            // placeholder is not cleared during initial layout.
            if (!_loadCompleted) return;

            ClearPlaceholder();

            // Unregister drag types after focus — AppKit may have re-registered them after load.
            // Use the cached reflection result; no need to walk the control hierarchy again.
            if (_macUnregisterDraggedTypes != null && _nativeMacTextView != null)
            {
                // Runs on a later UI cycle so it comes after AppKit has finished its own focus
                // handling. Reflection failures are ignored.
                Application.Instance.AsyncInvoke(() =>
                {
                    try { _macUnregisterDraggedTypes.Invoke(_nativeMacTextView, null); }
                    catch (Exception) { }
                });
            }
        }

        private void OnLostFocus(object sender, EventArgs e)
        {
            if (ReadOnly) return;
            // The placeholder is restored only when the user text is empty. ReadOnly waiting text
            // is never replaced.
            if (string.IsNullOrWhiteSpace(Text))
            {
                _isPlaceholderActive = true;
                Text = _placeholderText;
                TextColor = MelratiaTheme.MelratiaAccentTextColor;

                HeightChangeRequested?.Invoke(this, LineHeight);
                Invalidate();
            }
        }

        private void OnLoadComplete(object sender, EventArgs e)
        {
            Application.Instance.AsyncInvoke(ConfigureMacNativeView);
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            // Placeholder and empty text keep the single-line height set elsewhere, so resizes do
            // not raise events for them.
            if (_isPlaceholderActive || _suppressHeightChange || string.IsNullOrEmpty(Text))
                return;

            int desired = CalculateDesiredHeight();
            HeightChangeRequested?.Invoke(this, desired);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Handle right-click for context menu
            if (e.Buttons == MouseButtons.Alternate)
            {
                RightClick?.Invoke(this, e);
                e.Handled = true;
                return;
            }

            // Clear placeholder when user starts interacting with the text
            if (e.Buttons == MouseButtons.Primary)
            {
                ClearPlaceholder();
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Prevent default context menu on right-click release
            if (e.Buttons == MouseButtons.Alternate)
            {
                e.Handled = true;
                return;
            }

            base.OnMouseUp(e);
        }

        /// <summary>
        /// Records the time of the key press and whether it was a deletion key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Ignore Shift+F10 (native context menu shortcut)
            if (e.Key == Keys.F10 && e.Modifiers == Keys.Shift)
                return;

            _lastKeyDownTick = NowTick();
            // Only Backspace and Delete count as deletions. The flag stays set until the next key
            // press, so any TextChanged before then takes the deletion path.
            _lastKeyWasDeletion = e.Key == Keys.Backspace || e.Key == Keys.Delete;

            base.OnKeyDown(e);
        }

        /// <summary>Returns true if the inserted text originated from the system clipboard.</summary>
        private bool LooksLikeClipboardPaste(string currentText)
        {
            try
            {
                if (string.IsNullOrEmpty(currentText)) return false;
                _clipboard = _clipboard ?? new Clipboard();
                var clipboardContent = _clipboard.Text;
                if (string.IsNullOrEmpty(clipboardContent)) return false;
                // This is a substring test, so any text that contains the clipboard contents
                // counts as a paste, including text typed by hand that happens to match.
                return currentText.Contains(clipboardContent);
            }
            catch
            {
                // If clipboard access fails, return false
            }
            return false;
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
		
            // Raw length delta since the previous TextChanged, tracked before any early return so
            // it is updated on every change, including placeholder ones. Typing "a" after "ab"
            // gives 3 - 2 = 1; a 12-character insert gives 12.
            int currentTextLength  = (Text ?? "").Length;
            _rawTextGrowth = currentTextLength - _previousRawTextLength;
            _previousRawTextLength = currentTextLength;

            if (_isPlaceholderActive)
            {
                // Mac-only: strip any character the native view invisibly inserted while
                // the placeholder was showing.  Skip when it looks like an intentional
                // clipboard paste so the user's data is not silently discarded.
                if (HostUtils.RunningOnOSX && !_suppressHeightChange)
                {
                    bool textChanged = (Text ?? "") != _placeholderText;
                    bool recentKeyDown = _lastKeyDownTick >= 0
                        && (NowTick() - _lastKeyDownTick) < 500;

                    // An invisible insertion is taken to be a change that adds more than one
                    // character with no key pressed in the last 500 ms. Ordinary typing adds one
                    // character at a time and is never stripped here.
                    if (textChanged && !recentKeyDown && _rawTextGrowth > 1)
                    {
                        // A change whose text contains the current clipboard text is let through
                        // as a paste. An empty or unreadable clipboard counts as no paste, so the
                        // change is stripped.
                        if (!LooksLikeClipboardPaste(Text ?? ""))
                        {
                            // The suppress flag stops the re-entrant TextChanged raised by this
                            // assignment from running the strip logic again and from firing height
                            // events.
                            _suppressHeightChange = true;
                            Text = _placeholderText;
                            _suppressHeightChange = false;
                        }
                        // else: intentional paste — let it through
                    }
                }
                return;
            }

            // Temp workaround: macOS bug - single-character IME/insert-property artifact.
            // Check is deferred: we intercept the change before it lands in undo history and
            // decide whether to suppress or allow after checking whether the new text looks
            // like something the user actually put into their clipboard (a paste).
            if (HostUtils.RunningOnOSX && !_suppressHeightChange)
            {
                var currentText = Text ?? "";
                bool textGrew = currentText.Length > _previousText.Length;

                // If the text dropped (backspace/delete) always allow — no risk of artifact.
                bool userKeyActive = _lastKeyDownTick >= 0
                    && (NowTick() - _lastKeyDownTick) < 500;

                // Same rule as the placeholder branch, except the text is rolled back to the last
                // accepted value instead of the placeholder. Shrinking text never meets textGrew,
                // so deletions always pass.
                if (textGrew && !userKeyActive && _rawTextGrowth > 1)
                {
                    // Only bail out if this looks like an intentional clipboard paste
                    if (!LooksLikeClipboardPaste(currentText))
                    {
                        _suppressHeightChange = true;
                        // _previousText is not updated on this path, so the next change is
                        // compared against the restored value.
                        Text = _previousText;           // restore before undo registration
                        _suppressHeightChange = false;
                        return;
                    }
                    // else: user pasted something from their clipboard — let it through
                }
            }

            if (!_suppressHeightChange)
            {
                // Any real edit, one not under suppression, ends history browsing. Text set by
                // history navigation is expected to arrive while the flag is being managed by the
                // caller.
                if (IsNavigatingHistory)
                {
                    IsNavigatingHistory = false;
                }
            }

            int newLength = (Text ?? "").Length;

            // Detect shrinking text by comparing lengths.
            bool textShrank = newLength < _previousText.Length;

            // Clear command context ONLY when actual content changed, not when focus returns.
            if (_commandConfirmed && newLength > _previousText.Length)
            {
                _commandConfirmed = false;
            }

            // Forward deletion (Delete key OR backspace) means user is editing, NOT typing a new command.
            // Clear the slash command context regardless of any existing SlashCommandStartIndex.
            if (_lastKeyWasDeletion || (_commandConfirmed && textShrank))
            {
                SlashCommandStartIndex = -1;
                SlashCommandTyping?.Invoke(this, null);

                // Still notify height change so the field can resize
                if (!_suppressHeightChange)
                {
                    int desiredHeight = CalculateDesiredHeight();
                    // Height events fire only when the value differs from the last one sent, so
                    // repeated keystrokes on the same line raise no event. The placeholder paths
                    // invoke the handler directly and do not update this field.
                    if (desiredHeight != _lastFiredDesiredHeight)
                    {
                        _lastFiredDesiredHeight = desiredHeight;
                        HeightChangeRequested?.Invoke(this, desiredHeight);
                    }
                }

                _previousText = Text ?? "";
                return;
            }

            // Check for a slash command being typed at the cursor
            var slashInfo = FindSlashCommandAtCursor();
            if (slashInfo.HasValue)
            {
                SlashCommandStartIndex = slashInfo.Value.startIndex;
                SlashCommandTyping?.Invoke(this, slashInfo.Value.partial);
            }
            else
            {
                // Reset command state when slash is killed or no command at cursor
                SlashCommandStartIndex = -1;
                SlashCommandTyping?.Invoke(this, null);
            }

            if (!_suppressHeightChange)
            {
                int desired = CalculateDesiredHeight();
                if (desired != _lastFiredDesiredHeight)
                {
                    _lastFiredDesiredHeight = desired;
                    HeightChangeRequested?.Invoke(this, desired);
                }
            }

            _previousText = Text ?? "";
        }

        /// <summary>
        /// Calculates the desired input height based on current text.
        /// Uses Eto Forms API to measure text, which is cross-platform compliant.
        /// </summary>
        public int GetDesiredHeight() => CalculateDesiredHeight();

        private int CalculateDesiredHeight()
        {
            // Before layout, Width is 0 or less, so the height falls back to a single line rather
            // than dividing by an unknown width.
            if (string.IsNullOrEmpty(Text) || Width <= 0)
                return LineHeight;

            // Fetch the current font
            var font = Font ?? MelratiaTheme.GetFontRegular(14, true);
            
            // Count the wrapped lines within the control's current width
            
            int effectiveLines = CountWrappedLines(Text, font, Width);
            
            // Line count is clamped to 1..5 and scaled by 20, so the result is always between 20
            // and 100.
            return Math.Min(MaxLines, Math.Max(MinLines, effectiveLines)) * LineHeight;
        }

        private int CountWrappedLines(string text, Font font, int availableWidth)
        {
            if (string.IsNullOrEmpty(text) || availableWidth <= 0) return 1;

            // On macOS, macos's NSTextView draws a native vertical scrollbar gutter inside
            // the view bounds.  The simple heuristic (line width > control width) then
            // underestimates the number of rendered lines, causing the input area to shrink
            // when the thinking indicator pushes its width.  Reserve a scrollbar-width strip
            // so our pixel count matches Core Text's actual wrapping point.
            var scrollbarReserve = HostUtils.RunningOnOSX ? 16 : LineHeight;
            // The usable width is the control width minus a reserve of 16 on macOS or LineHeight
            // (20) elsewhere, never below 10. For example, a 300 wide control gives 284 on macOS
            // and 280 elsewhere.
            var safeWidth = Math.Max(10, availableWidth - scrollbarReserve);

            // Invalidate caches when font changes (theme switch).
            if (!ReferenceEquals(font, _measuredFont))
            {
                _measuredFont = font;
                _cachedSpaceWidth = -1;
                _wordWidthCache.Clear();
            }

            if (_cachedSpaceWidth < 0)
                _cachedSpaceWidth = font.MeasureString(" ").Width;

            float spaceWidth = _cachedSpaceWidth;
            // Each hard line break starts a new visual line. An empty paragraph, such as the one
            // after a trailing newline, still counts as one line.
            var paragraphs = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            int linesCount = 0;

            foreach (var paragraph in paragraphs)
            {
                if (string.IsNullOrEmpty(paragraph))
                {
                    linesCount += 1;
                    continue;
                }

                // Runs of spaces give empty words. They measure near zero but still add a space
                // width when they are joined onto a line.
                var words = paragraph.Split(' ');
                float currentLineWidth = 0;
                int pLines = 1;

                foreach (var word in words)
                {
                    // Cache word widths — most words repeat across keystrokes.
                    if (!_wordWidthCache.TryGetValue(word, out float wordWidth))
                    {
                        wordWidth = font.MeasureString(word).Width;
                        _wordWidthCache[word] = wordWidth;
                    }

                    if (currentLineWidth == 0)
                    {
                        currentLineWidth = wordWidth;
                    }
                    else
                    {
                        float testWidth = currentLineWidth + spaceWidth + wordWidth;
                        if (testWidth > safeWidth)
                        {
                            pLines += 1;
                            currentLineWidth = wordWidth;
                        }
                        else
                        {
                            currentLineWidth = testWidth;
                        }
                    }

                    // Super long words that don't fit on one line
                    if (currentLineWidth > safeWidth)
                    {
                        int extraLinesCount = (int)Math.Floor(currentLineWidth / safeWidth);
                        pLines += extraLinesCount;
                        currentLineWidth -= (extraLinesCount * safeWidth);
                    }
                }
                linesCount += pLines;
            }

            return linesCount;
        }

        /// <summary>
        /// Finds the / that started the current word at the cursor.
        /// Returns the start index and the partial text if a /word is active,
        /// or null if the cursor is not in a slash command.
        /// </summary>
        private (int startIndex, string partial)? FindSlashCommandAtCursor()
        {
            if (string.IsNullOrEmpty(Text))
                return null;

            // Use Selection.Start as a proxy for CaretIndex (works on all platforms)
            int cursorIndex = Selection.Start >= 0 ? Selection.Start : Text.Length;

            int slashIndex = -1;
            for (int i = cursorIndex - 1; i >= 0; i--)
            {
                if (Text[i] == ' ')
                    return null;
                if (Text[i] == '/')
                {
                    slashIndex = i;
                    break;
                }
            }

            if (slashIndex < 0)
                return null;

            // The partial is the text between the slash and the caret, which may be empty. For "hi
            // /rh" with the caret at 6, this gives startIndex 3 and partial "rh".
            var partial = Text.Substring(slashIndex + 1, cursorIndex - slashIndex - 1);
            return (slashIndex, partial);
        }

        /// <summary>
        /// Finds if there's a valid slash command in the text that exists in the registry.
        /// Returns the command name if found, null otherwise.
        /// </summary>
        private string FindRegisteredSlashCommand()
        {
            if (string.IsNullOrEmpty(Text))
                return null;

            var registry = global::CyreTra.Core.MelratiaDependencyInjection.SlashCommandRegistry;
            var allCommands = registry?.GetAllCommands();
            if (allCommands == null) return null;

            // Look for any /command that is registered in the registry
            foreach (var cmd in allCommands)
            {
                var commandPattern = "/" + cmd.Name;
                // Matching ignores case and takes the first registered name found anywhere in the
                // text, not only at the start. "/rhino" therefore also matches inside "/rhino_x"
                // unless the following-character check rejects it.
                int idx = Text.IndexOf(commandPattern, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // Check it's a complete command (followed by whitespace, punctuation, or end of string)
                    int endIdx = idx + commandPattern.Length;
                    // The underscore is punctuation, so "/ab_cd" counts as a complete "/ab" when
                    // "ab" is registered.
                    if (endIdx >= Text.Length || char.IsWhiteSpace(Text[endIdx]) || char.IsPunctuation(Text[endIdx]) == true)
                    {
                        // Returns the substring as typed, in the user's casing, not the registry's
                        // casing.
                        return Text.Substring(idx, commandPattern.Length);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the word typed after a leading slash (e.g. "/rhino_get_ground_points") if 
        /// it is shaped like a slash command but doesn't match a registered command.
        /// Returns null if no leading slash or first word already matches registered command.
        /// </summary>
        private string FindUnknownSlashCommandAttempt()
        {
            if (string.IsNullOrEmpty(Text))
                return null;

            // only when text starts with / at the beginning (strip any leading whitespace first)
            string trimmed = Text.TrimStart();
            // Only a slash at the start of the trimmed text counts as an unknown attempt. "hello
            // /x" never does.
            if (trimmed.Length < 2 || trimmed[0] != '/')
                return null;

            // take all word chars/digits/underscore dash right after the / 
            int i = 1;
            for (; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // The command name is the run of letters, digits, '_' and '-' after the slash.
                // "/foo.bar" yields "foo".
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                    break;
            }
            if (i == 1)
                return null; // nothing after the / 

            string commandName = trimmed.Substring(1, i - 1);

            // if it's already a registered command, not an unknown attempt
            var registry = global::CyreTra.Core.MelratiaDependencyInjection.SlashCommandRegistry;
            // A missing registry means nothing is known, so any slash-led word counts as an
            // unknown attempt.
            if (registry != null && registry.HasCommand(commandName))
                return null;

            return commandName;
        }

        public bool TrySubmitAsSlashCommand()
        {
            // Either a registered command anywhere in the text or a slash-led unknown word sends
            // the whole raw Text as a command instead of a normal message.
            if (FindRegisteredSlashCommand() != null || FindUnknownSlashCommandAttempt() != null)
            {
                SlashCommandSubmitted?.Invoke(this, Text);
                return true;
            }
            return false;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Clear placeholder on any key except Enter, Escape, Tab and arrow keys
            if (_isPlaceholderActive)
            {
                // Navigation and submit keys leave the placeholder in place, so Up and Down on an
                // empty field can reach history and Enter cannot submit the placeholder text.
                bool isNonClearingKey = e.Key == Keys.Enter || e.Key == Keys.Escape ||
                                        e.Key == Keys.Tab   ||
                                        e.Key == Keys.Up    || e.Key == Keys.Down   ||
                                        e.Key == Keys.Left  || e.Key == Keys.Right;

                if (!isNonClearingKey)
                {
                    // The placeholder is cleared here before the native control inserts the typed
                    // character, so the character lands in empty text instead of being appended to
                    // the placeholder.
                    Text = "";
                    TextColor = MelratiaTheme.MelratiaFontDarkColor;
                    _isPlaceholderActive = false;

                    Application.Instance.AsyncInvoke(() =>
                    {
                        Invalidate();
                    });
                }
            }

            if (e.Key == Keys.Enter)
            {
                // Let native TextArea handle Shift+Enter as a newline (multi-line input)
                if (e.Modifiers.HasFlag(Keys.Shift))
                    return;

                e.Handled = true;

                // While autocomplete is open, Enter accepts the selection, exactly as Tab does,
                // and never submits.
                if (IsAutocompleteActive)
                {
                    TabPressed?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // Check if text contains a slash command - if so, always submit
                    if (!TrySubmitAsSlashCommand())
                    {
                        EnterPressed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            else if (e.Key == Keys.Escape)
            {
                e.Handled = true;
                EscapePressed?.Invoke(this, EventArgs.Empty);
            }
            // Map Up and Down to history navigation, and Tab to autocomplete selection
            else if (e.Key == Keys.Tab)
            {
                // Accept the autocomplete selection when autocomplete is active
                if (IsAutocompleteActive)
                {
                    e.Handled = true;
                    TabPressed?.Invoke(this, EventArgs.Empty);
                }
            }
            else if (e.Key == Keys.Up)
            {
                // With autocomplete open, Up and Down move through the suggestion list through the
                // same history events. Otherwise they only take over the keys when the field is
                // empty or history browsing is already in progress, so caret movement in typed
                // text still works.
                if (IsAutocompleteActive)
                {
                    e.Handled = true;
                    HistoryPrevious?.Invoke(this, EventArgs.Empty);
                }
                else if (string.IsNullOrWhiteSpace(UserText) || IsNavigatingHistory)
                {
                    e.Handled = true;
                    HistoryPrevious?.Invoke(this, EventArgs.Empty);
                }
            }
            else if (e.Key == Keys.Down)
            {
                if (IsAutocompleteActive)
                {
                    e.Handled = true;
                    HistoryNext?.Invoke(this, EventArgs.Empty);
                }
                else if (string.IsNullOrWhiteSpace(UserText) || IsNavigatingHistory)
                {
                    e.Handled = true;
                    HistoryNext?.Invoke(this, EventArgs.Empty);
                }
            }
            else if (e.Key == Keys.Left || e.Key == Keys.Right)
            {
                // Horizontal caret movement ends history browsing, so later Up and Down presses
                // move the caret again.
                IsNavigatingHistory = false;
            }
        }

        /// <summary>
        /// Sets the background color of the input area.
        /// </summary>
        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        /// <summary>
        /// Sets the input area to waiting mode - shows read-only status text, or restores editing.
        /// </summary>
        public void SetWaitingMode(bool isWaiting)
        {
            // In waiting mode the status text is shown as ordinary text with the placeholder off,
            // at size 12. Leaving waiting mode restores size 14 but keeps the status text.
            if (isWaiting)
            {
                _isPlaceholderActive = false;
                _suppressHeightChange = true;
                Text = "Thinking...";
                Font = MelratiaTheme.GetFontRegular(12, true);
                TextColor = MelratiaTheme.MelratiaFontDarkColor;
                _suppressHeightChange = false;
                ReadOnly = true;
                Invalidate();
            }
            else
            {
                Font = MelratiaTheme.GetFontRegular(14, true);
                ReadOnly = false;
            }
        }

        /// <summary>
        /// Updates the status text shown while in waiting mode.
        /// </summary>
        /// <param name="text">The status text to show.</param>
        public void SetWaitingText(string text)
        {
            // Status updates are accepted only while in waiting mode.
            if (!ReadOnly) return;
            _suppressHeightChange = true;
            Text = text;
            _suppressHeightChange = false;
            Invalidate();
        }

        /// <summary>
        /// Called when the user successfully submits a slash command with Enter.
        /// Marks the command as confirmed so value changes from focus return don't clear context.
        /// </summary>
        public void MarkCommandConfirmed()
        {
            _commandConfirmed = true;
        }

        /// <summary>
        /// Replaces the partial slash command at the cursor with the full command name,
        /// e.g. "/rhino" → "/rhino_get_points ". Called when the user selects a tab item.
        /// </summary>
        public void InsertSlashCommandCompletion(string commandName)
        {
            // Marks a recent key press so the multi-character programmatic insert below passes the
            // 500 ms check in OnTextChanged and is not rolled back on macOS.
            _lastKeyDownTick = NowTick(); // Protect from macOS assistant bug

            int startIdx = SlashCommandStartIndex;
            string currentText = Text ?? "";
            int cursorPos = Selection.Start >= 0 ? Selection.Start : currentText.Length;

            string newText;
            int newCursorPos;

            // With no recorded slash position, or a stale one past the end, the whole text is
            // replaced by the command.
            if (startIdx < 0 || startIdx >= currentText.Length)
            {
                newText = "/" + commandName + " ";
                newCursorPos = newText.Length;
            }
            else
            {
                string beforeCmd = currentText.Substring(0, startIdx);
                string afterCmd  = cursorPos < currentText.Length ? currentText.Substring(cursorPos) : "";
                newText = $"{beforeCmd}/{commandName} {afterCmd}";
                // The caret lands just after the trailing space: the prefix length plus the name
                // plus 2 for "/" and " ". For "a /rh|x" completed with "rhino", this gives "a
                // /rhino x" with the caret at 9.
                newCursorPos = beforeCmd.Length + commandName.Length + 2; // after "/" + name + " "
            }

            // Set text, mark success, then focus — avoids the OnTextChanged reset
            Text = newText;
            // This is set after the assignment, so the TextChanged raised by it still sees the old
            // flag. It then protects the context from later shrink handling.
            _commandConfirmed = true;

            // Selection and focus are deferred so they run after the native view has applied the
            // new text. Set right away, they could be reset by it.
            Application.Instance.AsyncInvoke(() =>
            {
                Selection = new Eto.Forms.Range<int>(newCursorPos, newCursorPos);
                Focus();
            });
        }

        /// <summary>
        /// Inserts text at the current caret position, adding a space after it.
        /// </summary>
        public void InsertTextAtCaret(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            _lastKeyDownTick = NowTick(); // Protect from macOS assistant bug

            if (_isPlaceholderActive)
            {
                ClearPlaceholder();
            }

            string currentText = Text ?? "";
            int cursorPos = Selection.Start >= 0 ? Selection.Start : currentText.Length;

            // Clamps a caret past the end, so the Substring calls below cannot throw.
            if (cursorPos > currentText.Length) cursorPos = currentText.Length;

            string textBefore = currentText.Substring(0, cursorPos);
            string textAfter = currentText.Substring(cursorPos);

            string insertText = text + " ";
            string newText = textBefore + insertText + textAfter;
            // For example, inserting "box" at caret 2 of "abcd" gives "abbox cd" with the caret at
            // 6.
            int newCursorPos = textBefore.Length + insertText.Length;

            Text = newText;

            Application.Instance.AsyncInvoke(() =>
            {
                Selection = new Eto.Forms.Range<int>(newCursorPos, newCursorPos);
                Focus();
            });
        }

        private void ConfigureMacNativeView()
        {
            // This flag gates OnGotFocus, so focus handling starts only once this deferred setup
            // runs.
            _loadCompleted = true;
            MacTextBoxHelper.ConfigureTextAreaForMac(this);

            // Cache AppKit reflection using the NSTextView document view of the native scroll view,
            // and unregister its drag types.
            if (HostUtils.RunningOnOSX)
            {
                try
                {
                    // Reflection walks from the handler's native control to its DocumentView. A
                    // missing property yields null and skips the step.
                    var handler = Handler;
                    var ctrlProp = handler?.GetType().GetProperty("Control");
                    var nsSV = ctrlProp?.GetValue(handler);
                    if (nsSV != null)
                    {
                        var docViewProp = nsSV.GetType().GetProperty("DocumentView"); 
                        var nsTV = docViewProp?.GetValue(nsSV);
                        if (nsTV != null)
                        {
                            _nativeMacTextView = nsTV;
                            _macUnregisterDraggedTypes = nsTV.GetType().GetMethod("UnregisterDraggedTypes");
                            _macUnregisterDraggedTypes?.Invoke(nsTV, null);
                        }
                    }
                }
                catch (Exception) { }
            }

            // Additional safety - disable any context menu, scrollbars and border cross-platform
            try
            {
                if (Handler?.GetType() is Type handlerType)
                {
                    var controlProp = handlerType.GetProperty("Control");
                    if (controlProp != null)
                    {
                        object nativeControl = controlProp.GetValue(Handler);
                        if (nativeControl != null)
                        {
                            Type controlType = nativeControl.GetType();
                            var ctxMenu = controlType.GetProperty("ContextMenu");
                            ctxMenu?.SetValue(nativeControl, null);
                            var ctxMenuStrip = controlType.GetProperty("ContextMenuStrip");
                            ctxMenuStrip?.SetValue(nativeControl, null);
                            
                            // Hide native scrollbars
                            var vertScroll = controlType.GetProperty("VerticalScrollBarVisibility");
                            if (vertScroll != null)
                            {
                                var vertType = vertScroll.PropertyType;
                                var vertValue = Enum.ToObject(vertType, 2); // Hidden
                                vertScroll.SetValue(nativeControl, vertValue);
                            }
                            var horzScroll = controlType.GetProperty("HorizontalScrollBarVisibility");
                            if (horzScroll != null)
                            {
                                var horzType = horzScroll.PropertyType;
                                var horzValue = Enum.ToObject(horzType, 0);
                                horzScroll.SetValue(nativeControl, horzValue);
                            }

                            // Remove border
                            var border = controlType.GetProperty("BorderThickness");
                            if (border != null)
                            {
                                var borderTypeVal = border.PropertyType;
                                var zeroBorder = Activator.CreateInstance(borderTypeVal, new object[] { 0.0 });
                                border.SetValue(nativeControl, zeroBorder);
                            }
                            var borderStyle = controlType.GetProperty("BorderStyle");
                            if (borderStyle != null)
                            {
                                var styleType = borderStyle.PropertyType;
                                var noStyle = Enum.ToObject(styleType, 0);
                                borderStyle.SetValue(nativeControl, noStyle);
                            }
                            
                            // Text box scroll and wrapping properties
                            var scrollbars = controlType.GetProperty("ScrollBars");
                            if (scrollbars != null)
                            {
                                var sbType = scrollbars.PropertyType;
                                var noneValue = Enum.ToObject(sbType, 0);
                                scrollbars.SetValue(nativeControl, noneValue);
                            }
                            var multiline = controlType.GetProperty("Multiline");
                            multiline?.SetValue(nativeControl, true);
                            var wordWrap = controlType.GetProperty("WordWrap");
                            wordWrap?.SetValue(nativeControl, true);
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
