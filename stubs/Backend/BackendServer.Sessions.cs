// Stand-in for the Melratia backend server: the plug-in's sessions (one per user, file and document) and the conversation history they keep, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelratiaBackend
{
    public sealed partial class BackendServer
    {
        internal sealed class Session
        {
            public string Id;
            public string UserId;
            public string FilePath;
            public string DocumentGuid;
            public readonly List<TaskRecord> Tasks = new List<TaskRecord>();
            public readonly HashSet<string> ToolsAllowedForSession = new HashSet<string>();
        }

        internal sealed class TaskRecord
        {
            public string Id;
            public string Title;
            public string Prompt;
            public string Status = "active";
            public DateTime CreatedAt = DateTime.UtcNow;
            public DateTime? CompletedAt;
            public readonly List<JsonObject> Turns = new List<JsonObject>();
        }

        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        private void MapSessions(WebApplication app)
        {
            app.UseWebSockets();
            app.MapPost("/api/sessions/connect", context => SessionRequest(context, ConnectSession));
            app.MapPost("/api/sessions/create", context => SessionRequest(context, CreateSession));
            app.MapMethods("/api/sessions/{id}/rebind", new[] { "PATCH" }, context => SessionRequest(context, RebindSession));
            app.MapPost("/api/sessions/{id}/fork", context => SessionRequest(context, ForkSession));
            app.MapPost("/api/sessions/{id}/disconnect", context => SessionRequest(context, DisconnectSession));
            app.MapGet("/conversations/{id}/titles", context => SessionRequest(context, Titles));
            app.MapGet("/conversations/{id}/tasks/{taskId}", context => SessionRequest(context, TaskDetail));
            app.Map("/ws/{id}", AcceptAgentSocket);
        }

        /// <summary>Session requests need a plug-in token; the session belongs to the token's account.</summary>
        private async Task SessionRequest(HttpContext context, Func<Account, JsonObject, string, HttpContext, IResult> handle)
        {
            var account = AccountForToken(BearerToken(context));
            var body = HttpMethods.IsGet(context.Request.Method) ? null : await ReadBody(context);
            IResult result;
            if (account == null)
                result = Error(StatusCodes.Status401Unauthorized, "unauthorized");
            else
                lock (_lock) result = handle(account, body, context.Request.RouteValues["id"] as string, context);
            await result.ExecuteAsync(context);
        }

        /// <summary>
        /// The session named by id, else the account's session for the document or the file. An id
        /// this server does not hold (it restarted) is taken up again for the same account.
        /// </summary>
        private IResult ConnectSession(Account account, JsonObject body, string _, HttpContext context)
        {
            string id = Text(body, "session_id");
            string guid = Text(body, "document_guid");
            string path = Text(body, "file_path");
            Session session;
            if (!string.IsNullOrEmpty(id))
            {
                if (!_sessions.TryGetValue(id, out session))
                    _sessions[id] = session = new Session { Id = id, UserId = account.UserId, FilePath = path, DocumentGuid = guid };
                else if (session.UserId != account.UserId)
                    return Error(StatusCodes.Status404NotFound, "session not found");
            }
            else
            {
                session = _sessions.Values.FirstOrDefault(s => s.UserId == account.UserId && !string.IsNullOrEmpty(guid) && s.DocumentGuid == guid)
                    ?? _sessions.Values.FirstOrDefault(s => s.UserId == account.UserId && s.FilePath == path);
                if (session == null)
                    return Error(StatusCodes.Status404NotFound, "session not found");
            }
            return SessionResult(session);
        }

        private IResult CreateSession(Account account, JsonObject body, string _, HttpContext context)
        {
            var session = new Session { Id = Guid.NewGuid().ToString(), UserId = account.UserId, FilePath = Text(body, "file_path"), DocumentGuid = Text(body, "document_guid") };
            _sessions[session.Id] = session;
            return SessionResult(session);
        }

        private IResult RebindSession(Account account, JsonObject body, string id, HttpContext context)
        {
            if (!OwnSession(account, id, out var session))
                return Error(StatusCodes.Status404NotFound, "session not found");
            var result = new JsonObject { ["session_id"] = session.Id, ["previous_path"] = session.FilePath, ["previous_document_guid"] = session.DocumentGuid };
            session.FilePath = Text(body, "file_path") ?? session.FilePath;
            session.DocumentGuid = Text(body, "document_guid") ?? session.DocumentGuid;
            result["file_path"] = session.FilePath;
            result["document_guid"] = session.DocumentGuid;
            return Results.Json(result);
        }

        /// <summary>A copy of the session, with its history, for a duplicated document.</summary>
        private IResult ForkSession(Account account, JsonObject body, string id, HttpContext context)
        {
            if (!OwnSession(account, id, out var source))
                return Error(StatusCodes.Status404NotFound, "session not found");
            var fork = new Session { Id = Guid.NewGuid().ToString(), UserId = account.UserId, FilePath = Text(body, "file_path"), DocumentGuid = Text(body, "document_guid") };
            fork.Tasks.AddRange(source.Tasks);
            _sessions[fork.Id] = fork;
            return SessionResult(fork);
        }

        private IResult DisconnectSession(Account account, JsonObject body, string id, HttpContext context)
        {
            if (!OwnSession(account, id, out var session))
                return Error(StatusCodes.Status404NotFound, "session not found");
            Print($"session {Short(id)} ended");
            return Results.Json(new JsonObject());
        }

        /// <summary>The session's tasks, newest first.</summary>
        private IResult Titles(Account account, JsonObject body, string id, HttpContext context)
        {
            if (!OwnSession(account, id, out var session))
                return Error(StatusCodes.Status404NotFound, "session not found");
            int limit = int.TryParse(context.Request.Query["limit"], out int n) && n > 0 ? n : 50;
            var tasks = new JsonArray();
            foreach (var task in Enumerable.Reverse(session.Tasks).Take(limit))
            {
                tasks.Add(new JsonObject
                {
                    ["id"] = task.Id,
                    ["title"] = task.Title,
                    ["status"] = task.Status,
                    ["turnCount"] = task.Turns.Count,
                    ["createdAt"] = task.CreatedAt,
                    ["completedAt"] = task.CompletedAt
                });
            }
            return Results.Json(new JsonObject { ["sessionId"] = session.Id, ["tasks"] = tasks });
        }

        private IResult TaskDetail(Account account, JsonObject body, string id, HttpContext context)
        {
            string taskId = context.Request.RouteValues["taskId"] as string;
            var task = OwnSession(account, id, out var session) ? session.Tasks.FirstOrDefault(t => t.Id == taskId) : null;
            if (task == null)
                return Error(StatusCodes.Status404NotFound, "task not found");
            var turns = new JsonArray(task.Turns.Select(t => (JsonNode)t.DeepClone()).ToArray());
            return Results.Json(new JsonObject
            {
                ["id"] = task.Id,
                ["title"] = task.Title,
                ["status"] = task.Status,
                ["prompt"] = task.Prompt,
                ["turns"] = turns
            });
        }

        private bool OwnSession(Account account, string id, out Session session) =>
            _sessions.TryGetValue(id ?? string.Empty, out session) && session.UserId == account.UserId;

        private IResult SessionResult(Session session) => Results.Json(new JsonObject
        {
            ["session_id"] = session.Id,
            ["websocket_url"] = WebSocketBaseUrl() + "/ws/" + session.Id,
            ["file_path"] = session.FilePath,
            ["document_guid"] = session.DocumentGuid
        });

        private string WebSocketBaseUrl()
        {
            string api = _options.ApiUrl.TrimEnd('/');
            return api.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + api.Substring(8) : "ws://" + api.Substring(api.IndexOf("://", StringComparison.Ordinal) + 3);
        }

        private async Task AcceptAgentSocket(HttpContext context)
        {
            Session session;
            lock (_lock) _sessions.TryGetValue(context.Request.RouteValues["id"] as string ?? string.Empty, out session);
            if (session == null || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = session == null ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(
                context.RequestAborted, context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
            await new AgentSocket(this, session, socket).RunAsync(ended.Token);
        }

        internal static string Short(string id) => id != null && id.Length > 8 ? id.Substring(0, 8) : id;

        /// <summary>Runs <paramref name="change"/> on the session's history under the server's lock.</summary>
        internal void Record(Action change)
        {
            lock (_lock) change();
        }
    }
}
