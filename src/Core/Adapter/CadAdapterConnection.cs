/*
 * Connects the Rhino plugin to a locally running Desktop app over an authenticated frame channel,
 * reports the open document, and runs tool commands the Desktop sends. StartAsync does the work in
 * a fixed order: discover the Desktop, build the authenticator from its token, open the endpoint,
 * read the document GUID on the UI thread, handshake, start the command queue, subscribe to
 * selection and Grasshopper events, and finally start the read loop. The read loop parses each
 * incoming frame and hands it to HandleFrame. Every outgoing frame is stamped by
 * WithAuthentication and written through SendAsync, which turns failures into false. Fields owned
 * by the connection (_cts, _endpoint, _commandQueue) are nulled by CleanupAsync, so methods on
 * other threads copy them to locals before use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core.Client;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Connection;
using CyreTra.Core.GrasshopperCapabilities;
using CyreTra.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// Talks to Melratia Desktop over its local authenticated channel
    /// (<see cref="AdapterEndpoint"/>).
    /// <list type="bullet">
    ///   <item>A duplicate file skips registration and stays in presence; anything
    ///         else is registered through the Desktop's frame.</item>
    ///   <item>Registration, status, selection and Grasshopper frames are pushed to
    ///         the Desktop; commands and cancellations arrive from it.</item>
    /// </list>
    /// </summary>
    public sealed class CadAdapterConnection : IMelratiaConnection, IDisposable
    {
        /// <summary>
        /// Default handshake wait: how long PerformHandshakeAsync waits for the answer to
        /// is_file_open when the public constructor is used.
        /// </summary>
        private const int DuplicateCheckTimeoutMs = 10000;
        /// <summary>
        /// Passed to the endpoint's ConnectAsync as the time allowed to open the channel.
        /// </summary>
        private const int ConnectTimeoutMs = 5000;
        /// <summary>
        /// Sent as "platform" in both the register and document_presence frames.
        /// </summary>
        private const string PlatformName = "rhino";
        /// <summary>
        /// Sent as "protocol_version" in the register frame; a Desktop that refuses it answers with
        /// protocol_incompatible.
        /// </summary>
        private const string ProtocolVersion = "1";
        // Sub-object selections do not raise Rhino's selection events, so they are
        // caught by polling; the selection signature gates the send so a poll that
        // finds nothing changed costs one document read and no frame.
        private const int SubObjectSelectionPollIntervalMs = 350;
        /// <summary>
        /// Passed to ToolCommandQueue as its capacity; the queue is also handed SendRefusalAsync
        /// for the commands it refuses.
        /// </summary>
        private const int CommandQueueCapacity = 32;

        /// <summary>
        /// Set by StartAsync once the endpoint has been created, and nulled by CleanupAsync;
        /// readers on other threads copy it to a local first.
        /// </summary>
        private AdapterEndpoint _endpoint;
        /// <summary>
        /// Built from the discovery token. It supplies the nonce and proof stamped on every
        /// outgoing frame and verifies the Desktop's proof in the handshake. It must be set before
        /// any frame is built.
        /// </summary>
        private PipeAuthenticator _authenticator;

        /// <summary>
        /// Linked to _lifetimeToken and created anew on each StartAsync. CleanupAsync nulls it
        /// before cancelling it, so callbacks read it into a local and treat null as "stopped".
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Awaited by CleanupAsync after the endpoint is disposed, so teardown does not finish
        /// while a read is still parked.
        /// </summary>
        private Task _readLoop;
        /// <summary>
        /// The queue's consumer task, also awaited by CleanupAsync before the queue is released.
        /// </summary>
        private Task _commandWorker;
        private ToolCommandQueue _commandQueue;
        private string _filePath;
        private ConnectionStatus _status;
        /// <summary>
        /// The undo delegate returned by TrySubscribeGrasshopperDocEvents; it may be null, and it
        /// is invoked and cleared on cleanup.
        /// </summary>
        private Action _unsubscribeGhDocEvents;
        // The connection's lifetime: cancelling it cancels everything in flight.
        private readonly CancellationToken _lifetimeToken;
        /// <summary>
        /// Test seams. The internal constructor fills each null one with its production default.
        /// </summary>
        private readonly Func<DesktopSignal> _discover;
        private readonly Func<string> _readDocumentGuid;
        private readonly Action<Action> _postToUi;
        private readonly int _handshakeTimeoutMs;

        /// <summary>
        /// Read on the UI thread during StartAsync, and replaced by the docGUID of a committed
        /// backend_ready. It goes into the register, presence and gh_capabilities frames.
        /// </summary>
        private string _documentGuid;
        /// <summary>
        /// Holds the registration state consulted by the handshake, backend_ready handling and the
        /// registration timeout; AdoptRegistration can swap it.
        /// </summary>
        private CadRegistrationAttempt _attempt = new CadRegistrationAttempt();
        /// <summary>
        /// Set for an unusable token or endpoint, a failed Desktop proof, a handshake answer that
        /// is not valid JSON, and protocol_incompatible. Nothing in this class clears it, and
        /// HandleFrame ignores every frame while it is set.
        /// </summary>
        internal bool HasTerminalFailure { get; private set; }

        /// <summary>
        /// No lifetime token, production seams, and a 10 000 ms handshake wait.
        /// </summary>
        public CadAdapterConnection()
            : this(CancellationToken.None, null, null, null, DuplicateCheckTimeoutMs)
        {
        }

        /// <summary>
        /// Guards _status only; the status event is raised outside it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Guards _lastGhCapabilitiesFingerprint and _ghCapabilitiesSendingFingerprint, which
        /// several threads check and claim together.
        /// </summary>
        private readonly object _ghCapabilitiesLock = new object();

        /// <summary>
        /// A null argument selects the default: DesktopDiscovery.TryRead for discovery,
        /// FileIntegrityManager for the GUID, and Eto's AsyncInvoke for UI posting.
        /// </summary>
        internal CadAdapterConnection(
            CancellationToken lifetimeToken,
            Func<DesktopSignal> discover = null,
            Func<string> readDocumentGuid = null,
            Action<Action> postToUi = null,
            int handshakeTimeoutMs = DuplicateCheckTimeoutMs)
        {
            _lifetimeToken = lifetimeToken;
            _discover = discover ?? DesktopDiscovery.TryRead;
            _readDocumentGuid = readDocumentGuid ?? (() => FileIntegrityManager.GetExistingDocumentGUID());
            // AsyncInvoke only queues the action; OnUiAsync adds the waiting and cancellation on
            // top of it.
            _postToUi = postToUi ?? (action => Eto.Forms.Application.Instance.AsyncInvoke(action));
            _handshakeTimeoutMs = handshakeTimeoutMs;
        }

        public bool IsConnected
        {
            get
            {
                // Local copy, because CleanupAsync can null _endpoint between the null test and
                // the IsConnected read.
                AdapterEndpoint endpoint = _endpoint;
                return Status == ConnectionStatus.Connected && endpoint != null && endpoint.IsConnected;
            }
        }

        /// <summary>
        /// Read under _lock, so a status written by SetStatus on another thread is seen whole.
        /// </summary>
        public ConnectionStatus Status { get { lock (_lock) { return _status; } } }

        public ConnectionSettings Settings { get; private set; }

        /// <summary>The session id the Desktop actually bound — not what this side guessed.</summary>
        public string CurrentSessionId => _attempt.CommittedSessionId;
        /// <summary>
        /// The path given to the last StartAsync, which may be null after a failed start.
        /// </summary>
        public string CurrentFilePath => _filePath;

        public CadRegistrationAttempt Registration => _attempt;

        /// <summary>
        /// A null argument keeps the current attempt. An adopted attempt becomes the one that the
        /// handshake, backend_ready and the timeout consult from then on.
        /// </summary>
        internal void AdoptRegistration(CadRegistrationAttempt attempt)
        {
            if (attempt != null)
            {
                _attempt = attempt;
            }
        }

        public event EventHandler<CommandReceivedEventArgs> CommandReceived;
        public event EventHandler<ConnectionStatusChangedEventArgs> StatusChanged;


        /// <summary>
        /// Set from the Desktop's selection_v1 capability; it decides whether selection events, the
        /// poll timer and selection reports are used.
        /// </summary>
        private bool _selectionEnabled;
        /// <summary>
        /// Created by SubscribeToSelectionEvents and stopped and disposed by
        /// UnsubscribeFromSelectionEvents.
        /// </summary>
        private System.Timers.Timer _subObjectSelectionPollTimer;
        /// <summary>
        /// The last selection snapshot reported, in SelectionSignature form. Both event-driven
        /// reports and poll ticks write it.
        /// </summary>
        private string _lastSentSelectionSignature;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so a poll tick that fires while the previous tick
        /// is still running is skipped.
        /// </summary>
        private int _subObjectSelectionPollInFlight;

        /// <summary>
        /// Set from grasshopper_doc_v1; gates the Grasshopper event subscription and its reports.
        /// </summary>
        private bool _grasshopperEnabled;
        /// <summary>
        /// Set from gh_capabilities_v1 and cleared on cleanup; no capability frame is sent without
        /// it.
        /// </summary>
        private bool _ghCapabilitiesEnabled;
        /// <summary>
        /// Becomes true only when a committed backend_ready carries a non-empty session id, so
        /// capability summaries wait for a bound session.
        /// </summary>
        private bool _ghCapabilitiesBound;
        /// <summary>
        /// The fingerprint of the last summary sent successfully; a summary with the same
        /// fingerprint is not sent again.
        /// </summary>
        private string _lastGhCapabilitiesFingerprint;
        /// <summary>
        /// The fingerprint currently being sent, claimed under _ghCapabilitiesLock, so a concurrent
        /// call with the same summary returns instead of sending twice.
        /// </summary>
        private string _ghCapabilitiesSendingFingerprint;

        /// <summary>
        /// Returns true only once the handshake has succeeded, the queue and subscriptions are set
        /// up, and the read loop has started. Every false return after the channel opens runs
        /// CleanupAsync first.
        /// </summary>
        public async Task<bool> StartAsync(
            ConnectionSettings settings,
            FileConnectionValidation fileValidation,
            LicenseValidationResult licenseValidation = null)
        {
            Settings = settings;
            _filePath = fileValidation?.FilePath;
            // Checked before discovery: a document with no path has nothing to register.
            if (string.IsNullOrEmpty(_filePath))
            {
                SetStatus(ConnectionStatus.Failed, "No file to register — save the document first");
                return false;
            }

            SetStatus(ConnectionStatus.Connecting, "Connecting to the desktop app...");

            // A null signal means no running Desktop was found; this failure is not marked
            // terminal.
            DesktopSignal signal = _discover();
            if (signal == null)
            {
                SetStatus(ConnectionStatus.Failed, "The desktop app is not running");
                return false;
            }

            // The token is used only as the key to the proof frames, never logged.
            try
            {
                // The constructor rejects an unusable token with ArgumentException, which is
                // caught below.
                _authenticator = new PipeAuthenticator(signal.AuthenticationToken);
            }
            catch (ArgumentException tokenError)
            {
                // A token that cannot produce a proof will never authenticate. Terminal.
                HasTerminalFailure = true;
                SetStatus(ConnectionStatus.Failed, "The desktop app published an unusable token");
                Logger.Error("[adapter] Discovery token rejected: " + tokenError.Message);
                return false;
            }

            // An endpoint that cannot be parsed is terminal, like a bad token; nothing has been
            // opened yet, so no cleanup is needed.
            if (!AdapterEndpoint.TryCreate(signal.Endpoint, out AdapterEndpoint endpoint, out string endpointError))
            {
                HasTerminalFailure = true;
                SetStatus(ConnectionStatus.Failed, "The desktop app published an unusable endpoint");
                Logger.Error("[adapter] " + endpointError);
                return false;
            }
            _endpoint = endpoint;

            // Linked, so either the owner's lifetime token or a later Cancel on _cts stops the
            // connect, the handshake, the queue and the read loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);

            try
            {
                // Any exception here or in the GUID read, including a timeout or cancellation,
                // goes to the catch below: status Failed and a full cleanup.
                await _endpoint.ConnectAsync(ConnectTimeoutMs, _cts.Token).ConfigureAwait(false);

                // The GUID is read on the UI thread.
                await OnUiAsync(() => { _documentGuid = _readDocumentGuid(); }, _cts.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception connectError)
            {
                Logger.Error("[adapter] Could not open the desktop channel: " + connectError.Message);
                SetStatus(ConnectionStatus.Failed, "Could not open the desktop channel");
                await CleanupAsync().ConfigureAwait(false);
                return false;
            }

            // Presence-only leaves the attempt unauthorized. The handshake still runs and still
            // sends document_presence, but it consults _attempt.ShouldSendRegister before any
            // register frame.
            if (fileValidation?.PresenceOnly != true)
            {
                _attempt.Authorize();
            }
            else
            {
                Logger.Info("[adapter] Reporting the document to the desktop app without registering it");
            }

            // Capture the linked token once: the handshake and the closures below run later, on
            // whatever thread the dispatcher chooses, and reading _cts then would race its
            // null-out in CleanupAsync.
            CancellationToken token = _cts.Token;
            // False covers a failed send, no or unreadable answer, a failed proof, or
            // cancellation; the token test below separates stopping from refusal.
            bool handshakeOk = await PerformHandshakeAsync(token).ConfigureAwait(false);
            if (!handshakeOk)
            {
                // A cancelled token means StopAsync or the lifetime token stopped the start, so
                // the status is not set to Failed.
                if (token.IsCancellationRequested)
                {
                    Logger.Debug("[adapter] Handshake interrupted — connection is stopping, not reporting as refused");
                }
                else
                {
                    SetStatus(ConnectionStatus.Failed, "The desktop app refused the handshake");
                }
                await CleanupAsync().ConfigureAwait(false);
                return false;
            }

            // Created only after the handshake, so no command can run before the Desktop has
            // proven the token. Each item goes through CadToolDispatcher, and its result comes
            // back through SendToolResultAsync with that item.
            _commandQueue = new ToolCommandQueue(
                CommandQueueCapacity,
                item => CadToolDispatcher.HandleCommandAsync(
                    item.Tool,
                    item.Parameters,
                    item.Id,
                    result => SendToolResultAsync(result, item)),
                SendRefusalAsync);
            // The worker runs on the handshake token, so CleanupAsync's Cancel stops it.
            _commandWorker = _commandQueue.Start(token);

            // The capabilities the Desktop advertised in its discovery signal decide which
            // optional frames this side sends.
            _selectionEnabled = signal.HasCapability("selection_v1");
            _grasshopperEnabled = signal.HasCapability("grasshopper_doc_v1");
            _ghCapabilitiesEnabled = signal.HasCapability("gh_capabilities_v1");
            if (_ghCapabilitiesEnabled)
            {
                // Subscribed here but inert until backend_ready sets _ghCapabilitiesBound;
                // CleanupAsync removes it.
                GrasshopperCapabilityCompactSummaryCache.Shared.Stored += OnGhCapabilitiesStored;
            }
            try
            {
                // Event subscription and the first state read run on the UI thread and are
                // awaited. A cancellation here tears everything down; any other exception leaves
                // StartAsync.
                await OnUiAsync(() =>
                {
                    if (_selectionEnabled) SubscribeToSelectionEvents();
                    if (_grasshopperEnabled) SubscribeToGrasshopperDocEvents();
                    ReportInitialState();
                }, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await CleanupAsync().ConfigureAwait(false);
                return false;
            }

            // The timeout is cancelled with the same linked token, so closing the channel first
            // ends it without marking a timeout.
            ScheduleRegistrationTimeout(_cts.Token);

            // Connected is set before the read loop starts, so a backend_ready that arrives right
            // away sees the Connected status first.
            SetStatus(ConnectionStatus.Connected, "Connected to the desktop app");
            // The loop receives the endpoint and token as locals, so it does not depend on fields
            // that cleanup nulls.
            _readLoop = Task.Run(() => ReadLoopAsync(endpoint, token));
            return true;
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the UI thread and waits for it — or fails
        /// with the token.
        /// </summary>
        private async Task OnUiAsync(Action action, CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the UI
            // thread when the action completes the source.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // A queued closure must not run after the caller has been cancelled.
            using (ct.Register(() => completion.TrySetCanceled()))
            {
                // The registration is disposed once the await ends. A token already cancelled
                // completes the source as cancelled right away.
                _postToUi(() =>
                {
                    // If cancellation won the race, the action is skipped; the registration has
                    // already cancelled the completion.
                    if (ct.IsCancellationRequested) return;
                    try { action(); completion.TrySetResult(true); }
                    catch (Exception ex) { completion.TrySetException(ex); }
                });
                // Throws a cancellation exception when the token fires first, or rethrows the
                // action's own exception.
                await completion.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reports the current selection and Grasshopper state, each only when the
        /// Desktop advertised the matching capability.
        /// </summary>
        private void ReportInitialState()
        {
            // Called on the UI thread, both from StartAsync and from ReportBoundStateAsync after a
            // bind.
            if (_selectionEnabled) ReportSelection();
            if (_grasshopperEnabled) ReportGrasshopperDoc();
        }

        /// <summary>
        /// Raised by the shared cache, possibly on any thread. The send is fire-and-forget, and
        /// CancellationToken.None is used once cleanup has nulled _cts.
        /// </summary>
        private void OnGhCapabilitiesStored(GrasshopperCapabilityCompactSummary summary)
        {
            if (!_ghCapabilitiesEnabled || !_ghCapabilitiesBound || summary == null) return;
            _ = SendGhCapabilitiesAsync(summary, _cts == null ? CancellationToken.None : _cts.Token);
        }

        /// <summary>
        /// Sends a capability summary once per fingerprint; a summary already sent or
        /// currently being sent is skipped.
        /// </summary>
        private async Task SendGhCapabilitiesAsync(GrasshopperCapabilityCompactSummary summary, CancellationToken ct)
        {
            // The fingerprint is the dedupe key, so a summary without one is never sent.
            if (summary == null || string.IsNullOrWhiteSpace(summary.CurrentIndexFingerprint)) return;

            // Check and claim happen under one lock. Example: a Stored event and backend_ready
            // both deliver fingerprint F; the first claims F, and the second sees F as sending and
            // returns.
            lock (_ghCapabilitiesLock)
            {
                if (!_ghCapabilitiesEnabled
                    || !_ghCapabilitiesBound
                    || string.Equals(_lastGhCapabilitiesFingerprint, summary.CurrentIndexFingerprint, StringComparison.Ordinal)
                    || string.Equals(_ghCapabilitiesSendingFingerprint, summary.CurrentIndexFingerprint, StringComparison.Ordinal))
                {
                    return;
                }
                _ghCapabilitiesSendingFingerprint = summary.CurrentIndexFingerprint;
            }

            try
            {
                bool sent = await SendAsync(BuildGhCapabilitiesFrame(summary), ct).ConfigureAwait(false);
                // The fingerprint is recorded only after a successful send, so a failed send can
                // be retried by the next Stored or backend_ready with the same summary.
                if (sent)
                {
                    lock (_ghCapabilitiesLock)
                    {
                        _lastGhCapabilitiesFingerprint = summary.CurrentIndexFingerprint;
                    }
                    // Serializes the summary a second time only to log its size.
                    int length = GrasshopperCapabilityCompactSummaryJson.ToJObject(summary)
                        .ToString(Newtonsoft.Json.Formatting.None).Length;
                    Logger.Debug($"[adapter] Sent gh_capabilities (fingerprint={summary.CurrentIndexFingerprint}, {length} chars)");
                }
            }
            finally
            {
                // The claim is cleared only if it is still this call's. If fingerprint G was
                // claimed while F was sending, F's finally leaves G's claim in place.
                lock (_ghCapabilitiesLock)
                {
                    if (string.Equals(_ghCapabilitiesSendingFingerprint, summary.CurrentIndexFingerprint, StringComparison.Ordinal))
                    {
                        _ghCapabilitiesSendingFingerprint = null;
                    }
                }
            }
        }

        /// <summary>
        /// Uses _documentGuid as it is when sent, which a committed backend_ready may have changed.
        /// </summary>
        private JObject BuildGhCapabilitiesFrame(GrasshopperCapabilityCompactSummary summary)
            => WithAuthentication(BuildGhCapabilitiesBody(_documentGuid, summary));

        /// <summary>
        /// Static. A null documentId becomes an empty string, and a null summary throws.
        /// </summary>
        internal static JObject BuildGhCapabilitiesBody(string documentId, GrasshopperCapabilityCompactSummary summary)
        {
            if (summary == null) throw new ArgumentNullException(nameof(summary));

            return new JObject
            {
                ["type"] = "gh_capabilities",
                ["document_id"] = documentId ?? string.Empty,
                ["fingerprint"] = summary.CurrentIndexFingerprint,
                ["summary"] = GrasshopperCapabilityCompactSummaryJson.ToJObject(summary)
            };
        }


        // ─────────────────────────── handshake ───────────────────────────

        private async Task<bool> PerformHandshakeAsync(CancellationToken ct)
        {
            // The order is fixed: ask is_file_open, wait for one answer, verify the Desktop's
            // proof, register or mark duplicate, then send presence. Any failed send ends it with
            // false.
            bool ok = await SendAsync(BuildIsFileOpenFrame(), ct).ConfigureAwait(false);
            if (!ok) return false;

            // Null covers timeout, cancellation, a closed channel, an empty frame and unreadable
            // JSON.
            JObject response = await ReadFrameWithTimeoutAsync(_handshakeTimeoutMs, ct).ConfigureAwait(false);
            if (response == null) return false;

            // A peer that cannot prove the token is never given a registration.
            if (!VerifyDesktopProof(response))
            {
                // A Desktop that cannot prove the token is terminal, and from then on HandleFrame
                // ignores every frame.
                HasTerminalFailure = true;
                Logger.Error("[adapter] The desktop app failed to prove it knows the channel token");
                return false;
            }

            // Anything but an explicit is_open true registers; an explicit true marks the attempt
            // duplicate, and no register frame is sent.
            if (ShouldRegister(response))
            {
                // The attempt state gates the send; for example, an unauthorized presence-only
                // attempt just logs and the handshake continues to presence.
                if (!_attempt.ShouldSendRegister)
                {
                    Logger.Debug($"[adapter] Registration not sent — attempt is {_attempt.State}");
                }
                else if (!await SendAsync(BuildRegisterFrame(), ct).ConfigureAwait(false))
                {
                    return false;
                }
                else
                {
                    // MarkSent runs only after the frame has gone out; a failed send returns false
                    // first.
                    _attempt.MarkSent();
                    Logger.Info("[adapter] Registration sent — waiting for the desktop app to bind a session");
                }
            }
            else
            {
                _attempt.MarkDuplicate();
                Logger.Warning("[adapter] That file is already open elsewhere — staying in presence without registering");
            }

            // Presence is sent on each path that reaches here, and its send result becomes the
            // handshake result.
            return await SendAsync(BuildDocumentPresenceFrame(), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Pure, so the defaults are unit-testable. A null or malformed answer
        /// registers; only an explicit <c>is_open: true</c> does not.
        /// </summary>
        internal static bool ShouldRegister(JObject response)
        {
            // Example: {"type":"is_file_open_response","is_open":"true"} registers, because the
            // string "true" is not a JSON boolean; only a boolean true returns false.
            if (response == null) return true;
            if (response.GetValue("type")?.ToString() != "is_file_open_response") return true;

            JToken isOpen = response["is_open"];
            return !(isOpen?.Type == JTokenType.Boolean && (bool)isOpen);
        }

        private bool VerifyDesktopProof(JObject frame)
        {
            // Both fields are required; a missing one fails verification, which the handshake
            // treats as terminal.
            string nonce = frame.GetValue("auth_nonce")?.ToString();
            string proof = frame.GetValue("auth_proof")?.ToString();
            if (nonce == null || proof == null) return false;
            return _authenticator.TryVerifyDesktopProof(nonce, proof);
        }

        private JObject BuildIsFileOpenFrame()
        {
            // Carries only the path, which is what the duplicate check compares.
            return WithAuthentication(new JObject
            {
                ["type"] = "is_file_open",
                ["file_path"] = _filePath
            });
        }

        private JObject BuildRegisterFrame()
        {
            // Unlike presence, the register frame includes melratia_docGUID without checking
            // whether it is blank.
            return WithAuthentication(new JObject
            {
                ["type"] = "register",
                ["platform"] = PlatformName,
                ["plugin_version"] = PluginVersion(),
                ["protocol_version"] = ProtocolVersion,
                ["file_path"] = _filePath,
                ["melratia_docGUID"] = _documentGuid
            });
        }

        private JObject BuildDocumentPresenceFrame()
        {
            // rhino_pid is this process's id.
            JObject frame = new JObject
            {
                ["type"] = "document_presence",
                ["platform"] = PlatformName,
                ["file_path"] = _filePath,
                ["rhino_pid"] = Process.GetCurrentProcess().Id
            };

            // Only once it exists; an empty GUID is not sent.
            if (!string.IsNullOrWhiteSpace(_documentGuid))
            {
                frame["melratia_docGUID"] = _documentGuid;
            }

            return WithAuthentication(frame);
        }

        private JObject WithAuthentication(JObject frame)
        {
            // Overwrites any auth fields already in the frame with the authenticator's current
            // Nonce and PluginProof; it needs _authenticator to be set.
            frame["auth_nonce"] = _authenticator.Nonce;
            frame["auth_proof"] = _authenticator.PluginProof;
            return frame;
        }

        /// <summary>
        /// Runs on the UI thread through OnUiAsync, because it reads the document's selection.
        /// </summary>
        private void SubscribeToSelectionEvents()
        {
            // Unsubscribe first so a reconnect that reuses this instance cannot
            // double-subscribe to the shared RhinoEventManager.
            Events.RhinoEventManager.Instance.ObjectsSelected -= OnSelectionMayHaveChanged;
            Events.RhinoEventManager.Instance.ObjectsDeselected -= OnSelectionMayHaveChanged;
            Events.RhinoEventManager.Instance.AllObjectsDeselected -= OnAllObjectsDeselected;

            // Rhino's Selected/Deselected events are object-only and do not fire for
            // sub-object picks, so a timer catches whatever those events missed.
            Events.RhinoEventManager.Instance.ObjectsSelected += OnSelectionMayHaveChanged;
            Events.RhinoEventManager.Instance.ObjectsDeselected += OnSelectionMayHaveChanged;
            Events.RhinoEventManager.Instance.AllObjectsDeselected += OnAllObjectsDeselected;

            // Prime with the current selection before scheduling, so a selection that
            // already exists when polling starts reads as unchanged instead of firing a
            // spurious frame on the first tick.
            _lastSentSelectionSignature = SelectionSignature(DocumentStateReporter.ReadSelectionCounts());
            // Cleared so a flag left over from an earlier timer cannot block every tick of the new
            // one.
            _subObjectSelectionPollInFlight = 0;
            // AutoReset true raises Elapsed every 350 ms on thread-pool threads, not the UI
            // thread, until the timer is stopped.
            _subObjectSelectionPollTimer = new System.Timers.Timer(SubObjectSelectionPollIntervalMs)
            {
                AutoReset = true
            };
            _subObjectSelectionPollTimer.Elapsed += OnSubObjectSelectionPollElapsed;
            _subObjectSelectionPollTimer.Start();
        }

        /// <summary>
        /// CleanupAsync calls this unconditionally, so the timer part is guarded by a null check
        /// for when selection was never enabled.
        /// </summary>
        private void UnsubscribeFromSelectionEvents()
        {
            Events.RhinoEventManager.Instance.ObjectsSelected -= OnSelectionMayHaveChanged;
            Events.RhinoEventManager.Instance.ObjectsDeselected -= OnSelectionMayHaveChanged;
            Events.RhinoEventManager.Instance.AllObjectsDeselected -= OnAllObjectsDeselected;

            if (_subObjectSelectionPollTimer != null)
            {
                // A tick already running can still finish after Stop. CleanupAsync has already
                // nulled _cts by then, so that tick returns without sending.
                _subObjectSelectionPollTimer.Stop();
                _subObjectSelectionPollTimer.Elapsed -= OnSubObjectSelectionPollElapsed;
                _subObjectSelectionPollTimer.Dispose();
                _subObjectSelectionPollTimer = null;
            }
        }

        /// <summary>
        /// Both event kinds ignore their arguments and rebuild the full selection report.
        /// </summary>
        private void OnSelectionMayHaveChanged(
            object sender,
            Rhino.DocObjects.RhinoObjectSelectionEventArgs e) => ReportSelection();

        private void OnAllObjectsDeselected(
            object sender,
            Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e) => ReportSelection();

        /// <summary>
        /// Reads the current selection counts on the caller's thread and sends one
        /// <c>selection_changed</c> frame describing them, using
        /// <see cref="DocumentStateReporter.ReadSelectionCounts"/>.
        /// </summary>
        private void ReportSelection()
        {
            // Local copy, because CleanupAsync nulls _cts from another thread; null or cancelled
            // means stopped.
            CancellationTokenSource cts = _cts;
            if (cts == null || cts.IsCancellationRequested) return;

            // Unlike the poll, an event report sends even when the counts have not changed.
            IReadOnlyList<(string TypeLabel, int Count)> counts = DocumentStateReporter.ReadSelectionCounts();
            // Priming the signature here keeps an event-driven report from reading as a
            // change on the next poll tick.
            _lastSentSelectionSignature = SelectionSignature(counts);
            JObject frame = BuildSelectionChangedFrame(counts);
            // Fire-and-forget; send errors are logged in SendSelectionChangedAsync.
            _ = SendSelectionChangedAsync(frame, cts.Token);
        }

        /// <summary>
        /// Periodic safety net behind the immediate Selected/Deselected event reporting.
        /// Only sends when <see cref="SelectionSignature"/> changes, so an unchanged
        /// selection costs one document read and no frame.
        /// </summary>
        private void OnSubObjectSelectionPollElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Exchange returns the old value, so 1 means another tick still holds the flag and
            // this tick is skipped.
            if (Interlocked.Exchange(ref _subObjectSelectionPollInFlight, 1) == 1) return;

            try
            {
                CancellationTokenSource cts = _cts;
                if (cts == null || cts.IsCancellationRequested) return;

                IReadOnlyList<(string TypeLabel, int Count)> counts = DocumentStateReporter.ReadSelectionCounts();
                string signature = SelectionSignature(counts);
                // Example: counts [("curve",2),("point",1)] give "curve:2|point:1|"; if that
                // equals the last signature, nothing is sent.
                if (signature == _lastSentSelectionSignature) return;
                // Recorded before the send, so a failed send is not retried until the selection
                // changes again.
                _lastSentSelectionSignature = signature;

                JObject frame = BuildSelectionChangedFrame(counts);
                _ = SendSelectionChangedAsync(frame, cts.Token);
            }
            catch (Exception ex)
            {
                Logger.Warning("[adapter] Sub-object selection poll error: " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the next tick is not
                // blocked.
                Volatile.Write(ref _subObjectSelectionPollInFlight, 0);
            }
        }

        /// <summary>
        /// Stable, order-independent identity of a selection-count snapshot for change
        /// detection. Static so it is unit-testable without a live Rhino runtime.
        /// </summary>
        internal static string SelectionSignature(IReadOnlyList<(string TypeLabel, int Count)> counts)
        {
            // An empty selection gives "", so two empty snapshots compare equal.
            if (counts == null || counts.Count == 0) return string.Empty;

            var sorted = new List<(string TypeLabel, int Count)>(counts);
            // Ordinal sort makes the result independent of input order: [("point",1),("curve",2)]
            // and [("curve",2),("point",1)] both give "curve:2|point:1|". Duplicate labels are not
            // merged.
            sorted.Sort((a, b) => string.CompareOrdinal(a.TypeLabel, b.TypeLabel));

            var sb = new StringBuilder();
            foreach ((string label, int count) in sorted)
                sb.Append(label).Append(':').Append(count).Append('|');
            return sb.ToString();
        }

        private async Task SendSelectionChangedAsync(JObject frame, CancellationToken ct)
        {
            try
            {
                await SendAsync(frame, ct).ConfigureAwait(false);
                // The count comes straight off the frame rather than being recomputed.
                Logger.Debug($"[adapter] Sent selection_changed: total_count={frame["total_count"]}");
            }
            catch (Exception ex)
            {
                Logger.Warning("[adapter] Failed to send selection_changed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stamps authentication on the pure body.
        /// </summary>
        private JObject BuildSelectionChangedFrame(IReadOnlyList<(string TypeLabel, int Count)> counts)
            => WithAuthentication(BuildSelectionChangedBody(counts));

        /// <summary>
        /// Pure, so the shape the Desktop parser reads is unit-testable without a live
        /// Rhino runtime. <c>type_label</c>/<c>count</c> are Rhino-side group labels.
        /// </summary>
        internal static JObject BuildSelectionChangedBody(IReadOnlyList<(string TypeLabel, int Count)> counts)
        {
            // A null list becomes an empty array with total 0. Example: [("curve",2),("point",1)]
            // gives total_count 3 and two group objects, in input order.
            var groups = new JArray();
            int total = 0;
            foreach ((string typeLabel, int count) in counts ?? Array.Empty<(string, int)>())
            {
                groups.Add(new JObject { ["type_label"] = typeLabel, ["count"] = count });
                total += count;
            }

            return new JObject
            {
                ["type"] = "selection_changed",
                ["total_count"] = total,
                ["groups"] = groups
            };
        }

        /// <summary>
        /// Subscribes to the Grasshopper document events; a no-op when Grasshopper is not
        /// installed.
        /// </summary>
        private void SubscribeToGrasshopperDocEvents()
        {
            // The delegate may be null; UnsubscribeFromGrasshopperDocEvents handles that with a
            // null-conditional call.
            _unsubscribeGhDocEvents = DocumentStateReporter.TrySubscribeGrasshopperDocEvents(ReportGrasshopperDoc);
        }

        private void UnsubscribeFromGrasshopperDocEvents()
        {
            // Cleared after invoking, so a second cleanup does not unsubscribe twice.
            _unsubscribeGhDocEvents?.Invoke();
            _unsubscribeGhDocEvents = null;
        }

        /// <summary>
        /// Reads the current Grasshopper state on the caller's thread and sends one
        /// <c>grasshopper_doc</c> frame describing it.
        /// </summary>
        private void ReportGrasshopperDoc()
        {
            // Local copy for the same reason as in ReportSelection: cleanup may null _cts
            // concurrently.
            CancellationTokenSource cts = _cts;
            if (cts == null || cts.IsCancellationRequested) return;

            // Reads with argument false; render_context_request reads the same reporter with true.
            DocumentState state = DocumentStateReporter.Read(false);
            JObject frame = BuildGrasshopperDocFrame(state);
            // Fire-and-forget; failures are logged in SendGrasshopperDocAsync.
            _ = SendGrasshopperDocAsync(frame, cts.Token);
        }

        private async Task SendGrasshopperDocAsync(JObject frame, CancellationToken ct)
        {
            try
            {
                await SendAsync(frame, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warning("[adapter] Failed to send grasshopper_doc: " + ex.Message);
            }
        }

        private JObject BuildGrasshopperDocFrame(DocumentState state)
            => WithAuthentication(BuildGrasshopperDocBody(state));

        /// <summary>
        /// Pure, so the closed/open frame shapes are unit-testable without a live Rhino runtime.
        /// Closed is the short <c>{type, status:"closed"}</c> frame; open carries
        /// <c>{type, status:"open", editor_visible, open_docs, active_doc}</c>.
        /// </summary>
        internal static JObject BuildGrasshopperDocBody(DocumentState state)
        {
            // A closed editor gets only type and status.
            var frame = new JObject { ["type"] = "grasshopper_doc" };

            if (!state.IsGrasshopperWindowOpen)
            {
                frame["status"] = "closed";
                return frame;
            }

            frame["status"] = "open";
            // Always true whenever the window is open.
            frame["editor_visible"] = true;

            var openDocs = new JArray();
            // Open documents are listed in the order the state holds them.
            foreach ((string docId, string docName) in state.OpenGhDocs)
            {
                openDocs.Add(new JObject { ["document_id"] = docId, ["document_name"] = docName });
            }
            frame["open_docs"] = openDocs;

            // Null or empty active id writes "active_doc": null rather than leaving the key out.
            frame["active_doc"] = string.IsNullOrEmpty(state.ActiveGhDoc.DocumentId)
                ? null
                : new JObject
                {
                    ["document_id"] = state.ActiveGhDoc.DocumentId,
                    ["document_name"] = state.ActiveGhDoc.DocumentName
                };

            return frame;
        }

        /// <summary>
        /// Falls back to "1.0.0" when the assembly has no version.
        /// </summary>
        private static string PluginVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString() ?? "1.0.0";
        }

        // ──────────────────────── receive loop ────────────────────────
        private async Task ReadLoopAsync(AdapterEndpoint endpoint, CancellationToken ct)
        {
            // Loops until cancellation, a null read (channel closed) or a read error. Each frame
            // is parsed on its own, so one bad frame does not end the loop.
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    string raw = await endpoint.ReadFrameAsync(ct).ConfigureAwait(false);
                    if (raw == null) break; // Desktop closed the channel

                    JObject frame;
                    try
                    {
                        // Each frame must be a JSON object; anything else throws here.
                        frame = JObject.Parse(raw);
                    }
                    catch (Exception parseError)
                    {
                        // A frame that fails to parse is logged and skipped; the loop continues.
                        Logger.Warning("[adapter] Ignoring unparseable frame: " + parseError.Message);
                        continue;
                    }

                    // Handled inline on the loop thread, so handlers queue work or fire it off
                    // rather than block the next read.
                    HandleFrame(frame);
                }
            }
            catch (OperationCanceledException)
            {
                // Linked-token cancel (Dispose / shutdown).
            }
            catch (Exception ex)
            {
                // After cancellation, errors come from the endpoint being disposed under the read,
                // so they are not logged.
                if (!ct.IsCancellationRequested)
                {
                    Logger.Error("[adapter] Desktop channel read loop ended: " + ex.Message);
                }
            }

            // Only an end not caused by the token counts as transport loss; StopAsync and Dispose
            // cancel first and so skip this.
            if (!ct.IsCancellationRequested)
            {
                _attempt.MarkTransportLost();
                SetStatus(ConnectionStatus.Disconnected, "The desktop app closed the channel");
            }
        }

        private void HandleFrame(JObject frame)
        {
            // Nothing from an unauthenticated channel is acted on — a peer that has
            // not proven the token gets no say in what this plugin runs.
            if (_authenticator?.IsDesktopAuthenticated != true || HasTerminalFailure) return;

            // A missing type gives null and falls into the default branch.
            string type = frame.GetValue("type")?.ToString();

            switch (type)
            {
                case "backend_ready":
                    HandleBackendReady(frame);
                    break;

                case "protocol_incompatible":
                    // Terminal: every later frame is ignored and status becomes Failed, though the
                    // channel itself stays open here.
                    HasTerminalFailure = true;
                    _attempt.MarkTerminalFailed();
                    Logger.Error("[adapter] The desktop app refused this protocol version: "
                                 + frame.GetValue("message"));
                    SetStatus(ConnectionStatus.Failed,
                        "This plugin and Melratia Desktop are not compatible; update the plugin or Desktop");
                    break;

                case "protocol_error":
                    Logger.Warning("[adapter] The desktop app rejected a frame: "
                                   + frame.GetValue("reason"));
                    break;

                case "command":
                    // Commands arriving before the queue exists, or after cleanup, find a null
                    // queue and are dropped.
                    AcceptCommand(frame);
                    break;

                case "cancel":
                    // Cancellation is by command id; unknown ids are left to the queue.
                    CancelCommand(frame.GetValue("id")?.ToString());
                    break;

                case "render_context_request":
                    HandleRenderContextRequest(frame);
                    break;

                default:
                    Logger.Debug("[adapter] Ignoring frame of type '" + type + "'");
                    break;
            }
        }

        private void AcceptCommand(JObject frame)
        {
            // Local copy, since cleanup nulls _commandQueue from another thread.
            ToolCommandQueue queue = _commandQueue;
            // Parameters are used only if "params" is a JSON object; otherwise null is passed.
            // After cleanup the token falls back to None.
            queue?.TryAccept(
                frame.GetValue("id")?.ToString(),
                frame.GetValue("tool")?.ToString(),
                frame["params"] as JObject,
                _cts?.Token ?? CancellationToken.None);
        }

        private void CancelCommand(string id)
        {
            // A null queue means the connection has stopped; the cancel is dropped.
            _commandQueue?.Cancel(id);
        }

        private async Task<bool> SendToolResultAsync(
            CadToolResult result,
            ToolCommandWorkItem item)
        {
            // Checked before sending, so the result of a cancelled command is dropped and false is
            // returned.
            if (item.Cancellation.IsCancellationRequested)
            {
                Logger.Info("[adapter] Suppressing the response for cancelled " + item.Id);
                return false;
            }

            // The response id comes from result.RequestId, not from item.Id.
            return await SendAsync(
                    BuildResponseFrame(
                        result.RequestId,
                        result.Status,
                        result.Data,
                        result.Error,
                        result.Code),
                    _cts?.Token ?? CancellationToken.None)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The refusal reason becomes the error text, status is "error" and there is no code; the
        /// tool argument is not used.
        /// </summary>
        private Task<bool> SendRefusalAsync(string id, string tool, string reason)
        {
            return SendAsync(
                BuildResponseFrame(id, "error", null, reason, null),
                _cts?.Token ?? CancellationToken.None);
        }

        private JObject BuildResponseFrame(
            string id,
            string status,
            JObject data,
            string error,
            string code)
            => WithAuthentication(BuildResponseBody(id, status, data, error, code));

        /// <summary>
        /// Pure, so the response shape the Desktop parser requires is
        /// unit-testable. The <c>error</c> payload carries an optional <c>code</c>;
        /// <c>data</c> is left out when there is no payload.
        /// </summary>
        internal static JObject BuildResponseBody(
            string id,
            string status,
            JObject data,
            string error,
            string code = null)
        {
            // An error replaces any data. Example: ("7","error",{x:1},"bad","E1") gives data
            // {"error":"bad","code":"E1"}, and {x:1} is dropped.
            JObject payload = data;
            if (error != null)
            {
                payload = new JObject { ["error"] = error };
                if (code != null) payload["code"] = code;
            }
            // Any status other than "error" is written as "success"; for example, "cancelled"
            // becomes success.
            JObject response = new JObject
            {
                ["type"] = "response",
                ["id"] = id,
                ["status"] = status == "error" ? "error" : "success"
            };
            // With no data and no error, the response has no data key at all.
            if (payload != null) response["data"] = payload;
            return response;
        }

        private void HandleRenderContextRequest(JObject frame)
        {
            string id = frame.GetValue("id")?.ToString();
            // The id is what ties the answer to the request, so a request without one gets no
            // response.
            if (string.IsNullOrWhiteSpace(id))
            {
                Logger.Warning("[adapter] Ignoring a render_context_request with no id");
                return;
            }

            CancellationTokenSource cts = _cts;
            // Local copy; a stopped connection answers nothing.
            if (cts == null || cts.IsCancellationRequested) return;

            // The state read and the send run on the thread pool, off the read loop.
            _ = Task.Run(() =>
            {
                try
                {
                    // Starts as DocumentState.Empty and is replaced by the UI-thread read.
                    DocumentState state = DocumentState.Empty;
                    RhinoApp.InvokeOnUiThread((Action)(() => state = DocumentStateReporter.Read(true)));

                    JObject response = BuildRenderContextResponseFrame(id, state);
                    // Uses the cts captured before the task started, not the field.
                    _ = SendRenderContextResponseAsync(response, cts.Token);
                }
                catch (Exception ex)
                {
                    // Best-effort: no response is sent for this request.
                    Logger.Warning($"[adapter] Failed to read render context for {id}: {ex.Message}");
                }
            });
        }

        private async Task SendRenderContextResponseAsync(JObject frame, CancellationToken ct)
        {
            try
            {
                await SendAsync(frame, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warning("[adapter] Failed to send render_context_response: " + ex.Message);
            }
        }

        private JObject BuildRenderContextResponseFrame(string id, DocumentState state)
            => WithAuthentication(BuildRenderContextResponseBody(id, state));

        /// <summary>
        /// Pure, so the response shape the Desktop parser reads is unit-testable without
        /// a live Rhino runtime. The raw label strings travel as-is.
        /// </summary>
        internal static JObject BuildRenderContextResponseBody(string id, DocumentState state)
        {
            // Null viewport or display mode names are sent as empty strings.
            return new JObject
            {
                ["type"] = "render_context_response",
                ["id"] = id,
                ["viewport_name"] = state.ActiveViewportName ?? "",
                ["display_mode"] = state.ActiveDisplayMode ?? ""
            };
        }

        private void HandleBackendReady(JObject frame)
        {
            // These keys are camelCase, unlike the snake_case keys of the frames this side sends.
            string sessionId = frame.GetValue("sessionId")?.ToString();
            string docGuid = frame.GetValue("docGUID")?.ToString();
            // The attempt decides whether this backend_ready belongs to it. Anything other than
            // Committed or DuplicateNoOp changes nothing here.
            BackendReadyOutcome outcome = _attempt.AcceptBackendReady(sessionId, docGuid);

            switch (outcome)
            {
                case BackendReadyOutcome.Committed:
                    Logger.Success("[adapter] The desktop app bound a session to this document");
                    Logger.Debug("[adapter] session=" + sessionId + " docGUID=" + docGuid);
                    // The document had no identity of its own yet: persist the one the
                    // Desktop supplied.
                    if (string.IsNullOrWhiteSpace(_documentGuid) && !string.IsNullOrWhiteSpace(docGuid))
                    {
                        // Persisted only when this document had no GUID of its own and the Desktop
                        // supplied one.
                        FileIntegrityManager.SetDocumentGUID(docGuid);
                        Logger.Info("[adapter] Persisted the Desktop-restored document identity");
                    }
                    // A null docGUID keeps the current value.
                    _documentGuid = docGuid ?? _documentGuid;
                    // A commit without a session id leaves capability sending unbound.
                    _ghCapabilitiesBound = !string.IsNullOrWhiteSpace(sessionId);
                    SetStatus(ConnectionStatus.Connected, "Desktop session bound");
                    // Sends a cached summary, if one is there, right after binding, so the Desktop
                    // need not wait for the next Stored event.
                    if (_ghCapabilitiesEnabled
                        && GrasshopperCapabilityCompactSummaryCache.Shared.TryGet(
                            DateTime.UtcNow, TimeSpan.MaxValue, out GrasshopperCapabilityCompactSummary summary))
                    {
                        _ = SendGhCapabilitiesAsync(summary, _cts == null ? CancellationToken.None : _cts.Token);
                    }
                    // Fire-and-forget re-report of selection and Grasshopper state; its errors are
                    // caught inside ReportBoundStateAsync.
                    ReportBoundStateAsync();
                    break;

                case BackendReadyOutcome.DuplicateNoOp:
                    // A duplicate handshake frame — nothing to allocate.
                    Logger.Debug("[adapter] Repeated backend_ready for the same document — nothing allocated");
                    // A repeated bind re-reports state but allocates nothing and leaves the GUID
                    // and binding as they are.
                    ReportBoundStateAsync();
                    break;

                default:
                    Logger.Warning("[adapter] Ignoring a backend_ready that does not match this attempt");
                    break;
            }
        }

        private void ScheduleRegistrationTimeout(CancellationToken ct)
        {
            // A cancelled token ends the delay as canceled; the continuation runs on the default
            // scheduler, off the UI thread.
            Task.Delay(CadRegistrationAttempt.RegistrationTimeoutMs, ct)
                .ContinueWith(task =>
                {
                    if (task.IsCanceled) return; // the channel closed first — a real outcome
                    // Logs only when the attempt reports that the timeout changed its state.
                    if (_attempt.MarkRegistrationTimedOut())
                    {
                        Logger.Info("[adapter] No session bound yet — continuing in presence. " +
                                    "Linking the file in the desktop app will register it.");
                    }
                }, TaskScheduler.Default);
        }

        private async Task ReportBoundStateAsync()
        {
            // Null means cleanup has already run, so there is nothing to report.
            CancellationTokenSource cts = _cts;
            if (cts == null) return;
            try
            {
                // The state is read on the UI thread, not inline on this background task.
                await OnUiAsync(ReportInitialState, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Closed before the UI thread got here.
            }
            catch (Exception ex)
            {
                Logger.Warning("[adapter] Initial state unavailable: " + ex.Message);
            }
        }

        private async Task<JObject> ReadFrameWithTimeoutAsync(int timeoutMs, CancellationToken ct)
        {
            // Both sources are disposed when the read ends, whatever the outcome.
            using (var timeoutCts = new CancellationTokenSource(timeoutMs))
            using (CancellationTokenSource linked =
                   CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
            {
                try
                {
                    string raw = await _endpoint.ReadFrameAsync(linked.Token).ConfigureAwait(false);
                    // An empty or null read means the channel closed before answering.
                    if (string.IsNullOrEmpty(raw)) return null;
                    return JObject.Parse(raw);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    // The filters tell the timeout apart from a stop; if both have fired, the
                    // timeout clause is checked first.
                    Logger.Warning("[adapter] Desktop handshake timed out — closing the unauthenticated channel");
                    return null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Stopping, not a timeout.
                    Logger.Debug("[adapter] Handshake read cancelled — connection is stopping");
                    return null;
                }
                catch (Exception ex)
                {
                    // Only invalid JSON is terminal; other read errors return null without marking
                    // it.
                    if (ex is JsonException) HasTerminalFailure = true;
                    Logger.Warning("[adapter] is_file_open response unreadable: " + ex.Message);
                    return null;
                }
            }
        }

        private async Task<bool> SendAsync(JObject frame, CancellationToken ct)
        {
            try
            {
                // Compact serialization, one string per frame.
                string encoded = frame.ToString(Newtonsoft.Json.Formatting.None);
                // The endpoint's own false is returned as is; exceptions are turned into false
                // below.
                return await _endpoint.TrySendAsync(encoded, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Expected during shutdown — not a failure, so not reported as one.
                Logger.Debug($"[adapter] Send '{frame["type"]}' cancelled — connection is stopping");
                // Cancellation by the caller's token is logged at debug level only; other
                // cancellations fall through to the general catch.
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported as false, never thrown.
                Logger.Error($"[adapter] Failed to send '{frame["type"]}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The desktop channel frames tool results itself, so a pre-framed envelope is
        /// refused rather than relayed.
        /// </summary>
        public Task<bool> SendResponseAsync(string responseJson, string clientId = null)
        {
            // Always returns false without sending anything.
            Logger.Warning("[adapter] Refusing to relay a pre-framed response — the desktop channel frames tool results itself");
            return Task.FromResult(false);
        }

        /// <summary>
        /// <paramref name="cleanSessionInfo"/> is ignored: the session is the
        /// Desktop's to own. <paramref name="terminateRemoteSession"/> is logged, not
        /// acted on.
        /// </summary>
        public async Task StopAsync(bool cleanSessionInfo = false, bool terminateRemoteSession = false)
        {
            // Only logged; no frame is sent to end the remote session.
            if (terminateRemoteSession)
            {
                Logger.Debug("[adapter] Session teardown left to the desktop app, which owns the session");
            }

            // The attempt is cancelled before teardown, and the status is set to Disconnected
            // last.
            _attempt.Cancel();
            await CleanupAsync().ConfigureAwait(false);
            SetStatus(ConnectionStatus.Disconnected, "Disconnected from the desktop app");
        }

        private async Task CleanupAsync()
        {
            // Snapshot first, then null the fields, so callbacks on other threads see null and
            // stop while teardown uses the locals.
            CancellationTokenSource cts = _cts;
            Task readLoop = _readLoop;
            Task commandWorker = _commandWorker;
            ToolCommandQueue commandQueue = _commandQueue;
            AdapterEndpoint endpoint = _endpoint;

            _cts = null;
            _readLoop = null;
            _commandWorker = null;
            _commandQueue = null;
            _endpoint = null;

            UnsubscribeFromSelectionEvents();
            UnsubscribeFromGrasshopperDocEvents();

            // The handler is unhooked and the flags cleared before the fingerprints are reset, so
            // a late Stored event finds capabilities disabled.
            GrasshopperCapabilityCompactSummaryCache.Shared.Stored -= OnGhCapabilitiesStored;
            _ghCapabilitiesEnabled = false;
            _ghCapabilitiesBound = false;
            lock (_ghCapabilitiesLock)
            {
                _lastGhCapabilitiesFingerprint = null;
                _ghCapabilitiesSendingFingerprint = null;
            }

            // Order matters: stop accepting commands, cancel the token, then dispose the endpoint
            // to unblock a parked read.
            try { commandQueue?.CompleteAdding(); } catch { /* disposed */ }
            try { cts?.Cancel(); } catch { /* disposed */ }
            try { endpoint?.Dispose(); } catch { /* idempotent; unblocks a parked read */ }

            // Awaited only after the endpoint is gone, so a read blocked on it can end; faults are
            // swallowed.
            if (readLoop != null)
            {
                try { await readLoop.ConfigureAwait(false); } catch { /* observed */ }
            }
            if (commandWorker != null)
            {
                try { await commandWorker.ConfigureAwait(false); } catch { /* observed */ }
            }

            // Pending commands are released only after the worker has finished.
            commandQueue?.ReleasePendingAndDispose();

            // Disposed last, after every task holding its token has ended.
            try { cts?.Dispose(); } catch { /* idempotent */ }
        }

        private void SetStatus(ConnectionStatus status, string message)
        {
            // The status is written under the lock, but the event and log run outside it on the
            // caller's thread, so a handler may already see a later status.
            lock (_lock) { _status = status; }
            StatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, message));
            Logger.Info($" Connection: {status} - {message}");
        }

        public void Dispose()
        {
            // Only cancels the linked token and disposes the endpoint. Because the token is
            // cancelled, the read loop exits without marking the transport lost.
            try { _cts?.Cancel(); } catch { }
            try { _endpoint?.Dispose(); } catch { }
        }
    }
}
