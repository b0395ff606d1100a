/*
 * Checks core plugin rules through their public APIs: tool lookup and refusal, the bounded command
 * queue, the pipe handshake proofs, settings persistence, and the two message classifiers. Each
 * test builds its own objects. The queue test coordinates with its worker through a
 * TaskCompletionSource and a spin wait, so the order of its calls matters.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core;
using CyreTra.Core.Adapter;
using CyreTra.Core.Client;
using CyreTra.Core.Config;
using CyreTra.Core.Functions;
using InterruptionType = CyreTra.Core.TaskManagement.InterruptionType;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyreTra.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// The authenticator test at the end shows that an upper-cased copy of this token is
        /// refused, so the token has to stay lowercase.
        /// </summary>
        private const string Token = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

        [Fact]
        public void ToolExecutor_FindsToolsByNameAndAlias_AndRefusesUnknownNames()
        {
            var executor = new ToolExecutor();

            // The second name is an alias, and it has to resolve to the same 45000 ms timeout as
            // the tool it names.
            Assert.Equal(45000, executor.GetTimeoutMs("create_gh_nodes"));
            Assert.Equal(45000, executor.GetTimeoutMs("batch_create_gh_nodes"));
            Assert.True(executor.ModifiesDocument("update_gh_node"));
            Assert.False(executor.ModifiesDocument("inspect_gh_node"));

            // An unknown tool name does not throw here; it comes back as a JSON error with status
            // "error" and a message naming the tool.
            var unknown = JObject.Parse(executor.ProcessTool(
                new JObject { ["type"] = "capture_rhino_viewport", ["params"] = new JObject() }, "agent"));
            Assert.Equal("error", (string)unknown["status"]);
            Assert.Contains("Unknown tool 'capture_rhino_viewport'", (string)unknown["message"]);
        }

        [Fact]
        public async Task ToolCommandQueue_RefusesDuplicateIdsAndAFullQueue_AndSkipsCancelledCommands()
        {
            var release = new TaskCompletionSource<bool>();
            var ran = new ConcurrentQueue<string>();
            var refused = new ConcurrentQueue<string>();
            // Capacity is 1. The handler records the id and then blocks on release, so command 1
            // stays running while the rest of the test fills the queue.
            var queue = new ToolCommandQueue(1,
                async item => { ran.Enqueue(item.Id); await release.Task; },
                (id, tool, reason) => { refused.Enqueue(id + ": " + reason); return Task.CompletedTask; });
            var worker = queue.Start(CancellationToken.None);

            Assert.True(queue.TryAccept("1", "get_gh_doc_info", null, CancellationToken.None));
            // Waits up to 5000 ms until command 1 has left the queue. Without this wait, the slot
            // could still be held and command 2 would be refused as full.
            Assert.True(SpinWait.SpinUntil(() => ran.Count == 1, 5000));
            // A duplicate id is refused without calling the refusal callback, so only command 3
            // shows up in refused.
            Assert.False(queue.TryAccept("1", "get_gh_doc_info", null, CancellationToken.None));
            Assert.True(queue.TryAccept("2", "get_gh_doc_info", null, CancellationToken.None));
            // Command 2 holds the single slot, so command 3 is refused with the queue-full reason.
            Assert.False(queue.TryAccept("3", "get_gh_doc_info", null, CancellationToken.None));
            // Command 2 is cancelled before the handler is released, so the worker skips it and
            // ran ends up holding only 1.
            queue.Cancel("2");
            release.SetResult(true);
            queue.CompleteAdding();
            await worker;

            Assert.Equal(new[] { "1" }, ran);
            Assert.Equal(new[] { "3: plugin command queue is full" }, refused);
        }

        [Fact]
        public void PipeAuthenticator_AcceptsDesktopProofForItsNonce_AndRefusesOthers()
        {
            var authenticator = new PipeAuthenticator(Token);

            Assert.Equal(PipeAuthenticator.CreatePluginProof(Token, authenticator.Nonce), authenticator.PluginProof);
            // The plugin proof differs from the desktop proof, so sending the plugin's own proof
            // back fails.
            Assert.False(authenticator.TryVerifyDesktopProof(authenticator.Nonce, authenticator.PluginProof));
            Assert.False(authenticator.TryVerifyDesktopProof(authenticator.Nonce,
                PipeAuthenticator.CreateDesktopProof(Token.Replace('0', '1'), authenticator.Nonce)));
            Assert.True(authenticator.TryVerifyDesktopProof(authenticator.Nonce,
                PipeAuthenticator.CreateDesktopProof(Token, authenticator.Nonce)));
            Assert.Throws<ArgumentException>(() => new PipeAuthenticator(Token.ToUpperInvariant()));
        }

        [Fact]
        public void MelratiaSettings_SavedValuesLoadBack()
        {
            using var storage = new TestStorage();
            var settings = new MelratiaSettings { IsOnboarded = true, UseDesktopChannel = false, LastAuthedUserId = "user-1" };
            settings.MarkSyncHintShownForDocument("AB-1");
            settings.Save();

            var loaded = MelratiaSettings.Load(null);

            Assert.True(loaded.IsOnboarded);
            Assert.False(loaded.UseDesktopChannel);
            Assert.Equal("user-1", loaded.LastAuthedUserId);
            // The hint was stored as "AB-1" and is checked as "ab-1", so the document lookup
            // ignores case.
            Assert.True(loaded.HasShownSyncHintForDocument("ab-1"));
            Assert.True(File.Exists(Path.Combine(storage.Root, "settings.json")));
        }

        [Fact]
        public void InterruptionClassifier_NamesTheIterationLimit_EvenWhenTheMessageNamesTheAgent()
        {
            Assert.Equal(InterruptionType.MaxInterationsExceeded,
                InterruptionClassifier.Classify("Agent stopped: reached max iterations (25)"));
            Assert.Equal(InterruptionType.AgentInternalError, InterruptionClassifier.Classify("agent crashed"));
        }

        [Theory]
        [InlineData("Index was out of range.", "PortIndexOutOfRange")]
        [InlineData("Document not found: 42", "DocumentNotFound")]
        [InlineData("Port 'Z' not found on node", "PortNotFound")]
        [InlineData("File not found: /tmp/x.gh", "FileNotFound")]
        [InlineData("Grasshopper is not loaded. Open Grasshopper first.", "GrasshopperNotLoaded")]
        [InlineData("something else", "Unknown")]
        public void ErrorClassifier_PutsFailuresInTheirBuckets(string message, string expectedType)
        {
            // The classifier turns the exception into a JSON result; a message that matches no
            // bucket gets "Unknown".
            var result = ErrorClassifier.Classify(new InvalidOperationException(message), "read_gh_node_output", new JObject());

            Assert.Equal("error", (string)result["status"]);
            Assert.Equal(expectedType, (string)result["error_type"]);
        }
    }
}
