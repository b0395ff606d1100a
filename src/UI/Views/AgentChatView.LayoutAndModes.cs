/*
 * Keeps the floating chat dialog's state, mode and layout in step with what happens around it. A
 * switch of document or account clears the conversation, history, draft and task list, and hides a
 * visible window. Closing the dialog only hides it. Typing "/grasshopper" or "/render" in the
 * input box, or pressing the selection button, moves the input between modes through ApplyState;
 * entering Grasshopper or Render mode also subscribes to that host's events so an indicator shows
 * the current document or viewport name. OnWindowResize is the single layout pass that places
 * every region by absolute coordinates. Attachment changes and file-link events end in that pass
 * or in a placeholder refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Events;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using MelratiaDependencyInjection = CyreTra.Core.MelratiaDependencyInjection;
using CyreTra.UI.Views.Base;
using SmartSelectionContextMenu = CyreTra.UI.Controls.Views.SmartSelectionContextMenu;
using CyreTra.UI.Models;
using RhinoView = Rhino.Display.RhinoView;
using CyreTra.Core.GrasshopperCapabilities;
using CyreTra.Core.SlashCommands;
using CyreTra.Core.SlashCommands.Commands;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// 浮动式聊天窗口（使用 Dialog 实现独立窗口效果）
    /// </summary>
    public partial class AgentChatView : BaseFloatingDialog
    {
        private void OnActiveDocumentChangedForHistory(
            object sender,
            ActiveDocumentChangedEventArgs e)
        {
            // A document change that arrives after the dialog is disposed returns here, so the
            // reset below never touches disposed controls.
            if (IsDisposed)
            {
                return;
            }

            ClearConversationStateForDocumentSwitch();
        }

        /// <summary>
        /// Resets all state tied to the previous document, in this order: hide the window, clear
        /// tasks and conversation, reset history loading, clear the draft and input, empty both
        /// message areas, then restore Agent mode or redraw. The same reset serves document and
        /// account switches.
        /// </summary>
        private void ClearConversationStateForDocumentSwitch()
        {
            // Only a window that is currently visible is hidden and flagged, so a window the user
            // already closed does not get _hiddenForFileSwitch set.
            if (this.Visible)
            {
                this.Visible = false;
                _hiddenForFileSwitch = true;
                // Schedule a reveal in case no doc-open gesture follows.
                ScheduleFileSwitchRevealTimeout();
            }

            // The task list belongs to the old document.
            _taskListContainer?.ClearTasks();

            _activeConversation.Clear();
            _activeConversationTitle = string.Empty;
            _conversationTitleLabel?.Invalidate();

            // Clearing the started flag lets history load again for the new document. Bumping
            // _historyLoadEpoch gives that next load a value distinct from any load begun before
            // the switch.
            _historyLoadStarted = false;
            _historyLoadEpoch++;
            _historyNavigator.Reset();
            _historyNavigator.RefreshHistory(null);

            // The stored draft is cleared together with the box text so neither carries over.
            // History navigation is switched off so the empty box is treated as plain user text.
            _draftPromptText = string.Empty;
            if (_inputBox != null)
            {
                _inputBox.SetUserText(string.Empty);
                _inputBox.IsNavigatingHistory = false;
            }

            // Both areas get a new empty list rather than null, so they redraw with no messages.
            _conversationArea?.Refresh(new List<ChatMessage>());
            _collapsedMessageArea?.Refresh(new List<ChatMessage>());

            // A window left in any other mode, such as Render or Grasshopper, is forced back to
            // Agent mode through ApplyState. If it is already in Agent mode, only the conversation
            // area is redrawn.
            if (_chatInputMode != ChatInputMode.AgentMode)
            {
                ApplyState(ChatInputMode.AgentMode);
            }
            else
            {
                RefreshConversationArea();
            }
        }

        /// <summary>
        /// Public entry for an account change. It reuses the document-switch reset in full and does
        /// nothing once the dialog is disposed.
        /// </summary>
        public void ClearConversationStateForAccountSwitch()
        {
            if (!IsDisposed)
            {
                ClearConversationStateForDocumentSwitch();
            }
        }

        /// <summary>
        /// 拦截关闭事件，改为隐藏而非销毁（这样文档切换时还能重新呼出）。
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Setting Cancel keeps the dialog object alive so it can be shown again. The window is
            // hidden and the file-switch flag is cleared, so a user close is not treated as a hide
            // caused by a document switch.
            e.Cancel = true;
            this.Visible = false;
            CancelPendingFileSwitchReveal();
            // The base handler receives the event with Cancel already set to true.
            base.OnClosing(e);
        }

        /// <summary>
        /// Only clears the flag. It does not stop any scheduled reveal by itself; whatever runs the
        /// reveal has to read this flag.
        /// </summary>
        internal void CancelPendingFileSwitchReveal()
        {
            _hiddenForFileSwitch = false;
        }

        #region Grasshopper Mode

        /// <summary>
        /// 进入Grasshopper模式（/grasshopper 指令触发）
        /// </summary>
        public void EnterGrasshopperMode()
        {
            // ApplyState runs first, then the Grasshopper hooks are attached and the indicator is
            // filled in once. The indicator is refreshed right away because the hooks only react
            // to later changes.
            Logger.Debug("Entered GRASSHOPPER mode");
            ApplyState(ChatInputMode.GrasshopperMode);
            HookGhEvents();
            UpdateGhDocIndicator();
        }

        /// <summary>
        /// 退出Grasshopper模式，返回AGENT模式
        /// </summary>
        public void ExitGrasshopperMode()
        {
            // The hooks are detached before the mode changes. Focus is queued with AsyncInvoke so
            // it runs after the current handler returns, once the Agent-mode controls are in
            // place.
            UnhookGhEvents();
            Logger.Debug("Entered AGENT mode");
            ApplyState(ChatInputMode.AgentMode);
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _inputBox?.Focus();
            });
        }

        #region GH Document Events

        /// <summary>
        /// Subscribes to document add and remove on the server, to the file path of every open
        /// document, and to document changes on the active canvas. The _ghEventsHooked guard keeps
        /// a repeated entry into Grasshopper mode from subscribing twice.
        /// </summary>
        private void HookGhEvents()
        {
            if (_ghEventsHooked) return;

            var docServer = Grasshopper.Instances.DocumentServer;
            if (docServer != null)
            {
                docServer.DocumentAdded += OnGhDocAdded;
                docServer.DocumentRemoved += OnGhDocRemoved;
                foreach (var doc in docServer)
                {
                    HookDocFilePath(doc);
                }
            }

            // The canvas is read once here. If there is no active canvas at this moment, no
            // DocumentChanged handler is attached during this hook pass.
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                canvas.DocumentChanged += OnCanvasDocChanged;
            }

            // The flag is set even when neither the server nor the canvas was available, so a
            // later call returns early until UnhookGhEvents runs.
            _ghEventsHooked = true;
        }

        /// <summary>
        /// Reverses HookGhEvents. Per-document handlers are removed through _hookedDocs rather than
        /// the server's current list, so documents already closed are also detached.
        /// </summary>
        internal void UnhookGhEvents()
        {
            if (!_ghEventsHooked) return;

            var docServer = Grasshopper.Instances.DocumentServer;
            if (docServer != null)
            {
                docServer.DocumentAdded -= OnGhDocAdded;
                docServer.DocumentRemoved -= OnGhDocRemoved;
            }

            foreach (var doc in _hookedDocs)
            {
                doc.FilePathChanged -= OnDocFilePathChanged;
            }
            // Emptying the list lets HookDocFilePath subscribe the same documents again on the
            // next entry into the mode.
            _hookedDocs.Clear();

            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                canvas.DocumentChanged -= OnCanvasDocChanged;
            }

            _ghEventsHooked = false;
        }

        /// <summary>
        /// _hookedDocs keeps each document subscribed at most once. Null documents and documents
        /// already in the list are ignored.
        /// </summary>
        private void HookDocFilePath(Grasshopper.Kernel.GH_Document doc)
        {
            if (doc == null || _hookedDocs.Contains(doc)) return;
            doc.FilePathChanged += OnDocFilePathChanged;
            _hookedDocs.Add(doc);
        }

        /// <summary>
        /// Only documents in _hookedDocs are unsubscribed. Any other document, or null, is left
        /// alone.
        /// </summary>
        private void UnhookDocFilePath(Grasshopper.Kernel.GH_Document doc)
        {
            if (doc == null || !_hookedDocs.Contains(doc)) return;
            doc.FilePathChanged -= OnDocFilePathChanged;
            _hookedDocs.Remove(doc);
        }

        /// <summary>
        /// A newly added document gets a path hook, starts capability warming in the background
        /// tagged "gh-doc-open", and queues an indicator refresh. The refresh goes on the Eto UI
        /// thread instead of running inside the Grasshopper callback.
        /// </summary>
        private void OnGhDocAdded(Grasshopper.Kernel.GH_DocumentServer sender, Grasshopper.Kernel.GH_Document doc)
        {
            HookDocFilePath(doc);
            GrasshopperCapabilityWarmer.Shared.WarmInBackground("gh-doc-open");
            Application.Instance.AsyncInvoke(UpdateGhDocIndicator);
        }

        private void OnGhDocRemoved(Grasshopper.Kernel.GH_DocumentServer sender, Grasshopper.Kernel.GH_Document doc)
        {
            UnhookDocFilePath(doc);
            Application.Instance.AsyncInvoke(UpdateGhDocIndicator);
        }

        /// <summary>
        /// A change of file path can change the document's DisplayName, so the indicator is
        /// refreshed on the UI thread.
        /// </summary>
        private void OnDocFilePathChanged(object sender, Grasshopper.Kernel.GH_DocFilePathEventArgs e)
        {
            Application.Instance.AsyncInvoke(UpdateGhDocIndicator);
        }

        /// <summary>
        /// Switching the canvas to another document warms capabilities the same way an added
        /// document does, then refreshes the indicator.
        /// </summary>
        private void OnCanvasDocChanged(Grasshopper.GUI.Canvas.GH_Canvas sender, Grasshopper.GUI.Canvas.GH_CanvasDocumentChangedEventArgs e)
        {
            GrasshopperCapabilityWarmer.Shared.WarmInBackground("gh-doc-open");
            Application.Instance.AsyncInvoke(UpdateGhDocIndicator);
        }

        /// <summary>
        /// Shows the active canvas document's DisplayName. With no canvas or no document, DocName
        /// is set to null.
        /// </summary>
        private void UpdateGhDocIndicator()
        {
            if (_ghDocIndicator == null) return;

            var canvas = Grasshopper.Instances.ActiveCanvas;
            var doc = canvas?.Document;
            _ghDocIndicator.DocName = doc?.DisplayName;
        }

        #endregion

        /// <summary>
        /// 输入框文本变化时检测 /grasshopper 指令 → Grasshopper 模式进出
        /// </summary>
        private void OnInputTextChangedForGrasshopperMode(object sender, EventArgs e)
        {
            // While a response is pending, text changes never switch modes.
            if (_chatInputMode == ChatInputMode.WaitingMode) return;

            string currentText = _inputBox.UserText?.Trim() ?? string.Empty;

            // 检查文本是否包含 /grasshopper
            bool hasGrasshopperCommand = currentText.IndexOf("/grasshopper", StringComparison.OrdinalIgnoreCase) >= 0;

            // Only state changes act: typing more characters while the command is present does not
            // re-enter. Removing the command exits only from Grasshopper mode; in Render or
            // Selection mode nothing happens here.
            if (hasGrasshopperCommand && _chatInputMode != ChatInputMode.GrasshopperMode)
            {
                // 检测到 /grasshopper 命令 → 进入 Grasshopper 模式
                EnterGrasshopperMode();
            }
            else if (!hasGrasshopperCommand && _chatInputMode == ChatInputMode.GrasshopperMode)
            {
                // /grasshopper 被删除 → 返回 Agent 模式
                ExitGrasshopperMode();
            }
        }

        #endregion

        #region Image Attachment Methods

        /// <summary>
        /// 图片选择事件处理
        /// </summary>
        private async void OnImageSelected(object sender, string filePath)
        {
            // An async void event handler. When loading returns null, no attachment is added and
            // the height stays as it was.
            var attachment = await ImageAttachment.LoadFromFileAsync(filePath);
            
            if (attachment != null)
            {
                // The input height is read before the attachment is added and passed on, so the
                // window height is worked out from the box's height at that moment.
                int desiredInputHeight = _inputBox.Height;
                _imageAttachmentContainer.AddAttachment(attachment);
                UpdateWindowHeightForAttachments(desiredInputHeight);
            }
        }

        /// <summary>
        /// 附件移除事件处理
        /// </summary>
        private void OnAttachmentRemoved(object sender, ImageAttachment attachment)
        {
            // A removal recomputes the height from the current input height. Whether the
            // attachment row collapses depends on CalculateWindowHeight.
            UpdateWindowHeightForAttachments(_inputBox.Height);
        }

        /// <summary>
        /// 附件清空事件处理
        /// </summary>
        private void OnAttachmentsCleared(object sender, EventArgs e)
        {
            UpdateWindowHeightForAttachments(_inputBox.Height);
        }

        /// <summary>
        /// 根据附件状态更新窗口高度
        /// </summary>
        /// <param name="desiredInputHeight">待定的输入框高度（SizeChanged 事件发生时的高度）</param>
        private void UpdateWindowHeightForAttachments(int desiredInputHeight)
        {
            // The computed height is clamped to MinDialogHeight. If it differs from
            // _currentHeight, the window is resized. If it is the same, for example 480 before and
            // after, SetWindowHeight is skipped, so the layout pass is run directly to show or
            // hide the attachment row, unless layout is suspended.
            var newHeight = CalculateWindowHeight(desiredInputHeight);
            newHeight = Math.Max(MinDialogHeight, newHeight);
            
            if (newHeight != _currentHeight)
            {
                SetWindowHeight(newHeight);
            }
            else if (!_layoutSuspended)
            {
                OnWindowResize(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// 窗口尺寸变化时重新布局顶部、对话、底部与输入区域
        /// </summary>
        private void OnWindowResize(object sender, EventArgs e)
        {
            // Three early returns: layout suspended, a zero-width client area before the window
            // has a size, and a call that arrives while a pass is already running, such as one
            // raised by the moves and resizes below.
            if (_layoutSuspended) return;
            if (ClientSize.Width == 0) return;
            if (_inOnWindowResize) return;

            _inOnWindowResize = true;
            try
            {
                // Flags derived once per pass. For example, collapsed and waiting in the thinking
                // phase is a busy phase, which hides the collapsed messages unless a completed
                // tool message exists.
                bool isWaiting = _chatInputMode == ChatInputMode.WaitingMode;
                bool isExpanded = _windowMode == ChatWindowMode.Expanded;
                bool hasConversation = _activeConversation != null && _activeConversation.Count > 0;
                bool isCollapsedResult = _chatInputMode == ChatInputMode.CollapsedResultMode;
                bool isCollapsedWaiting = !isExpanded && isWaiting;
                bool isCollapsedBusyPhase = isCollapsedWaiting
                    && (_collapsedThinkingPhase || IsCollapsedRecallingPhase || _isCompactingAnimationActive);
                bool hasCompletedTool = isCollapsedBusyPhase && _lastCompletedToolMessage != null;
                // Collapsed messages show in result mode, while waiting outside a busy phase, or
                // during a busy phase once a tool has completed. They never show in expanded mode.
                bool showCollapsedMessages = !isExpanded
                    && (isCollapsedResult || (isCollapsedWaiting && !isCollapsedBusyPhase) || hasCompletedTool);

                int outerMargin = isExpanded ? DualLayerInset : 0;
                // The 51-pixel title block is reserved only when the window is expanded and has at
                // least one message.
                int titleBlockHeight = isExpanded && hasConversation ? 51 : 0;

                // 展开模式：计算对话滚动区域高度
                int scrollHeight = 0;
                // The expanded scroll height is what remains after the 36-pixel top bar,
                // ConversationBottomGap and the bottom area. Waiting uses a fixed 56-pixel bottom
                // area. Otherwise the bottom area is 16 + input + 9 + 72 when attachments are
                // visible + TaskCardHeight + 9. A result below zero is clamped to 0.
                if (isExpanded)
                {
                    int bottomAreaHeight;
                    if (isWaiting)
                    {
                        bottomAreaHeight = 56;
                    }
                    else
                    {
                        // Without an input box, SelectionLabelHeight stands in for its height.
                        int inputHeight = _inputBox?.GetDesiredHeight() ?? SelectionLabelHeight;
                        int attachmentsHeight = _imageAttachmentContainer.Visible ? 72 : 0;
                        bottomAreaHeight = 16 + inputHeight + 9 + attachmentsHeight + TaskCardHeight + 9;
                    }
                    scrollHeight = ClientSize.Height - 36 - ConversationBottomGap - bottomAreaHeight;
                    scrollHeight = Math.Max(0, scrollHeight);
                }

                // In expanded mode, content starts just below the scroll area and gap. In
                // collapsed mode, it starts under the 36-pixel top bar.
                int contentTop = isExpanded ? 36 + scrollHeight + ConversationBottomGap : 36;

                // The inner container is sized only in expanded, non-waiting mode. It is 9 pixels
                // in from each side and stops 9 pixels above the bottom.
                if (_innerContainer != null && isExpanded && !isWaiting)
                {
                    int innerWidth = ClientSize.Width - 18;
                    int innerHeight = ClientSize.Height - contentTop - 9;
                    _innerContainer.Size = new Eto.Drawing.Size(innerWidth, innerHeight);
                    _layout.Move(_innerContainer, DualLayerInset, contentTop);
                }

                // 收起模式：消息区域
                if (showCollapsedMessages && _collapsedMessageArea != null)
                {
                    int messagesWidth = ClientSize.Width - 18;
                    int messagesHeight = _collapsedMessageArea.ContentHeightForLayout;
                    _collapsedMessageArea.Size = new Eto.Drawing.Size(messagesWidth, Math.Max(0, messagesHeight));
                    _layout.Move(_collapsedMessageArea, 9, 36);
                    _collapsedMessageArea.Visible = true;
                }
                else if (_collapsedMessageArea != null)
                {
                    _collapsedMessageArea.Visible = false;
                }

                // 顶部区域
                _topRegion.Size = new Eto.Drawing.Size(ClientSize.Width, 36);
                // The top bar spans the full width at 36 pixels. The expand button is placed 27
                // pixels from the right edge, 9 pixels down.
                _layout.Move(_topRegion, 0, 0);
                int expandButtonX = ClientSize.Width - 18 - 9;
                _topRegion.Move(_expandCollapseBtn, expandButtonX, 9);

                // 展开模式：任务列表 + 对话标题 + 对话内容
                if (isExpanded && _unifiedScrollable != null)
                {
                    int contentWidth = ClientSize.Width - 18;
                    int taskListHeight = _taskListContainer?.DesiredContentHeight ?? 0;
                    if (_taskListContainer != null)
                    {
                        _taskListContainer.Size = new Eto.Drawing.Size(contentWidth, taskListHeight);
                        _unifiedLayout.Move(_taskListContainer, 0, 0);
                        _taskListContainer.Visible = true;
                    }

                    if (hasConversation && _conversationTitleLabel != null)
                    {
                        _conversationTitleLabel.Size = new Eto.Drawing.Size(contentWidth, ConversationTitleHeight);
                        _unifiedLayout.Move(_conversationTitleLabel, 0, taskListHeight + ConversationTitleTopPadding);
                        _conversationTitleLabel.Visible = true;
                        _conversationTitleLabel.Invalidate();
                    }
                    else if (_conversationTitleLabel != null)
                    {
                        _conversationTitleLabel.Visible = false;
                    }

                    int conversationTop = taskListHeight + titleBlockHeight;
                    // With no conversation area, 60 is used as its height.
                    int conversationHeight = _conversationArea?.ContentHeightForLayout ?? 60;
                    if (_conversationArea != null)
                    {
                        _conversationArea.Size = new Eto.Drawing.Size(contentWidth, conversationHeight);
                        _unifiedLayout.Move(_conversationArea, 0, conversationTop);
                    }

                    int unifiedHeight = conversationTop + conversationHeight;
                    _unifiedLayout.Size = new Eto.Drawing.Size(contentWidth, unifiedHeight);
                    _unifiedScrollable.Size = new Eto.Drawing.Size(contentWidth, scrollHeight);
                    _layout.Move(_unifiedScrollable, 9, 36);
                    _unifiedScrollable.Visible = true;
                }
                else if (_unifiedScrollable != null)
                {
                    _unifiedScrollable.Visible = false;
                }

                // 底部区域
                int bottomWidth = ClientSize.Width - outerMargin * 2;
                int bottomY;
                // In collapsed waiting, the bottom region is placed below the client area, out of
                // view. Otherwise it is anchored TaskCardHeight plus the margin above the bottom
                // edge.
                if (isCollapsedWaiting)
                {
                    bottomY = ClientSize.Height + TaskCardHeight;
                }
                else
                {
                    bottomY = ClientSize.Height - outerMargin - TaskCardHeight;
                }
                _bottomRegion.Size = new Eto.Drawing.Size(bottomWidth, TaskCardHeight);
                _layout.Move(_bottomRegion, outerMargin, bottomY);

                // The send button's x is computed once and reused by the arrangements below. In
                // result mode it stays at this position.
                int sendButtonX = bottomWidth - WaitingModeBottomPadding - 9;
                int buttonY = ConversationTitleTopPadding;
                _bottomRegion.Move(_sendBtn, sendButtonX, buttonY);

                // The new-task button goes beside Send only in collapsed Agent mode outside a
                // result, and only when the conversation already holds an AgentDirect message.
                bool showNewTaskBesideSend = !isExpanded
                    && !isCollapsedResult
                    && _chatInputMode == ChatInputMode.AgentMode
                    && _activeConversation != null
                    && _activeConversation.Any(m => m.Role == MessageRole.AgentDirect);

                // Three arrangements: result mode places follow-up then new-task leftward from the
                // right edge; the beside-Send case and the default place new-task left of Send. In
                // the last two, follow-up is parked at (-81, -27), outside the visible region.
                if (isCollapsedResult)
                {
                    int followUpX = bottomWidth - FollowUpButtonWidth - 9;
                    _bottomRegion.Move(_followUpBtn, followUpX, buttonY);
                    int newTaskX = followUpX - 9 - NewTaskButtonWidth;
                    _bottomRegion.Move(_newTaskBtn, newTaskX, buttonY);
                }
                else if (showNewTaskBesideSend)
                {
                    _bottomRegion.Move(_sendBtn, sendButtonX, buttonY);
                    int newTaskX = sendButtonX - 9 - NewTaskButtonWidth;
                    _bottomRegion.Move(_newTaskBtn, newTaskX, buttonY);
                    _bottomRegion.Move(_followUpBtn, -81, -27);
                }
                else
                {
                    _bottomRegion.Move(_followUpBtn, -81, -27);
                    int newTaskX = sendButtonX - 9 - NewTaskButtonWidth;
                    _bottomRegion.Move(_newTaskBtn, newTaskX, buttonY);
                }

                // 左下角工具按钮
                int toolButtonX = 16;
                int toolButtonY = 14;
                _bottomRegion.Move(_attachmentButton, toolButtonX, toolButtonY);
                _bottomRegion.Move(_selectionButton, toolButtonX, toolButtonY);
                int slashButtonX = toolButtonX + 18 + 2;
                _bottomRegion.Move(_slashCommandsButton, slashButtonX, toolButtonY);

                // 指示器标签
                bool isSelectionMode = _chatInputMode == ChatInputMode.SelectionMode;
                bool isAgentMode = _chatInputMode == ChatInputMode.AgentMode;
                // The selection label shows only in Selection or Agent mode with at least one
                // selected object. It starts 6 pixels past the slash button when the slash feature
                // is on, or past the first button when it is off. Its y works out to 14 + 9 − 10 =
                // 13. The icon is always parked off-view.
                if ((isSelectionMode || isAgentMode) && _selectedObjectCount > 0)
                {
                    int afterButtonsX = MelratiaDependencyInjection.IsSlashFeatureEnabled ? slashButtonX + 18 : toolButtonX + 18;
                    int labelX = afterButtonsX + 6;
                    int labelY = toolButtonY + 9 - 10;
                    _bottomRegion.Move(_selectionIndicator.LabelView, labelX, labelY);
                }
                else
                {
                    _bottomRegion.Move(_selectionIndicator.LabelView, -100, -100);
                }
                _bottomRegion.Move(_selectionIndicator.IconView, -100, -100);

                bool isRenderMode = _chatInputMode == ChatInputMode.RenderMode;
                // The viewport label always starts at 16 + 18 + 6 = 40, whether or not the slash
                // feature is on.
                if (isRenderMode)
                {
                    int labelX = toolButtonX + 18 + 6;
                    int labelY = toolButtonY + 9 - 10;
                    _bottomRegion.Move(_viewIndicator.LabelView, labelX, labelY);
                }
                else
                {
                    _bottomRegion.Move(_viewIndicator.LabelView, -100, -100);
                }

                bool isGrasshopperMode = _chatInputMode == ChatInputMode.GrasshopperMode;
                // The Grasshopper label uses the same position rule as the selection label. It
                // shows only in Grasshopper mode and the selection label never does, so the two
                // never overlap.
                if (isGrasshopperMode)
                {
                    int afterButtonsX = MelratiaDependencyInjection.IsSlashFeatureEnabled ? slashButtonX + 18 : toolButtonX + 18;
                    int labelX = afterButtonsX + 6;
                    int labelY = toolButtonY + 9 - 10;
                    _bottomRegion.Move(_ghDocIndicator.LabelView, labelX, labelY);
                }
                else
                {
                    _bottomRegion.Move(_ghDocIndicator.LabelView, -100, -100);
                }

                // 图片附件区域（位于底部区域上方）
                int attachmentsY = bottomY;
                if (!isWaiting && !showCollapsedMessages && _imageAttachmentContainer.Visible)
                {
                    attachmentsY = bottomY - 68 - 4;
                    int attachmentsWidth = ClientSize.Width - outerMargin * 2 - 32;
                    _imageAttachmentContainer.Size = new Eto.Drawing.Size(attachmentsWidth, 68);
                    _layout.Move(_imageAttachmentContainer, outerMargin + 16, attachmentsY);
                }

                // 思考耗时文本
                string elapsedText = null;
                // The elapsed clock appears only from 10 seconds on, as minutes:seconds with "s".
                // 12 s gives "0:12s", 75 s gives "1:15s", and from 25 s a hint is appended: "0:30s
                // · Complex tasks can take longer".
                if (_isThinkingAnimationActive && _thinkingStartTime.HasValue)
                {
                    double elapsedSeconds = (DateTime.UtcNow - _thinkingStartTime.Value).TotalSeconds;
                    if (elapsedSeconds >= 10d)
                    {
                        int totalSeconds = (int)elapsedSeconds;
                        string clockText = $"{totalSeconds / 60}:{totalSeconds % 60:D2}s";
                        elapsedText = totalSeconds >= 25 ? clockText + " · Complex tasks can take longer" : clockText;
                    }
                }
                bool showElapsed = elapsedText != null;
                // The extra 22 pixels are reserved whenever the thinking animation runs, including
                // its first 10 seconds when the label is still hidden.
                int elapsedExtraHeight = _isThinkingAnimationActive ? 22 : 0;

                // 输入区域纵向位置
                int inputY;
                // Result mode, and collapsed waiting with neither a busy phase nor a completed
                // tool, park the input at −128, above view. Expanded waiting puts the input at
                // contentTop while thinking and otherwise below the client area.
                if (isCollapsedResult)
                {
                    inputY = -128;
                }
                else if (isExpanded && isWaiting)
                {
                    inputY = _isThinkingAnimationActive ? contentTop : ClientSize.Height + 32;
                }
                else if (isExpanded)
                {
                    inputY = contentTop + 16;
                }
                else if (isCollapsedWaiting)
                {
                    // A busy phase centres the busy row below the top bar. At height 200 with the
                    // animation on, the row is 54, the space is 164, and y = 36 + 55 = 91. With a
                    // completed tool, the input goes right under the messages at 36 + height + 1.
                    if (isCollapsedBusyPhase && !hasCompletedTool)
                    {
                        int busyHeight = 32 + elapsedExtraHeight;
                        int availableHeight = ClientSize.Height - 36;
                        inputY = 36 + (availableHeight - busyHeight) / 2;
                    }
                    else if (hasCompletedTool)
                    {
                        int messagesHeight = _collapsedMessageArea?.ContentHeightForLayout ?? 0;
                        inputY = 36 + messagesHeight - 5 + 6;
                    }
                    else
                    {
                        inputY = -128;
                    }
                }
                else
                {
                    inputY = contentTop;
                }
                _inputBoxAbsoluteY = inputY;

                // Side margin is 9 when expanded or collapsed-waiting, otherwise outerMargin,
                // which is 0 when collapsed. Padding is 14 while waiting and 16 otherwise, with 16
                // kept on the right. Collapsed Agent mode at width 400 gives x 16 and width 368.
                int sideMargin = isExpanded || isCollapsedWaiting ? 9 : outerMargin;
                int innerPadding = isWaiting ? 14 : 16;
                int centerX = sideMargin + innerPadding;
                int centerWidth = ClientSize.Width - centerX - sideMargin - 16;
                int centerHeight;
                // Result mode gives the centre region no height. Waiting gives it the busy-row
                // height. Otherwise it fills down to 9 pixels above the attachments, or above the
                // bottom region when no attachments are shown.
                if (isCollapsedResult)
                {
                    centerHeight = 0;
                }
                else if (isWaiting)
                {
                    centerHeight = 32 + elapsedExtraHeight;
                }
                else
                {
                    centerHeight = attachmentsY - inputY - 9;
                }
                _centerRegion.Size = new Eto.Drawing.Size(centerWidth, centerHeight);
                _layout.Move(_centerRegion, centerX, inputY);

                bool showThinking = isWaiting && _isThinkingAnimationActive;
                // While thinking, the animation sits at the left, the input becomes a label-height
                // line shifted right by ConversationBottomGap and centred in the 32-pixel row, and
                // the elapsed label goes 2 pixels below it. Otherwise the animation is parked at
                // (−32, −32) and the input fills the region.
                if (showThinking)
                {
                    int labelHeight = SelectionLabelHeight;
                    int labelY = (32 - labelHeight) / 2;
                    _centerRegion.Move(_lottieLoader, -8, 0);
                    _inputBox.Size = new Eto.Drawing.Size(centerWidth - ConversationBottomGap, labelHeight);
                    _centerRegion.Move(_inputBox, ConversationBottomGap, labelY);
                    if (showElapsed)
                    {
                        _thinkingElapsedLabel.Text = elapsedText;
                        _thinkingElapsedLabel.Visible = true;
                        _centerRegion.Move(_thinkingElapsedLabel, ConversationTitleHeight, labelY + labelHeight + 2);
                    }
                    else
                    {
                        _thinkingElapsedLabel.Visible = false;
                        _centerRegion.Move(_thinkingElapsedLabel, -1000, -1000);
                    }
                }
                else
                {
                    _centerRegion.Move(_lottieLoader, -32, -32);
                    _inputBox.Size = new Eto.Drawing.Size(centerWidth, centerHeight);
                    _centerRegion.Move(_inputBox, 0, 0);
                    if (_thinkingElapsedLabel != null)
                    {
                        _thinkingElapsedLabel.Visible = false;
                        _centerRegion.Move(_thinkingElapsedLabel, -1000, -1000);
                    }
                }

                // A visible approval overlay is stretched over the whole client area on every
                // pass, so it keeps covering the window after a resize.
                if (_approvalDimOverlay != null && _approvalDimOverlay.Visible)
                {
                    _approvalDimOverlay.Size = new Eto.Drawing.Size(ClientSize.Width, ClientSize.Height);
                    _layout.Move(_approvalDimOverlay, 0, 0);
                }
            }
            finally
            {
                _inOnWindowResize = false;
            }
        }

        #endregion

        #region Placeholder State Management

        /// <summary>
        /// 初始化占位符状态：监听文件链接事件。_hasLinkedFile 字段
        /// 在这里被设置为初始值；后续事件会触发 RefreshLinkedFileState。
        /// </summary>
        private void InitializePlaceholderState()
        {
            // Subscribes to link and unlink events, then computes the initial flag.
            // UninitializePlaceholderState removes the same two handlers.
            var fileIntegrity = MelratiaDependencyInjection.FileIntegrityManager;
            fileIntegrity.FileLinked += OnFileLinked;
            fileIntegrity.FileUnlinked += OnFileUnlinked;
            RefreshLinkedFileState();
        }

        /// <summary>
        /// 反初始化占位符状态：取消订阅文件链接事件。
        /// </summary>
        private void UninitializePlaceholderState()
        {
            // Only unsubscribes. _hasLinkedFile keeps its last value.
            var fileIntegrity = MelratiaDependencyInjection.FileIntegrityManager;
            fileIntegrity.FileLinked -= OnFileLinked;
            fileIntegrity.FileUnlinked -= OnFileUnlinked;
        }

        /// <summary>
        /// 文件链接成功回调 → 刷新占位符
        /// </summary>
        private void OnFileLinked(object sender, LinkedFileInfo e)
        {
            // Work is queued to the UI thread. The GUID is looked up for the active document
            // rather than taken from e. Settings are saved only when MarkSyncHintShownForDocument
            // returns true. Agent mode then re-applies its own state so the placeholder is
            // recomputed.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                RefreshLinkedFileState();

                // Once the active document is linked, mark the sync hint
                // as shown for it.
                string currentGuid = GetLinkedDocumentGuidForActiveDoc();
                if (!string.IsNullOrWhiteSpace(currentGuid))
                {
                    var settings = MelratiaDependencyInjection.Settings;
                    if (settings.MarkSyncHintShownForDocument(currentGuid))
                    {
                        settings.Save();
                    }
                }

                // 如果当前是 Agent 模式，刷新占位符
                if (_chatInputMode == ChatInputMode.AgentMode)
                {
                    ApplyState(_chatInputMode);
                }
            });
        }

        /// <summary>
        /// 文件取消链接回调 → 刷新占位符
        /// </summary>
        private void OnFileUnlinked(object sender, LinkedFileInfo e)
        {
            // Same UI-thread refresh as linking, without touching the sync-hint settings.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                RefreshLinkedFileState();

                if (_chatInputMode == ChatInputMode.AgentMode)
                {
                    ApplyState(_chatInputMode);
                }
            });
        }

        /// <summary>
        /// 刷新 _hasLinkedFile 状态（查询当前活动文档是否有链接记录）
        /// </summary>
        private void RefreshLinkedFileState()
        {
            // True only when the full lookup below yields a non-empty GUID.
            _hasLinkedFile = !string.IsNullOrEmpty(GetLinkedDocumentGuidForActiveDoc());
        }

        /// <summary>
        /// 获取当前活动文档的文件链接 GUID（null 表示未链接）
        /// </summary>
        private string GetLinkedDocumentGuidForActiveDoc()
        {
            // The lookup chain returns null at the first missing link: no active document, an
            // empty document GUID, or no linked record. An empty LastAuthedUserId is passed on as
            // null. The result is the record's DocumentGUID.
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            string docGuid = FileIntegrityManager.GetExistingDocumentGUID(doc);
            if (string.IsNullOrWhiteSpace(docGuid)) return null;

            var settings = MelratiaDependencyInjection.Settings;
            string userId = settings.LastAuthedUserId;
            string pluginUserId = string.IsNullOrEmpty(userId) ? null : userId;

            var fileInfo = MelratiaDependencyInjection.FileIntegrityManager
                .GetLinkedFileByGUID(docGuid, pluginUserId);

            return fileInfo?.DocumentGUID;
        }

        /// <summary>
        /// Resolve the placeholder text shown while in Agent mode.
        /// Priority: follow-up / new-task / sync hint / default placeholder.
        /// </summary>
        private string ResolvePlaceholder(bool showNewTask)
        {
            // Checks run in priority order, so follow-up mode wins over everything and the default
            // placeholder is the last fallback.
            if (_isFollowUpMode)
            {
                return "Reply...";
            }

            if (showNewTask)
            {
                return "Follow up...";
            }

            // When the active document is linked, slash commands are
            // enabled, and the sync hint has not been shown for this
            // document yet, show the sync prompt instead.
            if (_hasLinkedFile && MelratiaDependencyInjection.IsSlashFeatureEnabled)
            {
                string guid = GetLinkedDocumentGuidForActiveDoc();
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    var settings = MelratiaDependencyInjection.Settings;
                    if (!settings.HasShownSyncHintForDocument(guid))
                    {
                        return SyncPromptPlaceholder;
                    }
                }
            }

            return PlaceholderText;
        }

        #endregion

        #region Render Mode

        /// <summary>
        /// 进入 Render 模式（/render 指令触发）
        /// </summary>
        public void EnterRenderMode()
        {
            // ApplyState runs first, then the indicator is filled in and a handler for viewport
            // changes is added. ExitRenderMode removes that handler.
            Logger.Debug("Entered RENDER mode");
            ApplyState(ChatInputMode.RenderMode);
            UpdateViewIndicator();
            RhinoEventManager.Instance.ActiveViewportChanged += OnActiveViewportChanged;
        }

        /// <summary>
        /// 退出 Render 模式，返回 AGENT 模式
        /// </summary>
        public void ExitRenderMode()
        {
            // Focus is queued until after the mode change. The viewport handler is removed after
            // ApplyState.
            Logger.Debug("Entered AGENT mode");
            ApplyState(ChatInputMode.AgentMode);
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _inputBox?.Focus();
            });
            RhinoEventManager.Instance.ActiveViewportChanged -= OnActiveViewportChanged;
        }

        /// <summary>
        /// Rhino 活动视口变化事件处理（用户切换了 Top/Front/Right/Perspective 等视口）
        /// </summary>
        private void OnActiveViewportChanged(object sender, Rhino.Display.ViewEventArgs e)
        {
            // The viewport name update is queued on the Eto UI thread.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                UpdateViewIndicator();
            });
        }

        /// <summary>
        /// 同步当前 Rhino 聚焦视口名称到 ViewIndicator
        /// </summary>
        private void UpdateViewIndicator()
        {
            // With no active document or no active view, the label falls back to "Perspective".
            // Otherwise it shows the active viewport's own name.
            if (_viewIndicator == null) return;

            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                _viewIndicator.ViewName = "Perspective";
                return;
            }

            var view = doc.Views.ActiveView;
            if (view == null)
            {
                _viewIndicator.ViewName = "Perspective";
                return;
            }

            // 直接使用 Rhino 视口名称（原生 API）
            _viewIndicator.ViewName = view.ActiveViewport.Name;
        }

        /// <summary>
        /// 输入框文本变化时检测 /render 命令 → Render 模式进出
        /// </summary>
        private void OnInputTextChangedForRenderMode(object sender, EventArgs e)
        {
            // Same rule as the Grasshopper check: "/render" anywhere in the trimmed text, in any
            // case, and only changes of state act. Waiting mode is ignored.
            if (_chatInputMode == ChatInputMode.WaitingMode) return;

            string currentText = _inputBox.UserText?.Trim() ?? string.Empty;
            bool hasRenderCommand = currentText.IndexOf("/render", StringComparison.OrdinalIgnoreCase) >= 0;

            if (hasRenderCommand && _chatInputMode != ChatInputMode.RenderMode)
            {
                EnterRenderMode();
            }
            else if (!hasRenderCommand && _chatInputMode == ChatInputMode.RenderMode)
            {
                ExitRenderMode();
            }
        }

        #endregion

        #region Selection Mode

        /// <summary>
        /// 进入 Selection 模式（用户选择智能选择类型后触发）
        /// </summary>
        public void EnterSelectionMode()
        {
            // Entering Selection mode only applies the state and attaches no handlers. Exiting
            // returns to Agent mode and queues focus back to the input.
            ApplyState(ChatInputMode.SelectionMode);
        }

        /// <summary>
        /// 退出 Selection 模式，返回 Agent 模式
        /// </summary>
        public void ExitSelectionMode()
        {
            ApplyState(ChatInputMode.AgentMode);
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _inputBox?.Focus();
            });
        }

        /// <summary>
        /// ➕ 按钮点击 → 显示智能选择类型上下文菜单
        /// </summary>
        private void OnSelectionButtonClicked(object sender, EventArgs e)
        {
            // 若旧框已存在（如用户连点两次按钮）→ 先关闭
            if (_selectionMenu != null && !_selectionMenu.IsDisposed)
            {
                _selectionMenu.Close();
            }

            // 按钮在底部区域的左下角，弹出框出现在其正上方
            int inputMarginX = _windowMode == ChatWindowMode.Expanded ? DualLayerInset : 0;
            int buttonX = inputMarginX + 16;
            int buttonY = base.ClientSize.Height - inputMarginX - 18 - 16;
            int screenX = base.Location.X + buttonX;
            int screenY = base.Location.Y + buttonY;

            _selectionMenu = new SmartSelectionContextMenu();
            // The chosen type is only written to the debug log.
            _selectionMenu.SelectionTypeChosen += OnSmartSelectionTypeChosen;
            _selectionMenu.ShowAbove(new Eto.Drawing.Point(screenX, screenY));
        }

        /// <summary>
        /// 智能选择类型选中回调
        /// </summary>
        private void OnSmartSelectionTypeChosen(object sender, string selectionType)
        {
            Logger.Debug("Smart selection type: " + selectionType);
        }

        #endregion

        #region Slash Commands

        /// <summary>
        /// 斜杠指令按钮点击处理。
        /// </summary>
        private void OnSlashCommandsButtonClicked(object sender, EventArgs e)
        {
            // Does nothing when the slash feature is off. In Grasshopper mode it opens the plugin
            // popup. Otherwise it focuses the input and opens autocomplete with every registered
            // command.
            if (!MelratiaDependencyInjection.IsSlashFeatureEnabled) return;

            // Grasshopper 模式：按钮点击弹出 GH 插件弹窗
            if (_chatInputMode == ChatInputMode.GrasshopperMode)
            {
                ShowGhPluginPopup();
                return;
            }

            // 普通模式：聚焦输入框并弹出斜杠指令补全菜单
            _inputBox.Focus();

            // 直接触发补全菜单，显示所有可用指令
            var allCommands = MelratiaDependencyInjection.SlashCommandRegistry.GetAllCommands();
            ShowAutocomplete(allCommands, true);
        }
        #endregion
    }
}
