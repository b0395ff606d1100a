/*
 * Drives the chat window through the host's command line. Each test signs in with
 * AccountTests.SignIn, waits for the client to connect and the floating button to show, then
 * clicks the button to open AgentChatView. From there it types prompts, presses keys and clicks
 * controls by name. The in-process BackendServer streams back echoed answers and raises an
 * approval window for prompts that start with a tool name and JSON arguments; its log, kept in
 * _backendOutput, shows which requests reached it. Some tests replace the constructor's backend to
 * change the reply delay or the approval timeout, or restart it mid-answer to cut the connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using CyreTra.Core;
using CyreTra.Core.Client;
using CyreTra.UI.Views;
using Eto.Headless;
using MelratiaBackend;
using Xunit;

namespace CyreTra.Tests
{
    /// <summary>
    /// The chat window as the floating button opens it, on the plug-in's own backend session
    /// (UseDesktopChannel off, DevelopmentMode on), against the backend stand-in in this process.
    /// </summary>
    public class ChatTests : IDisposable
    {
        /// <summary>
        /// Only the server's writes go through the synchronized wrapper that StartBackend creates;
        /// BackendLog reads this underlying writer directly.
        /// </summary>
        private readonly StringWriter _backendOutput = new StringWriter();
        private readonly HttpClient _browser = new HttpClient();
        private readonly TestHost _test = new TestHost();
        private BackendServer _backend;

        public ChatTests()
        {
            // These settings are process-wide, so they are set before the backend and the host
            // start.
            var settings = global::CyreTra.CyreTra.Instance.AppSettings;
            settings.DevelopmentMode = true;
            settings.UseDesktopChannel = false;
            // A 10 ms reply delay keeps streamed answers quick; tests that need slower answers
            // dispose this server and start another one.
            StartBackend(new BackendOptions { ReplyDelayMs = 10 });
        }

        public void Dispose()
        {
            _test.Dispose();
            _backend.Dispose();
            _browser.Dispose();
        }

        private void StartBackend(BackendOptions options)
        {
            _backend = new BackendServer(options, TextWriter.Synchronized(_backendOutput));
            _backend.Start();
        }

        private string BackendLog => _backendOutput.ToString();

        /// <summary>
        /// Null while there is no connection, or when the active connection is not a MelratiaClient
        /// because of the as-cast, so callers write Client?.
        /// </summary>
        private MelratiaClient Client => MelratiaDependencyInjection.ConnectionManager.ActiveConnection as MelratiaClient;

        /// <summary>Signs in (the session connects and the floating button shows), then clicks the button.</summary>
        private void OpenChat()
        {
            AccountTests.SignIn(_test, _browser);
            ClickButtonForChat();
        }

        private void ClickButtonForChat()
        {
            // Both conditions are awaited together, so the click never comes before the client is
            // connected and the button window has been shown.
            Assert.True(TestHost.WaitFor(() => Client?.IsConnected == true && _test.Output.Contains("[window] (AgentFloatingButton)")));
            Line("click AgentFloatingButton");
            // The chat opens asynchronously after the click, so the test polls the UI thread for
            // an AgentChatView window.
            Assert.True(TestHost.WaitFor(() => _test.Host.OnUiThread(() => HeadlessDesktop.Windows.OfType<AgentChatView>().Any())));
        }

        private void Line(string line) => Assert.True(_test.Host.Submit(line));

        private void Send(string prompt)
        {
            Line("type " + prompt);
            Line("key Enter");
        }

        /// <summary>The chat window as a user sees it now.</summary>
        private string Chat() => _test.Host.OnUiThread(() =>
        {
            // With no chat open this returns an empty string, so WaitForChat keeps polling instead
            // of throwing.
            var chat = HeadlessDesktop.Windows.OfType<AgentChatView>().SingleOrDefault();
            if (chat == null)
                return string.Empty;
            // The windows are painted before being described, so the description includes what
            // they have drawn.
            HeadlessDesktop.PaintAll(chat);
            return HeadlessDesktop.Describe(chat);
        });

        /// <summary>
        /// On timeout the failure message includes the current chat text, showing what was on
        /// screen instead.
        /// </summary>
        private void WaitForChat(string text) => Assert.True(TestHost.WaitFor(() => Chat().Contains(text)), "The chat never showed: " + text + "\n" + Chat());

        /// <summary>Sends a prompt whose echoed answer streams for about six seconds, and returns once it is under way.</summary>
        private void SendLongPrompt()
        {
            // The prompt is word1 through word60, so the echoed answer has sixty words to stream.
            Send(string.Join(" ", Enumerable.Range(1, 60).Select(i => "word" + i)));
            // ": prompt" in the backend log shows the prompt arrived; the 700 ms sleep then lets
            // the answer start streaming before the test stops it or cuts the connection.
            Assert.True(TestHost.WaitFor(() => BackendLog.Contains(": prompt")));
            Thread.Sleep(700);
        }

        private void WaitForApproval() =>
            Assert.True(TestHost.WaitFor(() => _test.Host.OnUiThread(() => HeadlessDesktop.Windows.OfType<ApprovalWindow>().Any())));

        [Fact]
        public void Send_StreamsTheAnswerIntoTheConversation_WithTheTaskTitle()
        {
            OpenChat();

            Send("hello there");

            // The answer starts "Hello there", and the prompt itself is shown as a button, the
            // task's title.
            WaitForChat("text: Hello there");
            Assert.Contains("button: hello there", Chat());
            Assert.Contains(": prompt", BackendLog);
        }

        [Fact]
        public void Stop_FromTheFloatingButton_StopsTheAnswer()
        {
            // Swaps in a backend with a 300 ms reply delay so the answer is still streaming when
            // the stop click comes.
            _backend.Dispose();
            StartBackend(new BackendOptions { ReplyDelayMs = 300 });
            OpenChat();

            SendLongPrompt();
            // Clicking the floating button while an answer streams stops it: the backend logs
            // prompt_abort and the task shows "Stopped.".
            Line("click AgentFloatingButton");

            WaitForChat("button: Stopped.");
            Assert.Contains("prompt_abort", BackendLog);
            Assert.DoesNotContain("(Context received", Chat());
        }

        [Fact]
        public void Approval_AllowRunsTheToolOnThePlugIn_AndDenyRejectsIt()
        {
            OpenChat();

            Send("get_gh_doc_info {}");
            WaitForApproval();
            // The approval window's allow control is found by the name Drawable; allowing runs the
            // tool on the plug-in, and its result appears in the chat.
            Line("click Drawable");
            WaitForChat("get_gh_doc_info result:");

            Send("create_gh_doc {\"document_name\":\"x\"}");
            WaitForApproval();
            // rejectBtn denies the second tool. Exactly one ": response" line, from the allowed
            // call, may appear in the backend log.
            Line("click rejectBtn");
            WaitForChat("The tool create_gh_doc was rejected, so it");
            Assert.Single(BackendLog.Split('\n'), l => l.EndsWith(": response"));
        }

        [Fact]
        public void ApprovalTimeout_KeepsTheWindow_AndAllowRunsTheToolLocally()
        {
            _backend.Dispose();
            // The backend's approval timeout is one second, and the test waits two seconds before
            // allowing, well past it.
            StartBackend(new BackendOptions { ReplyDelayMs = 10, ApprovalTimeout = TimeSpan.FromSeconds(1) });
            OpenChat();

            Send("execute_rhino_script {\"code\":\"print(1)\"}");
            WaitForApproval();
            Thread.Sleep(2000);
            // Even after the backend's timeout the approval window stays open, and allowing runs
            // execute_rhino_script locally with its result reaching the chat.
            Line("click Drawable");

            WaitForChat("execute_rhino_script returned:");
        }

        [Fact]
        public void SlashCommand_AutocompletesAndSendsItsContext_AndAnUnknownOneIsExplained()
        {
            OpenChat();
            // Exactly these five commands must be registered, compared in name order.
            Assert.Equal(new[] { "drawing", "grasshopper", "render", "select", "sync" },
                MelratiaDependencyInjection.SlashCommandRegistry.GetAllCommands().Select(c => c.Name).OrderBy(n => n));

            // Typing "/gr" offers /grasshopper as a completion. Tab accepts it, Enter sends it,
            // and the answer's context line names grasshopper_doc.
            Line("type /gr");
            Assert.Contains("button: /grasshopper", _test.Output);
            Line("key Tab");
            Line("key Enter");
            WaitForChat("grasshopper_doc.)");

            // A command that is not registered gets an "Unknown command" explanation in the chat.
            Send("/nosuch");
            WaitForChat("Unknown command: /nosuch.");
        }

        [Fact]
        public void ImageAttachment_IsSentWithThePrompt()
        {
            OpenChat();
            var image = Path.Combine(_test.Root, "red.png");
            // Writes the image bytes decoded from the base64 literal to red.png in the test root,
            // to use as the attachment.
            File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));

            Line("click attachmentButton");
            // After the attachment button is clicked, the next command line is taken as the path
            // of the file to attach.
            Line(image);
            Assert.True(TestHost.WaitFor(() => Chat().Contains("icon: ImageThumbnailView")));
            Send("what is this");

            // The backend log counts images per prompt; a count of one means the attachment went
            // along with the prompt.
            Assert.True(TestHost.WaitFor(() => BackendLog.Contains(": prompt with 1 image(s)")));
        }

        [Fact]
        public void PromptHistory_UpAndUseLastPrompt_RecallTheLastPrompt_KeptOnDiskForTheSession()
        {
            OpenChat();
            Send("first prompt");
            WaitForChat("button: first prompt");
            Send("second prompt");
            WaitForChat("button: second prompt");

            // Up recalls the last prompt into the input. "type " with nothing after it then sets
            // the input to empty text before the menu's Use last prompt fills it again.
            Line("key Up");
            Assert.Contains("textbox: second prompt", Chat());
            Line("type ");
            Line("rightclick AgentFloatingButton");
            Line("click Use last prompt");
            Assert.Contains("textbox: second prompt", Chat());
            // Prompt history is written to files under "history" in the test root, and the saved
            // text must include both the prompt and the current session id.
            var saved = string.Join("\n", Directory.GetFiles(Path.Combine(_test.Root, "history")).Select(File.ReadAllText));
            Assert.Contains("second prompt", saved);
            Assert.Contains(Client.CurrentSessionId, saved);
        }

        [Fact]
        public void Restart_ReconnectsTheSession_AndRestoresTheEarlierTasksAsCards_EachAnswerOnce()
        {
            OpenChat();
            Send("first task");
            WaitForChat("grasshopper_doc.)");
            Send("get_gh_doc_info {}");
            WaitForApproval();
            Line("click Drawable");
            WaitForChat("get_gh_doc_info result:");
            // newTaskBtn starts a new task, and the earlier one becomes a card titled "First
            // task".
            Line("click newTaskBtn");
            WaitForChat("button: First task");
            Send("second task");
            WaitForChat("button: (Context received: grasshopper_doc.)");
            // Snapshot of the chat before the restart; after the restart it must be identical, so
            // the restored cards and answers match what was live.
            var live = Chat();
            var sessionId = Client.CurrentSessionId;

            // The host comes back up, and the client must rejoin the same session id instead of
            // starting a new one.
            _test.Restart();
            ClickButtonForChat();

            Assert.Equal(sessionId, Client.CurrentSessionId);
            WaitForChat("button: First task");
            Assert.Equal(live, Chat());
            Assert.NotEmpty(MelratiaDependencyInjection.TaskHistoryManager.GetRecentTasks());
            Line("click First task");
            WaitForChat("button: get_gh_doc_info {}");
            // Opening the first task shows its earlier exchange, with the tool result exactly once
            // and not duplicated by the restore.
            Assert.Single(Chat().Split('\n'), line => line.Contains("get_gh_doc_info result:"));
        }

        [Fact]
        public void BackendRestart_MidAnswer_ReconnectsToTheSameSession_AndTheAnswerSaysItWasCut()
        {
            _backend.Dispose();
            StartBackend(new BackendOptions { ReplyDelayMs = 300 });
            OpenChat();
            var sessionId = Client.CurrentSessionId;
            SendLongPrompt();

            // Disposing the backend mid-stream cuts the connection, and the new fast server
            // accepts the reconnection. The cut answer gets the "Connection dropped and was
            // restored." note, and the session id is unchanged.
            _backend.Dispose();
            StartBackend(new BackendOptions { ReplyDelayMs = 10 });

            WaitForChat("Connection dropped and was restored.");
            Assert.True(Client.IsConnected);
            Assert.Equal(sessionId, Client.CurrentSessionId);
        }

        [Fact]
        public void SignOut_EndsTheBackendSession()
        {
            OpenChat();
            var sessionId = Client.CurrentSessionId;

            // Signing out from the account window must call the session's disconnect endpoint,
            // logged with status 200, and clear the active connection.
            AccountTests.OpenAccountWindow(_test);
            Line("click Sign out");

            Assert.True(TestHost.WaitFor(() => BackendLog.Contains($"/api/sessions/{sessionId}/disconnect -> 200")));
            Assert.True(TestHost.WaitFor(() => MelratiaDependencyInjection.ConnectionManager.ActiveConnection == null));
        }
    }
}
