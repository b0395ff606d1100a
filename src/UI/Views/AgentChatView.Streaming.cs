using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI.Controls;
using CyreTra.Core.Client;
using CyreTra.UI.Styles;
using CyreTra.UI.Controls;
using CyreTra.UI.Views.Base;
using CyreTra.UI.ViewModels;
using CyreTra.Core.Logging;
using CyreTra.Core.SlashCommands;
using CyreTra.Core.TaskManagement;
using CyreTra.Core;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Rhino.Commands;
using Console = System.Console;

namespace CyreTra.UI.Views;

/// <summary>
/// Main chat window for Rhino AI assistant with unified layout.
/// </summary>

public partial class AgentChatView
{

    private Drawable CreateConversationTitleLabel()
    {
        var titleLabel = new Drawable();

        titleLabel.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            // Fill background
            var bgColor = MelratiaTheme.MelratiaDarkBackgroundColor;
            g.FillRectangle(new SolidBrush(bgColor), new RectangleF(0, 0, titleLabel.Width, titleLabel.Height));

            // Draw title text or placeholder
            bool isTitled = !string.IsNullOrEmpty(_activeConversationTitle);
            string titleText = isTitled ? _activeConversationTitle : "New conversation";
            var textColor = isTitled ? MelratiaTheme.MelratiaFontMediumColor : MelratiaTheme.MelratiaFontLightColor;
            // Medium 14pt SemiBold — title should stand out against small button labels.
            var font = MelratiaTheme.GetFontMedium(14, true);

            // Vertical center
            var textSize = g.MeasureString(font, titleText);
            float x = 9; // Left padding
            float y = (titleLabel.Height - textSize.Height) / 2;

            g.DrawText(font, textColor, x, y, titleText);
        };

