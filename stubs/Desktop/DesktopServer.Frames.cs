// Stand-in for the Melratia Desktop app: what it does with each frame the plug-in sends.
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MelratiaDesktop
{
    public sealed partial class DesktopServer
    {
        private async Task HandleFrameAsync(PeerConnection connection, JObject frame)
        {
            string type = frame.Value<string>("type");
            if (connection.Kind == PeerKind.Unknown)
                connection.Kind = type == "is_file_open" ? PeerKind.Adapter : type == "host_register" ? PeerKind.Host : PeerKind.Unknown;
            Print(type == "response"
                ? $"[{connection.Label}] response {frame.Value<string>("id")}: {Shorten(frame)}"
                : $"[{connection.Label}] {Shorten(frame)}");
            Record(frame);

            switch (connection.Kind == PeerKind.Unknown ? null : type)
            {
                case null:
                    Print($"[{connection.Label}] the first frame is neither is_file_open nor host_register; closing");
                    connection.Close();
                    break;
                case "is_file_open": await OnIsFileOpenAsync(connection, frame).ConfigureAwait(false); break;
                case "register": await OnRegisterAsync(connection, frame).ConfigureAwait(false); break;
                case "document_presence": await OnPresenceAsync(connection, frame).ConfigureAwait(false); break;
                case "host_register": await OnHostRegisterAsync(connection, frame).ConfigureAwait(false); break;
                case "response":
                case "render_context_response": Complete(frame.Value<string>("id"), frame); break;
                case "host_command_result": Complete(frame.Value<string>("command_id"), frame); break;
                case "host_command_ack":
                    if (frame.Value<string>("status") == "rejected") Complete(frame.Value<string>("command_id"), frame);
                    break;
            }
        }

        /// <summary>The plug-in's proof for its nonce, and the same nonce as the handshake's once there was one.</summary>
        private bool Verify(PeerConnection connection, JObject frame)
        {
            string nonce = frame.Value<string>("auth_nonce");
            bool ok = PipeProof.VerifyPlugin(AuthToken, nonce, frame.Value<string>("auth_proof"))
                      && (connection.Nonce == null || connection.Nonce == nonce);
            if (!ok) Print($"[{connection.Label}] {frame.Value<string>("type")}: the plug-in's proof did not verify");
            return ok;
        }

        private async Task OnIsFileOpenAsync(PeerConnection connection, JObject frame)
        {
            if (connection.Authenticated || !Verify(connection, frame))
            {
                // No desktop proof for a peer that did not prove the token: the plug-in takes this
                // answer as a refused handshake.
                await SendAsync(connection, new JObject { ["type"] = "protocol_error", ["reason"] = "authentication_failed" }).ConfigureAwait(false);
                connection.Close();
                return;
            }
            string nonce = frame.Value<string>("auth_nonce");
            string path = frame.Value<string>("file_path") ?? "";
            bool isOpen;
            lock (_lock)
            {
                isOpen = _connections.Any(c => c != connection && !c.IsClosed && c.Kind == PeerKind.Adapter && c.HoldsPath
                                               && string.Equals(c.FilePath, path, StringComparison.OrdinalIgnoreCase));
                connection.Nonce = nonce;
                connection.FilePath = path;
                connection.HoldsPath = !isOpen;
            }
            await SendAsync(connection, new JObject
            {
                ["type"] = "is_file_open_response", ["is_open"] = isOpen,
                ["auth_nonce"] = nonce, ["auth_proof"] = PipeProof.DesktopProof(AuthToken, nonce),
            }).ConfigureAwait(false);
        }

        private async Task OnRegisterAsync(PeerConnection connection, JObject frame)
        {
            if (!connection.Authenticated || !Verify(connection, frame)) return;
            string path = connection.FilePath;
            string docGuid = frame["melratia_docGUID"]?.Type == JTokenType.String ? frame.Value<string>("melratia_docGUID") : null;
            Session session;
            lock (_lock)
            {
                if (!_sessions.TryGetValue(path, out session))
                    _sessions[path] = session = new Session { SessionId = Guid.NewGuid().ToString() };
                if (!string.IsNullOrWhiteSpace(docGuid)) session.DocGuid = docGuid;
                session.DocGuid ??= Guid.NewGuid().ToString();
                SaveSessions();
                connection.Registered = true;
                _adapter = connection;
            }
            await SendBackendReadyAsync(connection, session).ConfigureAwait(false);
        }

        private async Task OnPresenceAsync(PeerConnection connection, JObject frame)
        {
            if (!connection.Authenticated || !Verify(connection, frame)) return;
            Session session = null;
            lock (_lock)
            {
                connection.Present = true;
                _adapter = connection;
                // A reconnect of a bound document: the plug-in keeps its binding and does not
                // register again, so it is told the same session once more.
                if (!connection.Registered && connection.HoldsPath) _sessions.TryGetValue(connection.FilePath, out session);
            }
            if (session != null) await SendBackendReadyAsync(connection, session).ConfigureAwait(false);
        }

        private Task SendBackendReadyAsync(PeerConnection connection, Session session)
            => SendAsync(connection, new JObject { ["type"] = "backend_ready", ["sessionId"] = session.SessionId, ["docGUID"] = session.DocGuid });

        private async Task OnHostRegisterAsync(PeerConnection connection, JObject frame)
        {
            if (connection.Authenticated || !Verify(connection, frame))
            {
                await SendAsync(connection, new JObject { ["type"] = "host_register_rejected", ["reason"] = "authentication_failed" }).ConfigureAwait(false);
                connection.Close();
                return;
            }
            string nonce = frame.Value<string>("auth_nonce");
            lock (_lock)
            {
                connection.Nonce = nonce;
                _host = connection;
            }
            await SendAsync(connection, new JObject
            {
                ["type"] = "host_register_ack", ["auth_nonce"] = nonce, ["auth_proof"] = PipeProof.DesktopProof(AuthToken, nonce),
            }).ConfigureAwait(false);
        }
    }
}
