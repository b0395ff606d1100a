using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using CyreTra.Core;
using CyreTra.Core.Client;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Controls;
using CyreTra.UI.Controls.Views;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using SlashCmd = CyreTra.Core.SlashCommands;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Floating dialog for Melratia chat interface.
    /// </summary>
    public partial class AgentChatView
    {
        /// <summary>
        /// Subscribe to approval events when this window is activated.
        /// </summary>
        public void SubscribeApprovalEvents()
        {
            var client = MelratiaDependencyInjection.ConnectionManager?.ActiveConnection as MelratiaClient;
            if (client == null || !client.IsConnected)
            {
                return;
            }

            // If we were subscribed to a DIFFERENT client instance (disconnect + reconnect), re-subscribe
            if (ReferenceEquals(client, _approvalSubscribedClient))
            {
                return; // Already subscribed to this client instance
            }
            // Unsubscribing first drops the handler from the old client instance, so a reconnect
            // never leaves two handlers firing for one request.
            UnsubscribeApprovalEvents();

            _approvalSubscribedClient = client;
            _onApprovalRequiredHandler = (requestId, toolName, args) =>
            {
                // The client raises the event off the UI thread, so the window is built through
                // AsyncInvoke.
                Application.Instance.AsyncInvoke(() => ShowApprovalWindow(requestId, toolName, args));
            };

            client.OnApprovalRequired += _onApprovalRequiredHandler;

            Logger.Debug("Subscribed to OnApprovalRequired");
        }

        /// <summary>
        /// Unsubscribe from approval events when window is deactivated.
        /// </summary>
        public void UnsubscribeApprovalEvents()
        {
            if (_approvalSubscribedClient == null)
            {
                return;
            }

            _approvalSubscribedClient.OnApprovalRequired -= _onApprovalRequiredHandler;
            _approvalSubscribedClient = null;
            _onApprovalRequiredHandler = null;
            Logger.Debug("Unsubscribed from OnApprovalRequired");
        }

        /// <summary>
        /// Draws the dim overlay with rounded corners matching the window shape.
        /// </summary>
        private void OnApprovalDimOverlayPaint(object sender, PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.AntiAlias = true;
            var rect = new RectangleF(0, 0, _approvalDimOverlay.Width, _approvalDimOverlay.Height);
            using var path = GraphicsPathHelper.CreateRoundedRect(rect, 16f);
            using var brush = new SolidBrush(Color.FromArgb(ConversationTitleHeight, ConversationTitleHeight, ConversationTitleHeight, 115));
            graphics.FillPath(brush, path);
        }

        /// <summary>
        /// Shows the approval card as a floating window positioned above the melratia button,
        /// dims the parent chat panel, and hides the chat panel when collapsed.
        /// </summary>
        private void ShowApprovalWindow(string approvalRequestId, string toolName, Newtonsoft.Json.Linq.JObject args)
        {
            // Only one approval card exists at a time: a new request closes any card still open,
            // and its decision is never sent.
            CloseApprovalWindow(restoreChatVisibility: true);

            var approvalWindow = new ApprovalWindow(approvalRequestId, toolName, args);
            approvalWindow.OnDecision += HandleApprovalDecision;

            // Position relative to melratia button (same logic as chat window)
            var approvalPos = AgentFloatingButton.GetWindowPositionAboveButton(
                approvalWindow.ClientSize);
            // Point.Empty means no position was found, so the window keeps its default placement.
            if (approvalPos != Point.Empty)
            {
                approvalWindow.SetFixedPosition(approvalPos);
            }

            approvalWindow.Show();
            _approvalWindow = approvalWindow;

            // Show dim overlay when expanded
            if (_windowMode == ChatWindowMode.Expanded && _approvalDimOverlay != null)
            {
                _approvalDimOverlay.Size = new Size(ClientSize.Width, ClientSize.Height);
                _approvalDimOverlay.Visible = true;
                _approvalDimOverlay.Invalidate();
            }
            else if (_windowMode == ChatWindowMode.Collapsed)
            {
                // Hide chat panel while approval is showing in collapsed mode
                _hiddenForCollapsedApproval = true;
                Visible = false;
            }

            Logger.Debug($"Approval window shown for tool={toolName}");
        }

        /// <summary>
        /// Handles the user's decision from the approval card.
        /// </summary>
        private void HandleApprovalDecision(string approvalRequestId, string decision)
        {
            Logger.Debug($"Approval decision: {decision}");

            // Store args before closing (timeout path needs them)
            var capturedArgs = _approvalWindow?.Args;

            CloseApprovalWindow(restoreChatVisibility: true);

            // If auto-deny timeout already fired, execute locally with code+args
            if (_approvalTimedOut)
            {
                // The timed-out flag is cleared before the decision is checked, so a later card
                // always takes the normal path and only the decision that answers the timed-out
                // card runs locally.
                _approvalTimedOut = false;
                if (decision == "allow_once" || decision == "allow_session")
                {
                    // The local run happens only for an allow decision; a deny after a timeout
                    // returns without sending anything to the client.
                    ExecuteLocallyAndFollowUp(capturedArgs);
                }
                return;
            }

            var client = MelratiaDependencyInjection.ConnectionManager?.ActiveConnection as MelratiaClient;
            if (client != null && client.IsConnected)
            {
                _ = client.SendApprovalResponseAsync(approvalRequestId, decision)
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            Logger.Warning($"Failed to send approval response: {t.Exception?.GetBaseException().Message}");
                        }
                    });
            }
            else
            {
                Logger.Warning("Cannot send approval response — client not connected");
            }
        }

        /// <summary>
        /// After timeout auto-deny, execute the script locally
        /// and follow up with tool_result to get the LLM's final response.
        /// </summary>
        private void ExecuteLocallyAndFollowUp(Newtonsoft.Json.Linq.JObject args)
        {
            // Nothing runs and no follow-up is sent when the arguments hold no code.
            if (args == null || string.IsNullOrEmpty(args["code"]?.ToString()))
            {
                Logger.Debug("No code to execute locally");
                return;
            }

            var scriptName = args["script_name"]?.ToString() ?? "the script";
            Logger.Debug($"Executing {scriptName} locally (post-timeout)...");

            string resultJson;
            try
            {
                resultJson = MelratiaDependencyInjection.ToolExecutor.ProcessTool(
                    new Newtonsoft.Json.Linq.JObject
                    {
                        ["type"] = "execute_rhino_script",
                        ["params"] = args
                    },
                    "agent");
            }
            catch (Exception ex)
            {
                resultJson = new Newtonsoft.Json.Linq.JObject
                {
                    ["status"] = "error",
                    ["error"] = ex.Message
                }.ToString();
            }

            Logger.Debug("Local execution complete, injecting tool result");

            // Follow up with the backend to get LLM's final response
            var injectedData = new Newtonsoft.Json.Linq.JObject
            {
                ["toolName"] = "execute_rhino_script",
                ["result"] = resultJson
            };

            // The "continue" message carries the local result as injected data instead of user
            // text, with no attachments.
            EnterWaitingMode("continue", null, null, injectedData);
        }

        private void CloseApprovalWindow(bool restoreChatVisibility = true)
        {
            if (_approvalWindow == null)
            {
                return;
            }
            // The handler is detached before Close so a decision raised while the card closes is
            // not handled a second time.
            _approvalWindow.OnDecision -= HandleApprovalDecision;
            // Close is skipped on a disposed window, but the field is still cleared so the next
            // card can open.
            if (!_approvalWindow.IsDisposed)
            {
                _approvalWindow.Close();
            }
            _approvalWindow = null;

            if (_approvalDimOverlay != null)
            {
                _approvalDimOverlay.Visible = false;
            }

            // The hidden flag is cleared even when visibility is not restored, so a forced close
            // on disconnect leaves the collapsed panel hidden without a later close showing it
            // again.
            if (_hiddenForCollapsedApproval)
            {
                _hiddenForCollapsedApproval = false;
                if (restoreChatVisibility)
                {
                    Visible = true;
                }
            }
        }

        /// <summary>
        /// Forcefully close the approval window and unsubscribe events.
        /// Used when the backend disconnects to ensure no stale approval card remains.
        /// </summary>
        public void ForceCloseApproval()
        {
            // Passing false keeps the panel hidden if it was hidden for a collapsed approval.
            CloseApprovalWindow(restoreChatVisibility: false);
            UnsubscribeApprovalEvents();
        }

        #region Slash Command Autocomplete

        /// <summary>
        /// Called when text starts with "/" - show autocomplete.
        /// Only proceed if the slash command feature is enabled.
        /// </summary>
        private void OnSlashCommandTyping(object sender, string prefix)
        {
            if (!MelratiaDependencyInjection.IsSlashFeatureEnabled)
            {
                HideAutocomplete();
                return;
            }

            if (prefix == null)
            {
                HideAutocomplete();
                return;
            }

            var registry = MelratiaDependencyInjection.SlashCommandRegistry;

            // Once the prefix holds a space the command name is taken as finished, so the popup
            // closes.
            if (!prefix.Contains(" "))
            {
                var matches = registry.GetCommandsMatching(prefix);
                if (matches.Any())
                {
                    ShowAutocomplete(matches);
                }
                else
                {
                    HideAutocomplete();
                }
            }
            else
            {
                HideAutocomplete();
            }
        }

        /// <summary>
        /// Display the autocomplete popup window with available commands.
        /// </summary>
        /// <param name="commands">Commands to display.</param>
        /// <param name="openedFromButton">True if opened from the / button.</param>
        private void ShowAutocomplete(System.Collections.Generic.IEnumerable<SlashCmd.ISlashCommand> commands, bool openedFromButton = false)
        {
            var commandList = commands.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (commandList.Count == 0)
            {
                HideAutocomplete();
                return;
            }

            _autocompleteOpenedFromButton = openedFromButton;

            // Update the popup window with commands
            _autocompletePopupWindow.SetCommands(commandList, openedFromButton ? false : true); // isTextMode = true unless opened from button

            // Calculate popup height: max 4 visible items + padding
            int visibleCount = Math.Min(commandList.Count, 4);
            int popupHeight = visibleCount * PopupItemHeight + 16; // 8px top + 8px bottom padding

            int x, y;
            if (openedFromButton)
            {
                // Opening from button - position relative to the button, no text cursor offset
                var buttonPos = CalculateSlashButtonPopupPosition(popupHeight);
                x = buttonPos.X;
                y = buttonPos.Y;
            }
            else
            {
                // Opening from text input - position at text cursor location
                int padding = 16;
                int textOffsetX = CalculatePopupX(padding, PopupWidth);
                // The popup sits directly above the input box, so its top is the box top minus the
                // popup height.
                int popupY = _inputBoxAbsoluteY - popupHeight;

                // Offsets are window-relative, so the window location is added to get screen
                // coordinates.
                x = Location.X + textOffsetX;
                y = Location.Y + popupY;
            }

            _autocompletePopupWindow.Location = new Point(x, y);
            _autocompletePopupWindow.Visible = true;

            // Set autocomplete active
            _inputBox.IsAutocompleteActive = true;

            // For text-triggered autocomplete, keep focus on input box so user can continue typing
            if (!openedFromButton)
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    _inputBox.Focus();
                });
            }
        }

        /// <summary>
        /// Calculate the popup position when opened from the / button.
        /// </summary>
        private Point CalculateSlashButtonPopupPosition(int popupHeight)
        {
            // The expanded window has a 9 pixel inset that the collapsed one lacks.
            int modeOffset = _windowMode == ChatWindowMode.Expanded ? DualLayerInset : 0;
            int bottomRegionHeight = TaskCardHeight;
            int bottomRegionTop = ClientSize.Height - modeOffset - bottomRegionHeight;

            int buttonX = 36;
            int buttonOffsetY = bottomRegionHeight - 18 - 16;

            int popupX = modeOffset + buttonX;
            int buttonY = bottomRegionTop + buttonOffsetY;

            // Clamp to window width
            popupX = Math.Min(popupX, ClientSize.Width - PopupWidth);
            int popupY = buttonY - popupHeight;

            // Convert to absolute screen position
            return new Point(Location.X + popupX, Location.Y + popupY);
        }

        /// <summary>
        /// Calculate X position aligned with the text cursor.
        /// </summary>
        private int CalculatePopupX(int padding, int popupWidth)
        {
            int slashCommandStartIndex = _inputBox.SlashCommandStartIndex;
            // A negative start index means no slash command is being typed, so the popup aligns
            // with the left padding.
            if (slashCommandStartIndex < 0)
            {
                return padding; // Fallback to left edge
            }
            // Get text before slash command and measure its width
            string textBeforeCommand = _inputBox.Text?.Substring(0, slashCommandStartIndex) ?? "";

            // Use the input box's font for measurement
            var font = _inputBox.Font ?? MelratiaTheme.GetFontRegular(14, true);
            float textWidth = font.MeasureString(textBeforeCommand).Width;

            // Add some offset before the text cursor (8px)
            int cursorOffset = 8;

            int textCursorX = padding + cursorOffset + (int)textWidth;
            // The popup keeps padding on the right; when the window is narrower than the popup
            // plus padding, the left padding check wins.
            int rightMargin = ClientSize.Width - popupWidth - padding;
            if (textCursorX > rightMargin)
            {
                textCursorX = rightMargin;
            }
            if (textCursorX < padding)
            {
                textCursorX = padding;
            }
            return textCursorX;
        }

        /// <summary>
        /// Hide the autocomplete popup window.
        /// </summary>
        private void HideAutocomplete()
        {
            _autocompletePopupWindow.Visible = false;
            _inputBox.IsAutocompleteActive = false;
            _autocompleteOpenedFromButton = false;
        }

        /// <summary>
        /// Tab completion: select highlighted command.
        /// </summary>
        private void OnTabPressed(object sender, EventArgs e)
        {
            if (!_inputBox.IsAutocompleteActive)
            {
                return;
            }

            var selectedCmd = _autocompletePopupWindow.SelectedCommand;
            if (selectedCmd != null)
            {
                InsertCommandAtSlashPosition(selectedCmd);
                HideAutocomplete();
            }
        }

        /// <summary>
        /// Insert slash command after delegating to input box.
        /// </summary>
        private void InsertCommandAtSlashPosition(SlashCmd.ISlashCommand command)
        {
            _inputBox.InsertSlashCommandCompletion(command.Name);
        }

        /// <summary>
        /// Escape key closes autocomplete popup.
        /// </summary>
        private void OnEscapePressed(object sender, EventArgs e)
        {
            if (_inputBox.IsAutocompleteActive)
            {
                HideAutocomplete();
                // Don't close the window, just dismiss autocomplete
            }
        }

        /// <summary>
        /// Handle command selection from autocomplete popup window.
        /// </summary>
        private void OnAutocompleteCommandSelected(object sender, SlashCmd.ISlashCommand command)
        {
            // Either button-triggered (/ button) or text input "/" trigger
            if (_autocompleteOpenedFromButton)
            {
                // Button-triggered: append "/command "
                var currentText = _inputBox.UserText;
                var newText = string.IsNullOrEmpty(currentText)
                    ? $"/{command.Name} "
                    : $"{currentText}/{command.Name} ";

                _inputBox.SetUserText(newText);
                _inputBox.MarkCommandConfirmed();
                _autocompleteOpenedFromButton = false;
                _inputBox.Focus();
            }
            else
            {
                // Text-triggered: insert after "/"
                InsertCommandAtSlashPosition(command);
            }

            HideAutocomplete();
        }

        #endregion

        /// <summary>
        /// This reads the connection manager with a null check, like the approval code.
        /// </summary>
        private string CurrentChatSessionId => (MelratiaDependencyInjection.ConnectionManager?.ActiveConnection as MelratiaClient)?.CurrentSessionId;

        /// <summary>
        /// Handle send button click.
        /// </summary>
        private void HandleSendMessage()
        {
            bool hasText = !string.IsNullOrWhiteSpace(_inputBox.UserText);
            bool hasObjects = _selectedObjectCount > 0;

            if (!hasText && !hasObjects)
            {
                return;
            }

            var message = hasText ? _inputBox.UserText : $"I've selected {_selectedObjectCount} object(s).";

            // Add to command history
            var currentSessionId = CurrentChatSessionId;
            var historyStore = Core.History.CommandHistoryStore.Instance;
            // The message goes into history before the input is cleared, keyed by the current
            // session.
            historyStore.AddCommand(message, currentSessionId);

            // Reset history navigator and refresh
            _historyNavigator.Reset();
            _historyNavigator.RefreshHistory(currentSessionId);

            // Collect attachment data before clearing (base64 for backend, bitmap for chat area)
            List<ImageAttachmentData> attachmentDatas = null;
            List<Eto.Drawing.Bitmap> attachmentBitmaps = null;
            var attachments = _imageAttachmentContainer.Attachments;
            if (attachments != null && attachments.Count > 0)
            {
                attachmentDatas = new List<ImageAttachmentData>();
                attachmentBitmaps = new List<Eto.Drawing.Bitmap>();

                foreach (var attachment in attachments)
                {
                    // 1. Base64 data for backend (file path from disk)
                    try
                    {
                        // A file that cannot be read is left out of the backend data, but its
                        // thumbnail may still be shown in chat.
                        var fileBytes = System.IO.File.ReadAllBytes(attachment.FilePath);
                        var ext = System.IO.Path.GetExtension(attachment.FilePath).ToLowerInvariant();
                        attachmentDatas.Add(new ImageAttachmentData
                        {
                            FileName = attachment.FileName,
                            Data = Convert.ToBase64String(fileBytes),
                            MediaType = ext == ".png" ? "image/png" : "image/jpeg"
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"Failed to read attachment {attachment.FileName}: {ex.Message}");
                    }

                    // 2. Clone bitmap for chat area display (attachment.Clear() will dispose the original)
                    if (attachment.ThumbnailBitmap != null)
                    {
                        var clone = new Eto.Drawing.Bitmap(attachment.ThumbnailBitmap.Width, attachment.ThumbnailBitmap.Height, Eto.Drawing.PixelFormat.Format32bppRgba);
                        using (var g = new Eto.Drawing.Graphics(clone))
                        {
                            g.DrawImage(attachment.ThumbnailBitmap, 0, 0);
                        }
                        attachmentBitmaps.Add(clone);
                    }
                }

                // An empty bitmap list becomes null, so the chat area gets null rather than an
                // empty list.
                if (attachmentBitmaps.Count == 0)
                {
                    attachmentBitmaps = null;
                }
            }

            // Layout is suspended before the input is cleared, so the clears below do not trigger
            // layout work.
            _layoutSuspended = true;

            _draftPromptText = string.Empty;

            // Clear input + enter WaitingMode
            _inputBox.SetUserText(string.Empty);
            _imageAttachmentContainer.Clear();

            EnterWaitingMode(message, attachmentDatas, attachmentBitmaps, null);
        }

        /// <summary>
        /// Handle slash command submitted (Enter with command text).
        /// Directly executes the command via Core's registry.
        /// </summary>
        private async void OnSlashCommandSubmitted(object sender, string commandText)
        {
            if (string.IsNullOrWhiteSpace(commandText))
            {
                return;
            }

            var currentSessionId = CurrentChatSessionId;
            var historyStore = Core.History.CommandHistoryStore.Instance;
            historyStore.AddCommand(commandText, currentSessionId);

            // Reset history navigator and refresh
            _historyNavigator.Reset();
            _historyNavigator.RefreshHistory(currentSessionId);

            // Get available commands from Core's registry
            var registry = MelratiaDependencyInjection.SlashCommandRegistry;

            // Try to match command by checking registered command names against input text
            string commandName = null;
            foreach (var cmd in registry.GetAllCommands())
            {
                string pattern = "/" + cmd.Name;
                // The first registered command whose "/name" appears anywhere in the text wins,
                // not the one at the start.
                int idx = commandText.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    int afterIdx = idx + pattern.Length;
                    // The character after the name must end the text or be whitespace or
                    // punctuation, so "/render" does not match inside "/renders".
                    if (afterIdx >= commandText.Length ||
                        char.IsWhiteSpace(commandText[afterIdx]) ||
                        char.IsPunctuation(commandText[afterIdx]))
                    {
                        commandName = cmd.Name;
                        break;
                    }
                }
            }

            // No match gives an in-chat feedback card listing every registered command.
            if (string.IsNullOrEmpty(commandName))
            {
                var availableCommands = string.Join(", ", registry.GetAllCommands().Select(c => "/" + c.Name));
                var unknownToken = ExtractLeadingSlashToken(commandText);
                // With text "  /rendre  x" the token is "rendre" and the title reads "Unknown
                // command: /rendre.".
                var feedbackTitle = !string.IsNullOrEmpty(unknownToken)
                    ? $"Unknown command: /{unknownToken}."
                    : "Unknown slash command.";
                var feedbackDescription = $"Available commands: {availableCommands}";

                Logger.Warning($"{feedbackTitle} {feedbackDescription}");

                // In-chat feedback card
                var feedbackMsg = AddAgentMessage(feedbackTitle, MessageRole.AgentDirect, false);
                feedbackMsg.SecondaryContent = feedbackDescription;
                RefreshConversationArea();

                return;
            }

            // Get the command instance
            var command = registry.GetCommand(commandName);

            // The registry listed this name a moment ago, so this branch only logs and shows no
            // feedback card.
            if (command == null)
            {
                var availableCommands = string.Join(", ", registry.GetAllCommands().Select(c => "/" + c.Name));
                Logger.Warning($"Unknown command: /{commandName}. Available commands: {availableCommands}");
                return;
            }

            // Guard: command requires an open document
            if (command.RequiresDocument && Rhino.RhinoDoc.ActiveDoc == null)
            {
                Logger.Error("No document open. Please open a Rhino document first.");
                return;
            }

            Logger.Info($"Executing /{commandName}...");

            // Pass the full input text to the command for any needed processing (e.g., prompt extraction)
            command.FullInputText = commandText;

            // Execute the command via Core's registry
            try
            {
                var result = await command.ExecuteAsync();

                if (result.Success)
                {
                    Logger.Success(result.Message);

                    // Store selection context for next prompt injection
                    if (result.Data is SlashCmd.SelectionContext selCtx)
                    {
                        _currentSelectionContext = selCtx;
                    }
                    else if (commandName.Equals("render", StringComparison.OrdinalIgnoreCase) ||
                             commandName.Equals("grasshopper", StringComparison.OrdinalIgnoreCase) ||
                             commandName.Equals("sync", StringComparison.OrdinalIgnoreCase) ||
                             commandName.Equals("drawing", StringComparison.OrdinalIgnoreCase))
                    {
                        HandleSendMessage();
                    }
                    else
                    {
                        // Clear input on success (registry internal execution)
                        _inputBox.SetUserText(string.Empty);
                    }
                }
                else
                {
                    // Don't show user-cancel as an error
                    if (result.ErrorCode == "CANCELLED")
                    {
                        Logger.Info(result.Message);
                        _inputBox.SetUserText(string.Empty);
                        return;
                    }
                    Logger.Error(result.Message);
                    _inputBox.SetUserText(string.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Command /{commandName} failed: {ex.Message}");
                _inputBox.SetUserText(string.Empty);
            }
        }

        /// <summary>
        /// Extract the first potential slash command token from user input.
        /// Example: "/rendre    xxx" -> "rendre".
        /// </summary>
        private static string ExtractLeadingSlashToken(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Leading whitespace is allowed before the slash; text shorter than two characters
            // after trimming has no token.
            var trimmed = text.TrimStart();
            if (trimmed.Length < 2 || trimmed[0] != '/')
            {
                return null;
            }

            int end = 1;
            while (end < trimmed.Length)
            {
                char c = trimmed[end];
                // The token stops at the first character that is not a letter, digit, underscore
                // or hyphen; "/-" gives "-".
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                {
                    end++;
                    continue;
                }
                break;
            }

            // A slash followed at once by a stop character gives null, not an empty string.
            return end > 1 ? trimmed.Substring(1, end - 1) : null;
        }

        /// <summary>
        /// Current selection context for next prompt injection.
        /// </summary>
        public SlashCmd.SelectionContext CurrentSelectionContext => _currentSelectionContext;

        /// <summary>
        /// Clear selection context after it has been consumed for prompt injection.
        /// </summary>
        public void ClearSelectionContext()
        {
            _currentSelectionContext = null;
        }

        /// <summary>
        /// Collapse all expanded TaskCards in the conversation area.
        /// </summary>
        public void CollapseAllTaskCards()
        {
            _taskListContainer?.CollapseAllCards();
        }

        #region Selection State

        /// <summary>
        /// Handle RhinoObjectsSelected event.
        /// </summary>
        private void OnRhinoObjectsSelected(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            // Selection events can arrive off the UI thread, so the count is updated through
            // AsyncInvoke.
            Application.Instance.AsyncInvoke(() => UpdateSelectionState());
        }

        /// <summary>
        /// Handle RhinoObjectsDeselected event.
        /// </summary>
        private void OnRhinoObjectsDeselected(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            Application.Instance.AsyncInvoke(() => UpdateSelectionState());
        }

        /// <summary>
        /// Handle RhinoAllObjectsDeselected event.
        /// </summary>
        private void OnRhinoAllObjectsDeselected(object sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e)
        {
            Application.Instance.AsyncInvoke(() => UpdateSelectionState());
        }

        /// <summary>
        /// Count currently selected objects (top-level + sub-object selections).
        /// </summary>
        private void UpdateSelectionState()
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            int count = 0;
            if (doc != null)
            {
                // The count adds whole selected objects and selected sub-objects, so one object
                // with two selected faces adds two.
                count += doc.Objects.GetSelectedObjects(true, true).Count();
                foreach (var obj in doc.Objects)
                {
                    var subs = obj.GetSelectedSubObjects();
                    if (subs != null)
                    {
                        count += subs.Count();
                    }
                }
            }
            // An unchanged count returns early, so the poll timer costs no layout work when
            // nothing changed.
            if (count == _selectedObjectCount)
            {
                return;
            }

            _selectedObjectCount = count;
            if (_selectionIndicator != null)
            {
                _selectionIndicator.SelectionCount = _selectedObjectCount;
            }
            // The selection indicator can change the layout, so the window layout is recomputed.
            OnWindowResize(this, EventArgs.Empty);
            UpdateSendButtonState();
        }

        /// <summary>
        /// Poll timer fallback — ensures selection count stays in sync.
        /// </summary>
        private void OnSelectionPollTick(object sender, EventArgs e)
        {
            // The poll covers selection changes that raise none of the three selection events.
            UpdateSelectionState();
        }

        /// <summary>
        /// Update send button: disabled when no text AND no selection. Suppressed during
        /// WaitingMode.
        /// </summary>
        private void UpdateSendButtonState()
        {
            // In waiting mode the send button state is left as it is.
            if (_sendBtn == null || _inputBox == null || _chatInputMode == ChatInputMode.WaitingMode)
            {
                return;
            }

            _sendBtn.IsEnabled = !string.IsNullOrWhiteSpace(_inputBox.UserText) || _selectedObjectCount > 0;
        }

        /// <summary>
        /// Update the new task button icons: disabled look while the input holds text or images.
        /// </summary>
        private void UpdateNewTaskButtonState()
        {
            if (_newTaskBtn == null || !_newTaskBtn.Visible) return;
            if (_chatInputMode == ChatInputMode.WaitingMode) return;

            bool hasContent = !string.IsNullOrWhiteSpace(_inputBox?.UserText)
                              || _imageAttachmentContainer.HasImages;
            // The new task button looks disabled while the input holds text or images, matching
            // the guard in OnNewTaskButtonClicked.
            if (hasContent)
            {
                _newTaskBtn.UpdateIcons(
                    "Melratia.Assets.Images.AgentChat.new task-hollow-disabled.svg",
                    "Melratia.Assets.Images.AgentChat.new task-hollow-disabled.svg");
                return;
            }
            _newTaskBtn.UpdateIcons(
                "Melratia.Assets.Images.AgentChat.new task-hollow-default.svg",
                "Melratia.Assets.Images.AgentChat.new task-hollow-hover.svg");
        }

        #endregion

        #region Right-click Context Menu

        /// <summary>
        /// Show context menu on right click (background area).
        /// </summary>
        private void OnBackgroundMouseDown(object sender, MouseEventArgs e)
        {
            // A handled event means an inner control already showed its menu, so no second menu
            // opens.
            if (e.Handled) return;

            if (e.Buttons == MouseButtons.Alternate)
            {
                ShowContextMenuAt(e.Location);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Show context menu on input box right click.
        /// </summary>
        private void OnInputBoxRightClick(object sender, MouseEventArgs e)
        {
            var screenPos = _inputBox.PointToScreen(e.Location);
            ShowContextMenuAtScreen(screenPos);
        }

        /// <summary>
        /// Show context menu at specified position.
        /// </summary>
        private void ShowContextMenuAt(PointF relativeLocation)
        {
            var screenLocation = PointToScreen(relativeLocation);
            ShowContextMenuAtScreen(screenLocation);
        }

        /// <summary>
        /// Show context menu at screen position.
        /// </summary>
        private void ShowContextMenuAtScreen(PointF screenLocation)
        {
            // Only one context menu exists at a time; an open one is closed before a new one is
            // created.
            if (_contextMenu != null && !_contextMenu.IsDisposed)
            {
                _contextMenu.Close();
            }
            _contextMenu = new FloatingButtonContextMenu();
            _contextMenu.ShowAt(new Point((int)screenLocation.X, (int)screenLocation.Y));
        }

        #endregion

        /// <summary>
        /// Task card expanded/collapsed — adjust window size.
        /// </summary>
        private void OnTaskListContentHeightChanged(object sender, EventArgs e)
        {
            // Only the expanded window resizes
            if (_windowMode != ChatWindowMode.Expanded)
            {
                return;
            }

            // Without an input box the selection label height is used as the text height.
            int textHeight = _inputBox?.GetDesiredHeight() ?? SelectionLabelHeight;
            int newHeight = CalculateWindowHeight(textHeight);
            // When the height is unchanged the layout is still recomputed, since the content
            // inside the task list changed.
            if (newHeight != _currentHeight)
            {
                SetWindowHeight(newHeight);
            }
            else
            {
                OnWindowResize(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Right-click on task list container area shows context menu.
        /// </summary>
        private void OnTaskListContainerMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Handled) return;

            if (e.Buttons == MouseButtons.Alternate)
            {
                var screenPos = _taskListContainer.PointToScreen(e.Location);
                ShowContextMenuAtScreen(screenPos);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right-click on conversation area background shows context menu.
        /// </summary>
        private void OnConversationAreaMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Handled) return;

            if (e.Buttons == MouseButtons.Alternate)
            {
                var screenPos = _conversationArea.PointToScreen(e.Location);
                ShowContextMenuAtScreen(screenPos);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Right-click on inner container area (between inputBox and buttons) shows context menu.
        /// </summary>
        private void OnInnerContainerMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Handled) return;

            if (e.Buttons == MouseButtons.Alternate)
            {
                var screenPos = _innerContainer.PointToScreen(e.Location);
                ShowContextMenuAtScreen(screenPos);
                e.Handled = true;
            }
        }

        #region Command History Navigation

        /// <summary>
        /// Handle up arrow in input box - navigate to previous command or autocomplete.
        /// </summary>
        private void OnHistoryPrevious(object sender, EventArgs e)
        {
            if (_inputBox.IsAutocompleteActive)
            {
                _autocompletePopupWindow.SelectPrevious();
                return;
            }

            // A null result means there is no earlier entry, so the text stays as typed.
            var result = _historyNavigator.NavigatePrevious(_inputBox.UserText);
            if (result != null)
            {
                _inputBox.SetUserText(result);
                _inputBox.IsNavigatingHistory = true;
            }
        }

        /// <summary>
        /// Handle down arrow in input box - navigate to next command or autocomplete.
        /// </summary>
        private void OnHistoryNext(object sender, EventArgs e)
        {
            if (_inputBox.IsAutocompleteActive)
            {
                _autocompletePopupWindow.SelectNext();
                return;
            }

            if (_historyNavigator.CanNavigateNext)
            {
                var nextCommand = _historyNavigator.NavigateNext();
                _inputBox.SetUserText(nextCommand ?? string.Empty);
                // Reaching the draft clears the history flag, so editing it no longer counts as
                // history navigation.
                _inputBox.IsNavigatingHistory = !_historyNavigator.IsAtDraft;
            }
        }

        #endregion

        #region TaskCard Click Handler + Host Button

        /// <summary>
        /// Follow-up button on the selected TaskCard: enter follow-up mode and expand the window.
        /// </summary>
        private void OnFollowUpButtonClicked(object sender, EventArgs e)
        {
            _isFollowUpMode = true;
            ExpandWindow(null);
        }

        /// <summary>
        /// Handle new task button click.
        /// Creates new task, archives old one (stays in history, NOT deleted).
        /// </summary>
        private async void OnNewTaskButtonClicked(object sender, EventArgs e)
        {
            // A new task is refused while the input holds text or images, so no draft is lost.
            if (!string.IsNullOrWhiteSpace(_inputBox?.UserText) || _imageAttachmentContainer.HasImages)
            {
                return;
            }

            string cardTitle = !string.IsNullOrEmpty(_activeConversationTitle) ? _activeConversationTitle : "New Task";
            Logger.Debug($"NewTask card title: '{cardTitle}' (activeTitle='{_activeConversationTitle}')");

            // The flag is set before the await, so OnCurrentTaskChanged ignores the switch this
            // creates.
            _isNewTask = true;
            _isFollowUpMode = false;

            var newTask = await MelratiaDependencyInjection.TaskHistoryManager.CreateNewTaskAsync();
            string localTaskId = newTask.Id;
            // The archived card is given the new task's id together with the old conversation's
            // title and messages.
            var oldConv = new Core.History.ConversationTask(localTaskId, cardTitle, DateTime.UtcNow);
            oldConv.Messages.AddRange(_activeConversation);
            int cardWidth = _taskListContainer?.Width ?? DialogWidth - 18;
            _taskListContainer?.AddTask(oldConv, cardWidth);

            _previousLocalTaskId = localTaskId;

            _activeConversation.Clear();
            _activeConversationTitle = string.Empty;
            _conversationTitleLabel?.Invalidate();

            // Collapsed result mode returns to agent mode; any other mode is kept.
            var targetMode = _chatInputMode == ChatInputMode.CollapsedResultMode
                ? ChatInputMode.AgentMode
                : _chatInputMode;
            ApplyState(targetMode);
            RefreshConversationArea();
        }

        /// <summary>
        /// Handle CurrentTaskChanged.
        /// When the task switches to an empty task, mark as new task
        /// and remember the previous task id.
        /// </summary>
        private void OnCurrentTaskChanged(object sender, Core.History.TaskHistory.CurrentTaskChangedEventArgs e)
        {
            if (_isNewTask)
            {
                return;
            }
            // Only a switch from an existing task into an empty one counts as a new task.
            if (e.PreviousTask != null && e.NewTask.Messages.Count == 0)
            {
                _isNewTask = true;
                _previousLocalTaskId = e.PreviousTask.Id;
            }
        }

        /// <summary>
        /// Handle TaskCard click.
        /// </summary>
        private void OnTaskCardClicked(object sender, string taskId)
        {
        }

        #endregion

        #region Document Event Handlers

        /// <summary>
        /// Handle document opened for history panel refresh.
        /// </summary>
        private void OnDocumentOpenedForHistory(object sender, Rhino.DocumentEventArgs e)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                // The document event can arrive after the window is disposed, so the queued work
                // checks first.
                if (IsDisposed) return;
                ClearConversationStateForDocumentSwitch();
            });
        }

        #endregion
    }
}
