/*
 * Runs the plug-in's Desktop channel against an in-process DesktopServer listening on a pipe of
 * this machine. Each test points XDG_DATA_HOME at a fresh temporary folder, so Desktop's discovery
 * file stays private to the test, and restores the variable in Dispose. StartBothAsync starts
 * Desktop and then the host, and waits for the opening frames. The tests then send commands or
 * frames from the server side and assert on the frames the plug-in returns, on the active
 * connection's status and session id, and on the document's GUID.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core;
using CyreTra.Core.Adapter;
using CyreTra.Core.Common;
using CyreTra.Core.Connection;
using MelratiaDesktop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyreTra.Tests
{
    /// <summary>
    /// The Desktop channel as the loaded plug-in runs it, against the Desktop stand-in listening on
    /// a pipe of this machine; its discovery file sits in a temporary data folder.
    /// </summary>
    public class DesktopChannelTests : IDisposable
    {
        /// <summary>
        /// Upper bound for each frame wait; WaitForFrameAsync throws TimeoutException when a frame
        /// does not arrive in time, as the negative tests rely on.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Captured before the constructor changes the variable, so Dispose can put back the
        /// earlier value, null included.
        /// </summary>
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// A new GUID per test in "N" format (32 hex digits, no dashes) keeps each test's folder
        /// apart.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "cyretra-tests", Guid.NewGuid().ToString("N"));
        private DesktopServer _desktop;
        private TestHost _test;

        public DesktopChannelTests()
        {
            Directory.CreateDirectory(_dataHome);
            // Set before Desktop or the host starts, so the discovery file and signal path they
            // use land in this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            // Host and Desktop are null-checked because a test may fail before starting them;
            // deleting the folder ignores IOException, for example when a file is still held open.
            _test?.Dispose();
            _desktop?.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            try { Directory.Delete(_dataHome, true); } catch (IOException) { }
        }

        private DesktopServer StartDesktop(string token = null, string advertisedToken = null)
        {
            // A fresh endpoint name for each server; without an explicit token, a new one becomes
            // the proof Desktop expects.
            var desktop = new DesktopServer(DesktopServer.NewEndpointName(), token ?? PipeProof.NewToken(), TextWriter.Null, DesktopDiscovery.DefaultSignalPath());
            desktop.Start();
            // Rewriting the discovery file with a different token makes the plug-in present a
            // proof Desktop does not expect.
            if (advertisedToken != null)
                DiscoveryFile.Write(desktop.DiscoveryFilePath, desktop.EndpointName, advertisedToken);
            return desktop;
        }

        /// <summary>Starts Desktop, then the host; returns once the document has registered and reported its presence.</summary>
        private async Task StartBothAsync()
        {
            _desktop = StartDesktop();
            _test = new TestHost(_dataHome);
            // Returns only after an is_file_open, a register and a document_presence frame have
            // each arrived, each within Wait.
            foreach (var type in new[] { "is_file_open", "register", "document_presence" })
                await _desktop.WaitForFrameAsync(type, Wait);
        }

        private IMelratiaConnection Connection => MelratiaDependencyInjection.ConnectionManager.ActiveConnection;

        private async Task<JObject> WaitForFrame(DesktopServer desktop, string type, Func<JObject, bool> match)
        {
            // Skips frames of the type that fail the predicate, such as earlier reports, until one
            // matches; each single wait still times out after Wait.
            while (true)
            {
                var frame = await desktop.WaitForFrameAsync(type, Wait);
                if (match(frame))
                    return frame;
            }
        }

        [Fact]
        public async Task Connect_RegistersTheDocument_BindsItsSession_AndSendsCapabilities()
        {
            await StartBothAsync();

            // Desktop's adapter connection carries the document's path, and the session Desktop
            // created for that path becomes the plug-in's session id. Its DocGuid must match both
            // the document's stored GUID and the gh_capabilities frame.
            Assert.Equal(_test.DocumentPath, _desktop.AdapterConnection.FilePath);
            var session = _desktop.SessionFor(_test.DocumentPath).Value;
            Assert.True(TestHost.WaitFor(() => Connection.CurrentSessionId == session.SessionId));
            Assert.Equal(session.DocGuid, _test.Host.OnUiThread(() => FileIntegrityManager.GetExistingDocumentGUID()));
            Assert.Equal(session.DocGuid, (string)(await _desktop.WaitForFrameAsync("gh_capabilities", Wait))["document_id"]);
        }

        [Fact]
        public async Task Commands_RunTheToolsAndAnswerWithTheirResults()
        {
            await StartBothAsync();

            // Commands go from Desktop to the plug-in, which runs the named tool and answers;
            // save_gh_doc is answered with status "error".
            var created = await _desktop.SendCommandAsync("create_gh_doc", new JObject { ["document_name"] = "desk" });
            var info = await _desktop.SendCommandAsync("get_gh_doc_info");
            var unknown = await _desktop.SendCommandAsync("save_gh_doc");

            Assert.Equal("success", (string)created["status"]);
            Assert.Equal("desk", (string)info["data"]["active_document"][0]["document_name"]);
            Assert.Equal("error", (string)unknown["status"]);
        }

        [Fact]
        public async Task SelectionAndGrasshopperChanges_AreReported_AndRenderContextIsAnswered()
        {
            await StartBothAsync();

            _test.Host.Submit("_Point 1,2,3");
            _test.Host.Submit("_SelAll");
            // Selecting the single point must produce a selection_changed frame with total_count 1
            // whose first group is labelled Point; frames with other counts are skipped.
            var selection = await WaitForFrame(_desktop, "selection_changed", f => (int)f["total_count"] == 1);
            Assert.Equal("Point", (string)selection["groups"][0]["type_label"]);

            await _desktop.SendCommandAsync("create_gh_doc", new JObject { ["document_name"] = "watched" });
            // Creating a Grasshopper document from Desktop leads to a grasshopper_doc report with
            // that document active and status "open".
            var ghDoc = await WaitForFrame(_desktop, "grasshopper_doc", f => f["active_doc"] is JObject active && (string)active["document_name"] == "watched");
            Assert.Equal("open", (string)ghDoc["status"]);

            // Desktop requests the render context, and the answer names the active viewport.
            var render = await _desktop.RequestRenderContextAsync();
            Assert.Equal("Perspective", (string)render["viewport_name"]);
        }

        [Fact]
        public async Task DesktopRestart_ReconnectsWithoutRegisteringAgain()
        {
            await StartBothAsync();
            Assert.True(TestHost.WaitFor(() => Connection.CurrentSessionId != null));
            var sessionId = Connection.CurrentSessionId;

            // A new server replaces Desktop. The plug-in reconnects and reports presence but must
            // not register again, so a 500 ms wait for register times out and the session id stays
            // the same.
            _desktop.Dispose();
            _desktop = StartDesktop();

            await _desktop.WaitForFrameAsync("document_presence", Wait);
            await Assert.ThrowsAsync<TimeoutException>(() => _desktop.WaitForFrameAsync("register", TimeSpan.FromMilliseconds(500)));
            Assert.Equal(sessionId, Connection.CurrentSessionId);
        }

        [Fact]
        public async Task WrongProofFromDesktop_FailsTheHandshake_AndNothingRegisters()
        {
            var token = PipeProof.NewToken();
            // Desktop expects one token while the discovery file advertises another, so the
            // handshake fails. The connection goes to Failed, Desktop holds no session for the
            // document and the plug-in has no session id.
            _desktop = StartDesktop(token, advertisedToken: PipeProof.NewToken());
            _test = new TestHost(_dataHome);

            await _desktop.WaitForFrameAsync("is_file_open", Wait);
            Assert.True(TestHost.WaitFor(() => Connection.Status == ConnectionStatus.Failed));
            Assert.Null(_desktop.SessionFor(_test.DocumentPath));
            Assert.Null(Connection.CurrentSessionId);
        }

        [Fact]
        public async Task ProtocolIncompatible_StopsTheChannel()
        {
            await StartBothAsync();

            // A protocol_incompatible frame must fail the connection and stop it for good: no
            // further is_file_open within two seconds shows it does not reconnect.
            await _desktop.SendToAdapterAsync(new JObject { ["type"] = "protocol_incompatible", ["message"] = "protocol 2 required" });

            Assert.True(TestHost.WaitFor(() => Connection.Status == ConnectionStatus.Failed));
            await Assert.ThrowsAsync<TimeoutException>(() => _desktop.WaitForFrameAsync("is_file_open", TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public async Task QuitMelratia_ClosesTheChannel_AndAnotherDocumentMovesIt()
        {
            await StartBothAsync();
            var first = _desktop.AdapterConnection;

            var other = Path.Combine(_test.Root, "other.3dm");
            // Saving under another name registers the new path, and the channel for the old path
            // closes.
            _test.Host.Submit("_SaveAs " + other);
            Assert.Equal(other, (string)(await _desktop.WaitForFrameAsync("register", Wait))["file_path"]);
            Assert.True(TestHost.WaitFor(() => first.IsClosed));

            var moved = _desktop.AdapterConnection;
            // QuitMelratia closes the moved channel and leaves no active connection.
            _test.Host.Submit("QuitMelratia");
            Assert.True(TestHost.WaitFor(() => moved.IsClosed && Connection == null));
        }

        [Fact]
        public async Task HostControl_RegistersSendsItsSnapshot_AndAnswersOpenResource()
        {
            await StartBothAsync();
            // A separate HostControlClient finds Desktop through its discovery file; its
            // document-path callback reports the test document, which must appear in the
            // host_snapshot frame.
            var client = new HostControlClient(DesktopDiscovery.TryRead, null, null, () => _test.DocumentPath, () => true, () => { });
            try
            {
                client.Start();
                var snapshot = await _desktop.WaitForFrameAsync("host_snapshot", Wait);
                Assert.Equal(_test.DocumentPath, (string)snapshot["resources"][0]["path"]);

                // Opening the already open document answers already_open true; a path never
                // created here gives error_code "open_failed".
                var same = await _desktop.OpenResourceAsync(_test.DocumentPath);
                var other = await _desktop.OpenResourceAsync(Path.Combine(_test.Root, "elsewhere.3dm"));

                Assert.True((bool)same["data"]["already_open"]);
                Assert.Equal("open_failed", (string)other["error_code"]);
            }
            finally
            {
                // Stopped in finally so the client does not outlive a failed assertion.
                await client.StopAsync();
            }
        }
    }
}
