using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI.Controls;
using CyreTra.Core;
using CyreTra.Core.Client;
using CyreTra.Core.Connection;
using CyreTra.Core.History;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Helpers;
using CyreTra.UI.Views.Base;
using CyreTra.UI.Styles;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using Label = Eto.Forms.Label;
using ComboBox = Eto.Forms.ComboBox;
using ListItem = Eto.Forms.ListItem;
using MenuItem = Eto.Forms.MenuItem;
using Button = Eto.Forms.Button;
using FontStyle = Eto.Drawing.FontStyle;
using TextBox = Eto.Forms.TextBox;
using CheckBox = Eto.Forms.CheckBox;
using Orientation = Eto.Forms.Orientation;
using Color = Eto.Drawing.Color;
using CyreTra.UI.Controls.Common;
using static CyreTra.Core.TaskManagement.ChatMessage;
using Panel = Eto.Forms.Panel;
using Grid = Eto.Forms.Grid;
using GridColumn = Eto.Forms.GridColumn;
using RectangleF = Eto.Drawing.RectangleF;
using PointF = Eto.Drawing.PointF;
using MessageBoxButtons = Eto.Forms.MessageBoxButtons;
using MessageBoxType = Eto.Forms.MessageBoxType;
using MessageBoxDefaultButton = Eto.Forms.MessageBoxDefaultButton;
using static CyreTra.UI.Styles.MelratiaTheme;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Views
{
    public partial class AgentChatView : BaseFloatingDialog
    {
        #region Static Data

        private static readonly string[] ExcludedAgenticPluginNames = new string[] { "Raven", "Ant" };

        private static readonly char[] PluginNameTokenSeparators = new char[] { ' ', '-', '_', '.', '(', ')', '/', ',' };

        // Leading <melratia:system ...>...</melratia:system> block prepended to user prompts
        private static readonly Regex _melratiaSystemTagRegex = new Regex(
            "^<melratia:system(?:\\s[^>]*)?>.*?</melratia:system>\\s*",
            RegexOptions.Compiled | RegexOptions.Singleline);
        #endregion

        #region Event Handlers

        private void HandleToolCompleted(MelratiaClient.StreamEventInfo info)
        {
            // Leave the recalling phase and show the current thinking text again.
            if (_isRecallingPhase)
            {
                _isRecallingPhase = false;
                ApplyWaitingText(ThinkingTexts[_thinkingTextIndex]);
            }

            // Convert screenshot base64 to bitmap for the trigger row thumbnail
            Bitmap screenshotBitmap = null;
            if (!string.IsNullOrEmpty(info.ScreenshotBase64))
            {
                try
                {
                    // A malformed string throws here and is caught below; the tool result is still
                    // shown, just without a thumbnail.
                    var imageBytes = Convert.FromBase64String(info.ScreenshotBase64);
                    using (var stream = new MemoryStream(imageBytes))
                    using (var source = new Bitmap(stream))
                    {
                        // Create square thumbnail
                        screenshotBitmap = CreateSquareThumbnail(source, 80);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Failed to decode screenshot: {ex.Message}");
                }
            }

            // Captured before UpdateLastToolMessage, which may change the in-progress reference.
            var completedMessage = _inProgressToolMessage;

            // Stop timers
            StopElapsedTimer();
            StopSpinnerTimer();

            // Update the in-progress message
            UpdateLastToolMessage(info.Content, screenshotBitmap, info.ScriptCode);

            // Track for error reporting
            if (info.Content != null && completedMessage != null)
                _lastCompletedToolMessage = completedMessage;

            // Refresh the conversation so it reflects the completed card state.
            RefreshConversationArea();
            if (_windowMode == ChatWindowMode.Collapsed)
                RefreshCollapsedMessageArea();

            FlushMacUI();
        }

        private void HandleRenderImage(string imageUrl)
        {
            _pendingImageUrl = imageUrl;
            Logger.Debug($"Pending render image: {imageUrl}");
        }

        private void HandleStreamComplete(string finalAnswer)
        {
            // The backend timed out while approval was pending: keep the approval window open
            // for local execution.
            if (_currentStreamingService?.ApprovalTimedOut == true)
            {
                _approvalTimedOut = true;
                Logger.Debug("Backend timed out — keeping approval window open for local execution");
                PreRefreshConversationDrawable();
                ExitWaitingMode();
                FlushMacUI();
                return;
            }

            // A usage limit was hit, either because the stream reported the budget as exceeded
            // or because the final answer classifies as DailyTokenLimitReached. Show the readable
            // limit copy — never the raw sentinel.
            bool isDailyLimit = (_currentStreamingService?.BudgetExceeded ?? false)
                || (!string.IsNullOrEmpty(finalAnswer)
                    && InterruptionClassifier.Classify(finalAnswer) == InterruptionType.DailyTokenLimitReached);

            if (isDailyLimit)
            {
                // Close out any streaming message so the stream label doesn't linger on a dead card.
                if (_streamingDirectMessage != null)
                {
                    _streamingDirectMessage.IsStreaming = false;
                    _streamingDirectMessage = null;
                }

                var limitReason = _currentStreamingService?.DailyLimitReason;
                var limitMessage = AddAgentMessage(
                    GetInterruptionMessage(InterruptionType.DailyTokenLimitReached, finalAnswer, limitReason),
                    MessageRole.AgentTask
                );
                // Attach the interruption metadata to the limit row.
                limitMessage.InterruptionType = InterruptionType.DailyTokenLimitReached;
                limitMessage.NextResetAt = _currentStreamingService?.DailyLimitResetAt;
                limitMessage.LimitReason = limitReason;
            }
            else if (!string.IsNullOrEmpty(finalAnswer))
            {
                // A streamed direct answer already lives on a message in the conversation — just
                // finalize its content without appending a duplicate. If the streamed message isn't
                // at the tail anymore, fall back to appending a fresh AgentDirect message.
                if (_streamingDirectMessage != null)
                {
                    // The streamed message is finalized in place only if it is still the last row;
                    // otherwise the final answer is appended so it appears after whatever was
                    // added since.
                    bool isAtTail = _activeConversation.Count > 0
                        && ReferenceEquals(_activeConversation[_activeConversation.Count - 1], _streamingDirectMessage);

                    if (isAtTail)
                    {
                        // The final answer replaces the streamed text only when it is longer, so a
                        // truncated final answer never shortens text that streamed in full.
                        if (string.IsNullOrEmpty(_streamingDirectMessage.Content)
                            || finalAnswer.Length > _streamingDirectMessage.Content.Length)
                        {
                            _streamingDirectMessage.Content = finalAnswer;
                        }
                        _streamingDirectMessage.IsStreaming = false;
                    }
                    else
                    {
                        AddAgentMessage(finalAnswer, MessageRole.AgentDirect);
                    }

                    _streamingDirectMessage = null;
                }
                else
                {
                    AddAgentMessage(finalAnswer, MessageRole.AgentDirect);
                }
            }
            else
            {
                if (_streamingDirectMessage != null)
                {
                    _streamingDirectMessage.IsStreaming = false;
                    _streamingDirectMessage = null;
                }

                // With no final answer, a stop in progress reads as "Stopped." and anything else
                // as "No response received."
                var fallbackMessage = _isStopping ? "Stopped." : "No response received.";
                AddAgentMessage(fallbackMessage, MessageRole.AgentTask);
                Logger.Debug($"No final answer received");
            }

            // Attach render image to the last agent response message
            if (!string.IsNullOrEmpty(_pendingImageUrl))
            {
                // The image goes on the newest AgentDirect row anywhere in the conversation; if
                // there is none the URL is still cleared so it can't attach to a later answer.
                var agentDirectMsg = _activeConversation.FindLast(
                    (ChatMessage m) => m.Role == MessageRole.AgentDirect);
                if (agentDirectMsg != null)
                    agentDirectMsg.InlineImageUrl = _pendingImageUrl;
                _pendingImageUrl = null;
            }

            PreRefreshConversationDrawable();
            ExitWaitingMode();
            FlushMacUI();

            // Scroll so the response is visible, deferred until after the next layout pass.
            if (_windowMode == ChatWindowMode.Expanded && _unifiedScrollable != null)
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    ScrollConversationToBottom();
                });
            }
        }

        private void HandleStreamCancelled()
        {
            // Finish the streaming row and add a definitive "Stopped." row. Dropping the
            // streaming reference makes any late event for it a no-op.
            if (_streamingDirectMessage != null)
            {
                _streamingDirectMessage.IsStreaming = false;
                _streamingDirectMessage = null;
            }

            AddAgentMessage("Stopped.", MessageRole.AgentTask);

            // The stop request timed out: the backend may still be running, so surface a
            // separate warning row.
            if (_stopTimedOut)
            {
                var stopTimeoutMessage = AddAgentMessage(
                    GetInterruptionMessage(InterruptionType.StopTimeout, null),
                    MessageRole.AgentTask
                );
                stopTimeoutMessage.InterruptionType = InterruptionType.StopTimeout;
                Logger.Warning("Stop request watchdog fired — surfaced warning row to user");
            }

            // Refresh the conversation before ExitWaitingMode changes the layout.
            RefreshConversationArea();
            Logger.Debug("Prompt cancelled by user");
            PreRefreshConversationDrawable();

            var lastUserMessage = _activeConversation.FindLast(
                (ChatMessage m) => m.Role == MessageRole.User);
            // Read before ExitWaitingMode so the prompt can be put back in the input after the
            // layout change.
            var lastPrompt = lastUserMessage?.Content;

            ExitWaitingMode();
            FlushMacUI();

            // Expand the window so the full conversation is visible to the user.
            if (_windowMode == ChatWindowMode.Collapsed)
            {
                ExpandWindow();
            }

            // Scroll to the "Stopped." response and restore prompt text in the input.
            Application.Instance.AsyncInvoke(() =>
            {
                if (_windowMode == ChatWindowMode.Expanded && _unifiedScrollable != null)
                {
                    ScrollConversationToBottom();
                }

                if (!string.IsNullOrEmpty(lastPrompt))
                {
                    _inputBox?.SetUserText(lastPrompt);
                    _inputBox?.Focus();
                }
            });
        }

        private void HandleStreamError(string errorMessage)
        {
            // Classify the error so the user sees the matching interruption message.
            InterruptionType errorType = InterruptionClassifier.Classify(errorMessage);

            // The raw error text is passed but GetInterruptionMessage never returns it; the user
            // sees only fixed copy for the classified type.
            var displayText = GetInterruptionMessage(errorType, errorMessage);
            var errorResponseMessage = AddAgentMessage(displayText, MessageRole.AgentTask);
            errorResponseMessage.InterruptionType = errorType;
            RefreshConversationArea();
            Logger.Debug($"Stream error: {errorMessage}");
            PreRefreshConversationDrawable();

            // Restore the last user prompt into the input box (mirrors HandleStreamCancelled so the user doesn't have to retype).
            var lastUserMessage = _activeConversation.FindLast(
                (ChatMessage m) => m.Role == MessageRole.User);
            var lastPrompt = lastUserMessage?.Content;

            ExitWaitingMode();
            FlushMacUI();

            Application.Instance.AsyncInvoke(() =>
            {
                if (_windowMode == ChatWindowMode.Expanded && _unifiedScrollable != null)
                {
                    ScrollConversationToBottom();
                }

                if (!string.IsNullOrEmpty(lastPrompt))
                {
                    _inputBox?.SetUserText(lastPrompt);
                    _inputBox?.Focus();
                }
            });
        }
        #endregion

        #region Display Helpers

        private void FlushMacUI() { }

        private void StartElapsedTimer()
        {
            if (_elapsedTimer == null)
            {
                _elapsedTimer = new UITimer { Interval = 1.0 };
                _elapsedTimer.Elapsed += OnElapsedTimerTick;
            }

            if (!_elapsedTimer.Started)
                _elapsedTimer.Start();
        }

        private void StopElapsedTimer()
        {
            if (_elapsedTimer != null && _elapsedTimer.Started)
                _elapsedTimer.Stop();
        }

        private void StartSpinnerTimer()
        {
            if (_spinnerTimer == null)
            {
                _spinnerTimer = new UITimer { Interval = 0.1 }; // 100ms for smooth spinner
                _spinnerTimer.Elapsed += (s, e) =>
                {
                    RefreshConversationArea();
                    if (_windowMode == ChatWindowMode.Collapsed)
                        RefreshCollapsedMessageArea();
                    FlushMacUI();
                };
            }

            if (!_spinnerTimer.Started)
                _spinnerTimer.Start();
        }

        private void StopSpinnerTimer()
        {
            if (_spinnerTimer != null && _spinnerTimer.Started)
                _spinnerTimer.Stop();
        }

        private void OnElapsedTimerTick(object sender, EventArgs e)
        {
            RefreshConversationArea();
            if (_windowMode == ChatWindowMode.Collapsed)
                RefreshCollapsedMessageArea();
            // Re-layout while the thinking animation is active.
            if (_isThinkingAnimationActive)
                OnWindowResize(this, EventArgs.Empty);
            FlushMacUI();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Creates a square thumbnail from a source bitmap using center crop.
        /// Scales so the shorter dimension equals size, then center-crops the longer dimension.
        /// </summary>
        private static Bitmap CreateSquareThumbnail(Bitmap source, int size)
        {
            // Calculate scale to make shorter dimension = size
            int minDimension = Math.Min(source.Width, source.Height);
            // Example: a 1600x900 source with size 80 gives scale 80/900, a 142x80 scaled image,
            // and cropX (142-80)/2 = 31, cropY 0. A zero width or height gives a zero divisor
            // here.
            double scale = (double)size / minDimension;

            // Calculate scaled dimensions (this makes one dimension exactly 'size', other >= size)
            int scaledWidth = (int)Math.Round(source.Width * scale);
            int scaledHeight = (int)Math.Round(source.Height * scale);

            // Step 1: Create scaled image
            using (var scaled = new Bitmap(scaledWidth, scaledHeight, PixelFormat.Format32bppRgba))
            {
                using (var graphics = new Graphics(scaled))
                {
                    graphics.ImageInterpolation = ImageInterpolation.Default;
                    graphics.DrawImage(source, 0, 0, scaledWidth, scaledHeight);
                }

                // Step 2: Center crop to square
                int cropX = Math.Max(0, (scaledWidth - size) / 2);
                int cropY = Math.Max(0, (scaledHeight - size) / 2);

                var square = new Bitmap(size, size, PixelFormat.Format32bppRgba);
                using (var graphics = new Graphics(square))
                {
                    var srcRect = new RectangleF(cropX, cropY, size, size);
                    var destRect = new RectangleF(0, 0, size, size);
                    graphics.DrawImage(scaled, srcRect, destRect);
                }

                return square;
            }
        }

        /// <summary>
        /// Maps interruption type + raw error content to the final user-visible message.
        /// </summary>
        private string GetInterruptionMessage(InterruptionType type, string errorMessage, string reason = null)
        {
            switch (type)
            {
                case InterruptionType.NetworkError:
                    return "Connection lost. Please check your network and try again.";
                case InterruptionType.ConnectionRecovered:
                    return "Connection dropped and was restored. Send your message again to continue.";
                case InterruptionType.MaxInterationsExceeded:
                    return $"Melratia reached its max iterations for this task.";
                case InterruptionType.StopTimeout:
                    return "Stop request timed out — backend may still be running.";
                case InterruptionType.DailyTokenLimitReached:
                    // Only "weekly" and "window" have their own text; null or any other reason
                    // falls back to the generic limit text.
                    return reason switch
                    {
                        "weekly" => "You've reached your weekly usage limit.",
                        "window" => "You've reached the usage limit for this 5-hour window.",
                        _ => "You've reached the usage limit."
                    };
                default:
                    return "Melratia's response was interrupted.";
            }
        }
        #endregion

        #region Window Mode

        /// <summary>
        /// Initializes window mode container and timer.
        /// Called at the start of BuildUI to set up expand/collapse transitions.
        /// </summary>
        private void InitializeWindowMode()
        {
            // Initialize inner container (starts hidden)
            _innerContainer = new Drawable
            {
                Visible = false,
                Size = new Size(DialogWidth - 18, DialogHeight - 18)
            };
            _innerContainer.Paint += OnInnerContainerPaint;
            _innerContainer.MouseDown += OnInnerContainerMouseDown;

            // Add inner container to layout at position (9, 9)
            _layout.Add(_innerContainer, DualLayerInset, DualLayerInset);

            // Initialize animation timer (17ms for 60fps)
            _animationTimer = new UITimer();
            _animationTimer.Interval = AnimationFrameMs / 1000.0;
            _animationTimer.Elapsed += OnAnimationTick;
        }

        /// <summary>
        /// Handles paint event for inner container to create transparent effect during animation.
        /// </summary>
        private void OnInnerContainerPaint(object sender, PaintEventArgs e)
        {
            // Only draw when animating and in expanded mode
            if (_windowMode != ChatWindowMode.Expanded || _innerContainerOpacity <= 0) return;

            var g = e.Graphics;

            // Draw background with animation opacity
            g.AntiAlias = true;

            var bgColor = MelratiaBackgroundColor;
            // Opacity maps to alpha 0–255; at 1 the theme color is used unchanged.
            Color drawBgColor = _innerContainerOpacity >= 1f
                ? bgColor
                : Color.FromArgb(bgColor.Rb, bgColor.Gb, bgColor.Bb, (int)(_innerContainerOpacity * 255));

            var rect = new RectangleF(0, 0, _innerContainer.Width, _innerContainer.Height);
            using (var path = GraphicsPathHelper.CreateRoundedRect(rect, 16))
            using (var bgBrush = new SolidBrush(drawBgColor))
            {
                g.FillPath(bgBrush, path);
            }
        }

        /// <summary>
        /// Gets or sets the current window mode (collapsed or expanded).
        /// </summary>
        public ChatWindowMode WindowMode
        {
            get => _windowMode;
            set
            {
                if (_windowMode != value)
                {
                    _windowMode = value;
                    OnWindowModeChanged();
                }
            }
        }

        /// <summary>
        /// Called when window mode changes. Updates UI to reflect current state.
        /// </summary>
        private void OnWindowModeChanged()
        {
            UpdateExpandCollapseButtonIcon();
            OnWindowResize(this, EventArgs.Empty);
        }

        /// <summary>
        /// Toggles between collapsed and expanded modes.
        /// </summary>
        private void ToggleWindowMode()
        {
            // Disable toggle if a MelratiaApprovalWindow is currently open
            if (_approvalWindow != null)
            {
                return;
            }

            if (_windowMode == ChatWindowMode.Collapsed)
            {
                ExpandWindow();
            }
            else
            {
                CollapseWindow();
            }
        }

        /// <summary>
        /// Expands window to full chat interface.
        /// </summary>
        /// <param name="overrideTargetMode">Optional ChatInputMode to apply instead of the default target.</param>
        private void ExpandWindow(ChatInputMode? overrideTargetMode = null)
        {
            _windowMode = ChatWindowMode.Expanded;

            // Expanded background
            _background.FillColor = MelratiaTheme.MelratiaDarkBackgroundColor;
            _background.BorderColor = null;  // No background border in expanded mode
            _background.BorderRadius = 16;   // Match container radius
            _background.Invalidate();

            // Show unified scrollable
            if (_unifiedScrollable != null)
                _unifiedScrollable.Visible = true;

            // Set opacity to 1 (animation complete)
            _innerContainerOpacity = 1f;

            // Restore full chat UI; CollapsedResultMode returns to AgentMode.
            var targetMode = overrideTargetMode
                ?? (_chatInputMode == ChatInputMode.CollapsedResultMode ? ChatInputMode.AgentMode : _chatInputMode);
            ApplyState(targetMode);

            // Refresh data into now-visible containers
            if (_activeConversation.Count > 0)
                RefreshConversationArea();
            UpdateExpandCollapseButtonIcon();

            // Load history if we just reconnected and have no tasks yet
            LoadHistoryIfNeeded();

            // Defer scroll until after next layout pass so Panel positions are correct
            Application.Instance.AsyncInvoke(() =>
            {
                if (IsDisposed) return;
                // Skipped during WaitingMode and if the window was collapsed or disposed before
                // this ran.
                if (_windowMode == ChatWindowMode.Expanded && _chatInputMode != ChatInputMode.WaitingMode)
                {
                    RefreshConversationArea();
                    ScrollConversationToBottom();
                }
            });
        }

        /// <summary>
        /// Collapses window to input-only, protecting WaitingMode and showing the collapsed-result card.
        /// </summary>
        private void CollapseWindow()
        {
            _windowMode = ChatWindowMode.Collapsed;

            // Collapsed background
            _background.FillColor = MelratiaTheme.MelratiaBackgroundColor;
            _background.BorderColor = null;  // No background border in collapsed mode
            _background.BorderRadius = 16;   // Match container radius
            _background.Invalidate();

            // Hide expanded UI
            _innerContainerOpacity = 0f;
            if (_innerContainer != null)
                _innerContainer.Visible = false;

            // Decide target mode
            ChatInputMode targetMode;
            // Waiting state always survives a collapse so the thinking display keeps running.
            if (_chatInputMode == ChatInputMode.WaitingMode)
            {
                targetMode = ChatInputMode.WaitingMode; // protect thinking in progress
            }
            else if (_activeConversation.Any(m => m.Role == MessageRole.AgentDirect))
            {
                targetMode = ChatInputMode.CollapsedResultMode; // show final answer
            }
            else
            {
                targetMode = _chatInputMode; // keep the current mode
            }

            // When returning to WaitingMode outside the thinking phase, reset the max-height flag.
            if (targetMode == ChatInputMode.WaitingMode && !_collapsedThinkingPhase)
                _collapsedAtMaxHeight = false;

            // Apply state
            ApplyState(targetMode);

            if (targetMode == ChatInputMode.WaitingMode || targetMode == ChatInputMode.CollapsedResultMode)
                RefreshCollapsedMessageArea();

            UpdateExpandCollapseButtonIcon();
        }

        /// <summary>
        /// Animates the transition from collapsed to expanded.
        /// </summary>
        private void AnimateExpand()
        {
            StartAnimation(1f);
        }

        /// <summary>
        /// Animates the transition from expanded to collapsed.
        /// </summary>
        private void AnimateCollapse()
        {
            StartAnimation(0f);
        }

        /// <summary>
        /// Starts the animation with the specified target opacity.
        /// </summary>
        /// <param name="targetOpacity">Target opacity. 1f = expanded, 0f = collapsed.</param>
        private void StartAnimation(float targetOpacity)
        {
            _animationStartTime = DateTime.Now;
            _animationTargetOpacity = targetOpacity;

            if (!_animationTimer.Started)
                _animationTimer.Start();
        }

        /// <summary>
        /// Called on each animation tick (17ms).
        /// </summary>
        private void OnAnimationTick(object sender, EventArgs e)
        {
            // Calculate progress (0 to 1) over 200ms
            var elapsed = (DateTime.Now - _animationStartTime).TotalMilliseconds;
            // The fade always lasts 200 ms regardless of tick timing; the progress is capped at 1
            // so the opacity never overshoots.
            var progress = Math.Min((float)elapsed / AnimationDurationMs, 1.0f);

            // Determine opacity direction based on target
            // If target is 1.0f (expand), we're fading IN: use progress directly
            // If target is 0.0f (collapse), we're fading OUT: use 1.0f - progress
            if (_animationTargetOpacity == 1f)
            {
                _innerContainerOpacity = progress;  // 0→1 for expand
            }
            else
            {
                _innerContainerOpacity = 1f - progress;  // 1→0 for collapse
            }

            // Force redraw to show new opacity
            _innerContainer.Invalidate();

            // Animation complete
            if (progress >= 1.0f)
            {
                _animationTimer.Stop();

                // After collapse animation, hide inner container
                if (_animationTargetOpacity == 0f)
                    _innerContainer.Visible = false;
            }
        }

        /// <summary>
        /// Updates the expand/collapse button icon via swap.
        /// </summary>
        private void UpdateExpandCollapseButtonIcon()
        {
            if (_expandCollapseBtn == null) return;

            var iconName = _windowMode == ChatWindowMode.Collapsed
                ? "Melratia.Assets.Images.AgentChat.Chat window-expand.svg"
                : "Melratia.Assets.Images.AgentChat.Chat window-collapse.svg";

            // The button is replaced rather than updated, so the old control's Clicked handler
            // goes with it.
            var newIconBtn = new ImageBasedButton(iconName, iconName, 18);
            newIconBtn.Clicked += (s, e) => ToggleWindowMode();

            _topRegion.Remove(_expandCollapseBtn);
            _topRegion.Add(newIconBtn, 0, 0);
            _expandCollapseBtn = newIconBtn;

            // Reposition: right-aligned with 9px padding from edge
            int btnX = ClientSize.Width - 18 - 9;
            _topRegion.Move(_expandCollapseBtn, btnX, 9);
        }
        #endregion

        #region History Loading

        private void OnConnectionStatusChangedForHistory(object sender, ConnectionStatusChangedEventArgs e)
        {
            // Disconnected, Failed and Error all release the approval dialog and the file-switch
            // hide; any other status that isn't Connected is ignored.
            if (e.Status == ConnectionStatus.Disconnected || e.Status == ConnectionStatus.Failed || e.Status == ConnectionStatus.Error)
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (IsDisposed) return;
                    // Release any blocking approval dialog so the polling loop doesn't spin forever.
                    ForceCloseApproval();

                    // Reveal the chat view on disconnect even if no history was delivered — otherwise
                    // the file-switch hide could last indefinitely.
                    TryRevealAfterHistoryLoad();
                }));
                return;
            }

            if (e.Status != ConnectionStatus.Connected) return;

            // Refresh history sidebar unconditionally; skip if chat tasks are already loaded.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (IsDisposed) return;
                var client = sender as MelratiaClient;
                _historyNavigator.RefreshHistory(client?.CurrentSessionId);
                LoadHistoryIfNeeded(client);
            }));
        }

        // Max time to keep the chat view hidden during a file switch waiting on history.
        private static readonly TimeSpan FileSwitchRevealTimeout = TimeSpan.FromSeconds(8);

        private void ScheduleFileSwitchRevealTimeout(int attempt = 0)
        {
            Task.Delay(FileSwitchRevealTimeout).ContinueWith(_ =>
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (IsDisposed) return;
                    // While a history load is still running the hide is extended, up to three more
                    // waits of FileSwitchRevealTimeout (32 seconds in total at 8 s each); after
                    // that the view is revealed regardless.
                    if (_historyLoadStarted && _hiddenForFileSwitch && attempt < MaxFileSwitchRevealExtensions)
                    {
                        ScheduleFileSwitchRevealTimeout(attempt + 1);
                        return;
                    }
                    TryRevealAfterHistoryLoad();
                }));
            });
        }

        private void TryRevealAfterHistoryLoad()
        {
            if (IsDisposed) return;
            // Show is called only when the view is hidden and the hide was made for a file switch,
            // so repeated calls from timeouts, disconnects and load completion are harmless.
            if (Visible) return;
            if (!_hiddenForFileSwitch) return;
            _hiddenForFileSwitch = false;
            Show();
        }

        /// <summary>
        /// Resets history-load flags without touching the open connection.
        /// </summary>
        public void ResetHistoryLoadState()
        {
            _historyLoadStarted = false;
            // Bumping the epoch invalidates any fetch already in flight, so its result is dropped
            // instead of populating the list.
            _historyLoadEpoch++;
        }

        /// <summary>
        /// Requests history load explicitly.
        /// Delegates to LoadHistoryIfNeeded so all initialization paths share the same flag.
        /// </summary>
        public void TryLoadHistoryIfNeeded()
        {
            LoadHistoryIfNeeded();
        }

        /// <summary>
        /// Loads task history if this is a reconnected session with no existing tasks.
        /// Skips history when the session is bound to a different document.
        /// </summary>
        private void LoadHistoryIfNeeded(MelratiaClient client = null)
        {
            if (_historyLoadStarted)
                return;

            if (_taskListContainer == null || _taskListContainer.TaskCards.Count > 0)
                return;

            var conn = client ?? (MelratiaDependencyInjection.ConnectionManager.ActiveConnection as MelratiaClient);
            if (conn == null || !conn.IsConnected || !conn.IsReconnectedSession || string.IsNullOrEmpty(conn.CurrentSessionId))
            {
                // No reconnected session to load — release the file-switch visibility hold so a brand-new
                // file shows its empty chat view instead of staying hidden.
                if (!IsDisposed) TryRevealAfterHistoryLoad();
                return;
            }

            // Bind check: only replay history if the reconnected session is for the doc currently
            // shown in Rhino.
            var activePath = Rhino.RhinoDoc.ActiveDoc?.Path;
            // History is skipped only when both paths are known and differ, ignoring case. If
            // either path is empty the session is treated as matching.
            if (!string.IsNullOrEmpty(activePath)
                && !string.IsNullOrEmpty(conn.CurrentFilePath)
                && !string.Equals(conn.CurrentFilePath, activePath, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug($"LoadHistoryIfNeeded: session is bound to '{Path.GetFileName(conn.CurrentFilePath)}' "
                           + $"but the active document is '{Path.GetFileName(activePath)}' — history skipped");
                if (!IsDisposed) TryRevealAfterHistoryLoad();
                return;
            }

            // Snapshot values up-front; the async body runs off the UI thread.
            var sessionId = conn.CurrentSessionId;
            var baseUrl = conn.Settings?.RemoteHttpUrl;
            // This return leaves _historyLoadStarted false and does not reveal a view hidden for a
            // file switch; the reveal timeout is what releases it then.
            if (string.IsNullOrEmpty(baseUrl))
            {
                Logger.Warning("LoadHistoryIfNeeded: RemoteHttpUrl not configured — history skipped");
                return;
            }

            // Set before the background task starts so a second call from a reconnect or an expand
            // returns early instead of fetching twice. It is set only after the early-return
            // checks above have passed.
            _historyLoadStarted = true;
            // Captured so the UI-thread callback can tell whether ResetHistoryLoadState ran while
            // the fetch was in flight; a bumped epoch discards this result.
            var loadEpoch = _historyLoadEpoch;

            _ = FetchAndRestoreRecentHistoryAsync(baseUrl, sessionId, loadEpoch,
                onNoHistory: TryRevealAfterHistoryLoad,
                onResumedAfterInterruption: UpdateNewTaskButtonState,
                onRestored: ScrollConversationToBottom);
        }

        private List<ChatMessage> StripDecorationsFromLoadedMessages(List<ChatMessage> messages)
        {
            if (messages == null) return messages;
            var processed = new List<ChatMessage>(messages.Count);
            foreach (var msg in messages)
            {
                if (msg.Role == MessageRole.User && !string.IsNullOrEmpty(msg.Content))
                {
                    var cleaned = msg.Content;
                    cleaned = _melratiaSystemTagRegex.Replace(cleaned, string.Empty);
                    cleaned = StripLeadingTag(cleaned, "<system_note>", "</system_note>");
                    // A new message is built only when a tag was actually stripped; string.Replace
                    // and StripLeadingTag return the same instance when nothing matched, so an
                    // unchanged message is reused as is. The copy carries only Role, Content,
                    // Timestamp, IsStreaming and AttachedImageThumbnails.
                    if (!ReferenceEquals(cleaned, msg.Content))
                    {
                        processed.Add(new ChatMessage
                        {
                            Role = msg.Role,
                            Content = cleaned,
                            Timestamp = msg.Timestamp,
                            IsStreaming = msg.IsStreaming,
                            AttachedImageThumbnails = msg.AttachedImageThumbnails
                        });
                        continue;
                    }
                }
                processed.Add(msg);
            }
            return processed;
        }

        private static string StripLeadingTag(string content, string openTag, string closeTag)
        {
            // Only a tag at the very start is removed, and only when its close tag exists; the
            // text up to the first close tag is dropped.
            if (!content.StartsWith(openTag)) return content;
            var end = content.IndexOf(closeTag);
            if (end < 0) return content;
            return content.Substring(end + closeTag.Length).TrimStart('\n', '\r', ' ', '\t');
        }
        #endregion
    }
}
