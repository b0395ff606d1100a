/*
 * Connects a Rhino-hosted client to a remote agent server. HTTP calls find, create, rebind or fork
 * a session for the active document, and a WebSocket then carries a handshake, prompts, tool
 * results and heartbeat acks out, and agent events, tool commands and approval requests in.
 * StartAsync resolves the session through ConnectToSessionAsync, opens and handshakes a socket,
 * then starts the command-queue worker and the receive loop; StopAsync and Dispose tear these down
 * through CleanupAsync. Each prompt waits in _pendingPrompts by requestId until a terminal
 * message, the stop watchdog or a connection failure resolves it. When the receive loop ends while
 * still Connected, ReconnectAsync reopens the same session, guarded by _stopRequested and
 * lockObject.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Adapter;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Connection;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using Rhino;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// WebSocket client for communicating with remote Melratia Cloud server
    /// </summary>
    public class MelratiaClient : IMelratiaConnection, IDisposable
    {
        // WebSocket message types
        // Client → Server
        private const string MsgHandshake = "handshake";
        /// <summary>
        /// Also used as the JSON key that carries the tool name inside an incoming command message,
        /// read in ProcessIncomingMessageAsync as data[MsgCommand].
        /// </summary>
        private const string MsgCommand = "command";
        private const string MsgHeartbeat = "heartbeat";

        // Server → Client
        private const string MsgAgentEvent = "agent_event";
        /// <summary>
        /// These three types, together with agent_event, are all routed to HandleAgentResponse;
        /// complete, error and stopped each remove the pending prompt and resolve its task, while
        /// agent_event only forwards the inner event.
        /// </summary>
        private const string MsgAgentComplete = "agent_complete";
        private const string MsgAgentError = "agent_error";
        private const string MsgAgentStopped = "agent_stopped";
        /// <summary>
        /// Handled by HandleApprovalRequired, which raises OnApprovalRequired; the answer goes back
        /// as MsgApprovalResponse through SendApprovalResponseAsync.
        /// </summary>
        private const string MsgApprovalRequired = "approval_required";
        /// <summary>
        /// Sent by this client in HandleHeartbeatAsync as the reply to a server heartbeat, carrying
        /// the current sessionId and a UTC timestamp.
        /// </summary>
        private const string MsgHeartbeatAck = "heartbeat_ack";

        // Client → Server (prompt)
        private const string MsgPrompt = "prompt";
        /// <summary>
        /// Type of the tool-result message built by SendToolResultAsync for every command the queue
        /// handles or rejects.
        /// </summary>
        private const string MsgResponse = "response";
        /// <summary>
        /// Sent from the prompt's cancellation callback in SendPromptAsync, at most once per prompt
        /// because of the AbortSent guard.
        /// </summary>
        private const string MsgPromptAbort = "prompt_abort";
        private const string MsgApprovalResponse = "approval_response";

        // In-flight requests awaiting their terminal message
        private class PendingPrompt
        {
            /// <summary>
            /// Completed with CapturedOutput on agent_complete, faulted on agent_error or a
            /// connection failure, and cancelled on agent_stopped, the stop watchdog or cleanup;
            /// whichever path wins TryRemove on _pendingPrompts is the only one that touches it.
            /// </summary>
            public TaskCompletionSource<string> Tcs;
            public Action<string, JObject> OnEvent;
            /// <summary>
            /// Disposed whenever the entry leaves _pendingPrompts, so a later cancellation of the
            /// caller's token does not send an abort for a prompt that already ended.
            /// </summary>
            public CancellationTokenRegistration CancelRegistration;
            public string CapturedOutput; // set on react_complete, returned with agent_complete
            /// <summary>
            /// An int rather than a bool so Interlocked.CompareExchange can flip it; the abort
            /// message and its watchdog are started only by the caller that moves it from 0 to 1.
            /// </summary>
            public int AbortSent; // 0 → 1 once the cooperative abort has been sent
        }
        /// <summary>
        /// Client-wide token: cancelled only in Dispose, it is the parent of every reconnect token
        /// and the token given to receive loops, the command worker, socket connects and any send
        /// that passes no token of its own.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// One permit, so only one SendAsync runs at a time; ClientWebSocket supports only one
        /// outstanding send, and prompts, tool results, heartbeat acks and handshakes can come from
        /// different threads.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly HttpClient httpClient;
        /// <summary>
        /// Guards status, swaps of webSocket, creation and release of _reconnectCts, and the checks
        /// of _stopRequested and disposed that decide whether a socket may be installed or a
        /// reconnect may start.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Keyed by requestId; every completion path removes the entry with TryRemove before
        /// touching the task, so exactly one path resolves each prompt.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingPrompt> _pendingPrompts
            = new ConcurrentDictionary<string, PendingPrompt>();
        /// <summary>
        /// Created fresh in each successful StartAsync and set back to null by CleanupAsync;
        /// ProcessIncomingMessageAsync copies it to a local before use because cleanup can clear it
        /// meanwhile.
        /// </summary>
        private ToolCommandQueue _commandQueue;
        private Task _commandWorker;
        private const int CommandQueueCapacity = 32;

        /// <summary>
        /// The socket currently used for sends; StartAsync sets it after the handshake succeeds,
        /// TryReestablishAsync and DetachAndDisposeSocket swap it under lockObject, and
        /// CleanupAsync disposes and clears it.
        /// </summary>
        private ClientWebSocket webSocket;
        /// <summary>
        /// The latest receive loop; CleanupAsync waits up to 2 s for it after sending a close
        /// frame.
        /// </summary>
        private Task receiveTask;
        private bool disposed;
        private ConnectionStatus status;
        /// <summary>
        /// Set by the connect, fork or create path and used in the handshake, heartbeat acks,
        /// reconnect lookups and the remote disconnect; StopAsync clears it only when
        /// cleanSessionInfo is true.
        /// </summary>
        private string sessionId;
        /// <summary>
        /// Filled from a handshake reply whose status is "success"; a failed handshake reply leaves
        /// the previous value.
        /// </summary>
        private string connectionId;
        private string licenseId;
        private string userId;
        private string currentFilePath;
        /// <summary>
        /// False for a newly created session, true when an existing session was reconnected or a
        /// fork was created; reset at the start of every ConnectToSessionAsync.
        /// </summary>
        private bool _isReconnectedSession;

        /// <summary>
        /// The record every reconnect attempt sends; StartAsync keeps the one passed in or, if
        /// none, the one it built from settings and the linked file.
        /// </summary>
        private LicenseValidationResult licenseValidation;

        // Connection-manager reconnect state
        private volatile bool _stopRequested;
        /// <summary>
        /// Single-flight gate for ReconnectAsync: a run that cannot move it from 0 to 1 returns at
        /// once, and the owning run resets it in its finally.
        /// </summary>
        private int _reconnectInFlight; // 0 = idle, 1 = attempting (Interlocked)
        /// <summary>
        /// Linked to the client-wide token and created under lockObject so StopAsync and Dispose,
        /// which read it under the same lock, can cancel a loop that is waiting between attempts.
        /// </summary>
        private CancellationTokenSource _reconnectCts;
        private const string ConnectionErrorCode = "connection_error";
        private const string ConnectionRecoveredCode = "connection_recovered";
        /// <summary>
        /// With the 1 s base delay doubled after each attempt, the waits are 1, 2, 4, 8 and 16 s,
        /// so five attempts spend 31 s in delays; adding the 10 s cap per attempt bounds the whole
        /// loop near 81 s.
        /// </summary>
        private const int MaxReconnectAttempts = 5;
        private const int ReconnectBaseDelayMs = 1000;
        /// <summary>
        /// Covers one whole attempt: the session lookup, the socket connect and the handshake send
        /// all share this deadline.
        /// </summary>
        private const int ReconnectAttemptTimeoutMs = 10000;
        /// <summary>
        /// Time allowed after prompt_abort for agent_stopped to arrive before the prompt is
        /// cancelled locally.
        /// </summary>
        private const int StopWatchdogMs = 10000;

        /// <summary>
        /// The setter takes lockObject itself; StopAsync and FailConnectionAsync call it while
        /// already holding the lock, which works because Monitor locks are re-entrant.
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                lock (lockObject)
                {
                    return status;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    status = value;
                }
            }
        }

        /// <summary>
        /// Reflects only the Status field: ReconnectAsync reports Reconnecting through the
        /// StatusChanged event without changing Status, so this stays true while a reconnect is
        /// running.
        /// </summary>
        public bool IsConnected => Status == ConnectionStatus.Connected;
        public ConnectionSettings Settings { get; private set; }
        public string CurrentSessionId => sessionId;
        public string CurrentFilePath => currentFilePath;
        public bool IsReconnectedSession => _isReconnectedSession;

        public event EventHandler<CommandReceivedEventArgs> CommandReceived;
        public event EventHandler<ConnectionStatusChangedEventArgs> StatusChanged;
        /// <summary>
        /// Arguments are the title and the task id from a title_generated event; raised on the
        /// receive loop's thread.
        /// </summary>
        public event Action<string, string> OnTitleGenerated;
        /// <summary>
        /// Arguments are approvalRequestId, toolName and args; the decision is sent back with
        /// SendApprovalResponseAsync using the same approvalRequestId.
        /// </summary>
        public event Action<string, string, JObject> OnApprovalRequired;

        /// <summary>
        /// Only the client-wide token source and the HTTP client are created here; settings,
        /// sockets, the command queue and session ids all come from StartAsync.
        /// </summary>
        public MelratiaClient()
        {
            cancellationTokenSource = new CancellationTokenSource();
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Connect to an existing session by sessionId — licenseId comes from the stored verification
        /// </summary>
        private async Task<string> ConnectToSessionAsync(LicenseValidationResult licenseInfo, FileConnectionValidation fileValidation)
        {
            // A path supplied by the file validation wins; otherwise the active Rhino document's
            // path is used, and it is normalised before the unsaved-document check below.
            currentFilePath = !string.IsNullOrEmpty(fileValidation?.FilePath)
                ? fileValidation.FilePath
                : GetCurrentRhinoFilePath();
            currentFilePath = FileIntegrityManager.NormalizeFilePath(currentFilePath);

            // Native Rhino requests untitled panels as "/rhino/panel-N".
            // If a trailing boot reconnect leaks through after UI shutdown, fail before the server
            // creates a phantom file_path="/rhino/panel-N" DB row (FIFO-oldest eviction over the user's real sessions).
            if (string.IsNullOrEmpty(currentFilePath) || currentFilePath.StartsWith("/rhino/", StringComparison.Ordinal))
            {
                Logger.Warning("Blocked session creation for invalid path: " + (currentFilePath ?? "(null)"));
                throw new InvalidOperationException("Cannot create a session for an unsaved document. Save the file first.");
            }

            Logger.Info($"Session connect — file: {Path.GetFileName(currentFilePath)}");
            // Reset before any branch so only the fork path and the reconnect path can set it back
            // to true; the create path leaves it false.
            _isReconnectedSession = false;

            // The GUID is resolved in order: the validation's own DocumentGUID, then the linked
            // file's DocumentGUID, then whatever FileIntegrityManager.StampIfAbsent(null) returns.
            string storedSessionId = fileValidation?.SessionId;
            string effectiveGuid = fileValidation?.DocumentGUID;
            if (effectiveGuid == null)
            {
                effectiveGuid = fileValidation?.LinkedFileInfo?.DocumentGUID
                     ?? FileIntegrityManager.StampIfAbsent(null);
            }

            // Rename, link-conflict and fork handling only happens when a stored session id
            // exists; without one the flow goes straight to a lookup by user, path and GUID.
            if (!string.IsNullOrEmpty(storedSessionId))
            {
                // ─── File validation scenarios ──────────────────────────────────────
                if (fileValidation?.ValidationScenario == FileValidationScenario.FilePathChanged ||
                    fileValidation?.ValidationScenario == FileValidationScenario.FileLinkConflict)
                {
                    // FilePathChanged maps to reason "renamed" and FileLinkConflict to
                    // "link_conflict"; the local link row is updated only when the rebind returns
                    // a result, and either way the flow continues to the connect below with the
                    // same stored id.
                    var reason = fileValidation.ValidationScenario == FileValidationScenario.FilePathChanged
                        ? "renamed"
                        : "link_conflict";
                    var rebound = await RebindSessionAsync(storedSessionId, currentFilePath, reason, effectiveGuid);
                    if (rebound != null)
                    {
                        await CyreTra.Instance.FileIntegrityManager.UpdateSessionFilePathAsync(storedSessionId, currentFilePath);
                    }
                }
                else if (fileValidation?.ValidationScenario == FileValidationScenario.DuplicateFork)
                {
                    // On success the fork replaces the link: rows for this path that point
                    // elsewhere are unregistered, the fork is registered, and the method returns
                    // early without calling the connect endpoint.
                    var fork = await ForkSessionAsync(storedSessionId, effectiveGuid, currentFilePath);
                    if (fork != null)
                    {
                        await CyreTra.Instance.FileIntegrityManager
                            .UnregisterLinkedFilesForPathAsync(currentFilePath, fork.SessionId, licenseInfo.UserId);
                        sessionId = fork.SessionId;
                        _isReconnectedSession = true;
                        await CyreTra.Instance.FileIntegrityManager
                            .RegisterLinkedFileAsync(sessionId, currentFilePath, effectiveGuid, licenseInfo.UserId);
                        Logger.Success($"Forked session for duplicate file");
                        return fork.WebSocketUrl;
                    }

                    Logger.Warning("Session fork failed — falling back to a fresh session, no history");
                    // Clearing the stored id turns the connect below into a lookup by path and
                    // GUID only, so a new session is created if none matches.
                    storedSessionId = null;
                }
            }

            Logger.Debug(string.IsNullOrEmpty(storedSessionId)
                ? "No cached session — attempting connect by file/guid before creating"
                : $"Attempting to reconnect to existing session: {Logger.MaskSessionId(storedSessionId)}");

            // A 404 returns null here, but any other failure throws out of this method to
            // StartAsync's catch, so no link row is removed because of a transient outage.
            var connectResult = await TryConnectSessionAsync(licenseInfo, storedSessionId, effectiveGuid);

            if (connectResult != null)
            {
                // Example: stored id "A" but the server answers with session "B" (a save-as case);
                // the row for "A" is unregistered and "B" is registered for the current path.
                if (!string.IsNullOrEmpty(storedSessionId) &&
                    !string.Equals(storedSessionId, connectResult.SessionId, StringComparison.Ordinal))
                {
                    // (saveAs) — drop the orphaned row of the old sessionId
                    await CyreTra.Instance.FileIntegrityManager.UnregisterLinkedFileAsync(storedSessionId);
                }
                sessionId = connectResult.SessionId;
                _isReconnectedSession = true;
                await CyreTra.Instance.FileIntegrityManager
                    .RegisterLinkedFileAsync(sessionId, currentFilePath, effectiveGuid, licenseInfo.UserId);
                Logger.Success($"Reconnected to existing session");
                Logger.Debug($"  → session: {Logger.MaskSessionId(sessionId)}");
                return connectResult.WebSocketUrl;
            }

            // No server session, but a local link row may still point at a dead sessionId.
            // Drop the row before creating a new session.
            if (!string.IsNullOrEmpty(storedSessionId))
            {
                await CyreTra.Instance.FileIntegrityManager.UnregisterLinkedFileAsync(storedSessionId);
                Logger.Info("Existing session not found on server — creating new session");
            }

            // SendSessionRequestAsync returns null on every failure, so the null is turned into an
            // exception here and StartAsync reports the start as failed.
            var createResult = await CreateSessionAsync(licenseInfo, currentFilePath, effectiveGuid);
            if (createResult == null)
            {
                throw new Exception($"Could not create session for '{Path.GetFileName(currentFilePath)}'. Check server is running at {Settings.RemoteHttpUrl}");
            }

            sessionId = createResult.SessionId;
            await CyreTra.Instance.FileIntegrityManager
                .RegisterLinkedFileAsync(sessionId, currentFilePath, effectiveGuid, licenseInfo.UserId);
            Logger.Success($"✓ Created new session");
            return createResult.WebSocketUrl;
        }

        /// <summary>
        /// Try to connect to existing session
        /// </summary>
        private async Task<SessionInfo> TryConnectSessionAsync(
            LicenseValidationResult licenseInfo,
            string existingSessionId,
            string documentGuid,
            CancellationToken cancellationToken = default)
        {
            // Three outcomes: a SessionInfo on success, null only on 404, and an exception for
            // every other status or transport error. The body always sends the currentFilePath
            // field, so a reconnect sends the path from the last start.
            try
            {
                var requestBody = new JObject
                {
                    ["user_id"] = licenseInfo.UserId,
                    ["file_path"] = currentFilePath
                };
                if (!string.IsNullOrEmpty(existingSessionId))
                {
                    requestBody["session_id"] = existingSessionId;
                }
                if (!string.IsNullOrEmpty(documentGuid))
                {
                    requestBody["document_guid"] = documentGuid;
                }
                if (!string.IsNullOrEmpty(licenseInfo.LicenseId))
                {
                    requestBody["license_id"] = licenseInfo.LicenseId;
                }

                var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");
                // The caller's token is passed only to this POST, which lets a reconnect attempt's
                // 10 s cap cut the request short.
                var response = await MelratiaHttpClient.PostAsync($"{Settings.RemoteHttpUrl}/api/sessions/connect", content, cancellationToken);

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // 401/403/429/5xx are definitive responses from a live server — NOT "session missing".
                    // Returning null would make the caller erase the link entry and lose a session that
                    // is still alive on the server. Transport-level failures (DNS/timeout) throw
                    // HttpRequestException as well.
                    Logger.Warning($"Session connect returned {response.StatusCode}");
                    throw new HttpRequestException($"Session connect returned {(int)response.StatusCode} ({response.StatusCode})");
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(responseJson);

                // Missing fields come back as null; StartAsync treats an empty websocket_url as a
                // failed start and TryReestablishAsync as a failed attempt.
                return new SessionInfo
                {
                    SessionId = data["session_id"]?.ToString(),
                    WebSocketUrl = data["websocket_url"]?.ToString()
                };
            }
            catch (OperationCanceledException)
            {
                throw; // cancellation must propagate — never mapped to "session missing"
            }
            catch (Exception ex)
            {
                // A thrown failure MUST propagate so the caller (ConnectToSessionAsync /
                // ReconnectAsync) can distinguish a transport/server glitch from a definitive
                // "session missing". Returning null here would erase the link entry on any
                // transient blip and orphan the still-alive server session. Definitive null
                // returns (404) stay above; only true failures travel through this catch path.
                Logger.Debug($"TryConnectSession failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Create a new session
        /// </summary>
        private async Task<SessionInfo> CreateSessionAsync(LicenseValidationResult licenseInfo, string filePath, string documentGuid = null)
        {
            Logger.Info($"Creating new session for: {Path.GetFileName(filePath)}");

            var requestBody = new JObject
            {
                ["user_id"] = licenseInfo.UserId,
                ["file_path"] = filePath
            };

            if (!string.IsNullOrEmpty(documentGuid))
            {
                requestBody["document_guid"] = documentGuid;
            }
            if (!string.IsNullOrEmpty(licenseInfo.LicenseId))
            {
                requestBody["license_id"] = licenseInfo.LicenseId;
            }

            // Failures are logged at Error level with the response body, and the method returns
            // null rather than throwing.
            return await SendSessionRequestAsync<SessionInfo>(
                "/api/sessions/create", HttpMethod.Post, requestBody, logError: true);
        }

        /// <summary>
        /// Sends PATCH /api/sessions/{sid}/rebind with the new path and reason. user_id is added
        /// only when the userId field is set, which StartAsync does after a successful connect, so
        /// a rebind during the first start of this instance carries no user_id.
        /// </summary>
        private async Task<RebindResult> RebindSessionAsync(string sid, string newFilePath, string reason, string documentGuid = null)
        {
            var body = new JObject
            {
                ["file_path"] = newFilePath,
                ["reason"] = reason
            };

            if (!string.IsNullOrEmpty(userId))
            {
                body["user_id"] = userId;
            }

            if (!string.IsNullOrEmpty(documentGuid))
            {
                body["document_guid"] = documentGuid;
            }

            return await SendSessionRequestAsync<RebindResult>($"/api/sessions/{sid}/rebind", new HttpMethod("PATCH"), body);
        }

        /// <summary>
        /// Posts to the source session's fork endpoint and returns the new session id and WebSocket
        /// URL, or null on failure; the same userId rule as in RebindSessionAsync applies.
        /// </summary>
        private async Task<SessionInfo> ForkSessionAsync(string sourceSessionId, string documentGuid, string filePath)
        {
            var body = new JObject
            {
                ["document_guid"] = documentGuid,
                ["file_path"] = filePath
            };

            if (!string.IsNullOrEmpty(userId))
            {
                body["user_id"] = userId;
            }

            return await SendSessionRequestAsync<SessionInfo>($"/api/sessions/{sourceSessionId}/fork", HttpMethod.Post, body, logError: true);
        }

        /// <summary>
        /// POST goes through MelratiaHttpClient.PostAsync and any other verb through an
        /// HttpRequestMessage. Non-success statuses and exceptions both yield null, so unlike
        /// TryConnectSessionAsync a caller cannot tell a missing session from an outage.
        /// </summary>
        private async Task<TResponse> SendSessionRequestAsync<TResponse>(
            string endpoint, HttpMethod method, object requestBody, bool logError = false) where TResponse : class
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
                var url = $"{Settings.RemoteHttpUrl}{endpoint}";

                HttpResponseMessage response;

                if (method == HttpMethod.Post)
                {
                    response = await MelratiaHttpClient.PostAsync(url, content);
                }
                else
                {
                    using (var httpRequest = new HttpRequestMessage(method, url))
                    {
                        httpRequest.Content = content;
                        response = await MelratiaHttpClient.SendAsync(httpRequest);
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    // logError selects Error level and includes the response body in the log;
                    // otherwise only the status code is logged as a warning.
                    var logMethod = logError ? (Action<string>)Logger.Error : Logger.Warning;
                    var error = logError ? await response.Content.ReadAsStringAsync() : string.Empty;
                    var message = logError
                        ? $"{method} {endpoint} failed: {response.StatusCode} - {error}"
                        : $"{method} {endpoint} returned {response.StatusCode}";
                    logMethod(message);
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(responseJson);

                // Only SessionInfo and RebindResult are mapped from the response; any other
                // TResponse yields null even after a successful call.
                if (typeof(TResponse) == typeof(SessionInfo))
                {
                    return new SessionInfo
                    {
                        SessionId = data["session_id"]?.ToString(),
                        WebSocketUrl = data["websocket_url"]?.ToString()
                    } as TResponse;
                }
                else if (typeof(TResponse) == typeof(RebindResult))
                {
                    return new RebindResult
                    {
                        SessionId = data["session_id"]?.ToString(),
                        FilePath = data["file_path"]?.ToString(),
                        DocumentGuid = data["document_guid"]?.ToString(),
                        PreviousPath = data["previous_path"]?.ToString(),
                        PreviousDocumentGuid = data["previous_document_guid"]?.ToString()
                    } as TResponse;
                }

                return null;
            }
            catch (Exception ex)
            {
                // Exceptions follow the same switch: Error level when logError is true, Debug
                // otherwise, and null either way.
                var logMethod = logError ? (Action<string>)Logger.Error : Logger.Debug;
                logMethod($"{method} {endpoint} failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Result of a session lookup — no session is created. Concurrent identical lookups (e.g.
        /// OnNewDocument + OnDocumentOpened on the same Ctrl+N) share one HTTP request.
        /// </summary>
        public class SessionLookupResult
        {
            public string SessionId { get; set; }
            public string FilePath { get; set; }
            public string DocumentGuid { get; set; }
        }

        private class RebindResult
        {
            public string SessionId { get; set; }
            public string FilePath { get; set; }
            public string DocumentGuid { get; set; }
            public string PreviousPath { get; set; }
            public string PreviousDocumentGuid { get; set; }
        }

        public class SessionInfo
        {
            public string SessionId { get; set; }
            public string WebSocketUrl { get; set; }
        }

        /// <summary>
        /// Built by ProcessStreamEvent for the UI; a null Content means the event changes state but
        /// shows no text.
        /// </summary>
        public class StreamEventInfo
        {
            public string EventType { get; set; }
            public MessageRole Role { get; set; }
            public string Content { get; set; }
            public StreamEvent RawEvent { get; set; }
            public string ToolName { get; set; }
            public bool IsToolComplete { get; set; }
            public bool IsToolStart { get; set; }
            public string ImageUrl { get; set; }
            public string ScreenshotBase64 { get; set; }
            /// <summary>
            /// Stays at the enum's default unless an event branch assigns it.
            /// </summary>
            public InterruptionType InterruptionType { get; set; }
            public string ScriptCode { get; set; }
            /// <summary>
            /// Filled only when InterruptionType is DailyTokenLimitReached and data.nextResetAt
            /// parses, always stored as UTC.
            /// </summary>
            public DateTime? NextResetAt { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Static, so concurrent lookups are shared across every client instance; it holds only
        /// tasks still running, because RunLookupAsync removes its own entry when it finishes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<SessionLookupResult>> _lookupInFlight
            = new ConcurrentDictionary<string, Task<SessionLookupResult>>(StringComparer.Ordinal);

        public static Task<SessionLookupResult> LookupSessionAsync(
            string remoteHttpUrl, string userId, string licenseId, string filePath, string documentGuid)
        {
            // The NUL separators keep parts from running together, so ("ab","c") and ("a","bc")
            // give different keys; string.Concat treats a null part as empty, so null and "" give
            // the same key.
            var key = string.Concat(userId, "\0", licenseId, "\0", filePath, "\0", documentGuid);
            // A caller arriving while a lookup for the same key is stored gets that same task;
            // after it finishes and its entry is removed, the next call starts a new request.
            return _lookupInFlight.GetOrAdd(key,
                _ => RunLookupAsync(remoteHttpUrl, userId, licenseId, filePath, documentGuid, key));
        }

        private static async Task<SessionLookupResult> RunLookupAsync(
            string remoteHttpUrl, string userId, string licenseId, string filePath, string documentGuid, string key)
        {
            // Unlike TryConnectSessionAsync, every failure here maps to null, including non-404
            // statuses and exceptions, so null means either no session or a failed lookup; nothing
            // is created.
            try
            {
                var requestBody = new JObject
                {
                    ["user_id"] = userId,
                    ["file_path"] = filePath,
                    ["document_guid"] = documentGuid
                };
                if (!string.IsNullOrEmpty(licenseId))
                {
                    requestBody["license_id"] = licenseId;
                }

                var content = new StringContent(requestBody.ToString(), Encoding.UTF8, "application/json");
                var response = await MelratiaHttpClient.PostAsync($"{remoteHttpUrl}/api/sessions/connect", content);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warning($"Session lookup returned {response.StatusCode}");
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();
                var data = JsonConvert.DeserializeObject<JObject>(body);
                return new SessionLookupResult
                {
                    SessionId = data["session_id"]?.ToString(),
                    FilePath = data["file_path"]?.ToString(),
                    DocumentGuid = data["document_guid"]?.ToString()
                };
            }
            catch (Exception ex)
            {
                Logger.Debug($"LookupSession failed: {ex.Message}");
                return null;
            }
            finally
            {
                // Removing in finally clears the key after success, a 404, an error or an
                // exception alike.
                _lookupInFlight.TryRemove(key, out _);
            }
        }

        public async Task<bool> StartAsync(ConnectionSettings settings, FileConnectionValidation fileValidation,
                    LicenseValidationResult licenseValidation = null)
        {
            // clear the server-stop guard so a new session can connect.
            _stopRequested = false;

            // Check if pipe is already in use (already running)
            if (CommandsFactory.IsPipeExist(settings.PipeName))
            {
                // Returns true without connecting when the named pipe already exists; Settings and
                // licenseValidation keep their earlier values in that case.
                Logger.Warning("WebSocket client already running - pipe exists");
                return true;
            }

            // Settings must be assigned before ConnectToSessionAsync, because every session URL is
            // built from Settings.RemoteHttpUrl.
            Settings = settings;
            this.licenseValidation = licenseValidation;

            try
            {
                OnStatusChanged(ConnectionStatus.Connecting, "Connecting to Melratia Cloud...");

                // Connect to existing session — licenseId is obtained from the verification record
                var licenseInfo = new LicenseValidationResult
                {
                    IsValid = true,
                    UserId = settings.UserGuid,
                    LicenseId = settings.LicenseId,
                    Scope = "FULL"
                };
                // A valid linked-file record overrides the settings: an empty linked UserId falls
                // back to settings.UserGuid, while the linked LicenseId is taken as is even when
                // empty.
                if (fileValidation != null && fileValidation.IsValid && fileValidation.LinkedFileInfo != null)
                {
                    licenseInfo.UserId = string.IsNullOrEmpty(fileValidation.LinkedFileInfo.UserId)
                        ? settings.UserGuid
                        : fileValidation.LinkedFileInfo.UserId;
                    licenseInfo.LicenseId = fileValidation.LinkedFileInfo.LicenseId;
                }
                // A reconnect connects again with the record this start connected with.
                this.licenseValidation ??= licenseInfo;
                // Throws on non-404 server errors, transport failures and unsaved documents; those
                // land in the catch below, which reports Failed.
                var webSocketUrl = await ConnectToSessionAsync(licenseInfo, fileValidation);

                if (string.IsNullOrEmpty(webSocketUrl))
                {
                    Logger.Error("Failed to create or connect to session");
                    OnStatusChanged(ConnectionStatus.Failed, "Failed to create session");
                    return false;
                }

                // Connect WebSocket
                // Analytics: the server will publish session_connected after the handshake completes

                var connectedSocket = new ClientWebSocket();
                // Connects with the client-wide token and no timeout of its own, so only Dispose's
                // cancel can interrupt it.
                await connectedSocket.ConnectAsync(new Uri(webSocketUrl), cancellationTokenSource.Token);

                // The handshake goes out on the new socket before it is assigned to webSocket, so
                // nothing else can send on it yet.
                if (!await SendHandshakeAsync(connectedSocket, cancellationTokenSource.Token))
                {
                    DetachAndDisposeSocket();
                    OnStatusChanged(ConnectionStatus.Failed, "Handshake failed");
                    return false;
                }

                webSocket = connectedSocket;
                // Each queued command runs through CadToolDispatcher.HandleCommandAsync with
                // SendToolResultAsync as its reply path; the second callback turns an (id, tool,
                // reason) rejection into a Failed tool result sent back to the server.
                _commandQueue = new ToolCommandQueue(CommandQueueCapacity, item => CadToolDispatcher.HandleCommandAsync(item.Tool, item.Parameters, item.Id, SendToolResultAsync), (id, tool, reason) => SendToolResultAsync(CadToolResult.Failed(id, tool, reason)));
                _commandWorker = _commandQueue.Start(cancellationTokenSource.Token);
                // The loop receives the local socket rather than reading the field, so a later
                // swap of webSocket does not redirect an old loop.
                receiveTask = Task.Run(() => ReceiveMessagesAsync(connectedSocket, cancellationTokenSource.Token));
                // Recorded only after the socket is up; RebindSessionAsync and ForkSessionAsync
                // read userId on later starts.
                licenseId = licenseInfo.LicenseId;
                userId = licenseInfo.UserId;

                // Status itself changes only here; earlier the Connecting state was reported only
                // through the event.
                Status = ConnectionStatus.Connected;
                OnStatusChanged(ConnectionStatus.Connected, "Successfully connected to Melratia Cloud");
                Logger.Success($"✓ WebSocket connected");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting WebSocket client: " + ex.Message);
                OnStatusChanged(ConnectionStatus.Failed, "Connection failed", ex);
                // The exception path closes whatever was opened but leaves the local link rows and
                // sessionId as they are.
                await CleanupAsync();
                return false;
            }
        }

        public async Task StopAsync(bool cleanSessionInfo = false, bool terminateRemoteSession = false)
        {
            // End the reconnect loop FIRST so a Stop racing the receive loop's reconnect trigger cannot respawn
            // one. Only Start resets this flag; a stale true here would make ReconnectAsync abort.
            ConnectionStatus currentStatus;
            CancellationTokenSource reconnectCts;
            // _stopRequested is set and _reconnectCts read under the same lock ReconnectAsync uses
            // to create the token, so either the loop sees the flag or this method sees the token
            // to cancel.
            lock (lockObject)
            {
                _stopRequested = true;
                reconnectCts = _reconnectCts;
                currentStatus = status;
                // A second Stop, or a Stop before any Start, only cancels a reconnect and returns;
                // a Failed status is not Disconnected, so a Stop after a failure still runs the
                // full cleanup.
                if (currentStatus == ConnectionStatus.Disconnected)
                {
                    reconnectCts?.Cancel();
                    return;
                }
                Status = ConnectionStatus.Disconnected;
            }
            reconnectCts?.Cancel();
            OnStatusChanged(ConnectionStatus.Disconnected, "Stopping WebSocket client...");
            Logger.Info("Stopping Melratia WebSocket client...");

            // Order matters: the remote disconnect and the local unregister both need sessionId,
            // which is cleared only after CleanupAsync when cleanSessionInfo is true.
            if (terminateRemoteSession && !string.IsNullOrEmpty(sessionId))
            {
                await DisconnectSessionAsync();
            }
            // Remove the local session link
            if (cleanSessionInfo && !string.IsNullOrEmpty(sessionId))
            {
                await CyreTra.Instance.FileIntegrityManager.UnregisterLinkedFileAsync(sessionId);
            }

            await CleanupAsync();

            // Without cleanSessionInfo the ids and path stay in place; userId is not among the
            // fields cleared here.
            if (cleanSessionInfo)
            {
                sessionId = null;
                connectionId = null;
                licenseId = null;
                currentFilePath = null;
            }

            OnStatusChanged(ConnectionStatus.Disconnected, "WebSocket client stopped");
            Logger.Info("Melratia WebSocket client stopped");
        }

        /// <summary>
        /// Notify server that the session is disconnected
        /// </summary>
        private async Task DisconnectSessionAsync()
        {
            // Every failure here, a bad status or an exception, is only logged, so StopAsync
            // always continues to cleanup.
            try
            {
                var response = await MelratiaHttpClient.PostAsync(
                    $"{Settings.RemoteHttpUrl}/api/sessions/{sessionId}/disconnect",
                    new StringContent("{}", Encoding.UTF8, "application/json"));

                if (response.IsSuccessStatusCode)
                {
                    Logger.Info("→ Session disconnected");
                }
                else
                {
                    Logger.Warning($"Session disconnect returned {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Session might not exist server-side (local-only session)
                Logger.Info($"Session disconnect failed (non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Sends on the socket passed in, not on webSocket, so StartAsync and reconnects can
        /// handshake a candidate before installing it; sessionId must already be set by that point.
        /// </summary>
        private async Task<bool> SendHandshakeAsync(ClientWebSocket socket, CancellationToken cancellationToken = default)
        {
            var handshake = new JObject
            {
                ["type"] = MsgHandshake,
                ["pluginVersion"] = RhinoApp.ExeVersion.ToString(),
                ["rhinoVersion"] = RhinoApp.ExeVersion.ToString(),
                ["sessionId"] = sessionId
            };

            var success = await SendOnSocketAsync(handshake.ToString(), socket, cancellationToken);
            if (!success)
            {
                Logger.Warning("Handshake send failed");
                return false;
            }

            Logger.Info("→ Handshake sent");
            return true;
        }

        /// <summary>
        /// Reads frames until cancellation, a close frame or a non-open socket; text frames are
        /// decoded and joined into whole messages, and other frame types are skipped.
        /// </summary>
        private async Task ReceiveMessagesAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            // An 8 KB buffer; a longer message arrives over several ReceiveAsync calls and is
            // joined in messageBuilder until EndOfMessage.
            var buffer = new byte[8192];
            var messageBuilder = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();

            try
            {
                while (!cancellationToken.IsCancellationRequested && socket?.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // The decoder keeps partial multi-byte UTF-8 characters between chunks.
                        var chars = new char[decoder.GetCharCount(buffer, 0, result.Count, result.EndOfMessage)];
                        // Passing EndOfMessage as the flush flag resets the decoder at each
                        // message end; a 3-byte character split 2+1 across chunks yields no char
                        // from the first chunk and one from the second.
                        var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                        messageBuilder.Append(chars, 0, charCount);

                        if (result.EndOfMessage)
                        {
                            // Messages are handled inline, so the next frame is not read until the
                            // handler returns; a slow event subscriber delays every later message.
                            await ProcessIncomingMessageAsync(messageBuilder.ToString());
                            messageBuilder.Clear();
                        }
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The loop breaks without sending a close reply of its own; the finally
                        // below may then start a reconnect.
                        Logger.Info("WebSocket connection closed by server");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown or supersede
            }
            catch (Exception ex)
            {
                // Any other receive error is only logged; the finally still decides whether to
                // reconnect.
                Logger.Error("Error receiving WebSocket messages: " + ex.Message);
            }
            finally
            {
                // Only a loop that ended while still connected and not cancelled triggers reconnect.
                if (!_stopRequested && !cancellationToken.IsCancellationRequested &&
                    Status == ConnectionStatus.Connected)
                {
                    // Fire and forget; ReconnectAsync's own checks of _stopRequested, disposed and
                    // the in-flight flag decide whether it actually runs.
                    _ = Task.Run(ReconnectAsync);
                }
            }
        }

        /// <summary>
        /// Handles the server's handshake reply; a failure reply is only logged and does not change
        /// Status.
        /// </summary>
        private async Task HandleHandshakeAsync(JObject data)
        {
            var status = data["status"]?.ToString();
            if (status == "success")
            {
                connectionId = data["connectionId"]?.ToString();
                Logger.Success($"✓ Handshake OK");
            }
            else
            {
                Logger.Warning($"Handshake failed: {data["message"]}");
            }

            await Task.CompletedTask;
        }

        private async Task HandleHeartbeatAsync(JObject _)
        {
            // The ack carries the current sessionId and a millisecond-precision UTC ISO-8601
            // timestamp ending in Z.
            var heartbeatAck = new JObject
            {
                ["type"] = MsgHeartbeatAck,
                ["session_id"] = sessionId,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            await SendResponseAsync(heartbeatAck.ToString());
        }

        /// <summary>
        /// Sends a response to the server via WebSocket
        /// </summary>
        /// <param name="responseJson">Response data as a JSON string</param>
        public Task<bool> SendResponseAsync(string responseJson, string clientId = null) =>
            SendOnSocketAsync(responseJson, null, default);

        /// <summary>
        /// Uses the explicit socket when given, otherwise the installed one; an empty payload or a
        /// socket that is not Open returns false without sending, and a send exception is logged
        /// and also returns false.
        /// </summary>
        private async Task<bool> SendOnSocketAsync(string responseJson, ClientWebSocket socket, CancellationToken cancellationToken)
        {
            var target = socket ?? webSocket;
            if (string.IsNullOrEmpty(responseJson) || target?.State != WebSocketState.Open)
            {
                return false;
            }

            try
            {
                var jsonBytes = Encoding.UTF8.GetBytes(responseJson);
                // A default token is replaced by the client-wide token, so Dispose's cancel also
                // ends sends waiting on the lock.
                var token = cancellationToken == default ? cancellationTokenSource.Token : cancellationToken;

                // The lock is shared by all sockets, so a reconnect handshake on a candidate
                // socket waits behind any send still running on another socket.
                await sendLock.WaitAsync(token);
                try
                {
                    await target.SendAsync(
                        new ArraySegment<byte>(jsonBytes),
                        WebSocketMessageType.Text,
                        true,
                        token
                    );
                }
                finally
                {
                    sendLock.Release();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error sending WebSocket message: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Subscriber exceptions are caught and logged so a faulty handler cannot abort a start,
        /// stop or reconnect; this method never changes the Status field.
        /// </summary>
        private void OnStatusChanged(ConnectionStatus newStatus, string message = null, Exception exception = null)
        {
            try
            {
                StatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(newStatus, message, exception));
            }
            catch (Exception ex)
            {
                Logger.Error("Error in status changed handler: " + ex.Message);
            }
        }

        /// <summary>
        /// Single-authority reconnect loop: backoff 1s/2s/4s/8s/16s = ~31s, 5 attempts.
        /// No session_reset is sent after a re-establish: the session's server-side runtime state
        /// (mode, exports, pending approvals) survives a socket drop, so wiping it client-side would
        /// lose work.
        /// </summary>
        private async Task ReconnectAsync()
        {
            // An explicit stop or disposal beats any reconnect trigger.
            if (_stopRequested || disposed) return;

            // Single-flight: only one loop owns the lifecycle, no matter how many triggers fire.
            if (Interlocked.CompareExchange(ref _reconnectInFlight, 1, 0) != 0) return;

            try
            {
                // AutoReconnect must be exactly true; a null Settings or a false value ends the
                // connection as Failed.
                if (Settings?.AutoReconnect != true)
                {
                    Logger.Info("Connection lost — AutoReconnect disabled");
                    // Terminal state: `finally` would otherwise leave the UI stuck on
                    // "Connecting…" until an unrelated action. Cleanup is idempotent.
                    await FailConnectionAsync();
                    return;
                }

                // Stop may have won the race since the trigger fired — never revive after an
                // explicit stop, and keep CTS creation under the lock so Stop's cancel cannot miss it.
                lock (lockObject)
                {
                    // Checked again under the lock because Stop may have run since the trigger
                    // fired.
                    if (_stopRequested || disposed) return;
                    _reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                }

                Logger.Warning("Connection lost — reconnecting…");
                OnStatusChanged(ConnectionStatus.Reconnecting, "Connection lost — reconnecting…");
                // The dead socket is dropped before the first delay, so sends during the backoff
                // return false instead of using it.
                DetachAndDisposeSocket();

                // The delay precedes each attempt and doubles after it: attempt 1 waits 1 s,
                // attempt 5 waits 16 s.
                var delay = ReconnectBaseDelayMs;
                for (int attempt = 1; attempt <= MaxReconnectAttempts; attempt++)
                {
                    // A Stop or Dispose cancels this wait, raising an OperationCanceledException
                    // that the filtered catch below absorbs.
                    await Task.Delay(delay, _reconnectCts.Token);
                    if (_stopRequested || disposed) return;
                    delay *= 2;

                    using (var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(_reconnectCts.Token))
                    {
                        // The attempt's own token fires after 10 s; TryReestablishAsync converts
                        // that timeout into a false result so the loop moves on.
                        attemptCts.CancelAfter(ReconnectAttemptTimeoutMs);
                        var ok = await TryReestablishAsync(attemptCts.Token);
                        if (ok)
                        {
                            // Prompts started before the drop are failed with
                            // connection_recovered, letting callers tell a recovery from a dead
                            // connection, which uses connection_error.
                            FailPendingPrompts(ConnectionRecoveredCode);
                            Logger.Success("Reconnected to existing session");
                            // Status was never moved off Connected during the reconnect, so only
                            // the event is raised here.
                            OnStatusChanged(ConnectionStatus.Connected, "Reconnected");
                            return;
                        }
                    }

                    Logger.Warning($"Reconnect attempt {attempt}/{MaxReconnectAttempts} failed");
                }

                Logger.Error("✗ Reconnect attempts exhausted");
                await FailConnectionAsync();
            }
            catch (OperationCanceledException) when (_stopRequested || disposed)
            {
            }
            catch (Exception ex)
            {
                // Also reached by a cancellation that happens while neither stop nor dispose is
                // set, since the filtered catch above does not match it.
                Logger.Error("Reconnect loop failed: " + ex.Message);
                await FailConnectionAsync();
            }
            finally
            {
                // The token is detached under the lock before disposal so Stop cannot cancel a
                // disposed source.
                CancellationTokenSource done;
                lock (lockObject)
                {
                    done = _reconnectCts;
                    _reconnectCts = null;
                }
                done?.Dispose();
                // The flag is released before the re-arm check so the re-armed run can take it.
                Interlocked.Exchange(ref _reconnectInFlight, 0);

                // Close-frame race: a fresh failure during the attempt saw Interlocked 1 and returned.
                // Only re-arm when the socket is NOT already Open.
                if (!_stopRequested && !disposed && Status == ConnectionStatus.Connected &&
                    webSocket?.State != WebSocketState.Open)
                {
                    _ = Task.Run(ReconnectAsync);
                }
            }
        }

        /// <summary>One re-establish attempt — mirrors Start(): dead sockets are never reused.</summary>
        private async Task<bool> TryReestablishAsync(CancellationToken ct)
        {
            // candidate owns the new socket until it is handed to the field; the finally disposes
            // it unless the handover set it to null.
            ClientWebSocket installed = null;
            ClientWebSocket candidate = null;
            try
            {
                // A reconnect needs the record StartAsync connected with and a known session;
                // without a session every attempt fails until the attempts run out.
                if (licenseValidation == null || string.IsNullOrEmpty(sessionId)) return false;

                // No document GUID is sent; TryConnectSessionAsync returns null only on 404 and
                // throws otherwise, and those throws become a false result in the catches below.
                var info = await TryConnectSessionAsync(licenseValidation, sessionId, null, ct);
                if (info == null || string.IsNullOrEmpty(info.WebSocketUrl)) return false;

                // The server must hand back the same session; abort if the id drifted.
                if (string.IsNullOrEmpty(info.SessionId) ||
                    !string.Equals(info.SessionId, sessionId, StringComparison.Ordinal))
                {
                    Logger.Warning("Reconnect aborted — server returned a different session");
                    return false;
                }

                // A new socket for every attempt; a socket that has failed is never reused.
                candidate = new ClientWebSocket();
                await candidate.ConnectAsync(new Uri(info.WebSocketUrl), ct);

                // The handshake goes through the shared send lock like any other send.
                var ok = await SendHandshakeAsync(candidate, ct);

                if (!ok) return false;

                // Checking the stop flags and installing the socket under one lock means a
                // concurrent Stop either sees the new socket or the socket is never installed.
                lock (lockObject)
                {
                    // Stop/dispose landed mid-attempt — the winning socket must not survive
                    if (_stopRequested || disposed || ct.IsCancellationRequested) return false;
                    webSocket = candidate;
                    installed = candidate;
                    // The new receive loop uses the client-wide token, not the attempt token, so
                    // the attempt's 10 s cap does not end it.
                    receiveTask = Task.Run(() => ReceiveMessagesAsync(installed, cancellationTokenSource.Token));
                    candidate = null;
                }
                return true;
            }
            catch (OperationCanceledException) when (!_stopRequested && !disposed &&
                                                     !cancellationTokenSource.IsCancellationRequested)
            {
                // The per-attempt timeout (not an external stop/dispose) fired mid
                // ConnectAsync/Handshake. Convert to an ordinary attempt failure so the backoff loop
                // continues and the dead candidate gets disposed. Real stop/dispose still propagates.
                Logger.Debug("Reconnect attempt timed out");
                return false;
            }
            catch (OperationCanceledException)
            {
                // A cancellation caused by stop or dispose goes back to ReconnectAsync, whose
                // filtered catch ends the loop quietly.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Debug("Reconnect attempt failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Disposes the socket of a failed or abandoned attempt; after a successful
                // handover candidate is null and nothing is disposed.
                candidate?.Dispose();
            }
        }

        /// <summary>
        /// The field is cleared under the lock and the old socket disposed outside it; disposal
        /// errors are only logged.
        /// </summary>
        private void DetachAndDisposeSocket()
        {
            ClientWebSocket old;
            lock (lockObject)
            {
                old = webSocket;
                webSocket = null;
            }
            try { old?.Dispose(); }
            catch (Exception ex) { Logger.Debug("Socket dispose during reconnect failed: " + ex.Message); }
        }

        /// <summary>
        /// Enumerating a ConcurrentDictionary while removing from it is allowed; TryRemove keeps
        /// any other completion path from also resolving the same prompt.
        /// </summary>
        private void FailPendingPrompts(string code)
        {
            // Infra-code faults: a dead session and a recovered session must not share one error string.
            foreach (var kv in _pendingPrompts)
            {
                if (_pendingPrompts.TryRemove(kv.Key, out var pending))
                {
                    pending.CancelRegistration.Dispose();
                    // The exception message is only the code string, for example
                    // "connection_error".
                    pending.Tcs.TrySetException(new Exception(code));
                }
            }
        }

        private async Task FailConnectionAsync()
        {
            // Skipped when a stop or disposal is under way, so an explicit stop is never reported
            // as a failure.
            lock (lockObject)
            {
                if (_stopRequested || disposed) return;
                // Setting Failed rather than Disconnected means a later StopAsync still runs its
                // full teardown.
                Status = ConnectionStatus.Failed;
            }
            OnStatusChanged(ConnectionStatus.Failed, "Connection lost");
            // Mid-stream drop: no more events will arrive, awaiting prompts would hang forever.
            FailPendingPrompts(ConnectionErrorCode);
            // Any prompts added since the line above are cancelled by CleanupAsync.
            await CleanupAsync();
        }


        private async Task CleanupAsync()
        {
            // Teardown order: complete the command queue, cancel pending prompts, send a close
            // frame, wait for the receive loop, dispose the socket, await the command worker, then
            // release the queue. Any exception is logged and ends the cleanup at that step.
            try
            {
                _commandQueue?.CompleteAdding();
                // Unblock any in-flight prompt awaits — their handlers' receive loop is going away
                foreach (var kv in _pendingPrompts)
                {
                    if (_pendingPrompts.TryRemove(kv.Key, out var pending))
                    {
                        pending.CancelRegistration.Dispose();
                        // Callers awaiting SendPromptAsync see a cancellation; after
                        // FailConnectionAsync these entries are already gone, so nothing is
                        // resolved twice.
                        pending.Tcs.TrySetCanceled();
                    }
                }

                // CloseOutputAsync sends the close frame without waiting for the reply, and
                // CancellationToken.None lets it run even after Dispose has cancelled the
                // client-wide token.
                if (webSocket?.State == WebSocketState.Open || webSocket?.State == WebSocketState.CloseReceived)
                {
                    try { await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex) { Logger.Warning("CloseOutputAsync failed during cleanup: " + ex.Message); }
                }

                // Await the receive loop to exit, with a soft timeout. The server ACKs our close
                // frame with a close frame, but in some TCP states the receive loop stays hung on
                // ReceiveAsync — cap the wait at 2s and force-cancel if needed.
                if (receiveTask != null)
                {
                    // The wait is capped at 2 s; the socket is then aborted, which ends the
                    // pending receive.
                    var completed = await Task.WhenAny(receiveTask, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
                    // After the 2 s cap the socket is aborted, which ends the pending
                    // ReceiveAsync; the loop's exception is then awaited and ignored.
                    if (!ReferenceEquals(completed, receiveTask))
                    {
                        Logger.Warning("Receive loop did not exit within 2s after close, forcing cancellation");
                        // Aborting the socket leaves the client-wide token usable for a later start.
                        webSocket?.Abort();
                        try { await receiveTask.ConfigureAwait(false); } catch { }
                    }
                }

                // Disposes whatever socket is installed now, which may be one a reconnect
                // installed after the loop above started.
                webSocket?.Dispose();
                webSocket = null;
                receiveTask = null;

                // The worker is read once and cleared before awaiting; its exceptions are ignored.
                var workerToAwait = _commandWorker;
                _commandWorker = null;
                if (workerToAwait != null)
                {
                    try { await workerToAwait.ConfigureAwait(false); } catch { }
                }
                _commandQueue?.ReleasePendingAndDispose();
                _commandQueue = null;

            }
            catch (Exception ex)
            {
                Logger.Error("Error during cleanup: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // The flag is not taken under a lock, so it only stops repeated calls from one thread.
            if (disposed)
            {
                return;
            }

            disposed = true;

            try
            {
                CancellationTokenSource reconnectCts;
                lock (lockObject)
                {
                    // Same lock pattern as StopAsync, so a reconnect cannot create a new token
                    // after this read.
                    _stopRequested = true;
                    reconnectCts = _reconnectCts;
                }
                // Kill the reconnect loop so a Ctrl+N mid-backoff cannot revive a
                // disposed instance — the connection manager creates a fresh client
                // on the next start, and that new client must own its own reconnect lifecycle.
                reconnectCts?.Cancel();
                // Cancelling the client-wide token ends the receive loop, the command worker and
                // any send waiting on the lock.
                cancellationTokenSource?.Cancel();

                // Run the cleanup off the calling thread so disposal does not block the caller.
                _ = Task.Run(async () =>
                {
                    // Dispose returns before this finishes; StopAsync still runs its teardown
                    // because _stopRequested does not change Status.
                    try
                    {
                        await StopAsync();
                    }
                    catch
                    {
                        // Cleanup errors are non-fatal during disposal.
                    }
                    finally
                    {
                        // The token source is disposed only after StopAsync, so the teardown reads
                        // a cancelled token rather than a disposed one.
                        httpClient?.Dispose();
                        cancellationTokenSource?.Dispose();
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Error during disposal: " + ex.Message);
            }
        }

        public async Task<string> SendPromptAsync(
            string prompt,
            Action<string, JObject> onEvent,
            CancellationToken ct,
            bool isNewTask = false,
            List<ImageAttachmentData> images = null,
            JObject toolResultInjection = null)
        {
            // Only the installed socket is checked, and only once, before the prompt is
            // registered.
            if (webSocket?.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("WebSocket is not connected");
            }

            // Format: "prompt_", Unix milliseconds, "_", then the GUID as 32 hex digits without
            // hyphens.
            var requestId = $"prompt_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}";
            // Continuations run asynchronously so the caller's code does not run inline on the
            // receive loop when HandleAgentResponse resolves the task.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = new PendingPrompt { Tcs = tcs, OnEvent = onEvent };
            // Registered before the prompt is sent so a reply that arrives at once still finds its
            // entry.
            _pendingPrompts[requestId] = pending;

            pending.CancelRegistration = ct.Register(() =>
            {
                // Cooperative abort: both the button path and host-process cancels land here.
                // If the prompt already finished, _pendingPrompts no longer holds it and the send is skipped.
                if (Interlocked.CompareExchange(ref pending.AbortSent, 1, 0) != 0) return;
                if (!_pendingPrompts.ContainsKey(requestId)) return;
                _ = SendResponseAsync(new JObject
                {
                    ["type"] = MsgPromptAbort,
                    ["requestId"] = requestId
                }.ToString());
                Logger.Info("→ prompt_abort sent — awaiting agent_stopped");
                Logger.Debug($"prompt_abort requestId={requestId}");

                // 10s escape hatch in case the server never confirms the stop
                _ = Task.Delay(StopWatchdogMs).ContinueWith(_ =>
                {
                    // When agent_stopped arrives within the 10 s, HandleAgentResponse has already
                    // removed the entry, this TryRemove fails and the watchdog does nothing.
                    if (_pendingPrompts.TryRemove(requestId, out var p))
                    {
                        Logger.Warning($"agent_stopped never arrived within {StopWatchdogMs}ms — forcing cancellation");
                        p.CancelRegistration.Dispose();
                        // The synthetic event lets the UI leave its stopping state before the task
                        // is cancelled.
                        try { p.OnEvent?.Invoke(AgentStreamingService.SyntheticStopTimeoutEvent, new JObject()); }
                        catch (Exception ex) { Logger.Debug("stop-timeout handler threw: " + ex.Message); }
                        p.Tcs.TrySetCanceled();
                    }
                }, TaskScheduler.Default);
            });

            var promptMessage = new JObject
            {
                ["type"] = MsgPrompt,
                ["message"] = prompt,
                ["requestId"] = requestId
            };

            if (isNewTask)
            {
                // The newTask key is sent only when true and is absent otherwise.
                promptMessage["newTask"] = true;
            }

            if (images != null && images.Count > 0)
            {
                var imagesArray = new JArray();
                foreach (var img in images)
                {
                    // Each image goes out as an object with fileName, data and mediaType.
                    imagesArray.Add(new JObject
                    {
                        ["fileName"] = img.FileName,
                        ["data"] = img.Data,
                        ["mediaType"] = img.MediaType
                    });
                }
                promptMessage["images"] = imagesArray;
            }

            if (toolResultInjection != null)
            {
                promptMessage["toolResultInjection"] = toolResultInjection;
            }

            await SendResponseAsync(promptMessage.ToString());
            Logger.Info($"→ Prompt sent" + (isNewTask ? " [newTask]" : "") + (images?.Count > 0 ? $" [+{images.Count} image(s)]" : ""));
            // Resolves to CapturedOutput, which is null when no react_complete event arrived
            // before agent_complete.
            return await tcs.Task;
        }

        /// <summary>
        /// Builds the response message for one command; data, error and code are omitted when null,
        /// and the timestamp has second precision.
        /// </summary>
        private async Task<bool> SendToolResultAsync(CadToolResult result)
        {
            var response = new JObject
            {
                ["type"] = MsgResponse,
                ["requestId"] = result.RequestId,
                ["status"] = result.Status,
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            if (result.Data != null)
            {
                response["data"] = result.Data;
            }

            if (result.Error != null)
            {
                response["error"] = result.Error;
            }

            if (result.Code != null)
            {
                response["code"] = result.Code;
            }

            // Serialisation and send times are measured for every result but logged only for
            // capture_rhino_viewport.
            var sendSw = System.Diagnostics.Stopwatch.StartNew();
            var json = response.ToString();
            var serializeMs = sendSw.ElapsedMilliseconds;
            var wsSw = System.Diagnostics.Stopwatch.StartNew();
            var sent = await SendResponseAsync(json);
            var wsMs = wsSw.ElapsedMilliseconds;

            if (result.Tool == "capture_rhino_viewport")
            {
                Logger.Info(
                    $"capture_rhino_viewport transport: response_serialize_ms={serializeMs}; " +
                    $"websocket_send_ms={wsMs}; response_bytes={Encoding.UTF8.GetByteCount(json)}; " +
                    $"sent={sent}");
            }

            return sent;
        }

        public static StreamEventInfo ProcessStreamEvent(JObject eventData)
        {
            // Turns one raw event into display info; it returns null when the event cannot be
            // converted, for a render_image without a URL, or when any step throws.
            try
            {
                var streamEvent = eventData.ToObject<StreamEvent>();
                if (streamEvent == null) return null;

                var info = new StreamEventInfo
                {
                    EventType = streamEvent.Type,
                    RawEvent = streamEvent  // Preserve full event data
                };

                switch (streamEvent.Type)
                {
                    case "start":
                    case "complete":
                        info.Role = MessageRole.AgentDirect;
                        info.Content = streamEvent.Message;
                        break;

                    case "react_complete":
                        info.Role = MessageRole.AgentDirect;
                        info.Content = streamEvent.Data?["finalAnswer"]?.ToString();
                        // A budgetExceeded flag marks the final answer with the daily limit; a
                        // non-boolean value throws and the whole event maps to null.
                        if (streamEvent.Data?["budgetExceeded"]?.Value<bool>() == true)
                        {
                            info.InterruptionType = InterruptionType.DailyTokenLimitReached;
                        }
                        break;

                    case "react_iteration":
                        info.Role = MessageRole.AgentTask;
                        info.Content = null;
                        break;

                    case "token_budget_exceeded":
                        // Token budget overflow
                        info.Role = MessageRole.AgentTask;
                        info.InterruptionType = InterruptionType.DailyTokenLimitReached;
                        info.Content = null; // Badge on the streaming placeholder is sufficient
                        break;

                    case "react_error":
                        // Agent recoverable error event
                        info.Role = MessageRole.AgentTask;
                        var rawError = streamEvent.Data?["error"]?.ToString() ?? string.Empty;
                        // The cause code is the primary signal; the provider-auth-401 special case
                        // keeps a friendlier locally-formatted message.
                        var cause = streamEvent.Data?["cause"]?.ToString();
                        // Both the cause code and the raw error text are passed to
                        // InterruptionClassifier.Classify; the text below only picks the wording
                        // shown.
                        info.InterruptionType = InterruptionClassifier.Classify(cause, rawError);
                        // Example: "401 Unauthorized" or any text containing
                        // "authentication_error" shows the API-key message, and an empty error
                        // shows the generic one.
                        if (rawError.Contains("authentication_error") || rawError.StartsWith("401"))
                        {
                            info.Content = "⚠️ Authentication failed. Please check your API key in Settings.";
                        }
                        else
                        {
                            info.Content = string.IsNullOrEmpty(rawError)
                                ? "⚠️ Something went wrong"
                                : $"⚠️ {rawError}";
                        }
                        break;

                    case "message_snapshot":
                        // Progress message, don't display
                        info.Role = MessageRole.AgentTask;
                        info.Content = null;
                        break;

                    case "react_thinking":
                    case "thinking_start":
                    case "thinking_end":
                        info.Role = MessageRole.AgentTask;
                        info.Content = null; // Thinking indicator removed from timeline — visual-only status
                        break;

                    case "react_tool_start":
                        var toolName = streamEvent.Data?["toolName"]?.ToString();
                        var toolParams = streamEvent.Data?["parameters"] as JObject;
                        info.Role = MessageRole.AgentTask;
                        info.ToolName = toolName;
                        // The label comes from ToolLabelHelper with the tool's parameters;
                        // IsToolStart lets the UI pair this start with the later complete.
                        info.Content = GetToolStartLabel(toolName, toolParams);
                        info.IsToolStart = true;

                        // Preserve full script code for execute_rhino_script tools
                        if (toolName == "execute_rhino_script")
                        {
                            // The script code is kept on both start and complete for
                            // execute_rhino_script.
                            info.ScriptCode = toolParams?["code"]?.ToString();
                        }
                        break;

                    case "react_tool_progress":
                        // Sub-title progress — planning agent sub-activity updates
                        info.Role = MessageRole.AgentTask;
                        info.Content = streamEvent.Data?["message"]?.ToString();
                        break;

                    case "react_tool_complete":
                        var completedToolName = streamEvent.Data?["toolName"]?.ToString();
                        var completedParams = streamEvent.Data?["parameters"] as JObject;
                        info.Role = MessageRole.AgentTask;
                        info.ToolName = completedToolName;
                        info.IsToolComplete = true;

                        // Get result for update_gh_nodes label
                        JObject toolCompleteResult = null;
                        // Only update_gh_nodes reads the dispatcher's stored result; the slot is
                        // cleared right after reading, and unparsable text leaves the result null.
                        if (completedToolName == "update_gh_nodes")
                        {
                            // Prefer the authoritative result stashed by the dispatcher over the
                            // lossy 'data' wire envelope.
                            var raw = CadToolDispatcher.PendingUpdateGhNodesResult;
                            CadToolDispatcher.PendingUpdateGhNodesResult = null;
                            if (!string.IsNullOrEmpty(raw))
                            {
                                try { toolCompleteResult = JObject.Parse(raw); }
                                catch (Exception ex) { Logger.Debug($"update_gh_nodes result parse failed: {ex.Message}"); }
                            }
                        }
                        info.Content = GetToolCompleteLabel(completedToolName, completedParams, toolCompleteResult);

                        if (completedToolName == "execute_rhino_script")
                        {
                            info.ScriptCode = completedParams?["code"]?.ToString();
                        }

                        // Attach the cached screenshot from capture_rhino_viewport; the dispatcher's
                        // static slot is read and cleared immediately so the next capture cannot clobber it.
                        if (completedToolName == "capture_rhino_viewport")
                        {
                            // Read and cleared at once, so each capture's screenshot is attached
                            // to exactly one complete event.
                            info.ScreenshotBase64 = CadToolDispatcher.PendingViewportScreenshot;
                            CadToolDispatcher.PendingViewportScreenshot = null;
                            if (info.ScreenshotBase64 != null)
                            {
                                Logger.Debug($"capture_rhino_viewport: attached cached screenshot ({info.ScreenshotBase64.Length} chars)");
                            }
                            else
                            {
                                Logger.Debug($"capture_rhino_viewport: no cached screenshot available");
                            }
                        }
                        break;

                    case "react_tool_error":
                        // Agent recoverable error (tool invocation failure or infinite loop detection)
                        info.Role = MessageRole.AgentTask;
                        var errMsg = streamEvent.Data?["error"]?.ToString();
                        var errTool = streamEvent.Data?["toolName"]?.ToString();
                        info.ToolName = errTool;
                        info.InterruptionType = InterruptionType.ToolExecutionError;
                        info.Content = $"⚠️ {errMsg ?? "Tool error"}";
                        break;

                    case "memory_load_start":
                    case "memory_load_complete":
                        info.Role = MessageRole.AgentTask;
                        // memory_load_start shows "Reviewing context..." and memory_load_complete
                        // shows "Reviewed context".
                        info.Content = info.EventType == "memory_load_complete" ? "Reviewed context" : "Reviewing context...";
                        break;

                    case "memory_write_complete":
                    case "memory_write_start":
                        // Only the start of a memory write is shown
                        info.Role = MessageRole.AgentTask;
                        // memory_write_start shows "Saving progress..." and memory_write_complete
                        // shows nothing.
                        info.Content = info.EventType == "memory_write_start" ? "Saving progress..." : null;
                        break;

                    case "react_needs_summarization":
                        // Agent emits this at an iteration boundary when prompt tokens crossed a
                        // threshold. UI surfaces the proactive compaction so the user sees why there
                        // is a brief mid-loop pause.
                        info.Role = MessageRole.AgentTask;
                        info.Content = "Compacting conversation history...";
                        break;

                    case "summarize_start":
                    case "summarize_complete":
                        info.Role = MessageRole.AgentTask;
                        // summarize_start shows "Organizing thoughts..." and summarize_complete
                        // shows nothing.
                        info.Content = info.EventType == "summarize_start" ? "Organizing thoughts..." : null;
                        break;

                    case "token_usage":
                        info.Role = MessageRole.AgentTask;
                        info.Content = null; // No visible text to user
                        break;

                    case "react_text":
                        // Agent mid-loop text output
                        info.Role = MessageRole.AgentDirect;
                        // The event's Message is preferred; data.text is the fallback.
                        info.Content = streamEvent.Message ?? streamEvent.Data?["text"]?.ToString();
                        break;

                    case "render_image":
                        // Generated image — send while the agent is still processing
                        var renderUrl = streamEvent.Data?["url"]?.ToString();
                        if (!string.IsNullOrEmpty(renderUrl))
                        {
                            info.ImageUrl = renderUrl;
                            info.Role = MessageRole.AgentDirect; // Display as direct reply
                            info.Content = streamEvent.Data?["description"]?.ToString() ?? "AI-rendered image";
                            Logger.Info($"🖼️ render_image received");
                        }
                        else
                        {
                            // Without a URL the event is dropped rather than shown as an empty
                            // image.
                            return null;
                        }
                        break;

                    case "image_complete":
                    case "image_render":
                    case "image_data":
                        // Image completion events, not displayed
                        info.Role = MessageRole.AgentTask;
                        info.Content = null;
                        break;

                    case "api_response":
                    case "success":
                        info.Role = MessageRole.AgentTask;
                        info.Content = null;
                        break;

                    case "error":
                        info.Role = MessageRole.AgentDirect;
                        // data.error is preferred over the event Message; the cause code feeds the
                        // classifier.
                        var errorMsg = streamEvent.Data?["error"]?.ToString() ?? streamEvent.Message;
                        var topCause = streamEvent.Data?["cause"]?.ToString();
                        info.InterruptionType = InterruptionClassifier.Classify(topCause, errorMsg);
                        info.Content = $"❌ Error: {errorMsg}";
                        break;

                    case "stopped":
                        // Agent explicitly finished or was stopped
                        info.Role = MessageRole.AgentDirect;
                        var stoppedBy = streamEvent.Data?["stoppedBy"]?.ToString();
                        var reason = streamEvent.Data?["reason"]?.ToString();
                        // A user stop shows "Cancelled." with no interruption; a stop with a
                        // reason is classified from the cause and reason; a stop with neither
                        // counts as AgentInternalError.
                        if (stoppedBy == "user")
                        {
                            info.InterruptionType = InterruptionType.None;
                            info.Content = "Cancelled.";
                        }
                        else if (!string.IsNullOrEmpty(reason))
                        {
                            var stopCause = streamEvent.Data?["cause"]?.ToString();
                            info.InterruptionType = InterruptionClassifier.Classify(stopCause, reason);
                            info.Content = $"Agent stopped: {reason}";
                        }
                        else
                        {
                            info.InterruptionType = InterruptionType.AgentInternalError;
                            info.Content = "Agent stopped";
                        }
                        break;

                    default:
                        // Unknown event types are kept as silent task events rather than dropped.
                        info.Role = MessageRole.AgentTask;
                        info.Content = null;
                        break;
                }

                // Populate the daily-cap fields whenever the resolved interruption type
                // is DailyTokenLimitReached, regardless of which event branch produced it.
                if (info.InterruptionType == InterruptionType.DailyTokenLimitReached)
                {
                    // Json.NET normally parses ISO date strings into Date tokens, which take the
                    // first branch; a string token is parsed with DateTimeOffset.TryParse. Either
                    // way the result is stored as UTC, and a failed parse leaves it null.
                    var nextResetAtToken = streamEvent.Data?["nextResetAt"];
                    if (nextResetAtToken != null && nextResetAtToken.Type != JTokenType.Null)
                    {
                        try
                        {
                            // Use the native DateTime when the token is typed that way,
                            // otherwise DateTimeOffset.TryParse on the string.
                            if (nextResetAtToken.Type == JTokenType.Date)
                            {
                                info.NextResetAt = nextResetAtToken.Value<DateTime>().ToUniversalTime();
                            }
                            else if (DateTimeOffset.TryParse(nextResetAtToken.Value<string>(), out var parsed))
                            {
                                info.NextResetAt = parsed.UtcDateTime;
                            }
                        }
                        catch (Exception)
                        {
                            // Unparseable timestamps fall through to null → UI uses UTC midnight fallback.
                        }
                    }
                    // The reason is read from data regardless of which branch set the daily-limit
                    // type.
                    info.Reason = streamEvent.Data?["reason"]?.ToString();
                }

                return info;
            }
            catch (Exception ex)
            {
                Logger.Debug($"Error processing stream event: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get short label for tool start
        /// </summary>
        private static string GetToolStartLabel(string toolName, JObject parameters)
        {
            // Thin wrapper over ToolLabelHelper.
            return ToolLabelHelper.GetToolStartLabel(toolName, parameters);
        }

        /// <summary>
        /// Get short label for tool complete
        /// </summary>
        private static string GetToolCompleteLabel(string toolName, JObject parameters, JObject result = null)
        {
            return ToolLabelHelper.GetToolCompleteLabel(toolName, parameters, result);
        }

        /// <summary>
        /// Process incoming WebSocket message
        /// </summary>
        private async Task ProcessIncomingMessageAsync(string message)
        {
            // Runs on the receive loop; every parse or handler error is logged and swallowed so
            // the loop keeps reading.
            try
            {
                // A message that is not a JSON object throws here and is logged by the catch
                // below.
                var data = JsonConvert.DeserializeObject<JObject>(message);
                var messageType = data["type"]?.ToString();

                switch (messageType)
                {
                    case MsgHandshake:
                        await HandleHandshakeAsync(data);
                        break;
                    case MsgCommand:
                        // A local copy, because cleanup can set the field to null; with no queue
                        // the command is ignored.
                        var queue = _commandQueue;
                        // The tool name comes from the "command" key and the parameters from
                        // "params"; the client-wide token is passed so a disposal stops accepted
                        // work.
                        queue?.TryAccept(
                            data["requestId"]?.ToString(),
                            data[MsgCommand]?.ToString(),
                            data["params"] as JObject,
                            cancellationTokenSource.Token);
                        break;
                    case MsgHeartbeat:
                        await HandleHeartbeatAsync(data);
                        break;
                    case MsgAgentEvent:
                    case MsgAgentError:
                    case MsgAgentComplete:
                    case MsgAgentStopped:
                        HandleAgentResponse(messageType, data);
                        break;
                    case MsgApprovalRequired:
                        HandleApprovalRequired(data);
                        break;
                    case "account_claimed":
                        // Web quit / logout cleared licenses.user_id — clear the plugin's stored id so the
                        // launcher is shown instead of handshake-failing silently against a stale uuid.
                        AccountAuthService.HandleAccountClaimedPush(data["licenseId"]?.ToString());
                        // Handled through a static service, independent of the connection state.
                        break;
                    case "pong":
                        // Pong intentionally suppressed. Server responses already confirm connection.
                        break;
                    default:
                        // Unknown types are logged and ignored.
                        Logger.Info($"Unknown message type: {messageType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error processing message: " + ex.Message);
            }
        }



        private void HandleApprovalRequired(JObject data)
        {
            var approvalRequestId = data["approvalRequestId"]?.ToString();
            var toolName = data["toolName"]?.ToString();
            var args = data["args"] as JObject ?? new JObject();

            // A message missing its id or tool name is dropped; missing args become an empty
            // object.
            if (string.IsNullOrEmpty(approvalRequestId) || string.IsNullOrEmpty(toolName))
            {
                Logger.Warning("Received approval_required with missing fields");
                return;
            }

            Logger.Info($"← approval_required: tool={toolName}");
            // Raised on the receive loop's thread, so a handler that blocks delays every later
            // message.
            OnApprovalRequired?.Invoke(approvalRequestId, toolName, args);
        }

        public async Task SendApprovalResponseAsync(string approvalRequestId, string decision)
        {
            var responseObj = new JObject
            {
                ["type"] = MsgApprovalResponse,
                ["requestId"] = approvalRequestId,
                ["decision"] = decision
            };
            // Sent as compact JSON without indentation.
            var messageJson = responseObj.ToString(Newtonsoft.Json.Formatting.None);
            Logger.Info("→ approval_response: decision=" + decision);
            // When the socket is not open the response is dropped and the method returns without
            // an error.
            if (webSocket?.State != WebSocketState.Open)
            {
                Logger.Warning("Cannot send approval response: WebSocket not connected");
                return;
            }
            // Goes through the shared send path, so it takes the same send lock as every other send.
            await SendResponseAsync(messageJson);
        }

        private void HandleAgentResponse(string messageType, JObject data)
        {
            // agent_event can carry a non-stream title_generated event (server emits outside
            // the narrator queue). Pull it out before the requestId filter below — that event
            // arrives without a requestId.
            if (messageType == MsgAgentEvent)
            {
                // title_generated is handled before the requestId check because it arrives without
                // a requestId.
                var streamEvent = data["event"] as JObject;
                var streamEventType = streamEvent?["type"]?.ToString();
                if (streamEventType == "title_generated")
                {
                    // data.title preferred; flat event.title accepted as fallback.
                    var eventData = (streamEvent?["data"] as JObject) ?? streamEvent;
                    // Example: event {type:"title_generated", data:{title:"X"}} yields "X"; a flat
                    // event with its own title is read directly.
                    var title = eventData?["title"]?.ToString();
                    var taskId = eventData?["taskId"]?.ToString();
                    Logger.Debug($"title_generated received: '{title}'");
                    if (!string.IsNullOrEmpty(title))
                    {
                        Logger.Info($"← title_generated: '{title}'");
                        OnTitleGenerated?.Invoke(title, taskId);
                    }
                }
            }

            // A title event then ends here as an unknown requestId, which only logs at Debug.
            var requestId = data["requestId"]?.ToString();
            // Events for prompts already resolved, for example by the stop watchdog, are dropped
            // here.
            if (string.IsNullOrEmpty(requestId) || !_pendingPrompts.TryGetValue(requestId, out var pending))
            {
                Logger.Debug($"Received {messageType} for unknown requestId");
                return;
            }

            switch (messageType)
            {
                case MsgAgentEvent:
                    var eventObj = data["event"] as JObject;
                    var eventType = eventObj?["type"]?.ToString();
                    Logger.Debug($"← agent_event: {eventType}");
                    // The inner event type is passed when present; without one the handler gets
                    // the outer message type.
                    pending.OnEvent?.Invoke(eventType ?? messageType, eventObj);
                    // Each react_complete overwrites CapturedOutput, so the last one before
                    // agent_complete is returned.
                    if (eventType == "react_complete")
                    {
                        // Capture for retention in case terminal `complete` arrives with an empty
                        // message.
                        pending.CapturedOutput = eventObj?["data"]?["finalAnswer"]?.ToString();
                    }
                    break;

                case MsgAgentComplete:
                    Logger.Info("← agent_complete");
                    // Only the path that wins TryRemove resolves the task; a late duplicate finds
                    // nothing.
                    if (_pendingPrompts.TryRemove(requestId, out var completedPending))
                    {
                        completedPending.CancelRegistration.Dispose();
                        completedPending.Tcs.TrySetResult(completedPending.CapturedOutput);
                    }
                    break;

                case MsgAgentError:
                    var error = data["error"]?.ToString() ?? "Unknown agent error";
                    Logger.Error($"← agent_error: {error}");
                    if (_pendingPrompts.TryRemove(requestId, out var errPending))
                    {
                        errPending.CancelRegistration.Dispose();
                        // The error text is wrapped in a plain Exception for the caller awaiting
                        // SendPromptAsync.
                        errPending.Tcs.TrySetException(new Exception($"Agent error: {error}"));
                    }
                    break;

                case MsgAgentStopped:
                    // Server confirmed the stop — complete the pending prompt as cancelled.
                    Logger.Info("← agent_stopped");
                    if (_pendingPrompts.TryRemove(requestId, out var stoppedPending))
                    {
                        stoppedPending.CancelRegistration.Dispose();
                        // Completes the prompt as cancelled after the server confirms a
                        // prompt_abort, ending the 10 s watchdog's role.
                        stoppedPending.Tcs.TrySetCanceled();
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the active document's path, or null for an unsaved document or on error;
        /// ConnectToSessionAsync rejects a null path.
        /// </summary>
        private string GetCurrentRhinoFilePath()
        {
            try
            {
                var activeDoc = RhinoDoc.ActiveDoc;
                var filePath = activeDoc?.Path;

                return string.IsNullOrEmpty(filePath) ? null : filePath;
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not get current file path: " + ex.Message);
                return null;
            }
        }

    }
}