        return titleLabel;
    }

    private Drawable CreateTaskListSeparator()
    {
        var separator = new Drawable();
        separator.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.AntiAlias = false;
            var lineColor = MelratiaTheme.MelratiaAccentLinesColor;
            var pen = new Pen(Color.FromArgb(lineColor.Rb, lineColor.Gb, lineColor.Bb, AnimationDurationMs), 1f);
            g.DrawLine(pen, 0, 0, separator.Width, 0);
        };
        return separator;
    }



    private async void EnterWaitingMode(string? prompt = null, List<ImageAttachmentData>? images = null, List<Bitmap?>? thumbnails = null, JObject? toolResultInjection = null)
    {
        _approvalTimedOut = false;

        // Treat an empty conversation as a new task
        if (!_isNewTask && _activeConversation.Count == 0)
        {
            _isNewTask = true;
        }
        _isFollowUpMode = false;

        // Add user message to conversation history only if not already present
        // Skip for tool-result injection (RhinoScriptSyntax copy-to-chat): the conversation already
        // contains a skipped copy_to_chat ChatMessage whose prompt will be re-streamed server-side.
        if (!string.IsNullOrEmpty(prompt) && toolResultInjection == null)
        {
            AddUserMessage(prompt, thumbnails);
        }

        // Reset direct message tracking for new session
        Logger.Debug("EnterWaitingMode: Resetting _streamingDirectMessage (was " + (_streamingDirectMessage == null ? "NULL" : "NOT NULL") + ")");
        _streamingDirectMessage = null;
        _pendingImageUrl = null;

        // Track where new messages start for collapsed view (windowed display)
        _collapsedStreamingStartIndex = _activeConversation.Count;
        _collapsedAtMaxHeight = false;

        // Reset last-completed-tool for caching on new request
        _lastCompletedToolMessage = null;

        // If the window is expanded from a previous session/answer,
        // ensure we collapse it before starting a new 'working' session.
        if (_windowMode == ChatWindowMode.Expanded)
        {
            _windowMode = ChatWindowMode.Collapsed;
            _background.FillColor = MelratiaTheme.MelratiaBackgroundColor;
            _background.BorderColor = null;
            _background.BorderRadius = 16;
            _background.Invalidate();

            _innerContainerOpacity = 0f;

            // Visually collapse expanded elements
            if (_innerContainer != null) _innerContainer.Visible = false;
            if (_unifiedScrollable != null) _unifiedScrollable.Visible = false;

            UpdateExpandCollapseButtonIcon();
        }

        _isThinkingAnimationActive = true;
        _collapsedThinkingPhase = _windowMode == ChatWindowMode.Collapsed;
        _isStopping = false;
        _stopTimedOut = false;

        ApplyState(ChatInputMode.WaitingMode);

        RefreshConversationArea();

        // For new collapsed windows, we need to refresh again after layout events process
        // to ensure scrollable has correct height
        if (_windowMode == ChatWindowMode.Collapsed)
        {
            RefreshCollapsedMessageArea();
        }

        // Dispose previous cancellation source
        _waitingCancellation?.Cancel();
        _waitingCancellation?.Dispose();
        _waitingCancellation = new CancellationTokenSource();
        var token = _waitingCancellation.Token;

        // Activate floating button work state if available
        var floatingButton = AgentFloatingButton.GetInstance();
        if (floatingButton != null)
        {
            // ExitWaitingMode removes this stored handler. Without that, every send would add
            // another WorkCancelled subscription.
            _floatingButtonWorkCancelledHandler = (s, e) => { CancelWaiting(); };
            floatingButton.WorkCancelled += _floatingButtonWorkCancelledHandler;
            floatingButton.SetWorkingState(true);
        }

        // Get connection and send prompt via streaming
        var melratiaClient = MelratiaDependencyInjection.ConnectionManager.ActiveConnection as MelratiaClient;
        // This check returns before any stream subscription exists, so ExitWaitingMode is the only
        // teardown needed on this path.
        if (melratiaClient == null || !melratiaClient.IsConnected)
        {
            // Handle not connected
            Logger.Warning("Not connected — cannot send prompt");
            AddAgentMessage("Not connected.");
            RefreshConversationArea();
            ExitWaitingMode();
            return;
        }

        SubscribeToMelratiaClientTitleEvents(melratiaClient);
        SubscribeApprovalEvents();

        // The flag is captured now because the await on task creation below can let other UI work
        // change _isNewTask before StartAsync sends.
        bool sendAsNewTask = _isNewTask;

        // Mirror the in-progress request as a provisional task in the local store, but only
        // when this request starts a new task and no provisional task is pending yet.
        // The provisional ID is swapped for the backend-issued one via BackendTaskIdReceived.
        if (sendAsNewTask && _previousLocalTaskId == null)
        {
            var provisional = await MelratiaDependencyInjection.TaskHistoryManager.CreateNewTaskAsync();
            _previousLocalTaskId = provisional.Id;
            Logger.Debug($"Provisional task created at prompt-send: {Logger.MaskId(provisional.Id)}");
        }

        Logger.Debug($"Sending prompt... (newTask={sendAsNewTask})");
        // Detect render/grasshopper mode from previous mode or from /render /grasshopper /sync tags in the prompt text
        // Tool-result injections (RhinoScriptSyntax copy-to-chat) inherit the conversation's
        // previous mode — there's no slash command in the prompt because the user copied a script
        // form into the chat box, not a typed user prompt.
        bool isRenderMode = _previousChatInputMode == ChatInputMode.RenderMode
            || (prompt != null && prompt.IndexOf("/render", StringComparison.OrdinalIgnoreCase) >= 0);
        bool isGrasshopperMode = _previousChatInputMode == ChatInputMode.GrasshopperMode
            || (prompt != null && prompt.IndexOf("/grasshopper", StringComparison.OrdinalIgnoreCase) >= 0);
        bool isSyncMode = prompt != null && prompt.IndexOf("/sync", StringComparison.OrdinalIgnoreCase) >= 0;

        // /drawing tells the backend to register the Melratia Vision producer plugin
        // for this chat session. The slash command handler already
        // gates on IsSupportedHost — repeat the gate here so we never set a
        // decorated flag from an unsupported host even if the slash path bypassed it.
        bool isDrawingMode = global::CyreTra.Core.SlashCommands.Commands.DrawingCommand.IsSupportedHost
            && prompt != null
            && prompt.IndexOf("/drawing", StringComparison.OrdinalIgnoreCase) >= 0;

        // Collect the prompt-decoration context data through the producer functions.
        // The decorator pipeline lives in Core (headless-safe); the collectors stay
        // Rhino-side so they can call Grasshopper.Instances and RhinoDoc.
        var openGhDocuments = new List<(string Id, string Name)>();
        (string Id, string Name) activeGhDocument = default;
        bool ghEditorOpened = false;
        string viewportName = "";
        string viewportDisplayMode = "";

        try
        {
            // GH documents (open + active). DocumentServer is the authority on which
            // documents are open inside the Grasshopper editor; DocumentEditor.Visible
            // tells us whether the editor window is shown. ActiveCanvas is the document
            // currently focused in the editor.
            var docServer = Grasshopper.Instances.DocumentServer;
            if (docServer != null)
            {
                var docEditor = Grasshopper.Instances.DocumentEditor;
                if (docEditor != null)
                {
                    // This inner catch covers only the visibility probe. A failure here leaves the
                    // open-document list still collected, instead of dropping all GH context in
                    // the outer catch.
                    try
                    {
                        // Probe the Visible property via reflection so the producer does not
                        // depend on a specific editor implementation.
                        var visibleProp = docEditor.GetType().GetProperty("Visible");
                        if (visibleProp != null && visibleProp.CanRead)
                        {
                            // The property is assumed to be bool. Any other type throws, and the
                            // catch below handles it as false.
                            ghEditorOpened = (bool)visibleProp.GetValue(docEditor)!;
                        }
                    }
                    catch (Exception visibleEx)
                    {
                        // Keep the GH context producer resilient if Grasshopper changes
                        // or replaces its editor implementation, but log the failure.
                        Logger.Warning("GH editor visibility probe failed: " +
                            visibleEx.GetType().Name + ": " + visibleEx.Message);
                        ghEditorOpened = false;
                    }
                }

                foreach (var doc in docServer)
                {
                    openGhDocuments.Add((doc.DocumentID.ToString(), doc.DisplayName ?? "Untitled"));
                }
            }

            var activeCanvas = Grasshopper.Instances.ActiveCanvas;
            if (activeCanvas?.Document != null)
            {
                activeGhDocument = (activeCanvas.Document.DocumentID.ToString(), activeCanvas.Document.DisplayName ?? "Untitled");
            }

            // Viewport identity (active viewport of the active RhinoDoc).
            if (isRenderMode)
            {
                var rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
                var activeView = rhinoDoc?.Views?.ActiveView;
                if (activeView?.ActiveViewport != null)
                {
                    viewportName = activeView.ActiveViewport.Name ?? "";
                    viewportDisplayMode = activeView.ActiveViewport.DisplayMode?.LocalName ?? "";
                }
            }
        }
        catch (Exception ex)
        {
            // GH/Rhino context collection must never block chat send: fall through
            // with empty collections so the pipeline emits zero contributions.
            openGhDocuments.Clear();
            activeGhDocument = default;
            ghEditorOpened = false;
            viewportName = "";
            viewportDisplayMode = "";
            Logger.Warning("Prompt context collection failed; sending without GH/viewport decoration: " + ex.Message);
        }

        // Rhino selection summary — independent of the GH/render gates above. Counts
        // top-level objects by friendly type and selected control-point grips.
        // Empty when nothing is selected. Wrapped in its own try/catch for the same
        // fail-soft reason: a selection-enumeration error must never block send.
        var selectionSummary = new List<(string, int)>();
        try
        {
            var rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
            if (rhinoDoc != null)
            {
                // Top-level selection counts by friendly type. Resolve the ObjectType
                // to a stable English identifier rather than .ToString().
                var typeCounts = new System.Collections.Generic.Dictionary<string, int>();
                // GetSelectedObjects(false, false) gives only top-level selected objects. Grips
                // are counted separately below. Example: two curves and one mesh selected give
                // ("Curve",2), ("Mesh",1).
                foreach (var obj in rhinoDoc.Objects.GetSelectedObjects(false, false))
                {
                    string typeName = FriendlySelectionTypeName(obj.ObjectType);
                    typeCounts[typeName] = typeCounts.TryGetValue(typeName, out var c) ? c + 1 : 1;
                }

                // Control-point selection: count selected grips via the per-object
                // GetGrips API.
                int controlPointGripCount = 0;
                // Every document object is scanned, but only objects with grips turned on are
                // checked, because grips are only available for those.
                foreach (var obj in rhinoDoc.Objects)
                {
                    if (!obj.GripsOn) continue;
                    var grips = obj.GetGrips();
                    if (grips == null) continue;
                    foreach (var grip in grips)
                    {
                        // IsSelected returns a selection state, and any value above zero counts as
                        // selected.
                        if (grip != null && grip.IsSelected(false) > 0)
                            controlPointGripCount++;
                    }
                }

                foreach (var kv in typeCounts)
                    selectionSummary.Add((kv.Key, kv.Value));
                // A "Control Point" entry is added only when at least one grip is selected, so an
                // empty selection gives an empty summary.
                if (controlPointGripCount > 0)
                    selectionSummary.Add(("Control Point", controlPointGripCount));
            }
        }
        catch (Exception ex)
        {
            selectionSummary.Clear();
            Logger.Warning("Selection summary collection failed; sending without rhino_selection decoration: " + ex.Message);
        }

        var promptContext = new global::CyreTra.Core.Prompting.PromptDecorationContext(
            isRenderMode: isRenderMode,
            isToolResultInjection: toolResultInjection != null,
            isGrasshopperMode: isGrasshopperMode,
            isGrasshopperWindowOpen: ghEditorOpened,
            openGhDocs: openGhDocuments,
            activeGhDoc: activeGhDocument,
            activeViewportName: viewportName,
            activeDisplayMode: viewportDisplayMode,
            isSyncMode: isSyncMode,
            selectionCounts: selectionSummary,
            isDrawingMode: isDrawingMode);

        // Decorate receives the raw prompt, which may be null for a tool-result injection. Its
        // length is logged as 0 in that case.
        var wireText = MelratiaDependencyInjection.PromptDecoratorPipeline.Decorate(prompt, promptContext);
        Logger.Debug($"→ Decorated prompt to wire: ({wireText?.Length ?? 0} chars)");


        var streamingService = new AgentStreamingService(melratiaClient);
        _currentStreamingService = streamingService;
        SubscribeToStreamingService(streamingService);

        try
        {
            // StartAsync is awaited before _isNewTask is cleared, so a send that is cancelled or
            // fails leaves the flag set and the next prompt is sent as a new task again.
            string finalAnswer = await streamingService.StartAsync(wireText, token, sendAsNewTask, images, toolResultInjection);
            // After first successful send, subsequent messages are not new tasks
            _isNewTask = false;

            // StartAsync may resume off the UI thread, so completion, cancellation and error
            // handling are all sent back to Rhino's UI thread.
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleStreamComplete(finalAnswer);
            }));
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            // Keep the next message a new task when this send started one.
            if (sendAsNewTask) _isNewTask = true;
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleStreamCancelled();
            }));
        }
        catch (Exception ex)
        {
            if (sendAsNewTask) _isNewTask = true;
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleStreamError(ex.Message);
            }));
        }
        finally
        {
            // This runs on every exit path. Handlers queued earlier through InvokeOnUiThread can
            // still run after the unsubscribe.
            UnsubscribeFromStreamingService(streamingService);
        }
    }

    /// <summary>
    /// Maps <see cref="Rhino.DocObjects.ObjectType"/> values to stable English type names.
    /// Unlisted types fall through to ToString.
    /// </summary>
    private static string FriendlySelectionTypeName(Rhino.DocObjects.ObjectType t)
    {
        return t switch
        {
            Rhino.DocObjects.ObjectType.Point            => "Point",
            Rhino.DocObjects.ObjectType.PointSet         => "PointCloud",
            Rhino.DocObjects.ObjectType.Curve            => "Curve",
            Rhino.DocObjects.ObjectType.Surface          => "Surface",
            Rhino.DocObjects.ObjectType.Brep             => "Brep",
            Rhino.DocObjects.ObjectType.Extrusion        => "Extrusion",
            Rhino.DocObjects.ObjectType.SubD             => "SubD",
            Rhino.DocObjects.ObjectType.Mesh             => "Mesh",
            Rhino.DocObjects.ObjectType.Annotation       => "Annotation",
            Rhino.DocObjects.ObjectType.InstanceReference => "Block",
            Rhino.DocObjects.ObjectType.Hatch            => "Hatch",
            Rhino.DocObjects.ObjectType.Light            => "Light",
            // Fallback for any other Rhino types.
            _                                            => t.ToString(),
        };
    }

    /// <summary>
    /// Reset UI to initial state after streaming completes, errors, or user cancels.
    /// </summary>
    private void ExitWaitingMode()
    {
        _inputBox?.SetWaitingMode(false);
        _inputBox?.SetUserText(string.Empty);
        _collapsedThinkingPhase = false;
        _isRecallingPhase = false;
        _isCompactingAnimationActive = false;
        _isThinkingAnimationActive = false;
        StopElapsedTimer();
        StopSpinnerTimer();

        // Convert stale IN PROGRESS tool messages to bypassed (user cancelled)
        if (_inProgressToolMessage != null)
        {
            _inProgressToolMessage.IsToolInProgress = false;
            _inProgressToolMessage.IsToolBypassed = true;
            _inProgressToolMessage = null;
        }

        // If the agent produced a direct response (text without tool calls), always
        // expand to the expanded view. This ensures the text output is fully visible
        // for both single and multiple direct replies.
        bool endedWithDirectResponse = _activeConversation.Any(m => m.Role == MessageRole.AgentDirect);

        // If the agent ended with an error (LimitReached, General, etc.), the collapsed view
        // shows a truncated single line which hides the full error message. Force-expand so the
        // user can read it.
        var lastMessage = _activeConversation.LastOrDefault();
        // If the conversation is empty, lastMessage is null, and null compared to None gives
        // true. An empty conversation therefore counts as ending with an error.
        bool endedWithError = lastMessage?.InterruptionType != InterruptionType.None;
        Logger.Info($"ExitWaitingMode: mode={_windowMode} hasAgentDirect={endedWithDirectResponse} endedWithError={endedWithError} msgCount={_activeConversation.Count}");
        // Force-expanding only happens from the collapsed view. Other modes go back to the input
        // mode that was active before waiting.
        if (_windowMode == ChatWindowMode.Collapsed && (endedWithDirectResponse || endedWithError))
        {
            ExpandWindow(_previousChatInputMode);
        }
        else
        {
            ApplyState(_previousChatInputMode);
        }

        // Deactivate floating button work state
        var floatingButton = AgentFloatingButton.GetInstance();
        if (floatingButton != null)
        {
            if (_floatingButtonWorkCancelledHandler != null)
            {
                floatingButton.WorkCancelled -= _floatingButtonWorkCancelledHandler;
                _floatingButtonWorkCancelledHandler = null;
            }

            floatingButton.SetStoppingState(false);
            floatingButton.SetWorkingState(false);
        }

        // Close approval window only when the approval did not time out;
        // otherwise keep it open so the user can retry or choose to close.
        if (!_approvalTimedOut)
        {
            CloseApprovalWindow(restoreChatVisibility: true);
        }

        _waitingCancellation?.Dispose();
        _waitingCancellation = null;
        _isStopping = false;
    }


    public void CancelWaiting()
    {
        // Repeated stop requests do nothing until ExitWaitingMode clears _isStopping.
        if (_isStopping)
        {
            return;
        }

        _isStopping = true;
        _inputBox?.SetWaitingText("Stopping…");
        AgentFloatingButton.GetInstance()?.SetStoppingState(true);

        if (_windowMode == ChatWindowMode.Collapsed)
        {
            RefreshCollapsedMessageArea();
        }

        // Cancel the streaming request.
        _waitingCancellation?.Cancel();
    }

    /// <summary>
    /// Apply waiting text. No-op if stop was requested.
    /// </summary>
    private void ApplyWaitingText(string text)
    {
        if (_isStopping)
        {
            return;
        }
        _inputBox?.SetWaitingText(text);
    }

    /// <summary>
    /// Subscribe to MelratiaClient.OnTitleGenerated so the title updates the moment the
    /// backend emits the title event. Idempotent: tears down any prior handler before
    /// scoping a new one to the latest MelratiaClient instance.
    /// </summary>
    private void SubscribeToMelratiaClientTitleEvents(MelratiaClient? client)
    {
        // Subscribing again to the same client is skipped, so repeated sends never stack title
        // handlers.
        if (client == null || ReferenceEquals(client, _subscribedMelratiaClient))
        {
            return;
        }
        UnsubscribeFromMelratiaClientTitleEvents();
        _subscribedMelratiaClient = client;
        _onMelratiaClientTitleGeneratedHandler = (title, taskId) =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleTitleGenerated(title, taskId);
            }));
        };
        client.OnTitleGenerated += _onMelratiaClientTitleGeneratedHandler;
    }

    private void UnsubscribeFromMelratiaClientTitleEvents()
    {
        if (_subscribedMelratiaClient == null)
        {
            return;
        }
        _subscribedMelratiaClient.OnTitleGenerated -= _onMelratiaClientTitleGeneratedHandler;
        _subscribedMelratiaClient = null;
        _onMelratiaClientTitleGeneratedHandler = null;
    }

    private void SubscribeToStreamingService(AgentStreamingService service)
    {
        // Create handlers that bridge AgentStreamingService events to AgentChatView UI methods
        _onRenderImageHandler = url =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleRenderImage(url);
            }));
        };

        _onTextChunkHandler = chunk =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleTextChunk(chunk);
            }));
        };

        _onProgressMessageHandler = info =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleProgressMessage(info);
            }));
        };

        _onToolCompletedHandler = info =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleToolCompleted(info);
            }));
        };

        // Thinking animation event handlers
        _onThinkingStartedHandler = () =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                HandleThinkingStarted();
            }));
        };

        _onThinkingDismissedHandler = () =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                DismissThinkingAnimation();
            }));
        };

        // Swap the provisional task ID for the backend-issued one locally so persisted
        // files converge with what the server wrote.
        _onBackendTaskIdReceivedHandler = backendId =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                // The swap needs both IDs. If a title event already cleared _previousLocalTaskId
                // for a prior task, the backend ID is ignored here.
                if (string.IsNullOrEmpty(backendId) || string.IsNullOrEmpty(_previousLocalTaskId)) return;
                var provisional = _previousLocalTaskId;
                _taskListContainer?.ReplaceTaskId(provisional, backendId);
                // The field takes the backend ID before the storage call, so later title events
                // look up the ID the store will hold once ReplaceTaskIdAsync finishes.
                _previousLocalTaskId = backendId;
                // This is fire-and-forget. The UI list is already updated, and a storage failure
                // is not seen here.
                _ = MelratiaDependencyInjection.TaskHistoryManager.ReplaceTaskIdAsync(provisional, backendId);
                Logger.Debug($"Task ID swapped in UI: {provisional} → {backendId}");
            }));
        };

        // The backend did not confirm the stop in time.
        _onStopTimedOutHandler = () =>
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                _stopTimedOut = true;
            }));
        };

        // react_needs_summarization and summarize_start arrive through OnProgressMessage;
        // HandleProgressMessage switches the visuals into the compacting state.

        service.OnTextChunk += _onTextChunkHandler;
        service.OnProgressMessage += _onProgressMessageHandler;
        service.OnRenderImage += _onRenderImageHandler;
        service.OnToolCompleted += _onToolCompletedHandler;
        service.OnThinkingStarted += _onThinkingStartedHandler;
        service.OnThinkingDismissed += _onThinkingDismissedHandler;
        service.OnBackendTaskIdReceived += _onBackendTaskIdReceivedHandler;
        service.OnStopTimedOut += _onStopTimedOutHandler;
    }

    private void UnsubscribeFromStreamingService(AgentStreamingService service)
    {
        if (service == null) return;

        // Unsubscribe from the actual service events using the stored delegates
        service.OnTextChunk -= _onTextChunkHandler;
        service.OnProgressMessage -= _onProgressMessageHandler;
        service.OnToolCompleted -= _onToolCompletedHandler;
        service.OnRenderImage -= _onRenderImageHandler;
        service.OnThinkingStarted -= _onThinkingStartedHandler;
        service.OnThinkingDismissed -= _onThinkingDismissedHandler;
        service.OnBackendTaskIdReceived -= _onBackendTaskIdReceivedHandler;
        service.OnStopTimedOut -= _onStopTimedOutHandler;

        // Clear the stored delegates
        _onTextChunkHandler = null;
        _onProgressMessageHandler = null;
        _onToolCompletedHandler = null;
        _onRenderImageHandler = null;
        _onThinkingStartedHandler = null;
        _onThinkingDismissedHandler = null;
        _onBackendTaskIdReceivedHandler = null;
        _onStopTimedOutHandler = null;
    }

    private void HandleTitleGenerated(string title, string? backendTaskId)
    {
        // Gate by stream identity: only update when the title belongs to the task currently
        // streaming. A title for any other task is necessarily a prior one, so retitle it in
        // storage.
        string? currentStreamTaskId = _currentStreamingService?.CurrentBackendTaskId;
        // An empty or null backendTaskId never counts as current, so a title event that arrives
        // before the stream has an ID goes down the prior-task branch when one is pending.
        bool isForCurrent = !string.IsNullOrEmpty(backendTaskId) && backendTaskId == currentStreamTaskId;
        Logger.Debug($"HandleTitleGenerated: '{title}' backendTaskId='{backendTaskId}' currentStreamTaskId='{currentStreamTaskId}' isForCurrent={isForCurrent}");

        // The pending ID is consumed here, so each stale title retitles at most one stored task.
        // If no prior task is pending, the title falls through and becomes the live title.
        if (!isForCurrent && _previousLocalTaskId != null)
        {
            var stalePrevId = _previousLocalTaskId;
            _previousLocalTaskId = null;
            _taskListContainer?.UpdateTaskTitle(stalePrevId, title);
            _ = MelratiaDependencyInjection.TaskHistoryManager.UpdateTaskTitleAsync(stalePrevId, title);
            Logger.Debug($"Previous task title: \"{title}\"");
            return;
        }
        _activeConversationTitle = title;
        Logger.Debug($"Current task title: \"{title}\" — refreshing layout");

        // Manually refresh layout for live title update
        OnWindowResize(this, EventArgs.Empty);
        _conversationTitleLabel?.Invalidate();
    }


    private void DismissThinkingAnimation()
    {
        // The guard makes repeated dismissals, one per text chunk or tool event, cheap and free of
        // side effects.
        if (!_isThinkingAnimationActive) return;

        _isThinkingAnimationActive = false;
        _thinkingStartTime = null;  // Reset so timer stops
        if (_thinkingElapsedLabel != null) _thinkingElapsedLabel.Visible = false;

        // Clear animation and label
        _lottieLoader?.HideAnimation();
        ApplyWaitingText("");
        // The index moves on so the next thinking phase shows the next text. The modulo wraps it
        // back to the first entry.
        _thinkingTextIndex = (_thinkingTextIndex + 1) % ThinkingTexts.Length;

        // Trigger layout updates based on mode
        if (_windowMode == ChatWindowMode.Collapsed)
        {
            _collapsedThinkingPhase = false;
            OnWindowResize(this, EventArgs.Empty);
        }
        else if (_chatInputMode == ChatInputMode.WaitingMode)
        {
            // Expanded mode: layout must be refreshed to reclaim hidden animation space
            OnWindowResize(this, EventArgs.Empty);
        }

        // Mac-specific aggressive flush
        FlushMacUI();
    }

    /// <summary>
    /// Handle animation loop completion — advance to next text.
    /// </summary>
    private void HandleLottieLoopCompleted()
    {
        if (!_isThinkingAnimationActive) return;

        // Don't overwrite compacting text with thinking text
        if (_isCompactingAnimationActive) return;

        // Example: with three texts, index 2 goes back to 0.
        _thinkingTextIndex = (_thinkingTextIndex + 1) % ThinkingTexts.Length;
        ApplyWaitingText(ThinkingTexts[_thinkingTextIndex]);

        if (_windowMode == ChatWindowMode.Collapsed)
        {
            RefreshCollapsedMessageArea();
        }

        FlushMacUI();
    }

    private void HandleThinkingStarted()
    {
        // A late thinking event that arrives after waiting ended is ignored, so the animation does
        // not restart on an idle panel.
        if (_chatInputMode != ChatInputMode.WaitingMode) return;

        Logger.Info($"HandleThinkingStarted: mode={_windowMode}");
        _isThinkingAnimationActive = true;

        // Start elapsed timer when thinking begins
        _thinkingStartTime = DateTime.UtcNow;
        StartElapsedTimer();

        // Restore thinking animation if we were in compacting mode
        if (_isCompactingAnimationActive)
        {
            _isCompactingAnimationActive = false;
            _lottieLoader?.SwitchAnimation(_loadingAnimationJson);
        }

        // Show animation and label
        _lottieLoader?.ShowAnimation();
        ApplyWaitingText(ThinkingTexts[_thinkingTextIndex]);

        if (_windowMode == ChatWindowMode.Collapsed)
        {
            _collapsedThinkingPhase = true;
            RefreshCollapsedMessageArea();
        }
        else
        {
            // For expanded/detached mode, refresh layout to show animation space
            OnWindowResize(this, EventArgs.Empty);
        }

        Invalidate();
        FlushMacUI();
    }

    private void ShowCompactingState()
    {
        Logger.Info($"ShowCompactingState: mode={_windowMode}");
        _isThinkingAnimationActive = true;

        // Set flag so HandleLottieLoopCompleted doesn't overwrite text
        if (!_isCompactingAnimationActive)
        {
            _isCompactingAnimationActive = true;
            // Switch to pulsating animation
            _lottieLoader?.SwitchAnimation(_compactingAnimationJson);
            _lottieLoader?.ShowAnimation();
        }
        ApplyWaitingText("Compacting...");

        RefreshConversationArea();
        if (_windowMode == ChatWindowMode.Collapsed)
        {
            RefreshCollapsedMessageArea();
            Invalidate();
        }
        else
        {
            OnWindowResize(this, EventArgs.Empty);
            Invalidate();
        }

        FlushMacUI();
    }

    private void HandleTextChunk(string chunk)
    {
        if (string.IsNullOrEmpty(chunk)) return;

        // Dismiss thinking animation (called from main chat path only)
        DismissThinkingAnimation();

        // Create a new direct message if we haven't created one for this session yet,
        // OR if the last message isn't our direct message (tool call happened since).
        // This ensures direct messages after tool calls start a NEW message bubble
        // instead of appending to the old one.
        bool needNewMessage = (_streamingDirectMessage == null)
            || (_activeConversation.Count > 0 && _activeConversation[_activeConversation.Count - 1] != _streamingDirectMessage);

        if (needNewMessage)
        {
            // When the collapsed view has filled to its maximum height, the window starts again
            // from the new message.
            if (_windowMode == ChatWindowMode.Collapsed && _collapsedAtMaxHeight)
            {
                _collapsedStreamingStartIndex = _activeConversation.Count;
                _collapsedAtMaxHeight = false;
            }
            _streamingDirectMessage = AddAgentMessage(chunk, MessageRole.AgentDirect, true);
        }
        else
        {
            // Append chunk to existing direct message
            _streamingDirectMessage!.Content += chunk;
        }

        Logger.Debug($"react_text: {(chunk.Length > 80 ? chunk.Substring(0, 80) + "..." : chunk)}");

        RefreshConversationArea();

        // Also refresh collapsed view so AgentDirect text actually renders
        // during collapsed streaming
        if (_windowMode == ChatWindowMode.Collapsed)
        {
            RefreshCollapsedMessageArea();
        }

        FlushMacUI();
    }

    private void HandleProgressMessage(MelratiaClient.StreamEventInfo info)
    {
        // Events with no content are dropped before any state change, including the dismiss below.
        if (string.IsNullOrEmpty(info.Content)) return;

        // Dismiss the thinking animation on tool start, tool progress, error and stop events.
        var eventType = info.EventType;
        if (eventType == "react_tool_start" ||
            eventType == "react_tool_progress" || eventType == "react_tool_error" ||
            eventType == "react_error" || eventType == "error" ||
            eventType == "stopped")
        {
            DismissThinkingAnimation();
        }

        Logger.Debug($"{info.EventType}: {info.Content}");

        // "Recalling..." shows via status label only (above input), no conversation entry
        if (info.IsToolStart && info.Content == "Recalling...")
        {
            _isRecallingPhase = true;
            ApplyWaitingText("Recalling...");

            RefreshConversationArea();
            if (_windowMode == ChatWindowMode.Collapsed) RefreshCollapsedMessageArea();
            return;
        }

        // Context summarization: switch into the compacting state.
        if (info.EventType == "react_needs_summarization" ||
            info.EventType == "summarize_start")
        {
            ShowCompactingState();
            return;
        }

        // Clear "Recalling..." phase — no longer showing recall status in input bar
        if (_isRecallingPhase)
        {
            _isRecallingPhase = false;
            ApplyWaitingText(ThinkingTexts[_thinkingTextIndex]);
        }

        if (_windowMode == ChatWindowMode.Collapsed && _collapsedAtMaxHeight)
        {
            _collapsedStreamingStartIndex = _activeConversation.Count;
            _collapsedAtMaxHeight = false;
        }

        // Update existing progress message if there is one and this is a tool start or progress event
        if (_inProgressToolMessage != null && (info.IsToolStart || info.EventType == "react_tool_progress"))
        {
            _inProgressToolMessage.Content = info.Content;
        }
        else
        {
            var chatMessage = AddAgentMessage(info.Content, info.Role, false);
            if (info.IsToolStart)
            {
                chatMessage.IsToolInProgress = true;
                chatMessage.ScriptCode = info.ScriptCode;
                chatMessage.ToolStartTime = DateTime.UtcNow;  // Track start time for elapsed display
                // ExitWaitingMode marks this message as bypassed if the stream ends before the
                // tool completes.
                _inProgressToolMessage = chatMessage;

                // Start elapsed timer and spinner while the tool runs.
                StartElapsedTimer();
                StartSpinnerTimer();
            }

            // Carry over interruption details from the event
            chatMessage.InterruptionType = info.InterruptionType;
            chatMessage.NextResetAt = info.NextResetAt;
            chatMessage.LimitReason = info.Reason;

            // Replace the message content with a user-friendly message based on interruption type
            if (info.InterruptionType != InterruptionType.None)
            {
                // For interruptions, the raw content is only passed to the message builder. The
                // displayed content is replaced.
                chatMessage.Content = GetInterruptionMessage(info.InterruptionType, info.Content, info.Reason);
            }
        }

        RefreshConversationArea();
        if (_windowMode == ChatWindowMode.Collapsed)
        {
            RefreshCollapsedMessageArea();
        }

        FlushMacUI();
    }
}
