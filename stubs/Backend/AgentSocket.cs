// Stand-in for the Melratia backend server: a session's agent socket. It answers the handshake, sends heartbeats, and plays each prompt as a plain agent with no model: a tool call written as the prompt is run on the plug-in after approval; any other prompt is streamed back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MelratiaBackend
{
    internal sealed class AgentSocket
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
        private static readonly Regex SystemBlock = new Regex(
            "^\\s*<melratia:system(?<attributes>[^>]*)>.*?</melratia:system>\\s*", RegexOptions.Singleline);
        private static readonly Regex Source = new Regex("source=\"(?<source>[^\"]*)\"");
        private static readonly Regex ToolCall = new Regex(
            "^(?<tool>[a-z][a-z0-9_]*)\\s*(?<parameters>\\{.*\\})\\s*$", RegexOptions.Singleline);

        private readonly BackendServer _server;
        private readonly BackendServer.Session _session;
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _replies = new ConcurrentDictionary<string, TaskCompletionSource<JsonObject>>();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _prompts = new ConcurrentDictionary<string, CancellationTokenSource>();
        private BackendServer.TaskRecord _currentTask;
        private int _nextId;

        public AgentSocket(BackendServer server, BackendServer.Session session, WebSocket socket)
        {
            _server = server;
            _session = session;
            _socket = socket;
        }

        private string Tag => "ws " + BackendServer.Short(_session.Id);

        public async Task RunAsync(CancellationToken aborted)
        {
            using var closed = CancellationTokenSource.CreateLinkedTokenSource(aborted);
            _ = HeartbeatAsync(closed.Token);
            try
            {
                string text;
                while ((text = await ReceiveAsync(closed.Token)) != null)
                {
                    JsonObject frame;
                    try
                    {
                        frame = JsonNode.Parse(text) as JsonObject;
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        frame = null;
                    }
                    string type = (string)frame?["type"];
                    int images = (frame?["images"] as JsonArray)?.Count ?? 0;
                    _server.Print($"{Tag}: {type ?? "(not a JSON frame)"}{(images > 0 ? $" with {images} image(s)" : string.Empty)}");
                    if (frame != null)
                        await HandleAsync(type, frame, closed.Token);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
            {
                // The plug-in went away.
            }
            finally
            {
                closed.Cancel();
                foreach (var prompt in _prompts.Values) prompt.Cancel();
                foreach (var reply in _replies.Values) reply.TrySetCanceled();
                _server.Print($"{Tag}: closed");
            }
        }

        private async Task HandleAsync(string type, JsonObject frame, CancellationToken closed)
        {
            string requestId = (string)frame["requestId"];
            switch (type)
            {
                case "handshake":
                    await SendAsync(new JsonObject { ["type"] = "handshake", ["status"] = "success", ["connectionId"] = Guid.NewGuid().ToString() });
                    break;
                case "prompt":
                    var stop = CancellationTokenSource.CreateLinkedTokenSource(closed);
                    _prompts[requestId ?? string.Empty] = stop;
                    _ = PlayAsync(requestId, frame, stop.Token);
                    break;
                case "prompt_abort":
                    if (requestId != null && _prompts.TryGetValue(requestId, out var running))
                        running.Cancel();
                    break;
                case "approval_response":
                case "response":
                    if (requestId != null && _replies.TryRemove(requestId, out var waiting))
                        waiting.TrySetResult(frame);
                    break;
            }
        }

        /// <summary>One prompt: stream_start, a title for a new task, the agent's work, then react_complete and agent_complete (or agent_stopped).</summary>
        private async Task PlayAsync(string requestId, JsonObject frame, CancellationToken stop)
        {
            string message = (string)frame["message"] ?? string.Empty;
            var sources = new List<string>();
            Match block;
            while ((block = SystemBlock.Match(message)).Success)
            {
                var source = Source.Match(block.Groups["attributes"].Value);
                if (source.Success) sources.Add(source.Groups["source"].Value);
                message = message.Substring(block.Length);
            }
            message = message.Trim();

            var task = _currentTask;
            bool newTask = (bool?)frame["newTask"] == true || task == null;
            if (newTask)
            {
                task = new BackendServer.TaskRecord { Id = "task_" + Guid.NewGuid().ToString("N"), Title = TitleOf(message), Prompt = message };
                _currentTask = task;
                _server.Record(() => _session.Tasks.Add(task));
            }
            var actions = new JsonArray();
            var answer = new StringBuilder();
            try
            {
                await EventAsync(requestId, "stream_start", new JsonObject { ["taskId"] = task.Id });
                if (newTask)
                    await EventAsync(requestId, "title_generated", new JsonObject { ["title"] = task.Title, ["taskId"] = task.Id });

                string reply;
                var call = ToolCall.Match(message);
                if (frame["toolResultInjection"] is JsonObject injected)
                    reply = $"{(string)injected["toolName"]} returned: {(string)injected["result"]}";
                else if (call.Success && JsonNode.Parse(call.Groups["parameters"].Value) is JsonObject parameters)
                    reply = await RunToolAsync(requestId, call.Groups["tool"].Value, parameters, actions, stop);
                else
                    reply = message + Received("Context", sources) + Received("Images", (frame["images"] as JsonArray)?.Select(i => (string)i?["fileName"]));

                // The answer streams a few words at a time.
                var words = reply.Split(' ');
                for (int i = 0; i < words.Length; i += 3)
                {
                    string chunk = string.Join(" ", words.Skip(i).Take(3)) + (i + 3 < words.Length ? " " : string.Empty);
                    answer.Append(chunk);
                    await EventAsync(requestId, "react_text", new JsonObject { ["text"] = chunk });
                    await Task.Delay(_server.Options.ReplyDelayMs, stop);
                }
                await EventAsync(requestId, "react_complete", new JsonObject { ["finalAnswer"] = reply });
                await SendAsync(new JsonObject { ["type"] = "agent_complete", ["requestId"] = requestId });
                Finish(task, newTask ? null : message, reply, actions, "completed");
            }
            catch (OperationCanceledException)
            {
                await SendAsync(new JsonObject { ["type"] = "agent_stopped", ["requestId"] = requestId });
                Finish(task, newTask ? null : message, answer.ToString(), actions, "stopped");
            }
            finally
            {
                _prompts.TryRemove(requestId ?? string.Empty, out var done);
                done?.Dispose();
            }
        }

        /// <summary>
        /// Asks for approval (unless the tool is allowed for the session), runs the tool on the
        /// plug-in and returns its result as the answer. An unanswered approval times out: the
        /// stream says so and ends.
        /// </summary>
        private async Task<string> RunToolAsync(string requestId, string tool, JsonObject parameters, JsonArray actions, CancellationToken stop)
        {
            string decision = "allow_session";
            bool allowed;
            lock (_session.ToolsAllowedForSession) allowed = _session.ToolsAllowedForSession.Contains(tool);
            if (!allowed)
            {
                string approvalId = "approval_" + Interlocked.Increment(ref _nextId);
                var approval = Await(approvalId);
                await SendAsync(new JsonObject { ["type"] = "approval_required", ["approvalRequestId"] = approvalId, ["toolName"] = tool, ["args"] = parameters.DeepClone() });
                var timeout = Task.Delay(_server.Options.ApprovalTimeout, stop);
                if (await Task.WhenAny(approval, timeout) != approval)
                {
                    _replies.TryRemove(approvalId, out _);
                    stop.ThrowIfCancellationRequested();
                    await EventAsync(requestId, "approval_timed_out", new JsonObject { ["toolName"] = tool });
                    return $"The approval for {tool} timed out, so it did not run here.";
                }
                decision = (string)(await approval)["decision"];
                if (decision == "allow_session")
                    lock (_session.ToolsAllowedForSession) _session.ToolsAllowedForSession.Add(tool);
            }
            if (decision != "allow_once" && decision != "allow_session")
                return $"The tool {tool} was rejected, so it did not run.";

            await EventAsync(requestId, "react_tool_start", new JsonObject { ["toolName"] = tool, ["parameters"] = parameters.DeepClone() });
            string commandId = "cmd_" + Interlocked.Increment(ref _nextId);
            var response = Await(commandId);
            await SendAsync(new JsonObject { ["type"] = "command", ["requestId"] = commandId, ["command"] = tool, ["params"] = parameters.DeepClone() });
            var result = await response.WaitAsync(stop);
            bool success = (string)result["status"] == "success";
            string outcome = success ? result["data"]?.ToJsonString() ?? "{}" : (result["error"]?.ToJsonString() ?? "\"failed\"");
            await EventAsync(requestId, "react_tool_complete", new JsonObject { ["toolName"] = tool, ["parameters"] = parameters.DeepClone() });
            actions.Add(new JsonObject
            {
                ["toolName"] = tool,
                ["parameters"] = parameters.DeepClone(),
                ["result"] = outcome,
                ["success"] = success,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            });
            return success ? $"{tool} result: {outcome}" : $"{tool} failed: {outcome}";
        }

        private void Finish(BackendServer.TaskRecord task, string prompt, string response, JsonArray actions, string status)
        {
            _server.Record(() =>
            {
                task.Turns.Add(new JsonObject
                {
                    ["prompt"] = prompt,
                    ["response"] = response,
                    ["steps"] = new JsonArray(new JsonObject { ["iteration"] = 1, ["actions"] = actions })
                });
                task.Status = status;
                task.CompletedAt = DateTime.UtcNow;
            });
        }

        private static string Received(string what, IEnumerable<string> names) =>
            names == null || !names.Any() ? string.Empty : $"\n\n({what} received: {string.Join(", ", names)}.)";

        /// <summary>The first words of the prompt.</summary>
        private static string TitleOf(string prompt)
        {
            var words = prompt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string title = string.Join(" ", words.Take(6));
            return title.Length == 0 ? "New task" : char.ToUpperInvariant(title[0]) + title.Substring(1);
        }

        private Task<JsonObject> Await(string requestId)
        {
            var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _replies[requestId] = reply;
            return reply.Task;
        }

        private Task EventAsync(string requestId, string type, JsonObject data) => SendAsync(new JsonObject
        {
            ["type"] = "agent_event",
            ["requestId"] = requestId,
            ["event"] = new JsonObject { ["type"] = type, ["timestamp"] = DateTime.UtcNow.ToString("o"), ["data"] = data }
        });

        private async Task HeartbeatAsync(CancellationToken closed)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(HeartbeatInterval, closed);
                    await SendAsync(new JsonObject { ["type"] = "heartbeat" });
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
            {
            }
        }

        private async Task SendAsync(JsonObject frame)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
            await _sending.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sending.Release();
            }
        }

        /// <summary>The next text message, or null when the plug-in closed the socket.</summary>
        private async Task<string> ReceiveAsync(CancellationToken closed)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, closed);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return Encoding.UTF8.GetString(message.ToArray());
            }
        }
    }
}
