using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core;
using CyreTra.Core.Client;
using CyreTra.Core.Connection;
using CyreTra.Core.Events;
using CyreTra.Core.History;
using CyreTra.Core.Logging;
using CyreTra.Core.SlashCommands;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Controls.Views;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Agent chat interface positioned above the main button.
    /// Features a two-layer design with inner container and outer shell.
    /// </summary>
    public partial class AgentChatView : Base.BaseFloatingDialog
    {
        #region Properties
        
        /// <summary>
        /// This fixed width is also used for every size change in SetWindowHeight.
        /// </summary>
        protected override int DialogWidth => 366;

        protected override int DialogHeight => _currentHeight;

        protected override int BorderRadius => 16;

        protected override Color DialogBackgroundColor
        {
            get
            {
                if (_windowMode != ChatWindowMode.Expanded)
                {
                    return MelratiaTheme.MelratiaBackgroundColor;
                }
                return MelratiaTheme.MelratiaDarkBackgroundColor;
            }
        }

        /// <summary>True when the collapsed window is waiting and showing the recall phase.</summary>
        private bool IsCollapsedRecallingPhase =>
            _windowMode == ChatWindowMode.Collapsed
            && _chatInputMode == ChatInputMode.WaitingMode
            && !_collapsedThinkingPhase
            && _isRecallingPhase;
        
        #region Geometry Constants
        
        // Container dimensions
        private const int MinDialogHeight = 124;
        /// <summary>
        /// The window starts at the minimum height, and SetWindowHeight later keeps it in step with
        /// the real height.
        /// </summary>
        private int _currentHeight = MinDialogHeight;
        /// <summary>
        /// -1 means no layout has run yet, so the first input height always triggers a layout.
        /// </summary>
        private int _lastLayoutInputHeight = -1;
        private const int BottomSectionHeight = 32;
        private const int WaitingModeBottomPadding = 27; // Extra padding below button row in WaitingMode
        private const int SelectionIconSize = 18;
        private const int SelectionLabelHeight = 20;
        private const int IconLabelSpacing = 8;
        private const int CloseButtonSize = 18;
        private const int AttachmentIconSize = 18;
        private const int SlashCommandsButtonGap = 2;
        private const int NewTaskButtonWidth = 81;
        private const int FollowUpButtonWidth = 81;
        private const int CollapsedResultBottomPadding = 16;
        private const int LottieAnimationSize = 32;
        private const int CollapsedThinkingGap = 6;
        private const int ThinkingTimerTopGap = 2;
        
        // Collapsed mode streaming area
        private const int CollapsedModeMaxHeight = 356;
        
        // New expanded mode geometry
        private const int MaxOuterWindowHeight = 725;
        private const int TaskCardHeight = 48;
        private const int ConversationTitleHeight = 30;
        /// <summary>
        /// This caps how many messages are passed to the conversation drawable, not how many are
        /// kept.
        /// </summary>
        private const int MaxConversationMessages = 50;

        // Layout heights
        private const int InnerContainerBaseHeight = 102;  // 36 top + 16 content pad + 24 input + 9/0 attachment + 32 bottom + 16 bottom pad + 9 attachment-above-button (without attachment: 86 + 16)
        private const int ContentPadding = 16;
        private const int ConversationBottomGap = 24;
        private const int ConversationTitleTopPadding = 12;
        private const int ConversationTitleBottomPadding = 9;
        
        #endregion
        
        #region UI Regions
        
        // Top region
        private PixelLayout _topRegion;
        // Center regions
        private PixelLayout _centerRegion;
        private Label _thinkingElapsedLabel;
        // Bottom region
        private PixelLayout _bottomRegion;
                
        // Input box and buttons
        private ChatInputArea _inputBox;
        private int _inputBoxAbsoluteY = 0;  // tracked in OnWindowResize for popup positioning
        private SendButton _sendBtn;
        private ImageBasedButton _expandCollapseBtn;
        private SelectionIndicator _selectionIndicator;
        private ViewIndicator _viewIndicator;
        private GhDocIndicator _ghDocIndicator;
        private AttachmentButton _attachmentButton;
        private ImageBasedButton _selectionButton;
        private ImageAttachmentContainer _imageAttachmentContainer;
        private AutocompletePopupWindow _autocompletePopupWindow;
        private SmartSelectionContextMenu _selectionMenu;
        
        // Windows mode buttons
        private ImageBasedButton _newTaskBtn;
        private ImageBasedButton _followUpBtn;
        
        // Collapsed mode buttons
        private ImageBasedButton _slashCommandsButton;

        // Collapsed mode streaming area
        private ConversationArea _collapsedMessageArea;

        // Task list card (expanded mode + WaitingMode only)
        private TaskListContainer _taskListContainer;

        // Conversation area label drawn above the history area
        private Drawable _conversationTitleLabel;

        // Conversation area (Drawable inside Scrollable)
        private ConversationArea _conversationArea;

        // Unified scrollable: holds conversation title + task list + conversation rows together
        private Scrollable _unifiedScrollable;
        private PixelLayout _unifiedLayout; // content of unified scrollable

        private bool _autocompleteOpenedFromButton;
        /// <summary>True when a user has linked their own local file (skip FileSelectionWindow).</summary>
        private bool _hasLinkedFile = false;
        
        // Lottie loading state
        private LottieLoader _lottieLoader;
        private string _loadingAnimationJson;
        private string _compactingAnimationJson;
        private bool _isCompactingAnimationActive;
        
        #endregion
        
        #region State
        
        private string _activeConversationTitle = string.Empty;

        private int _selectedObjectCount = 0;

        // Persistent command history navigator
        private HistoryNavigator _historyNavigator;

        // Current Rhino selection context (for smart selection menu)
        private SelectionContext _currentSelectionContext = null;

        // Current window mode
        private ChatWindowMode _windowMode = ChatWindowMode.Collapsed;
        private ChatInputMode _chatInputMode = ChatInputMode.AgentMode;
        private ChatInputMode _previousChatInputMode = ChatInputMode.AgentMode;
        /// <summary>
        /// This is shown in the empty input box.
        /// </summary>
        private const string PlaceholderText = "What can I help you build?";
        private const string SyncPromptPlaceholder = "/sync to update Melratia on your project context";
        private CancellationTokenSource _waitingCancellation;
        private bool _isStopping;
        private bool _stopTimedOut;

        // Draft prompt persistence
        private readonly List<ChatMessage> _activeConversation = new List<ChatMessage>();
        private string _draftPromptText = string.Empty;

        // Tracks the in-progress tool message so UpdateLastAgentMessage can skip it
        private ChatMessage _inProgressToolMessage;

        // Spinner timer for in-progress tool messages (rotates braille frames)
        private UITimer _spinnerTimer;

        // Last completed tool label — kept for overlay rendering alongside streaming text
        private ChatMessage _lastCompletedToolMessage;

        // The streaming DirectMessage drafted and shown on the collapsed overlay during thinking gaps
        private ChatMessage _streamingDirectMessage;

        // Pending inline image from TextMessageContent (for collapsed result mode)
        private string _pendingImageUrl;

        // Whether collapsed window is in thinking gap (gap between tool completion and next event)
        private bool _collapsedThinkingPhase;

        // Index into _activeConversation where current streaming turn began (for grouping pause filter)
        private int _collapsedStreamingStartIndex;

        // Whether collapsed window has reached max height (content scrolls instead of expanding)
        private bool _collapsedAtMaxHeight;

        // Whether the collapsed window is in recalling phase (showing recall animation instead of thinking)
        private bool _isRecallingPhase;
        /// <summary>
        /// New-task and follow-up modes choose between starting a task and continuing one.
        /// </summary>
        private bool _isNewTask = false;         // maps to POST /api/task
        private string _previousLocalTaskId;
        private bool _previousCollapsedFollowUp;   // whether the last bottom-region pass was a collapsed follow-up
        private ChatInputMode _previousMode;     // track input text/mode changes
        private bool _isFollowUpMode = false;    // maps to PATCH /api/task/{id}
        /// <summary>
        /// This is internal so related partial code can read it. It is set before
        /// LoadHistoryIfNeeded, which consumes the reconnect flag.
        /// </summary>
        internal bool _isReconnectedStart = false; // true when window opens during an active reconnected session
        private bool _inConversationHeightRefresh;
        private bool _inCollapsedHeightRefresh;
        
        private ApprovalWindow _approvalWindow;
        private Drawable _approvalDimOverlay;
        private MelratiaClient _approvalSubscribedClient;
        private Action<string, string, JObject> _onApprovalRequiredHandler;
        private bool _approvalTimedOut = false;
        private bool _hiddenForCollapsedApproval = false; // True when collapsed view was hidden because approval fired during WaitingMode
        private const int PopupItemHeight = 44;
        private const int PopupWidth = 250;
        private const int PopupPadding = 8;
        private FloatingButtonContextMenu _contextMenu;
        private UITimer _selectionPollTimer;

        // Guards Instance.DocumentOpened/ActiveDocumentChanged subscriptions so they are added/removed together.
        // Prevents the handler from firing after UninitializePlaceholderState has unsubscribed it.
        private bool _ghEventsHooked;

        // Set of GH documents GH_Canvas events are currently hooked for. Lets us detect new documents
        // here (instead of via Instance.DocumentOpened) because a document has no Canvas events until a
        // component palette opens; the active-document poll attaches them once the editor exists.
        private readonly HashSet<GH_Document> _hookedDocs = new HashSet<GH_Document>();

        // Pre-created GH plugin popup window
        private GhPluginPopupWindow _ghPluginPopupWindow;

        // Set while ApplyState or a send rearranges the controls, when layout shouldn't run
        private bool _layoutSuspended = false;

        // Prevents reentrant OnWindowResize calls
        private bool _inOnWindowResize = false;
        private EventHandler _floatingButtonWorkCancelledHandler;
        private Action<string> _onRenderImageHandler;

        private Action<string> _onTextChunkHandler;
        private Action<MelratiaClient.StreamEventInfo> _onProgressMessageHandler;
        private Action<MelratiaClient.StreamEventInfo> _onToolCompletedHandler;

        private Action _onThinkingStartedHandler;
        private Action _onThinkingDismissedHandler;
        private Action<string> _onBackendTaskIdReceivedHandler;
        private Action _onStopTimedOutHandler;

        // Thinking / waiting animation state
        private bool _isThinkingAnimationActive;
        private int _thinkingTextIndex;
        private static readonly string[] ThinkingTexts = new[]
        {
            "Thinking deeply...",
            "Analyzing geometry...",
            "Optimizing parameters...",
            "Evaluating constraints...",
            "Simulating solutions...",
            "Scanning history...",
            "Gathering references...",
        };
        private AgentStreamingService _currentStreamingService;

        // Track subscribed MelratiaClient so we can unsubscribe from the correct instance on cancel
        private MelratiaClient _subscribedMelratiaClient;
        private Action<string, string> _onMelratiaClientTitleGeneratedHandler;
        private UITimer _elapsedTimer;
        private DateTime? _thinkingStartTime;

        #endregion
        
        // Dual-layer design properties
        private const int DualLayerInset = 9;

        // Generating animation
        private Drawable _innerContainer;
        private float _innerContainerOpacity;
        private UITimer _animationTimer;
        private const int AnimationDurationMs = 200;
        private const int AnimationFrameMs = 17;
        private DateTime _animationStartTime;
        private float _animationTargetOpacity;
        private bool _historyLoadStarted;
        /// <summary>
        /// The epoch increases per history load so results from an older load can be told apart.
        /// </summary>
        private int _historyLoadEpoch;
        private bool _hiddenForFileSwitch;
        /// <summary>
        /// This limits how many times a hidden-for-file-switch reveal may be postponed.
        /// </summary>
        private const int MaxFileSwitchRevealExtensions = 3;

        #endregion

        #region Constructor

        public AgentChatView()
        {
            // Order matters: specifics, then UI, then placeholder state. ApplyState and
            // UpdateSelectionState need the built controls.
            InitializeChatSpecifics();
            BuildUI();
            InitializePlaceholderState();
            // A linked local file skips file selection and goes straight to agent mode, but only
            // from the initial normal mode.
            if (_hasLinkedFile && _chatInputMode == ChatInputMode.AgentMode)
            {
                ApplyState(ChatInputMode.AgentMode);
            }
            // Initialize selection state
            UpdateSelectionState();
            
            // Initialize persistent command history
            _historyNavigator = new HistoryNavigator(CommandHistoryStore.Instance);
            _historyNavigator.RefreshHistory(CurrentChatSessionId);
            
            // Subscribe to Rhino object selection events for state transitions
            RhinoEventManager.Instance.ObjectsSelected += OnRhinoObjectsSelected;
            RhinoEventManager.Instance.ObjectsDeselected += OnRhinoObjectsDeselected;
            RhinoEventManager.Instance.AllObjectsDeselected += OnRhinoAllObjectsDeselected;
            
            // Poll the selection on a UI thread timer every 0.35 seconds while the chat window is alive,
            // as a workaround for lost deselect events.
            _selectionPollTimer = new UITimer { Interval = 0.35 };
            _selectionPollTimer.Elapsed += OnSelectionPollTick;
            _selectionPollTimer.Start();

            // Subscribe to task changes so the title can reflect the currently loaded task
            MelratiaDependencyInjection.TaskHistoryManager.CurrentTaskChanged += OnCurrentTaskChanged;

            // Load title from currently active task on open
            var currentTask = MelratiaDependencyInjection.TaskHistoryManager.CurrentTask;
            // An empty title is ignored so the default title stays.
            if (currentTask != null && !string.IsNullOrEmpty(currentTask.Title))
            {
                _activeConversationTitle = currentTask.Title;
            }

            _background.MouseDown += OnBackgroundMouseDown;
            
            // Subscribe to connection-restored events to refresh history
            MelratiaDependencyInjection.ConnectionManager.StatusChanged += OnConnectionStatusChangedForHistory;

            // Capture reconnect state BEFORE LoadHistoryIfNeeded consumes the flag
            _isReconnectedStart = MelratiaDependencyInjection.ConnectionManager.ActiveConnection is MelratiaClient connReconnected
                                  && connReconnected.IsConnected
                                  && connReconnected.IsReconnectedSession
                                  && !string.IsNullOrEmpty(connReconnected.CurrentSessionId);
            if (_isReconnectedStart)
            {
                // Show window immediately with loading state and override file-switch visibility
                ExpandWindow(null);
                _hiddenForFileSwitch = true;
            }

            LoadHistoryIfNeeded();

            // Also verify history when a new document opens
            RhinoEventManager.Instance.DocumentOpened += OnDocumentOpenedForHistory;

            // Also verify history when active document changes (e.g. tab switch)
            RhinoEventManager.Instance.ActiveDocumentChanged += OnActiveDocumentChangedForHistory;
        }
        
        /// <summary>
        /// Custom specific initialization for chat window.
        /// </summary>
        private void InitializeChatSpecifics()
        {
            // Disable topmost - window will behave like a normal Rhino window
            Topmost = false;
        }
        
        #endregion
        
        #region Composer Auto-Population
        
        public void SetInputText(string text)
        {
            // This does nothing before BuildUI creates the input box.
            if (_inputBox != null)
            {
                _inputBox.SetUserText(text);
                _inputBox.Focus();
            }
        }

        // Call this instead of directly calling conversation area Invalidate() from outside
        internal void InvalidateConversationAreas()
        {
            // This is the single entry point that invalidates both conversation views, whichever
            // one exists.
            _conversationArea?.Invalidate();
            _collapsedMessageArea?.Invalidate();
        }

        // Add a user message to the active conversation
        private void AddUserMessage(string text, List<Bitmap> thumbnails = null)
        {
            _activeConversation.Add(new ChatMessage
            {
                Role = MessageRole.User,
                Content = text,
                Timestamp = DateTime.UtcNow,
                IsStreaming = false,
                AttachedImageThumbnails = thumbnails
            });
        }

        // Add an agent message to the active conversation
        private ChatMessage AddAgentMessage(string text, bool isStreaming = false)
        {
            var msg = new ChatMessage
            {
                Role = MessageRole.AgentDirect,
                Content = text,
                Timestamp = DateTime.UtcNow,
                IsStreaming = isStreaming
            };
            _activeConversation.Add(msg);
            return msg;
        }

        // Add a message with explicit role
        private ChatMessage AddAgentMessage(string text, MessageRole role, bool isStreaming = false)
        {
            var msg = new ChatMessage
            {
                Role = role,
                Content = text,
                Timestamp = DateTime.UtcNow,
                IsStreaming = isStreaming
            };
            _activeConversation.Add(msg);
            return msg;
        }
        
        private void UpdateLastAgentMessage(string text, bool isStreaming)
        {
            // This searches backwards so only the newest AgentDirect message is changed. If there
            // is none, nothing happens.
            for (int i = _activeConversation.Count - 1; i >= 0; i--)
            {
                if (_activeConversation[i].Role == MessageRole.AgentDirect)
                {
                    _activeConversation[i].Content = text;
                    _activeConversation[i].IsStreaming = isStreaming;
                    return;
                }
            }
        }

        private void UpdateLastToolMessage(string completedLabel, Bitmap screenshot = null, string scriptCode = null)
        {
            // The tracked in-progress message is consumed and cleared first, so a second
            // completion cannot hit the same message. The backward scan is only used when it was
            // not tracked.
            var target = _inProgressToolMessage;
            _inProgressToolMessage = null;

            if (target == null)
            {
                for (int i = _activeConversation.Count - 1; i >= 0; i--)
                {
                    if (_activeConversation[i].Role == MessageRole.AgentTask &&
                        _activeConversation[i].IsToolInProgress)
                    {
                        target = _activeConversation[i];
                        break;
                    }
                }
            }

            if (target == null)
            {
                return;
            }

            // A null label means the tool produced nothing to show, so its placeholder row is
            // removed instead of completed.
            if (completedLabel == null)
            {
                _activeConversation.Remove(target);
                return;
            }

            target.Content = completedLabel;
            target.IsToolInProgress = false;

            // Null screenshot or script values leave any values already stored on the message
            // unchanged.
            if (screenshot != null)
            {
                target.CachedScreenshot = screenshot;
            }

            if (scriptCode != null)
            {
                target.ScriptCode = scriptCode;
            }
        }

        #endregion

        #region ConversationArea Height Changed

        private void OnConversationContentHeightChanged(object sender, EventArgs e)
        {
            // This is a reentrancy guard: RefreshConversationArea resizes the area, which raises
            // this event again.
            if (_inConversationHeightRefresh)
            {
                return;
            }

            // Only relevant for expanded window
            if (_windowMode != ChatWindowMode.Expanded)
            {
                return;
            }

            // WaitingMode has no conversation area
            if (_chatInputMode == ChatInputMode.WaitingMode)
            {
                return;
            }

            _inConversationHeightRefresh = true;
            // try/finally ensures an exception inside the refresh does not leave the guard set and
            // silence every later height change.
            try
            {
                RefreshConversationArea();
            }
            finally
            {
                _inConversationHeightRefresh = false;
            }
        }

        private void OnCollapsedMessageAreaHeightChanged(object sender, EventArgs e)
        {
            if (_inCollapsedHeightRefresh)
            {
                return;
            }

            // Only for collapsed window
            if (_windowMode != ChatWindowMode.Collapsed)
            {
                return;
            }

            // Only for result mode and WaitingMode (not AgentMode)
            if (_chatInputMode != ChatInputMode.CollapsedResultMode
                && _chatInputMode != ChatInputMode.WaitingMode)
            {
                return;
            }

            // Same reentrancy guard as the expanded handler: resizing _collapsedMessageArea raises
            // its height-changed event again.
            _inCollapsedHeightRefresh = true;
            try
            {
                var newContentHeight = _collapsedMessageArea.ContentHeightForLayout;
                // Negative content heights are clamped to 0 so the Size is always valid.
                _collapsedMessageArea.Size = new Size(_collapsedMessageArea.Width, Math.Max(0, newContentHeight));
                // Collapsed layouts ignore the input height, so 0 is passed.
                var newWindowHeight = CalculateWindowHeight(0);
                if (_chatInputMode != ChatInputMode.WaitingMode)
                {
                    newWindowHeight = Math.Max(MinDialogHeight, newWindowHeight);
                }

                if (newWindowHeight != _currentHeight)
                {
                    SetWindowHeight(newWindowHeight);
                }
                else
                {
                    // Even when the height is unchanged, the controls are relaid so the resized
                    // message area is repositioned.
                    OnWindowResize(this, EventArgs.Empty);
                }
            }
            finally
            {
                _inCollapsedHeightRefresh = false;
            }
        }

        private void PreRefreshConversationDrawable()
        {
            if (_conversationArea == null) return;

            // Only the newest 50 messages are drawn. The full list is still kept in
            // _activeConversation. Below the limit the list itself is passed without a copy.
            var displayMessages = _activeConversation.Count > MaxConversationMessages
                ? _activeConversation.Skip(_activeConversation.Count - MaxConversationMessages).ToList()
                : _activeConversation;

            _conversationArea.Refresh(displayMessages);
        }

        private void ScrollConversationToBottom()
        {
            if (_unifiedScrollable == null || _unifiedLayout == null) return;
            _unifiedScrollable.ScrollPosition = new Point(0, _unifiedLayout.Height);
        }
        
        private void RefreshConversationArea()
        {
            if (_conversationArea == null || _unifiedScrollable == null) return;

            var displayMessages = _activeConversation.Count > MaxConversationMessages
                ? _activeConversation.Skip(_activeConversation.Count - MaxConversationMessages).ToList()
                : _activeConversation;

            _conversationArea.Refresh(displayMessages);

            var conversationHeight = _conversationArea.ContentHeightForLayout;
            _conversationArea.Size = new Size(_conversationArea.Width, conversationHeight);

            // After layout recalculation, scroll to bottom.
            if (_windowMode == ChatWindowMode.Expanded)
            {
                // Hide inner container temporarily to compute the correct outer window height for the new
                // content area — OnWindowResize below applies the real layout synchronously.
                var savedVisible = _innerContainer?.Visible ?? false;
                if (_innerContainer != null) _innerContainer.Visible = false;

                var calcInputHeight = _inputBox?.GetDesiredHeight() ?? SelectionLabelHeight;
                var newHeight = CalculateWindowHeight(calcInputHeight);
                if (newHeight != _currentHeight)
                    SetWindowHeight(newHeight);
                else
                    OnWindowResize(this, EventArgs.Empty);

                if (_innerContainer != null) _innerContainer.Visible = savedVisible;
            }
            // Scrolling to the layout height pins the view to the newest message. This runs in
            // every mode, after the resize, so the layout height is final.
            ScrollConversationToBottom();
        }
        
        private void RefreshCollapsedMessageArea()
        {
            if (_collapsedMessageArea == null) return;
            if (_windowMode != ChatWindowMode.Collapsed) return;

            List<ChatMessage> displayMessages;

            if (_chatInputMode == ChatInputMode.CollapsedResultMode)
            {
                // Display the last agent reply: 4 lines with an inline image, otherwise 8
                var lastMsg = _activeConversation.LastOrDefault(m => m.Role == MessageRole.AgentDirect);
                // Result mode shows only the latest agent reply, limited to 4 lines when it has an
                // inline image so the image fits, otherwise 8. With no reply yet the list is
                // empty.
                _collapsedMessageArea.MaxDisplayLines = lastMsg != null && !string.IsNullOrEmpty(lastMsg.InlineImageUrl) ? 4 : 8;
                displayMessages = lastMsg == null ? new List<ChatMessage>() : new List<ChatMessage> { lastMsg };
            }
            else if (_chatInputMode == ChatInputMode.WaitingMode)
            {
                // During thinking gap, show last completed tool label + streaming text side by side via overlay
                _collapsedMessageArea.MaxDisplayLines = 0;
                if (_collapsedThinkingPhase || IsCollapsedRecallingPhase || _isCompactingAnimationActive)
                {
                    var overlayMessages = new List<ChatMessage>();
                    if (_lastCompletedToolMessage != null)
                        overlayMessages.Add(_lastCompletedToolMessage);
                    // This check keeps the same message from being added twice when the streaming
                    // message and the last tool label are one object.
                    if (_streamingDirectMessage != null && _streamingDirectMessage != _lastCompletedToolMessage)
                        overlayMessages.Add(_streamingDirectMessage);
                    displayMessages = overlayMessages;
                }
                else
                {
                    // Only show current turn's messages (index >= _collapsedStreamingStartIndex),
                    // filtering out AgentDirect messages — those are shown via _streamingDirectMessage overlay
                    displayMessages = _activeConversation
                        .Skip(_collapsedStreamingStartIndex)
                        .Where(m => m.Role != MessageRole.AgentDirect)
                        .ToList();
                }

                // Override last message content with animated thinking / recalling text
                if (IsCollapsedRecallingPhase)
                {
                    ApplyWaitingText("Recalling...");
                }
                else if (_isCompactingAnimationActive)
                {
                    ApplyWaitingText("Compacting...");
                }
                else if (_isThinkingAnimationActive)
                {
                    ApplyWaitingText(ThinkingTexts[_thinkingTextIndex]);
                }
                else
                {
                    ApplyWaitingText("");
                }
            }
            else
            {
                _collapsedMessageArea.MaxDisplayLines = 0;
                displayMessages = new List<ChatMessage>();
            }

            _collapsedMessageArea.Refresh(displayMessages);

            var newContentHeight = _collapsedMessageArea.ContentHeightForLayout;
            _collapsedMessageArea.Size = new Size(_collapsedMessageArea.Width, Math.Max(0, newContentHeight));

            var newHeight = CalculateWindowHeight(0);
            if (_chatInputMode != ChatInputMode.WaitingMode)
            {
                newHeight = Math.Max(MinDialogHeight, newHeight);
            }
            if (newHeight != _currentHeight)
                SetWindowHeight(newHeight);
            else
                OnWindowResize(this, EventArgs.Empty);

            // This is derived after the resize: once the clamped height reaches 356, the collapsed
            // content scrolls instead of growing.
            _collapsedAtMaxHeight = _currentHeight >= CollapsedModeMaxHeight;
        }

        #endregion

        #region Event Handlers

        private void OnInputHeightChangeRequested(object sender, int inputHeight)
        {
            if (_layoutSuspended) return;
            // The resize is deferred to the UI queue so it runs after the input control finishes
            // its own measure pass. The height is recomputed when the callback runs, not when it
            // is queued.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                var newHeight = CalculateWindowHeight(inputHeight);
                if (_chatInputMode != ChatInputMode.WaitingMode)
                {
                    newHeight = Math.Max(MinDialogHeight, newHeight);
                }
                if (newHeight != _currentHeight)
                {
                    // Recording the input height before SetWindowHeight stops the second branch
                    // from doing another layout for the same height on the next call.
                    _lastLayoutInputHeight = inputHeight;
                    SetWindowHeight(newHeight);
                    return;
                }

                // Input height may change even when dialog height remains constant (caps at max).
                // Always apply layout when input height differs so controls are repositioned.
                if (inputHeight != _lastLayoutInputHeight)
                {
                    _lastLayoutInputHeight = inputHeight;
                    OnWindowResize(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Calculates the appropriate window height based on current state.
        /// </summary>
        private int CalculateWindowHeight(int inputHeight)
        {
            var isWaitingMode = _chatInputMode == ChatInputMode.WaitingMode;
            var isExpanded = _windowMode == ChatWindowMode.Expanded;

            if (isExpanded && !isWaitingMode)
            {
                // Expanded normal mode: tall layout
                const int outerBorderTop = 36;
                const int contentPad = 16;
                const int inputAttachGap = 9;    // gap between input and attachment row
                const int attachBtnGap = 9;      // gap between attachment row and bottom row

                var attachH = _imageAttachmentContainer.Visible ? 72 : 0;
                var bottomRowH = TaskCardHeight;  // 48: 32 button + 16 pad

                // Inner card height. For example a 24px input with no attachment gives 16 + 24 + 9
                // + 0 + 48 + 9 = 106.
                var innerH = contentPad + inputHeight + inputAttachGap + attachH + bottomRowH + attachBtnGap;

                var hasMessages = _activeConversation != null && _activeConversation.Count > 0;
                // The conversation title takes 51px (42 label + 9 gap), but only once there is at
                // least one message.
                var titleH = hasMessages ? 51 : 0;  // 42 inner + 9 gap
                var taskListH = CalculateTaskListHeight();
                var convH = CalculateConversationViewportHeight();
                var totalInner = taskListH + titleH + convH;

                // The outer height stacks the border, the task list, the title, the conversation
                // content, the 24 gap and the inner card. It is capped at 725, and past that the
                // content scrolls instead of the window growing.
                var windowH = outerBorderTop + totalInner + ConversationBottomGap + innerH;
                return Math.Min(windowH, MaxOuterWindowHeight);
            }
            else if (isExpanded && isWaitingMode)
            {
                // Expanded + WaitingMode: unified scrollable area (replaces _innerContainer)
                const int outerBorderTop = 36;
                var hasMessages = _activeConversation != null && _activeConversation.Count > 0;
                var titleH = hasMessages ? 51 : 0;
                var taskListH = CalculateTaskListHeight();
                var convH = CalculateConversationViewportHeight();
                // In WaitingMode the inner card is replaced by the fixed 102 base height, so input
                // height plays no part.
                var totalInner = outerBorderTop + taskListH + titleH + convH + InnerContainerBaseHeight;
                return Math.Min(totalInner, MaxOuterWindowHeight);
            }
            else
            {
                // Collapsed mode
                const int outerBorderTop = 36;
                var isResultMode = _chatInputMode == ChatInputMode.CollapsedResultMode;

                if (isWaitingMode)
                {
                    var isThinkingOrRecallingOrCompacting = _collapsedThinkingPhase || IsCollapsedRecallingPhase || _isCompactingAnimationActive;

                    // During tool calls, show 22px gap + normal button area (stop button only)
                    const int forcedContentGap = 22;

                    if (isThinkingOrRecallingOrCompacting)
                    {
                        // Thinking/recalling/compacting: last completed tool + streaming text side by side via overlay + thinking animation
                        if (_lastCompletedToolMessage != null)
                        {
                            var toolHeight = _collapsedMessageArea?.ContentHeightForLayout ?? 0;
                            // Tool label plus thinking overlay: e.g. a 40px tool area gives 36 +
                            // 40 - 5 + 6 + 32 + 22 + 6 = 137. The -5 pulls the animation up under
                            // the tool text; the two 6s are the gaps above the animation and below
                            // the button area.
                            return outerBorderTop + toolHeight - 5 + 6 + LottieAnimationSize + forcedContentGap + 6;
                        }
                        // No completed tool yet, so only the animation row: 36 + 6 + 32 + 22 + 6 =
                        // 102. In WaitingMode this may be lower than MinDialogHeight, because that
                        // floor is skipped.
                        return outerBorderTop + 6 + LottieAnimationSize + forcedContentGap + 6;
                    }
                    else
                    {
                        // Tool calls: area content + gap (no animation)
                        var areaHeight = _collapsedMessageArea?.ContentHeightForLayout ?? 0;
                        // Plain tool-call streaming has no animation row. The 80 floor keeps the
                        // stop button visible while the area is still empty (36 + 0 + 24 = 60
                        // would be too small).
                        return Math.Max(80, outerBorderTop + areaHeight + ConversationBottomGap);
                    }
                }
                else if (isResultMode)
                {
                    // +16 top/bottom padding: top via contentPos offset, bottom via extra area pad
                    var areaHeight = _collapsedMessageArea?.ContentHeightForLayout ?? 0;
                    // Result mode has 16 above the reply, then the 32 button row, then 16 below.
                    // For example a 120px reply gives 36 + 120 + 16 + 32 + 16 = 220.
                    return outerBorderTop + areaHeight + CollapsedResultBottomPadding + BottomSectionHeight + CollapsedResultBottomPadding;
                }
                else
                {
                    // Normal/AgentMode: compact layout
                    const int attachBtnGap = 9;      // gap between input and attachment row
                    const int bottomPad = 16;

                    var attachH = _imageAttachmentContainer.Visible ? 72 : 0;

                    // Compact layout: top border, input, 9 gap, optional 72 attachment strip, 32
                    // button row and 16 bottom pad. A 24px input with no attachments gives 36 + 24
                    // + 9 + 0 + 32 + 16 = 117, which callers raise to MinDialogHeight 124.
                    return outerBorderTop + inputHeight + attachBtnGap + attachH + 32 + bottomPad;
                }
            }
        }

        /// <summary>
        /// Calculates the height of the task list card section.
        /// Returns 0 when there is no task list container.
        /// </summary>
        private int CalculateTaskListHeight()
        {
            return _taskListContainer?.DesiredContentHeight ?? 0;
        }

        /// <summary>
        /// Calculates the height of the conversation viewport.
        /// Returns 60 when there is no conversation area.
        /// </summary>
        private int CalculateConversationViewportHeight()
        {
            // Use content height directly — no cap, window grows to fit
            return _conversationArea?.ContentHeightForLayout ?? 60;
        }
        
        /// <summary>
        /// Sets window height while maintaining bottom anchor position.
        /// </summary>
        private void SetWindowHeight(int newHeight)
        {
            // Enforce the max height of the current window mode.
            var maxH = _windowMode == ChatWindowMode.Expanded
                ? MaxOuterWindowHeight
                : CollapsedModeMaxHeight;
            // Clamp to the current mode's ceiling (725 expanded, 356 collapsed), so callers can
            // pass uncapped sums.
            newHeight = Math.Min(newHeight, maxH);

            // Outside waiting mode the window never gets shorter than MinDialogHeight.
            if (_chatInputMode != ChatInputMode.WaitingMode)
            {
                // This repeats the caller-side MinDialogHeight floor so every path is clamped.
                // WaitingMode is left free to shrink below 124 for the thinking-only layout.
                newHeight = Math.Max(MinDialogHeight, newHeight);
            }
            
            var oldHeight = _currentHeight;
            _currentHeight = newHeight;

            // Update background size
            _background.Size = new Size(DialogWidth, newHeight);
            
            // Update window size (keep X same, adjust Y for bottom anchor)
            _allowHeightChange = true;
            MinimumSize = new Size(DialogWidth, newHeight);
            ClientSize = new Size(DialogWidth, newHeight);
            _allowHeightChange = false;
            
            // Adjust position to maintain bottom anchor
            var heightDiff = newHeight - oldHeight;
            var newLocation = new Point(Location.X, Location.Y - heightDiff);
            SetFixedPosition(newLocation);
            
            // While the pre-load suspends layout, only the size is stored; OnWindowResize would
            // run on controls that are not laid out yet.
            if (!_layoutSuspended)
            {
                // Trigger layout recalculation
                OnWindowResize(this, EventArgs.Empty);
            }
        }
        
        #endregion

        #region Dispose
        
        public void ForceDispose()
        {
            // Unsubscribe from Rhino object selection events
            RhinoEventManager.Instance.ObjectsSelected -= OnRhinoObjectsSelected;
            RhinoEventManager.Instance.ObjectsDeselected -= OnRhinoObjectsDeselected;
            RhinoEventManager.Instance.AllObjectsDeselected -= OnRhinoAllObjectsDeselected;
            
            // The timer is stopped and unhooked before the rest of teardown so a tick cannot
            // arrive on a half-disposed view.
            if (_selectionPollTimer != null)
            {
                _selectionPollTimer.Stop();
                _selectionPollTimer.Elapsed -= OnSelectionPollTick;
                _selectionPollTimer = null;
            }
            
            UninitializePlaceholderState();
            MelratiaDependencyInjection.ConnectionManager.StatusChanged -= OnConnectionStatusChangedForHistory;
            RhinoEventManager.Instance.DocumentOpened -= OnDocumentOpenedForHistory;
            RhinoEventManager.Instance.ActiveDocumentChanged -= OnActiveDocumentChangedForHistory;
            UnhookGhEvents();
            // Cancel comes before Dispose so pending waits see cancellation instead of a disposed
            // source, and the field is cleared so later calls are null-safe.
            _waitingCancellation?.Cancel();
            _waitingCancellation?.Dispose();
            _waitingCancellation = null;
            ForceCloseApproval();
            // The popups are checked with IsDisposed so a second ForceDispose does not dispose
            // them twice.
            if (_autocompletePopupWindow != null && !_autocompletePopupWindow.IsDisposed)
                _autocompletePopupWindow.Dispose();
            if (_ghPluginPopupWindow != null && !_ghPluginPopupWindow.IsDisposed)
                _ghPluginPopupWindow.Dispose();
            // Base disposal runs last, after every external subscription has been removed.
            base.Dispose();
        }

        #endregion
    }
}
