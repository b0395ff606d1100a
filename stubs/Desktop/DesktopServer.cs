// Stand-in for the Melratia Desktop app: the pipe server the plug-in connects to.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelratiaDesktop
{
    /// <summary>
    /// Listens on one endpoint name for both channels (adapter and host-control), answers the
    /// handshakes, binds a session per file path, and sends commands to the plug-in.
    /// </summary>
    public sealed partial class DesktopServer : IDisposable
    {
        private sealed class Session { public string SessionId; public string DocGuid; }
        private sealed class Pending { public PeerConnection Connection; public TaskCompletionSource<JObject> Completion; }

        private readonly TextWriter _output;
        private readonly object _lock = new object();
        private readonly List<PeerConnection> _connections = new List<PeerConnection>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        private readonly List<JObject> _unclaimed = new List<JObject>();
        private TaskCompletionSource<bool> _arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenSource _cts;
        private NamedPipeServerStream _listener;
        private PeerConnection _adapter, _host;
        private int _nextConnection, _nextId;

        /// <param name="discoveryFilePath">Where to write the discovery file; null writes none.</param>
        public DesktopServer(string endpointName, string authToken, TextWriter output, string discoveryFilePath)
        {
            EndpointName = endpointName;
            AuthToken = authToken;
            DiscoveryFilePath = discoveryFilePath;
            _output = output ?? TextWriter.Null;
        }

        public string EndpointName { get; }
        public string AuthToken { get; }
        public string DiscoveryFilePath { get; }

        public static string NewEndpointName()
            => "melratia-desktop-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Where commands go: the latest adapter connection that registered or reported presence.</summary>
        public PeerConnection AdapterConnection { get { lock (_lock) return _adapter; } }
        public PeerConnection HostConnection { get { lock (_lock) return _host; } }

        /// <summary>The session bound to a file path, or null.</summary>
        public (string SessionId, string DocGuid)? SessionFor(string filePath)
        {
            lock (_lock) return _sessions.TryGetValue(filePath, out var s) ? (s.SessionId, s.DocGuid) : null;
        }

        /// <summary>Beside the discovery file, the bound sessions outlive a restart, as Desktop's own store does.</summary>
        private string SessionsFilePath
            => DiscoveryFilePath == null ? null : Path.Combine(Path.GetDirectoryName(DiscoveryFilePath), "melratia-desktop-sessions.json");

        private void LoadSessions()
        {
            if (SessionsFilePath == null || !File.Exists(SessionsFilePath)) return;
            var saved = JsonConvert.DeserializeObject<Dictionary<string, Session>>(File.ReadAllText(SessionsFilePath));
            lock (_lock)
                foreach (var entry in saved ?? new Dictionary<string, Session>()) _sessions[entry.Key] = entry.Value;
        }

        /// <summary>Call under the lock.</summary>
        private void SaveSessions()
        {
            if (SessionsFilePath != null) File.WriteAllText(SessionsFilePath, JsonConvert.SerializeObject(_sessions));
        }

        /// <summary>Binds the first listener (so the pipe exists), writes the discovery file, starts accepting.</summary>
        public void Start()
        {
            if (_cts != null) throw new InvalidOperationException("already started");
            _cts = new CancellationTokenSource();
            _listener = NewListener();
            LoadSessions();
            if (DiscoveryFilePath != null) DiscoveryFile.Write(DiscoveryFilePath, EndpointName, AuthToken);
            Print($"Melratia Desktop stand-in listening on {EndpointName}; discovery file {DiscoveryFilePath ?? "(none)"}");
            CancellationToken ct = _cts.Token;
            _ = Task.Run(() => AcceptLoopAsync(ct));
        }

        /// <summary>Stops listening, closes every connection and removes the discovery file. Idempotent.</summary>
        public void Stop()
        {
            CancellationTokenSource cts = Interlocked.Exchange(ref _cts, null);
            if (cts == null) return;
            cts.Cancel();
            if (DiscoveryFilePath != null) DiscoveryFile.Remove(DiscoveryFilePath, EndpointName);
            List<PeerConnection> open;
            List<Pending> pending;
            lock (_lock)
            {
                try { _listener?.Dispose(); } catch (Exception) { }
                open = _connections.ToList();
                pending = _pending.Values.ToList();
                _pending.Clear();
            }
            open.ForEach(c => c.Close());
            pending.ForEach(p => p.Completion.TrySetCanceled());
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Writes the hand-off note that Desktop leaves before it asks the host to open a document:
        /// rhino-open-intent.json beside the discovery file, for the GUID stored in that document,
        /// its bound session (or a new one), the user and an account of that user. Returns the note's path.
        /// </summary>
        public string WriteOpenIntent(string documentPath, string userId, DateTimeOffset? createdAt = null)
        {
            string fullPath = Path.GetFullPath(documentPath);
            var strings = JObject.Parse(File.ReadAllText(fullPath))["strings"] as JObject;
            string docGuid = (string)strings?["melratia_docGUID"];
            if (string.IsNullOrEmpty(docGuid))
                throw new InvalidOperationException($"{fullPath} holds no document GUID: connect it to Desktop and save it first");
            string note = Path.Combine(Path.GetDirectoryName(DiscoveryFilePath ?? DiscoveryFile.DefaultPath), "rhino-open-intent.json");
            var intent = new JObject
            {
                ["version"] = 1,
                ["document_guid"] = docGuid,
                ["file_path"] = fullPath,
                ["session_id"] = SessionFor(fullPath)?.SessionId ?? Guid.NewGuid().ToString(),
                ["account_id"] = "personal-" + userId,
                ["user_id"] = userId,
                ["created_at"] = (createdAt ?? DateTimeOffset.UtcNow).ToString("o"),
            };
            File.WriteAllText(note, intent.ToString(Formatting.Indented));
            return note;
        }

        public string NewId(string prefix = "cmd") => prefix + "-" + Interlocked.Increment(ref _nextId);

        /// <summary>Sends a <c>command</c> to the adapter connection; completes with its <c>response</c> frame.</summary>
        public Task<JObject> SendCommandAsync(string tool, JObject parameters = null, string id = null)
        {
            id ??= NewId("cmd");
            var frame = new JObject { ["type"] = "command", ["id"] = id, ["tool"] = tool, ["params"] = parameters ?? new JObject() };
            return SendAndAwaitAsync(RequireAdapter(), frame, id);
        }

        public Task SendCancelAsync(string id) => SendAsync(RequireAdapter(), new JObject { ["type"] = "cancel", ["id"] = id });

        /// <summary>Sends <c>render_context_request</c>; completes with the <c>render_context_response</c>.</summary>
        public Task<JObject> RequestRenderContextAsync(string id = null)
        {
            id ??= NewId("rc");
            return SendAndAwaitAsync(RequireAdapter(), new JObject { ["type"] = "render_context_request", ["id"] = id }, id);
        }

        /// <summary>Sends a host_command open_resource_v1; completes with the <c>host_command_result</c> (or a rejecting ack).</summary>
        public Task<JObject> OpenResourceAsync(string path, string commandId = null)
        {
            PeerConnection host = HostConnection ?? throw new InvalidOperationException("no host-control connection");
            commandId ??= NewId("open");
            return SendAndAwaitAsync(host, new JObject
            {
                ["type"] = "host_command", ["command_id"] = commandId, ["capability"] = "open_resource_v1",
                ["params"] = new JObject { ["path"] = path },
            }, commandId);
        }

        /// <summary>Sends any frame to the adapter connection.</summary>
        public Task SendToAdapterAsync(JObject frame) => SendAsync(RequireAdapter(), frame);

        /// <summary>
        /// The earliest received frame of this type not yet returned by an earlier call, waiting for
        /// one if none is there. Throws <see cref="TimeoutException"/> after <paramref name="timeout"/>.
        /// </summary>
        public async Task<JObject> WaitForFrameAsync(string type, TimeSpan timeout)
        {
            using var timer = new CancellationTokenSource(timeout);
            while (true)
            {
                Task arrived;
                lock (_lock)
                {
                    JObject frame = _unclaimed.FirstOrDefault(f => f.Value<string>("type") == type);
                    if (frame != null && _unclaimed.Remove(frame)) return frame;
                    arrived = _arrived.Task;
                }
                try { await arrived.WaitAsync(timer.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw new TimeoutException($"no '{type}' frame within {timeout.TotalSeconds:0.#} s"); }
            }
        }

        private PeerConnection RequireAdapter()
            => AdapterConnection ?? throw new InvalidOperationException("no adapter connection has registered or reported presence");

        private async Task<JObject> SendAndAwaitAsync(PeerConnection connection, JObject frame, string id)
        {
            var pending = new Pending { Connection = connection, Completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously) };
            lock (_lock) _pending[id] = pending;
            try
            {
                await SendAsync(connection, frame).ConfigureAwait(false);
            }
            catch
            {
                lock (_lock) _pending.Remove(id);
                throw;
            }
            return await pending.Completion.Task.ConfigureAwait(false);
        }

        private Task SendAsync(PeerConnection connection, JObject frame)
        {
            Print($"[{connection.Label}] sent {Shorten(frame)}");
            return connection.SendAsync(frame);
        }

        private void Complete(string id, JObject frame)
        {
            Pending pending;
            lock (_lock)
                if (id == null || !_pending.Remove(id, out pending)) return;
            pending.Completion.TrySetResult(frame);
        }

        private NamedPipeServerStream NewListener() => new NamedPipeServerStream(
            EndpointName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                lock (_lock) pipe = _listener;
                PeerConnection connection = null;
                try
                {
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    connection = new PeerConnection(Interlocked.Increment(ref _nextConnection), pipe);
                }
                catch (Exception ex)
                {
                    pipe.Dispose();
                    if (ct.IsCancellationRequested) return;
                    Print("listener error: " + ex.Message);
                    await Task.Delay(200).ConfigureAwait(false);
                }
                lock (_lock)
                {
                    if (ct.IsCancellationRequested)
                    {
                        connection?.Close();
                        return;
                    }
                    // The next listener of the same name, for the next plug-in connection.
                    _listener = NewListener();
                    if (connection != null) _connections.Add(connection);
                }
                if (connection != null) _ = Task.Run(() => ReadLoopAsync(connection, ct));
            }
        }

        private async Task ReadLoopAsync(PeerConnection connection, CancellationToken ct)
        {
            try
            {
                string line;
                while (!connection.IsClosed && (line = await connection.ReadLineAsync(ct).ConfigureAwait(false)) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    JObject frame;
                    try { frame = JObject.Parse(line); }
                    catch (JsonException)
                    {
                        Print($"[{connection.Label}] unparsable line: {line}");
                        continue;
                    }
                    await HandleFrameAsync(connection, frame).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && !connection.IsClosed)
            {
                Print($"[{connection.Label}] read error: {ex.Message}");
            }
            catch (Exception)
            {
                // Closed by Stop or by this side.
            }
            connection.Close();
            List<Pending> orphaned;
            lock (_lock)
            {
                _connections.Remove(connection);
                if (_adapter == connection) _adapter = _connections.LastOrDefault(c => c.Kind == PeerKind.Adapter && (c.Registered || c.Present));
                if (_host == connection) _host = _connections.LastOrDefault(c => c.Kind == PeerKind.Host && c.Authenticated);
                orphaned = _pending.Values.Where(p => p.Connection == connection).ToList();
                foreach (var key in _pending.Where(p => p.Value.Connection == connection).Select(p => p.Key).ToList()) _pending.Remove(key);
            }
            orphaned.ForEach(p => p.Completion.TrySetException(new IOException(connection.Label + " closed")));
            if (!ct.IsCancellationRequested) Print($"[{connection.Label}] closed");
        }

        private void Record(JObject frame)
        {
            TaskCompletionSource<bool> arrived;
            lock (_lock)
            {
                _unclaimed.Add(frame);
                if (_unclaimed.Count > 2000) _unclaimed.RemoveAt(0);
                arrived = _arrived;
                _arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            arrived.TrySetResult(true);
        }

        /// <summary>Compact JSON with auth_nonce and auth_proof cut to their first 8 characters.</summary>
        internal static string Shorten(JObject frame)
        {
            var copy = (JObject)frame.DeepClone();
            foreach (string key in new[] { "auth_nonce", "auth_proof" })
                if (copy[key]?.Type == JTokenType.String && copy.Value<string>(key).Length > 8)
                    copy[key] = copy.Value<string>(key).Substring(0, 8) + "...";
            return copy.ToString(Formatting.None);
        }

        internal void Print(string line)
        {
            lock (_output)
            {
                _output.WriteLine(line);
                _output.Flush();
            }
        }
    }
}
