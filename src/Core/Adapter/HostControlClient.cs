/*
 * Keeps a Rhino process connected to a desktop app over a control channel and reports which
 * document it has open. Start launches a background loop that reads the desktop app's discovery
 * signal, connects, proves knowledge of the shared token, registers and checks the reply, then
 * runs a command reader beside a heartbeat until either ends, and retries with a growing delay.
 * While registered it sends a snapshot of the current document on connect, on every heartbeat and
 * on RefreshResource. It answers open-resource commands only by focusing this window when the
 * requested path is the document already open. Connection state read from Rhino's main thread sits
 * in volatile fields, and the resource identity is guarded by a lock.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Common;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// The plugin's end of the host-control channel: a long-lived client that
    /// registers its Rhino process and self-reports the open document.
    /// </summary>
    public sealed class HostControlClient : IDisposable
    {
        /// <summary>
        /// Bounds ConnectAsync; past this the attempt counts as failed and the loop keeps backing
        /// off.
        /// </summary>
        private const int ConnectTimeoutMs = 10_000;
        /// <summary>
        /// Time the desktop app has to answer host_register; after that ReadFrameWithTimeoutAsync
        /// returns null and the attempt fails.
        /// </summary>
        private const int RegisterAckTimeoutMs = 10_000;
        /// <summary>
        /// Each delegate is set once in the constructor; the public constructor passes null for all
        /// six, so each takes the default assigned there.
        /// </summary>
        private readonly Func<DesktopSignal> _discover;
        private readonly Func<int, CancellationToken, Task> _delay;
        private readonly Func<Action, IDisposable> _watchDesktopSignal;
        private readonly Func<string> _currentFilePath;
        private readonly Func<bool> _isHostRhino;
        private readonly Action _activateWindow;

        /// <summary>
        /// Non-null from Start until StopAsync finishes, which is what makes a second Start do
        /// nothing.
        /// </summary>
        private CancellationTokenSource _lifetime;
        private Task _runner;
        private IDisposable _signalWatch;
        /// <summary>
        /// The source the current back-off wait races against; it is null before the first wait, so
        /// an early Wake does nothing.
        /// </summary>
        private volatile TaskCompletionSource<bool> _wake;

        /// <summary>
        /// Fixed for this client's lifetime and sent in every frame across reconnects; "N" gives 32
        /// hex digits with no dashes.
        /// </summary>
        private readonly string _instanceId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Incremented once per attempt that gets as far as building the authenticator and never
        /// reset, so a later connection always carries a higher number.
        /// </summary>
        private int _generation;

        // These are read from Rhino's main thread (the resource snapshot handler) while the
        // heartbeat timer and the discovery loop update them from the background thread, so the
        // liveness flag and the endpoint go through volatile fields.
        private volatile bool _connected;
        /// <summary>
        /// Set only after the register ack is verified and cleared when the session ends, so
        /// RefreshResource finds an endpoint only while registered.
        /// </summary>
        private volatile AdapterEndpoint _liveEndpoint;

        /// <summary>
        /// Shared by snapshots and heartbeats; reset to 0 per connection so the first frame after
        /// registering carries revision 1.
        /// </summary>
        private long _revision;
        /// <summary>
        /// Guards the path and resource id pair, which SendSnapshotAsync changes from the loop and
        /// from RefreshResource's task, and HandleCommandAsync reads.
        /// </summary>
        private readonly object _resourceLock = new object();
        /// <summary>
        /// The path the current resource instance id was minted for; a different path, ignoring
        /// case, gets a new id.
        /// </summary>
        private string _lastResourcePath;
        private string _lastResourceInstanceId;

        public HostControlClient()
            : this(null, null, null, null, null, null) { }

        /// <summary>
        /// Any null argument falls back to the production behavior, so discovery, timing, the
        /// current path and window focus can be replaced without Rhino.
        /// </summary>
        internal HostControlClient(
            Func<DesktopSignal> discover,
            Func<int, CancellationToken, Task> delay,
            Func<Action, IDisposable> watchDesktopSignal,
            Func<string> currentFilePath,
            Func<bool> isHostRhino,
            Action activateWindow)
        {
            _discover = discover ?? DesktopDiscovery.TryRead;
            // The default delay throws OperationCanceledException when the token is canceled,
            // which RunAsync treats as shutdown.
            _delay = delay ?? ((milliseconds, token) => Task.Delay(milliseconds, token));
            _watchDesktopSignal = watchDesktopSignal ?? DesktopDiscovery.WatchSignalDirectory;
            _currentFilePath = currentFilePath ?? DefaultCurrentFilePath;
            // Evaluated on each loop iteration rather than cached.
            _isHostRhino = isHostRhino ?? (() => CyreTra.IsHostRhino);
            _activateWindow = activateWindow ?? DefaultActivateWindow;
        }

        /// <summary>
        /// Null when any link in the chain is missing; snapshots treat that as no document open.
        /// </summary>
        private static string DefaultCurrentFilePath()
        {
            return CyreTra.Instance?.ConnectionManager?.ActiveConnection?.CurrentFilePath;
        }

        /// <summary>
        /// Returns at once and hands the focus call to a thread-pool task that marshals onto
        /// Rhino's UI thread; failures are only logged at debug level and never reach the caller.
        /// </summary>
        private static void DefaultActivateWindow()
        {
            // Never call from the pipe thread — window focus must run on Rhino's UI thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
                    {
                        Rhino.RhinoApp.SetFocusToMainWindow(Rhino.RhinoDoc.ActiveDoc);
                    }));
                }
                catch (Exception ex)
                {
                    Logger.Debug("[host-control] Could not focus the main window: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// A second call while a lifetime exists returns without starting another loop or watch.
        /// </summary>
        public void Start()
        {
            if (_lifetime != null)
            {
                return;
            }

            _lifetime = new CancellationTokenSource();
            CancellationToken token = _lifetime.Token;

            // Wake the loop the moment the desktop app announces itself, instead of waiting out
            // the back-off.
            _signalWatch = _watchDesktopSignal(Wake);

            // The token is captured before the task starts, so clearing _lifetime in StopAsync
            // does not change the token the running loop observes.
            _runner = Task.Run(() => RunAsync(token));
        }

        /// <summary>
        /// Cancels, waits for the runner so the session's goodbye is attempted, then disposes the
        /// token source and the signal watch; a second call finds _lifetime null and returns.
        /// </summary>
        public async Task StopAsync()
        {
            // Copied to a local so the Dispose below acts on this instance even after the field is
            // cleared.
            CancellationTokenSource lifetime = _lifetime;
            if (lifetime == null)
            {
                return;
            }

            lifetime.Cancel();

            if (_runner != null)
            {
                try
                {
                    await _runner.ConfigureAwait(false);
                }
                catch
                {
                    // The runner already logged why it stopped.
                }
            }

            _runner = null;
            _lifetime = null;
            lifetime.Dispose();

            _signalWatch?.Dispose();
            _signalWatch = null;
        }

        /// <summary>
        /// Sends one fresh snapshot in the background if the channel is connected.
        /// </summary>
        public void RefreshResource()
        {
            // The volatile field is read once, so the checks and the send use the same endpoint
            // even if the loop clears the field meanwhile.
            AdapterEndpoint endpoint = _liveEndpoint;
            if (!_connected || endpoint == null || !endpoint.IsConnected)
            {
                return;
            }

            // Not awaited and not tied to the client lifetime; send failures are logged inside
            // SendAsync.
            Task.Run(() => SendSnapshotAsync(endpoint, CancellationToken.None));
        }

        private void Wake()
        {
            // TrySetResult makes repeated wakes on the same wait harmless.
            _wake?.TrySetResult(true);
        }

        /// <summary>
        /// Back-off example: with no eligible signal the waits run 1000, 2000, 4000, 8000, then
        /// 15000 ms, because 8000 doubled to 16000 is capped by Math.Min; a completed session or an
        /// early wake resets it to 1000.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            int delayMs = 1000;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // A skipped or failed attempt leaves delayMs as it was, so repeated failures
                    // keep doubling it.
                    if (TryGetEligibleSignal(out DesktopSignal signal))
                    {
                        bool connected = await TryConnectAndRunAsync(signal, ct).ConfigureAwait(false);
                        if (connected)
                        {
                            delayMs = 1000;
                        }
                    }

                    // Stops before arming another wait if shutdown arrived during a session.
                    ct.ThrowIfCancellationRequested();

                    // RunContinuationsAsynchronously keeps Wake's caller from running the rest of
                    // this loop inline on its own thread.
                    var wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Published before the wait starts, so a Wake arriving during the delay
                    // completes this source.
                    _wake = wake;

                    Task delayTask = _delay(delayMs, ct);
                    Task finished = await Task.WhenAny(delayTask, wake.Task).ConfigureAwait(false);
                    if (ReferenceEquals(finished, wake.Task))
                    {
                        // Woken early by the desktop app announcing itself.
                        delayMs = 1000;
                    }
                    else
                    {
                        // Awaiting the finished delay surfaces its cancellation as
                        // OperationCanceledException, which the filtered catch treats as shutdown.
                        await delayTask.ConfigureAwait(false);
                        delayMs = Math.Min(delayMs * 2, 15000);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Normal shutdown.
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop; no reconnect happens until StopAsync and
                // Start are called again.
                Logger.Error("[host-control] Client stopped: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when this process is Rhino itself and discovery returned a signal advertising
        /// host control; otherwise signal stays null.
        /// </summary>
        private bool TryGetEligibleSignal(out DesktopSignal signal)
        {
            signal = null;

            // A Rhino.Inside child must never open a second control channel — it would race the
            // real Rhino's registration, absorb commands, and can outlive that Rhino process.
            if (!_isHostRhino())
            {
                Logger.Debug("[host-control] Not Rhino itself (likely Rhino.Inside) — not connecting");
                return false;
            }

            // Discovery runs on every iteration, so a restarted desktop app with a new endpoint or
            // token is picked up.
            DesktopSignal candidate = _discover();
            if (candidate == null)
            {
                return false;
            }
            if (!candidate.HasCapability(HostControlProtocol.HostControlCapability))
            {
                return false;
            }

            signal = candidate;
            return true;
        }

        /// <summary>
        /// Returns false for any failure before registration completes and true once a registered
        /// session has run and ended, which is what resets RunAsync's back-off.
        /// </summary>
        private async Task<bool> TryConnectAndRunAsync(DesktopSignal signal, CancellationToken ct)
        {
            // An endpoint string that cannot be parsed is logged and treated as a failed attempt;
            // nothing was opened.
            if (!AdapterEndpoint.TryCreate(signal.Endpoint, out AdapterEndpoint endpoint, out string endpointError))
            {
                Logger.Debug("[host-control] " + endpointError);
                return false;
            }

            // The endpoint is disposed on every return path from here, after the goodbye on the
            // registered path.
            using (endpoint)
            {
                try
                {
                    await endpoint.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Debug("[host-control] Could not open the control channel: " + ex.Message);
                    return false;
                }

                PipeAuthenticator authenticator;
                try
                {
                    // Throws ArgumentException unless the token is exactly 64 lowercase hex
                    // characters; the signal is read again on the next iteration.
                    authenticator = new PipeAuthenticator(signal.AuthenticationToken);
                }
                catch (ArgumentException ex)
                {
                    Logger.Debug("[host-control] Discovery token rejected: " + ex.Message);
                    return false;
                }

                // New generation per connection attempt.
                _generation++;
                // Revisions restart at 1 within each generation.
                _revision = 0;
                // A resource instance identity is only meaningful within one generation —
                // carrying it across a reconnect would let two different generations share a
                // resource_instance_id.
                _lastResourcePath = null;
                _lastResourceInstanceId = null;

                // Carries the fresh nonce and the plugin's proof so the desktop app can check the
                // plugin holds the token without the token being sent.
                JObject register = HostControlProtocol.BuildRegisterFrame(
                    _instanceId, _generation, PluginVersion(), authenticator.Nonce, authenticator.PluginProof);
                if (!await SendAsync(endpoint, register, ct).ConfigureAwait(false))
                {
                    return false;
                }

                // Null covers a timeout, a closed stream, an unparseable frame and caller
                // cancellation alike.
                JObject ack = await ReadFrameWithTimeoutAsync(endpoint, RegisterAckTimeoutMs, ct).ConfigureAwait(false);
                if (ack == null)
                {
                    return false;
                }

                string ackType = ack["type"]?.ToString();
                // A rejection's reason is logged at warning level; any other unexpected type is
                // only logged at debug level.
                if (ackType == "host_register_rejected")
                {
                    Logger.Warning($"[host-control] Registration rejected: {ack["reason"]}");
                    return false;
                }
                if (ackType != "host_register_ack")
                {
                    Logger.Debug("[host-control] Unexpected frame after register: " + ackType);
                    return false;
                }

                // The ack must carry the desktop app's proof for this channel's nonce.
                string ackNonce = ack["auth_nonce"]?.ToString();
                string ackProof = ack["auth_proof"]?.ToString();
                // Missing fields fail just as a wrong proof does; TryVerifyDesktopProof also
                // refuses any nonce other than the one this attempt sent.
                if (ackNonce == null || ackProof == null ||
                    !authenticator.TryVerifyDesktopProof(ackNonce, ackProof))
                {
                    Logger.Warning("[host-control] The desktop app failed to prove it knows the channel token");
                    return false;
                }

                Logger.Debug("[host-control] Registered with the desktop app");

                // RefreshResource needs both the endpoint and the flag; the finally below clears
                // the flag before the endpoint.
                _liveEndpoint = endpoint;
                _connected = true;

                try
                {
                    // The first snapshot goes out right after registration, before any command is
                    // read.
                    await SendSnapshotAsync(endpoint, ct).ConfigureAwait(false);
                    await RunConnectedAsync(endpoint, ct).ConfigureAwait(false);
                }
                finally
                {
                    _connected = false;
                    _liveEndpoint = null;

                    // Best-effort goodbye: tell the desktop app now instead of after a heartbeat
                    // timeout.
                    try
                    {
                        // Uses CancellationToken.None because the lifetime token may already be
                        // canceled at shutdown; SendAsync turns any failure into a log line.
                        await SendAsync(
                            endpoint,
                            HostControlProtocol.BuildGoodbyeFrame(_instanceId, _generation),
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                        // The desktop app's own heartbeat/read timeout is the backstop.
                    }
                }

                // Reached after a full session however it ended, including cancellation.
                return true;
            }
        }

        /// <summary>
        /// Runs the reader and the heartbeat under one linked token; when either finishes or
        /// faults, the other is canceled and both are awaited, so neither outlives the endpoint
        /// that is disposed afterwards.
        /// </summary>
        private async Task RunConnectedAsync(AdapterEndpoint endpoint, CancellationToken ct)
        {
            using (var connectionLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Task readLoop = ReadCommandsAsync(endpoint, connectionLifetime.Token);
                Task heartbeatLoop = HeartbeatLoopAsync(endpoint, connectionLifetime.Token);

                try
                {
                    // Either side ending means the connection is over; let the other follow.
                    await Task.WhenAny(readLoop, heartbeatLoop).ConfigureAwait(false);
                }
                finally
                {
                    // Stops whichever loop is still running.
                    connectionLifetime.Cancel();
                    try
                    {
                        // WhenAll rethrows a fault from either loop, which is logged rather than
                        // propagated.
                        await Task.WhenAll(readLoop, heartbeatLoop).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected; one of the two loops was canceled in response to the other
                        // finishing first.
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("[host-control] Connection loop ended: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns on end of stream; a read exception propagates and ends the session through
        /// RunConnectedAsync. Commands are handled one at a time, so the next frame is not read
        /// until the current command's replies are sent.
        /// </summary>
        private async Task ReadCommandsAsync(AdapterEndpoint endpoint, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                string raw = await endpoint.ReadFrameAsync(ct).ConfigureAwait(false);
                if (raw == null)
                {
                    // Clean end of stream: the desktop app closed the channel.
                    return;
                }

                JObject frame;
                try
                {
                    // A frame that is not a JSON object is skipped and the connection stays open.
                    frame = JObject.Parse(raw);
                }
                catch (Exception ex)
                {
                    Logger.Debug("[host-control] Ignoring malformed frame: " + ex.Message);
                    continue;
                }

                string type = frame["type"]?.ToString();
                // Only host_command is handled; everything else is ignored rather than rejected,
                // so a newer desktop app can send frames this plugin does not know yet.
                if (type == "host_command")
                {
                    await HandleCommandAsync(endpoint, frame, ct).ConfigureAwait(false);
                }
                else
                {
                    Logger.Debug($"[host-control] Ignoring frame of type '{type}'");
                }
            }
        }

        /// <summary>
        /// Every HeartbeatIntervalMs sends a heartbeat and then a snapshot, each taking its own
        /// revision; after an initial snapshot at revision 1 and no other sends, the first
        /// heartbeat carries 2 and its snapshot 3.
        /// </summary>
        private async Task HeartbeatLoopAsync(AdapterEndpoint endpoint, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                await _delay(HostControlProtocol.HeartbeatIntervalMs, ct).ConfigureAwait(false);
                // Returns quietly if cancellation arrived during a delay that completed without
                // throwing.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // The send result is not checked; a failed heartbeat does not end this loop, which
                // stops through cancellation or a throwing delay.
                await SendAsync(
                    endpoint,
                    HostControlProtocol.BuildHeartbeatFrame(_instanceId, _generation, NextRevision()),
                    ct).ConfigureAwait(false);

                // Re-assert the current document periodically, not just on open; this also
                // recovers from a snapshot the desktop app missed.
                await SendSnapshotAsync(endpoint, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A command without command_id gets no reply; any other capability gets only a rejected
        /// ack with reason unsupported_capability; open_resource_v1 gets an accepted ack followed
        /// by exactly one result, failed or completed.
        /// </summary>
        private async Task HandleCommandAsync(AdapterEndpoint endpoint, JObject frame, CancellationToken ct)
        {
            string commandId = frame["command_id"]?.ToString();
            if (string.IsNullOrEmpty(commandId))
            {
                Logger.Debug("[host-control] Ignoring host_command with no command_id");
                return;
            }

            string capability = frame["capability"]?.ToString();
            // A missing capability field compares unequal and is rejected.
            if (capability != HostControlProtocol.OpenResourceCapability)
            {
                await SendAsync(
                    endpoint,
                    HostControlProtocol.BuildCommandAckFrame(_instanceId, _generation, commandId, accepted: false, reason: "unsupported_capability"),
                    ct).ConfigureAwait(false);
                return;
            }

            await SendAsync(
                endpoint,
                HostControlProtocol.BuildCommandAckFrame(_instanceId, _generation, commandId, accepted: true),
                ct).ConfigureAwait(false);

            // Compare normalized and case-insensitively: the requested path may differ from the
            // current document's path only by case or separator style.
            string targetPath = frame["params"]?["path"]?.ToString();
            // An empty or missing path on either side counts as not open.
            string currentPath = _currentFilePath();
            bool isAlreadyOpen = !string.IsNullOrEmpty(targetPath)
                && !string.IsNullOrEmpty(currentPath)
                && string.Equals(
                    FileIntegrityManager.NormalizeFilePath(targetPath),
                    FileIntegrityManager.NormalizeFilePath(currentPath),
                    StringComparison.OrdinalIgnoreCase);

            if (!isAlreadyOpen)
            {
                // Deliberately narrow: this channel cannot open some other document — it only
                // reports that this process has nothing to offer here.
                await SendAsync(
                    endpoint,
                    HostControlProtocol.BuildCommandResultFrame(
                        _instanceId, _generation, commandId,
                        completed: false,
                        errorCode: "open_failed",
                        message: "This document is not open in this Rhino process"),
                    ct).ConfigureAwait(false);
                return;
            }

            // Activate + focus this Rhino window so the document comes forward.
            try
            {
                // Only requests focus; the default returns before the window comes forward, and
                // the result is sent regardless.
                _activateWindow();
            }
            catch (Exception ex)
            {
                Logger.Debug("[host-control] Could not focus the main window: " + ex.Message);
            }

            string instanceForResult;
            lock (_resourceLock)
            {
                // Falls back to the client instance id when no snapshot has minted a resource id
                // in this generation yet.
                instanceForResult = _lastResourceInstanceId ?? _instanceId;
            }

            // Reports the path as this process knows it, not the requested spelling.
            var data = new JObject
            {
                ["resource_instance_id"] = instanceForResult,
                ["path"] = currentPath,
                ["already_open"] = true
            };

            await SendAsync(
                endpoint,
                HostControlProtocol.BuildCommandResultFrame(
                    _instanceId, _generation, commandId,
                    completed: true,
                    data: data),
                ct).ConfigureAwait(false);

            Logger.Info("[host-control] Activated an already-open document instead of reopening it");
        }

        /// <summary>
        /// Sends a snapshot of zero or one resource with a fresh revision: the current document, or
        /// an empty list when nothing is open. The resource id stays the same while the path is
        /// unchanged apart from case, and a new id is minted when the path changes.
        /// </summary>
        private async Task SendSnapshotAsync(AdapterEndpoint endpoint, CancellationToken ct)
        {
            string path = _currentFilePath();
            var resources = new JArray();
            if (!string.IsNullOrEmpty(path))
            {
                string resourceInstanceId;
                lock (_resourceLock)
                {
                    if (_lastResourceInstanceId == null ||
                        !string.Equals(_lastResourcePath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        _lastResourcePath = path;
                        _lastResourceInstanceId = Guid.NewGuid().ToString("N");
                    }
                    resourceInstanceId = _lastResourceInstanceId;
                }

                // The linkage id is always sent as null.
                resources.Add(HostControlProtocol.BuildResourceDescriptor(resourceInstanceId, path, null));
            }
            else
            {
                // With no document the identity is dropped, so reopening even the same path later
                // gets a new id.
                lock (_resourceLock)
                {
                    _lastResourcePath = null;
                    _lastResourceInstanceId = null;
                }
            }

            await SendAsync(
                endpoint,
                HostControlProtocol.BuildSnapshotFrame(_instanceId, _generation, NextRevision(), resources),
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Pre-increment, so the first value after a reset to 0 is 1.
        /// </summary>
        private long NextRevision()
        {
            return ++_revision;
        }

        /// <summary>
        /// Combines caller cancellation with a per-read timeout and returns null on timeout, an
        /// empty or closed stream, or an unparseable frame; a caller cancellation falls into the
        /// general catch and also yields null.
        /// </summary>
        private async Task<JObject> ReadFrameWithTimeoutAsync(AdapterEndpoint endpoint, int timeoutMs, CancellationToken ct)
        {
            using (var timeoutCts = new CancellationTokenSource(timeoutMs))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token))
            {
                try
                {
                    string raw = await endpoint.ReadFrameAsync(linked.Token).ConfigureAwait(false);
                    return string.IsNullOrEmpty(raw) ? null : JObject.Parse(raw);
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    Logger.Debug("[host-control] Timed out waiting for host_register_ack");
                    return null;
                }
                catch (Exception ex)
                {
                    Logger.Debug("[host-control] host_register_ack unreadable: " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Serializes compactly on one line and returns the endpoint's own success flag; every
        /// exception, cancellation included, becomes false after a debug log, so callers never see
        /// a send exception.
        /// </summary>
        private static async Task<bool> SendAsync(AdapterEndpoint endpoint, JObject frame, CancellationToken ct)
        {
            try
            {
                return await endpoint.TrySendAsync(frame.ToString(Newtonsoft.Json.Formatting.None), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Debug($"[host-control] Failed to send '{frame["type"]}': {ex.Message}");
                return false;
            }
        }

        private static string PluginVersion()
        {
            // Uses "1.0.0" only when the assembly carries no version.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        }

        /// <summary>
        /// Only cancels the lifetime and releases the signal watch; unlike StopAsync it does not
        /// wait for the runner or dispose the token source.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _lifetime?.Cancel();
            }
            catch
            {
                // Already disposed.
            }

            try
            {
                _signalWatch?.Dispose();
            }
            catch
            {
                // Already disposed.
            }
        }
    }
}
