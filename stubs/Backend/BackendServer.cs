// Stand-in for the Melratia backend server and its web app: the API the plug-in calls, and the part of the web app's sign-in page that hands a one-time code back to it. Accounts and codes live in memory; plug-in tokens are signed, so they stay valid when the stand-in restarts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelratiaBackend
{
    public sealed class BackendOptions
    {
        /// <summary>The API's address; the plug-in's DevelopmentMode points here.</summary>
        public string ApiUrl { get; set; } = "http://localhost:8000";

        /// <summary>The web app's address; the plug-in's DevelopmentMode points here.</summary>
        public string WebUrl { get; set; } = "http://localhost:3000";

        /// <summary>The lowest X-Plugin-Version the API accepts; null accepts every version.</summary>
        public Version MinimumPluginVersion { get; set; }

        /// <summary>How many machines one account may sign in from.</summary>
        public int MachineLimit { get; set; } = 3;

        /// <summary>The pause between two chunks of a streamed answer.</summary>
        public int ReplyDelayMs { get; set; } = 150;

        /// <summary>How long the agent waits for the plug-in's approval of a tool.</summary>
        public TimeSpan ApprovalTimeout { get; set; } = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Two small web servers: the API (sign-in exchange, licence validation, claim links) and the
    /// web app (device sign-in, account page). Every request answered is printed on one line.
    /// </summary>
    public sealed partial class BackendServer : IDisposable
    {
        private const string DefaultEmail = "user@melratia.localhost";
        private static readonly byte[] TokenKey = Encoding.UTF8.GetBytes("melratia-backend-stand-in");
        private const string RefusedLicenseMessage = "This license has expired. Sign in with a Melratia account to keep using Melratia.";

        internal sealed class Account
        {
            public string UserId;
            public string Email;
            public readonly HashSet<string> Machines = new HashSet<string>();
        }

        private readonly BackendOptions _options;
        private readonly TextWriter _output;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _codes = new Dictionary<string, Account>();
        private readonly HashSet<string> _claimable = new HashSet<string>();
        private WebApplication _api;
        private WebApplication _web;
        private int _signUps;

        public BackendServer(BackendOptions options, TextWriter output)
        {
            _options = options ?? new BackendOptions();
            _output = output ?? TextWriter.Null;
        }

        public BackendOptions Options => _options;

        public void Start()
        {
            _api = Build(_options.ApiUrl, MapApi);
            _web = Build(_options.WebUrl, MapWeb);
            _api.StartAsync().GetAwaiter().GetResult();
            _web.StartAsync().GetAwaiter().GetResult();
            Print($"backend stand-in: API on {_options.ApiUrl}, web app on {_options.WebUrl}" +
                  (_options.MinimumPluginVersion == null ? string.Empty : $", lowest plug-in version {_options.MinimumPluginVersion}"));
        }

        /// <summary>Blocks until Ctrl+C or a termination signal.</summary>
        public void WaitForShutdown() => _api.WaitForShutdown();

        public void Stop()
        {
            foreach (var app in new[] { _web, _api })
            {
                if (app == null) continue;
                app.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)app).Dispose();
            }
            _web = null;
            _api = null;
        }

        public void Dispose() => Stop();

        /// <summary>Makes refusals of this licence key say claimable_expired. Only a test's own call sets it.</summary>
        internal void MarkClaimable(string licenseKey)
        {
            lock (_lock) _claimable.Add(licenseKey);
        }

        internal void Print(string line)
        {
            lock (_output)
            {
                _output.WriteLine(line);
                _output.Flush();
            }
        }

        private WebApplication Build(string url, Action<WebApplication> map)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            app.Use(async (context, next) =>
            {
                await next();
                Print($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
            });
            map(app);
            return app;
        }

        // ---- API ----

        private void MapApi(WebApplication app)
        {
            app.Use(async (context, next) =>
            {
                string sent = context.Request.Headers["X-Plugin-Version"].ToString();
                var minimum = _options.MinimumPluginVersion;
                if (minimum != null && (!Version.TryParse(sent, out var version) || version < minimum))
                {
                    await Results.Json(new JsonObject
                    {
                        ["code"] = "plugin_version_unsupported",
                        ["message"] = $"Melratia {minimum} or newer is required. Update the plug-in from the Package Manager.",
                        ["minimum_version"] = minimum.ToString(),
                        ["client_version"] = sent,
                        ["docs"] = _options.WebUrl.TrimEnd('/') + "/docs/update"
                    }, statusCode: StatusCodes.Status426UpgradeRequired).ExecuteAsync(context);
                    return;
                }
                string token = BearerToken(context);
                if (token != null && AccountForToken(token) == null)
                {
                    await Error(StatusCodes.Status401Unauthorized, "unauthorized").ExecuteAsync(context);
                    return;
                }
                await next();
            });

            app.MapPost("/auth/plugin/exchange", async context => await Exchange(await ReadBody(context)).ExecuteAsync(context));
            app.MapPost("/api/v1/licenses/validate", async context => await ValidateLicense(await ReadBody(context)).ExecuteAsync(context));
            app.MapPost("/auth/web/claim-link", async context => await ClaimLink(await ReadBody(context)).ExecuteAsync(context));
            MapSessions(app);
        }

        /// <summary>A fresh one-time code, once, gives the plug-in token of the account that signed in.</summary>
        private IResult Exchange(JsonObject body)
        {
            string code = Text(body, "code");
            string fingerprint = Text(body, "machine_fingerprint");
            lock (_lock)
            {
                if (string.IsNullOrEmpty(code) || !_codes.Remove(code, out var account))
                    return Error(StatusCodes.Status400BadRequest, "This sign-in code is invalid or was already used.");
                if (string.IsNullOrEmpty(fingerprint))
                    return Error(StatusCodes.Status400BadRequest, "machine_fingerprint is required.");
                if (!account.Machines.Contains(fingerprint) && account.Machines.Count >= _options.MachineLimit)
                    return Error(StatusCodes.Status403Forbidden, "machine_limit_reached");
                account.Machines.Add(fingerprint);
                string token = IssueToken(account);
                // Billing is not rebuilt: every account is on no plan, not granted.
                return Results.Json(new JsonObject
                {
                    ["plugin_token"] = token,
                    ["email"] = account.Email,
                    ["user_id"] = account.UserId,
                    ["acting_account"] = new JsonObject { ["type"] = "individual" },
                    ["plan_id"] = null,
                    ["granted"] = false
                });
            }
        }

        /// <summary>The licence server always refuses.</summary>
        private IResult ValidateLicense(JsonObject body)
        {
            string key = Text(body, "license_key");
            bool claimable;
            lock (_lock) claimable = key != null && _claimable.Contains(key);
            return Results.Json(new JsonObject
            {
                ["valid"] = false,
                ["claimed"] = false,
                ["claimable_expired"] = claimable,
                ["message"] = RefusedLicenseMessage
            });
        }

        /// <summary>The web app's sign-in address for the plug-in's loopback port.</summary>
        private IResult ClaimLink(JsonObject body)
        {
            string key = Text(body, "license_key");
            int port = (int?)body?["port"] ?? 0;
            if (string.IsNullOrEmpty(key) || port <= 0 || port > 65535)
                return Error(StatusCodes.Status400BadRequest, "license_key and port are required.");
            return Results.Json(new JsonObject { ["url"] = $"{_options.WebUrl.TrimEnd('/')}/signin/device?port={port}" });
        }

        // ---- web app ----

        private void MapWeb(WebApplication app)
        {
            app.MapGet("/signin/device", (HttpContext context) =>
            {
                var query = context.Request.Query;
                if (!int.TryParse(query["port"], out int port) || port <= 0 || port > 65535)
                    return Results.Text("Missing or bad port.", statusCode: StatusCodes.Status400BadRequest);
                bool signUp = query["screen_hint"] == "sign-up";
                string email = query["email"];
                string code = NewSecret("code_");
                lock (_lock)
                {
                    if (string.IsNullOrWhiteSpace(email))
                        email = signUp ? $"new-user-{++_signUps}@melratia.localhost" : DefaultEmail;
                    if (!_accounts.TryGetValue(email, out var account))
                        _accounts[email] = account = new Account { UserId = Guid.NewGuid().ToString(), Email = email };
                    _codes[code] = account;
                }
                Print($"web app: {(signUp ? "signed up" : "signed in")} as {email}");
                return Results.Redirect($"http://127.0.0.1:{port}/?code={code}");
            });
            app.MapGet("/account", () => Results.Text("Melratia account (backend stand-in). You can close this tab."));
            app.MapGet("/docs/update", () => Results.Text("Update Melratia from the Package Manager (backend stand-in)."));
        }

        // ---- helpers ----

        /// <summary>The request's bearer token, or null.</summary>
        private static string BearerToken(HttpContext context)
        {
            string authorization = context.Request.Headers.Authorization.ToString();
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7).Trim() : null;
        }

        /// <summary>A plug-in token: the account's id and email, signed by this server.</summary>
        private static string IssueToken(Account account)
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(account.UserId + "\n" + account.Email)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "mpt_" + payload + "." + Sign(payload);
        }

        private static string Sign(string payload) => Convert.ToHexString(HMACSHA256.HashData(TokenKey, Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

        /// <summary>The account of a token this server issued, else null.</summary>
        private Account AccountForToken(string token)
        {
            int dot = token?.LastIndexOf('.') ?? -1;
            if (token == null || !token.StartsWith("mpt_", StringComparison.Ordinal) || dot < 4)
                return null;
            string payload = token.Substring(4, dot - 4);
            if (!string.Equals(Sign(payload), token.Substring(dot + 1), StringComparison.Ordinal))
                return null;
            string padded = payload.Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(padded)).Split('\n');
            lock (_lock)
            {
                if (!_accounts.TryGetValue(parts[1], out var account))
                    _accounts[parts[1]] = account = new Account { UserId = parts[0], Email = parts[1] };
                return account;
            }
        }

        private static IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);

        private static async Task<JsonObject> ReadBody(HttpContext context)
        {
            try
            {
                return await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private static string Text(JsonObject body, string name) => body?[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;

        private static string NewSecret(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }
}
