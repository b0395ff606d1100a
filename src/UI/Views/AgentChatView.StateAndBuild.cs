using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Controls.Views;
using CyreTra.UI.Helpers;
using CyreTra.UI.Models;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Agent Chat floating dialog using Eto.Forms.
    /// Embeds the ChatInputArea control, handles Enter key, window sizing, and close state callbacks.
    /// </summary>
    public partial class AgentChatView : BaseFloatingDialog
    {
        /// <summary>
        /// Shows the GH plug-in popup window with installed plug-ins from the capability index.
        /// </summary>
        private void ShowGhPluginPopup()
        {
            List<GhPluginPopupWindow.GhPluginItem> plugins = LoadInstalledGhPlugins();

            // The popup is created and its events are wired once, then reused, so the handlers are
            // not attached again on each open.
            if (_ghPluginPopupWindow == null)
            {
                _ghPluginPopupWindow = new GhPluginPopupWindow();
                _ghPluginPopupWindow.PluginSelected += OnGhPluginSelected;
                _ghPluginPopupWindow.Dismissed += (s, e) =>
                {
                    _ghPluginPopupWindow.Visible = false;
                };
            }

            // The plug-in list is reloaded on every open, so the picker reflects the current
            // index.
            _ghPluginPopupWindow.SetPlugins(plugins);

            // Position popup above the slash button
            var popupHeight = _ghPluginPopupWindow.ClientSize.Height;
            var popupPosition = CalculateSlashButtonPopupPosition(popupHeight);

            // Focus goes back to the input box before the popup is shown, so the caret stays where
            // the selected "(use ...)" hint will be inserted.
            _inputBox.Focus();
            _ghPluginPopupWindow.Location = popupPosition;
            _ghPluginPopupWindow.Visible = true;
        }

        /// <summary>
        /// Checks whether any token of a plug-in name matches one of the excluded
        /// agentic plug-in names.
        /// </summary>
        private static bool IsExcludedAgenticPlugin(string name)
        {
            // A null or empty name is never excluded, so the caller keeps such libraries in the
            // list.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Matching is by whole token, ignoring case. A name is excluded only when one
            // separated token equals an excluded name, not when it merely contains one as a
            // substring.
            var tokens = name.Split(PluginNameTokenSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                foreach (var excluded in ExcludedAgenticPluginNames)
                {
                    if (string.Equals(token, excluded, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the installed Grasshopper plug-ins from the persisted capability index.
        /// </summary>
        private List<GhPluginPopupWindow.GhPluginItem> LoadInstalledGhPlugins()
        {
            try
            {
                // The cache loads the store only when it holds no index. The async load is blocked
                // on synchronously here, so the first call can stall the UI thread until it
                // completes.
                var index = global::CyreTra.Core.GrasshopperCapabilities.GrasshopperCapabilityIndexCache.Shared.GetOrLoad(
                    () => {
                        var store = new global::CyreTra.Core.GrasshopperCapabilities.GrasshopperCapabilityIndexStore(
                            "grasshopper_capability_index_v1");
                        return store.LoadAsync().GetAwaiter().GetResult();
                    });
                // A missing index or library list gives an empty picker rather than an error.
                if (index?.Libraries == null)
                {
                    return new List<GhPluginPopupWindow.GhPluginItem>();
                }

                // Only third-party plug-ins appear in the picker, sorted by name ignoring case.
                return index.Libraries
                    .Where(l => l.SourceKind == "third_party_plugin")
                    .Where(l => !IsExcludedAgenticPlugin(l.Name))
                    .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(library => new GhPluginPopupWindow.GhPluginItem
                    {
                        Name = library.Name,
                        ComponentCount = library.ComponentCount
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any load failure is only logged at debug level, and the popup then opens with an
                // empty list.
                Logger.Debug("Failed to load installed GH plug-ins: " + ex.GetType().Name + ": " + ex.Message);
                return new List<GhPluginPopupWindow.GhPluginItem>();
            }
        }

        /// <summary>
        /// Handles GH plug-in selection: hides the popup and inserts a
        /// "(use &lt;plug-in&gt;)" hint at the caret.
        /// </summary>
        private void OnGhPluginSelected(object sender, string pluginName)
        {
            if (_ghPluginPopupWindow != null)
            {
                _ghPluginPopupWindow.Visible = false;
            }

            // An empty selection hides the popup without inserting text.
            if (!string.IsNullOrEmpty(pluginName))
            {
                _inputBox.InsertTextAtCaret("(use " + pluginName + ")");
            }
        }


        /// <summary>
        /// Updates the slash button visibility based on whether the current input text
        /// contains a recognized slash command. When the user has already typed a
        /// complete command, the slash button is hidden to keep the input clean.
        /// </summary>
        private void UpdateSlashButtonForInput(object sender, EventArgs e)
        {
            try
            {
                // Other modes set slash button visibility in ApplyBottomRegionState.
                // GrasshopperMode shows the button regardless of the text, so this handler must
                // not override it.
                if (_chatInputMode != ChatInputMode.AgentMode)
                {
                    // Only apply the "hide when recognized command" rule in AgentMode
                    return;
                }

                var shouldShow = global::CyreTra.Core.MelratiaDependencyInjection.IsSlashFeatureEnabled
                    && !InputHasRecognizedSlashCommand();

                // Visible is written only on a change, to avoid needless relayout on every
                // keystroke.
                if (_slashCommandsButton.Visible != shouldShow)
                {
                    _slashCommandsButton.Visible = shouldShow;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("UpdateSlashButtonForInput failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the input text starts with a slash and the command name
        /// part resolves to a registered slash command. Used to gate slash button
        /// visibility so the button stays visible while the user is typing a partial
        /// slash command name.
        /// </summary>
        private bool InputHasRecognizedSlashCommand()
        {
            var text = _inputBox?.UserText?.TrimStart();
            if (string.IsNullOrEmpty(text) || text[0] != '/')
            {
                return false;
            }

            // This scans from index 1 to the first whitespace or the end of the text. For "/foo
            // bar" the loop stops at 4, giving the command part "foo".
            int spaceIdx = 1;
            while (spaceIdx < text.Length && !char.IsWhiteSpace(text[spaceIdx]))
            {
                spaceIdx++;
            }

            var commandPart = text.Substring(1, spaceIdx - 1);
            // A lone "/" or "/ x" gives an empty command part. It counts as unrecognized, so the
            // slash button stays visible.
            if (string.IsNullOrEmpty(commandPart))
            {
                return false;
            }

            return global::CyreTra.Core.MelratiaDependencyInjection.SlashCommandRegistry
                .HasCommand(commandPart);
        }

        /// <summary>
        /// Applies new state to the 3-region layout (top, center, bottom).
        /// Layout recalculation is deferred until the new mode's visibility is fully applied.
        /// </summary>
        private void ApplyState(ChatInputMode newMode)
        {
            // _previousChatInputMode changes only on a real mode change, so applying the same mode
            // twice keeps the earlier distinct mode. The center region still receives the raw
            // previous mode, which can equal the new one.
            var previousMode = _chatInputMode;
            if (previousMode != newMode)
            {
                _previousChatInputMode = previousMode;
            }
            _chatInputMode = newMode;

            // Layout stays suspended while the three regions update, so resize handlers do not run
            // against a half-applied mode. It is cleared just before OnWindowResize runs once with
            // the final visibility.
            _layoutSuspended = true;
            ApplyTopRegionState(newMode);
            // The previous mode is passed so the center region can undo the waiting or
            // collapsed-result setup. It clears the "Thinking..." text when leaving WaitingMode
            // and restores the draft when leaving CollapsedResultMode.
            ApplyCenterRegionState(newMode, previousMode);
            ApplyBottomRegionState(newMode);

            // Update message display area when in CollapsedResultMode
            if (newMode == ChatInputMode.CollapsedResultMode && _collapsedMessageArea != null)
            {
                // Show only the last direct agent message in collapsed mode
                var lastAgentDirectMessage = _activeConversation
                    .LastOrDefault(m => m.Role == MessageRole.AgentDirect);
                // With no AgentDirect message, an empty list is shown, and the area can shrink to
                // zero height.
                var messagesToShow = lastAgentDirectMessage != null
                    ? new List<ChatMessage> { lastAgentDirectMessage }
                    : new List<ChatMessage>();

                // Allow more lines when the message carries an inline image
                _collapsedMessageArea.MaxDisplayLines =
                    lastAgentDirectMessage != null && !string.IsNullOrEmpty(lastAgentDirectMessage.InlineImageUrl)
                    ? 4
                    : 0;

                // The content height is read only after Refresh, so the size reflects the message
                // just set. Math.Max keeps a negative reported height from becoming a negative
                // size.
                _collapsedMessageArea.Refresh(messagesToShow);
                var collapsedMessageHeight = _collapsedMessageArea.ContentHeightForLayout;
                _collapsedMessageArea.Size = new Size(
                    _collapsedMessageArea.Width,
                    Math.Max(0, collapsedMessageHeight)
                );
            }

            // Hide center/bottom/inner-container during batch update to avoid intermediate frame glitches
            _centerRegion.Visible = false;
            _bottomRegion.Visible = false;
            // Visibility is captured before hiding, so an inner container that was hidden for the
            // new mode, as in WaitingMode, stays hidden when visibility is restored below.
            var innerWasVisible = _innerContainer?.Visible == true;
            if (_innerContainer != null) _innerContainer.Visible = false;

            // The height is computed while the center and bottom regions are hidden, so the
            // calculation runs before they reappear.
            var newHeight = CalculateWindowHeight(SelectionLabelHeight);
            SetWindowHeight(newHeight);

            _layoutSuspended = false;
            // This is called directly rather than waiting for SizeChanged, because SetWindowHeight
            // may leave the size unchanged and then no resize event fires.
            OnWindowResize(this, EventArgs.Empty);

            // Restore visibility
            _centerRegion.Visible = true;
            _bottomRegion.Visible = true;
            if (_innerContainer != null) _innerContainer.Visible = innerWasVisible;

            // Force immediate repaint
            if (innerWasVisible)
            {
                _innerContainer?.Invalidate();
            }
        }

        /// <summary>
        /// Updates top region UI elements based on the current state.
        /// </summary>
        private void ApplyTopRegionState(ChatInputMode mode)
        {
            var isExpanded = _windowMode == ChatWindowMode.Expanded;
            var isWaitingMode = mode == ChatInputMode.WaitingMode;

            // Inner container: visibility and card opacity via _innerContainerOpacity property.
            if (isExpanded && _innerContainer != null)
            {
                _innerContainer.Visible = !isWaitingMode;
                _innerContainerOpacity = isWaitingMode ? 0f : 1f;
                _innerContainer.Invalidate(); // trigger repaint so new opacity is applied
            }

            if (_taskListContainer != null)
            {
                _taskListContainer.Visible = isExpanded;
            }
        }

        /// <summary>
        /// Updates center region UI elements based on the current state.
        /// </summary>
        private void ApplyCenterRegionState(ChatInputMode newMode, ChatInputMode previousMode)
        {
            var isCollapsedWindow = _windowMode == ChatWindowMode.Collapsed;

            switch (newMode)
            {
                case ChatInputMode.WaitingMode:
                    // Show Lottie animation
                    _lottieLoader.ShowAnimation();

                    _inputBox.SetWaitingMode(true);

                    if (_isCompactingAnimationActive)
                    {
                        ApplyWaitingText("Compacting...");
                    }
                    else
                    {
                        // _thinkingTextIndex must stay within ThinkingTexts, or this indexing
                        // throws.
                        ApplyWaitingText(ThinkingTexts[_thinkingTextIndex]);
                    }

                    // Keep input box visible while waiting
                    _inputBox.Visible = true;

                    // Set background color: regular when collapsed, dark when expanded
                    var waitingBackgroundColor = isCollapsedWindow
                        ? MelratiaTheme.MelratiaBackgroundColor
                        : MelratiaTheme.MelratiaDarkBackgroundColor;
                    _inputBox.SetBackgroundColor(waitingBackgroundColor);
                    _lottieLoader.SetBackgroundColor(waitingBackgroundColor);
                    break;

                case ChatInputMode.CollapsedResultMode:
                    // Save current prompt text, then clear input box and show result area
                    _draftPromptText = _inputBox.UserText;

                    // Hide Lottie, hide input box, show message area
                    _lottieLoader.HideAnimation();
                    _inputBox.SetWaitingMode(false);
                    _inputBox.SetUserText(string.Empty); // Clear prompt text
                    _inputBox.Visible = false;
                    break;

                default:
                    // Hide Lottie, restore normal mode
                    _lottieLoader.HideAnimation();
                    _inputBox.Visible = true;

                    // If transitioning from WaitingMode, restore normal mode
                    if (previousMode == ChatInputMode.WaitingMode)
                    {
                        _inputBox.SetWaitingMode(false);
                        _inputBox.SetUserText(string.Empty); // Clear "Thinking..." text
                        _inputBox.SetBackgroundColor(MelratiaTheme.MelratiaBackgroundColor); // Restore transparent background
                        _lottieLoader.SetBackgroundColor(MelratiaTheme.MelratiaBackgroundColor); // Restore Lottie background too
                    }
                    else if (previousMode == ChatInputMode.CollapsedResultMode)
                    {
                        _inputBox.SetBackgroundColor(MelratiaTheme.MelratiaBackgroundColor); // Restore transparent background
                        // Restore the saved draft prompt, if any
                        if (!string.IsNullOrEmpty(_draftPromptText))
                        {
                            _inputBox.SetUserText(_draftPromptText);
                            _draftPromptText = string.Empty;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates bottom region UI elements based on the current state.
        /// </summary>
        private void ApplyBottomRegionState(ChatInputMode mode)
        {
            var isCollapsedWindow = _windowMode == ChatWindowMode.Collapsed;
            var hasConversation = mode == ChatInputMode.AgentMode && _activeConversation.Count > 0;
            var inCollapsedFollowUp = hasConversation && isCollapsedWindow;

            // Swap New Task button icons when entering or leaving CollapsedResultMode.
            if (_newTaskBtn != null)
            {
                // The icon was hollow before this call unless the last mode was
                // CollapsedResultMode and no collapsed follow-up was active. Comparing it with the
                // wanted state means UpdateIcons runs only on a real change, not on every state
                // application.
                var wasHollow = _previousCollapsedFollowUp || _previousMode != ChatInputMode.CollapsedResultMode;
                var wantHollow = mode != ChatInputMode.CollapsedResultMode;

                if (wantHollow != wasHollow)
                {
                    if (wantHollow)
                    {
                        _newTaskBtn.UpdateIcons(
                            "Melratia.Assets.Images.AgentChat.new task-hollow-default.svg",
                            "Melratia.Assets.Images.AgentChat.new task-hollow-hover.svg");
                    }
                    else
                    {
                        _newTaskBtn.UpdateIcons(
                            "Melratia.Assets.Images.AgentChat.new task-default.svg",
                            "Melratia.Assets.Images.AgentChat.new task-hover.svg");
                    }
                }
            }

            // These two fields must be written after the icon comparison above, because that
            // comparison reads the values left by the previous call.
            _previousCollapsedFollowUp = inCollapsedFollowUp;
            _previousMode = mode;

            switch (mode)
            {
                case ChatInputMode.WaitingMode:
                    _sendBtn.Visible = false;
                    _newTaskBtn.Visible = false;
                    _followUpBtn.Visible = false;
                    _attachmentButton.Visible = false;
                    _selectionButton.Visible = false;
                    _slashCommandsButton.Visible = false;
                    break;

                case ChatInputMode.AgentMode:
                    _sendBtn.Visible = true;
                    _newTaskBtn.Visible = hasConversation;
                    _followUpBtn.Visible = false;
                    _attachmentButton.Visible = true;
                    _selectionButton.Visible = false;
                    // Swap icon back to slash command in agent mode
                    _slashCommandsButton.UpdateIcons(
                        "Melratia.Assets.Images.AgentChat.slash functions-default.svg",
                        "Melratia.Assets.Images.AgentChat.slash functions-hover.svg");
                    _slashCommandsButton.Visible = global::CyreTra.Core.MelratiaDependencyInjection.IsSlashFeatureEnabled
                        && !InputHasRecognizedSlashCommand();
                    _inputBox.SetPlaceholder(ResolvePlaceholder(hasConversation));
                    break;

                case ChatInputMode.SelectionMode:
                    _sendBtn.Visible = true;
                    _newTaskBtn.Visible = false;
                    _followUpBtn.Visible = false;
                    _attachmentButton.Visible = false;
                    _selectionButton.Visible = true;
                    _slashCommandsButton.Visible = false;
                    break;

                case ChatInputMode.RenderMode:
                    _sendBtn.Visible = true;
                    _newTaskBtn.Visible = false;
                    _followUpBtn.Visible = false;
                    _attachmentButton.Visible = true; // Enable attachment capability in render mode
                    _selectionButton.Visible = false;
                    _slashCommandsButton.Visible = false;
                    break;

                case ChatInputMode.GrasshopperMode:
                    _sendBtn.Visible = true;
                    _newTaskBtn.Visible = false;
                    _followUpBtn.Visible = false;
                    _attachmentButton.Visible = true;
                    _selectionButton.Visible = false;
                    // Use the GH plug-in icon for GH-specific slash commands
                    _slashCommandsButton.UpdateIcons(
                        "Melratia.Assets.Images.AgentChat.gh-plugin-default.svg",
                        "Melratia.Assets.Images.AgentChat.gh-plugin-hover.svg");
                    _slashCommandsButton.Visible = global::CyreTra.Core.MelratiaDependencyInjection.IsSlashFeatureEnabled;
                    break;

                case ChatInputMode.CollapsedResultMode:
                    _sendBtn.Visible = false;
                    _newTaskBtn.Visible = true;
                    _followUpBtn.Visible = true;
                    _attachmentButton.Visible = false;
                    _selectionButton.Visible = false;
                    _slashCommandsButton.Visible = false;
                    break;
            }

            UpdateNewTaskButtonState();
        }

        /// <summary>
        /// Builds the Eto.Forms layout with the ChatInputArea embedded.
        /// </summary>
        private void BuildUI()
        {
            InitializeWindowMode();

            // Input box
            _inputBox = new ChatInputArea(PlaceholderText);
            _inputBox.SetBackgroundColor(MelratiaTheme.MelratiaBackgroundColor);
            // Several handlers are attached to TextChanged. They run in the order they are added.
            _inputBox.EnterPressed += (s, e) => HandleSendMessage();
            _inputBox.SlashCommandSubmitted += OnSlashCommandSubmitted;
            _inputBox.SlashCommandTyping += OnSlashCommandTyping;
            _inputBox.TabPressed += OnTabPressed;
            _inputBox.EscapePressed += OnEscapePressed;
            _inputBox.HistoryPrevious += OnHistoryPrevious;
            _inputBox.HistoryNext += OnHistoryNext;
            _inputBox.RightClick += OnInputBoxRightClick;
            _inputBox.HeightChangeRequested += OnInputHeightChangeRequested;
            _inputBox.TextChanged += OnInputTextChangedForRenderMode;
            _inputBox.TextChanged += OnInputTextChangedForGrasshopperMode;
            // Hide the slash button while the input holds a recognized slash command
            _inputBox.TextChanged += UpdateSlashButtonForInput;

            // Autocomplete popup
            _autocompletePopupWindow = new AutocompletePopupWindow();
            _autocompletePopupWindow.CommandSelected += OnAutocompleteCommandSelected;
            _autocompletePopupWindow.Dismissed += (s, e) => HideAutocomplete();

            // Selection indicator (3 components: icon + label + dismiss)
            _selectionIndicator = new SelectionIndicator(75, SelectionLabelHeight, 10);

            // View capture indicator
            _viewIndicator = new ViewIndicator();

            // GH plug-in context indicator
            _ghDocIndicator = new GhDocIndicator();

            // Send button
            _sendBtn = new SendButton();
            _sendBtn.Click += (s, e) =>
            {
                // A send first tries to submit the text as a slash command. Only text that is not
                // handled that way is sent as a normal message.
                if (!_inputBox.TrySubmitAsSlashCommand())
                {
                    HandleSendMessage();
                }
            };
            _inputBox.TextChanged += (s, e) =>
            {
                UpdateSendButtonState();
                UpdateNewTaskButtonState();
            };

            // Expand/Collapse button — icon reflects current mode
            // Collapsed state = "expand to chat" icon, Expanded state = "collapse to input" icon
            var expandIcon = _windowMode == ChatWindowMode.Collapsed
                ? "Melratia.Assets.Images.AgentChat.Chat window-expand.svg"
                : "Melratia.Assets.Images.AgentChat.Chat window-collapse.svg";
            _expandCollapseBtn = new ImageBasedButton(expandIcon, expandIcon, 18);
            _expandCollapseBtn.Clicked += (s, e) => ToggleWindowMode();

            // Attachment button
            _attachmentButton = new AttachmentButton();
            _attachmentButton.ImageSelected += OnImageSelected;

            // Selection button (for selection mode optional context insertion)
            _selectionButton = new ImageBasedButton(
                "Melratia.Assets.Images.AgentChat.selection suggestion-default.svg",
                "Melratia.Assets.Images.AgentChat.selection suggestion-hover.svg",
                18);
            _selectionButton.Clicked += OnSelectionButtonClicked;
            _selectionButton.Visible = false;

            // Slash commands button
            _slashCommandsButton = new ImageBasedButton(
                "Melratia.Assets.Images.AgentChat.slash functions-default.svg",
                "Melratia.Assets.Images.AgentChat.slash functions-hover.svg",
                18);
            _slashCommandsButton.Clicked += OnSlashCommandsButtonClicked;
            _slashCommandsButton.Visible = false;

            // Image attachment container
            _imageAttachmentContainer = new ImageAttachmentContainer();
            _imageAttachmentContainer.AttachmentAdded += (s, attachment) => UpdateNewTaskButtonState();
            // Reaching the attachment limit disables the attachment button. A removal or a clear
            // enables it again.
            _imageAttachmentContainer.AttachmentLimitReached += (s, e) => _attachmentButton.IsEnabled = false;
            _imageAttachmentContainer.AttachmentRemoved += (s, attachment) =>
            {
                _attachmentButton.IsEnabled = true;
                OnAttachmentRemoved(s, attachment);
                UpdateNewTaskButtonState();
            };
            _imageAttachmentContainer.Cleared += (s, e) =>
            {
                _attachmentButton.IsEnabled = true;
                OnAttachmentsCleared(s, e);
                UpdateNewTaskButtonState();
            };

            // New Task button (initially hidden)
            _newTaskBtn = new ImageBasedButton(
                "Melratia.Assets.Images.AgentChat.new task-hollow-default.svg",
                "Melratia.Assets.Images.AgentChat.new task-hollow-hover.svg",
                NewTaskButtonWidth,
                WaitingModeBottomPadding);
            _newTaskBtn.Clicked += OnNewTaskButtonClicked;
            _newTaskBtn.Visible = false;

            // Follow up button
            _followUpBtn = new ImageBasedButton("Melratia.Assets.Images.AgentChat.follow up-default.svg",
                                                 "Melratia.Assets.Images.AgentChat.follow up-hover.svg",
                                                 FollowUpButtonWidth,
                                                 WaitingModeBottomPadding);
            _followUpBtn.Clicked += OnFollowUpButtonClicked;
            _followUpBtn.Visible = false;

            // Task list container
            _taskListContainer = new TaskListContainer();
            _taskListContainer.TaskCardClicked += OnTaskCardClicked;
            _taskListContainer.MouseDown += OnTaskListContainerMouseDown;
            _taskListContainer.ContentHeightChanged += OnTaskListContentHeightChanged;

            _conversationTitleLabel = CreateConversationTitleLabel();

            // Conversation area (multiple messages - single bubble per message)
            _conversationArea = new ConversationArea { ShowSeparatorWhenEmpty = false };
            _conversationArea.MouseDown += OnConversationAreaMouseDown;
            _conversationArea.ContentHeightChanged += OnConversationContentHeightChanged;

            // Collapsed message area (shows the latest result in compact form)
            _collapsedMessageArea = new ConversationArea { ShowSeparatorWhenEmpty = false, MinContentHeight = 0 };
            _collapsedMessageArea.ContentHeightChanged += OnCollapsedMessageAreaHeightChanged;
            _collapsedMessageArea.Visible = false; // Hidden by default, visible only in CollapsedResultMode

            // Unified scrollable: contains task list + conversation via PixelLayout overlay
            // _taskListContainer and _conversationArea are added directly to its inner
            // PixelLayout to preserve Scrollable's resize/scrollbar behavior.
            _unifiedLayout = new PixelLayout();
            // ExpandContentHeight is false, so the inner PixelLayout keeps its own height, and the
            // scrollable can scroll through tall task and conversation content.
            _unifiedScrollable = new Scrollable
            {
                Content = _unifiedLayout,
                Border = BorderType.None,
                ExpandContentHeight = false,
                Visible = false,
            };
            _unifiedScrollable.HideScrollbars();

            // Overlaid subviews
            _unifiedLayout.Add(
                _taskListContainer,
                0,
                0);
            _unifiedLayout.Add(
                _conversationTitleLabel,
                0,
                0);
            _unifiedLayout.Add(
                _conversationArea,
                0,
                0);

            _loadingAnimationJson = MelratiaTheme.LoadAnimationJson(
                "Melratia.Assets.Animations.MELRATIA loading animation.json");
            _compactingAnimationJson = MelratiaTheme.LoadAnimationJson(
                "Melratia.Assets.Animations.MELRATIA compacting animation.json");
            _lottieLoader = new LottieLoader(_loadingAnimationJson, LottieAnimationSize);
            _lottieLoader.Visible = false;
            _lottieLoader.OnLoopCompleted += HandleLottieLoopCompleted;
            _thinkingElapsedLabel = new Label
            {
                Font = MelratiaTheme.GetFontRegular(10f, true),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                Visible = false
            };

            // Top, center and bottom regions
            _topRegion = new PixelLayout();
            _centerRegion = new PixelLayout();
            _bottomRegion = new PixelLayout();

            _topRegion.Add(_expandCollapseBtn, 0, 0);

            _centerRegion.Add(_lottieLoader, 0, 0);
            _centerRegion.Add(_inputBox, 0, 0);
            _centerRegion.Add(_thinkingElapsedLabel, 0, 0);

            _bottomRegion.Add(_sendBtn, 0, 0);
            _bottomRegion.Add(_newTaskBtn, 0, 0);
            _bottomRegion.Add(_followUpBtn, 0, 0);
            _bottomRegion.Add(_attachmentButton, 0, 0);
            _bottomRegion.Add(_selectionButton, 0, 0);
            _bottomRegion.Add(_slashCommandsButton, 0, 0);
            _bottomRegion.Add(_selectionIndicator.IconView, 0, 0);
            _bottomRegion.Add(_selectionIndicator.LabelView, 0, 0);
            _bottomRegion.Add(_viewIndicator.LabelView, 0, 0);
            _bottomRegion.Add(_ghDocIndicator.LabelView, 0, 0);

            // === Overlay dim for approval dialog ===
            // Hidden Drawable added last to the layout so it sits on top of all
            // previously-added controls.
            _approvalDimOverlay = new Eto.Forms.Drawable { Visible = false };
            _approvalDimOverlay.Paint += OnApprovalDimOverlayPaint;

            // Assemble 3-region layout:
            // CollapsedMessageArea is at top but positioned in allocated space below divider
            // UnifiedScrollable is positioned in allocated space below divider - initially hidden
            _layout.Add(_collapsedMessageArea,          0, 0); // Top allocated space (below divider)
            _layout.Add(_unifiedScrollable,             0, 0); // Allocated space below divider, initially hidden
            _layout.Add(_imageAttachmentContainer,      0, 0); // Top region
            _layout.Add(_topRegion,                      0, 0); // Top Region
            _layout.Add(_centerRegion,                   0, 0); // Center Region
            _layout.Add(_bottomRegion,                   0, 0); // Bottom Region
            // The z-order follows the order of addition, so nothing may be added after this
            // overlay.
            _layout.Add(_approvalDimOverlay,              0, 0); // Overlay dim — covers everything

            Content = _layout;

            // Resize on content change
            SizeChanged += OnWindowResize;
            // Recompute autocomplete popup position when window moves
            LocationChanged += OnWindowLocationChanged;
        }

        /// <summary>
        /// Handles window location change to recompute autocomplete popup position.
        /// </summary>
        private void OnWindowLocationChanged(object sender, EventArgs e)
        {
            if (_autocompletePopupWindow?.Visible == true && _inputBox.IsAutocompleteActive)
            {
                // The expression is 4 when any commands exist and 0 otherwise. The popup is
                // therefore 4 × PopupItemHeight + 16 tall, or 16 tall when empty.
                var visibleCount = Math.Min(_autocompletePopupWindow.HasCommands ? 4 : 0, 4);
                var popupHeight = visibleCount * PopupItemHeight + 16;

                // Calculate X position: center the popup above the input box
                var popupX = CalculatePopupX(16, PopupWidth);

                // Calculate Y position: ABOVE the input box (popup grows upward)
                var cardPadding = 9; // Fixed: padding within the center region (between edge and input box)
                // The bottom band is 9 + 18 + 9 = 36. A negative popupY places the popup above the
                // window's top edge.
                var bottomRegionHeight = cardPadding + 18 + 9; // Padding + button height (18px) + vertical padding (9px)
                var popupY = bottomRegionHeight - popupHeight;

                var absoluteX = Location.X + popupX;
                var absoluteY = Location.Y + popupY;
                _autocompletePopupWindow.Location = new Point(absoluteX, absoluteY);
            }
        }
    }
}
