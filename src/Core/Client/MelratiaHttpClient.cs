using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using CyreTra.Core.Update;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// Shared provider of the plugin's single <see cref="HttpClient"/>.
    ///
    /// Every outbound HTTP request the plugin makes goes through
    /// <see cref="SendAsync"/>, which stamps the configured
    /// <c>X-Plugin-Version</c> header on the way out.
    ///
    /// Centralising the header here also gives us one place to handle the
    /// protocol-compat response: when the backend rejects an outdated
    /// plugin with <c>HTTP 426 Upgrade Required</c>, this wrapper logs it,
    /// buffers the response body so callers can still read it, and returns
    /// the response unchanged — the caller's negotiation code doesn't need
    /// to learn about 426.
    /// </summary>
    public static class MelratiaHttpClient
    {
        /// <summary>
        /// The plugin version that's sent as <c>X-Plugin-Version</c>.
        /// Resolved once at class-load from the assembly's version.
        /// </summary>
        public static readonly string PluginVersion =
            System.Reflection.Assembly
                  .GetExecutingAssembly()
                  .GetName().Version?.ToString() ?? "0.0.0.0";

        // Mutable so tests can install a custom message handler before any
        // request runs (see OverrideForTesting). Production code never
        // reassigns this field, so the observable client identity is stable
        // for the lifetime of the process.
        private static HttpClient _inner = new HttpClient
        {
            // Generous timeout because image delivery and LLM calls can be slow.
            Timeout = TimeSpan.FromSeconds(100),
        };

        /// <summary>
        /// Current JWT bearer credential. Null when the user is logged
        /// out — in that case no Authorization header is attached.
        /// </summary>
        internal static string CurrentAuthToken { get; set; }

        /// <summary>
        /// Runs once, on first use of the class, so the version is logged a single time per
        /// process.
        /// </summary>
        static MelratiaHttpClient()
        {
            Logger.Debug($"MelratiaHttpClient: X-Plugin-Version = {PluginVersion}");
        }

        /// <summary>
        /// TEST ONLY: replaces the inner <see cref="HttpClient"/> so unit
        /// tests can supply a <see cref="HttpMessageHandler"/> stub and
        /// exercise the 426 handling path without hitting the network.
        /// </summary>
        public static void OverrideForTesting(HttpClient client)
        {
            // Swaps the client for every later request in the process; requests already running
            // keep the client they started with.
            _inner = client;
        }

        /// <summary>
        /// Sends an outbound request, stamping <c>X-Plugin-Version</c> on it
        /// and surfacing 426 responses.
        ///
        /// Caller-attached headers are preserved.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken = default)
        {
            // Always stamp the version.
            request.Headers.TryAddWithoutValidation("X-Plugin-Version", PluginVersion);

            // Attach the JWT bearer credential if one is set. The absence of
            // a token is normal and not worth a warning — it's logged at
            // Debug for diagnostics, and the request proceeds unauthenticated.
            if (!string.IsNullOrEmpty(CurrentAuthToken))
            {
                // Assigning Authorization replaces any Authorization header the caller set, so a
                // stored token always wins over a caller-supplied one.
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer", CurrentAuthToken);
                // Only the path is logged, so a query string on the URL never reaches the log.
                Logger.Debug($"→ {request.Method} {request.RequestUri?.AbsolutePath} [bearer auth attached]");
            }
            else
            {
                // Log the auth-state only at Debug — the end-of-line marker
                // would otherwise confuse anyone scanning logs for "is this
                // user logged in?", since anonymous users are routine.
                Logger.Debug($"→ {request.Method} {request.RequestUri?.AbsolutePath} X-Plugin-Version={PluginVersion}");
            }

            // The whole request goes through one shared client, so its 100-second timeout also
            // applies to slow image and model calls.
            var response = await _inner.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // Only 426 is inspected here; every other status, including other failures, is
            // returned for the caller to judge.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                // The 426 body is read (and thereby buffered) before the
                // response is handed back to the caller.
                await Handle426Async(response).ConfigureAwait(false);
            }

            // The same response object is returned, so a caller checking for 426 still sees it
            // after the shared handler has run.
            return response;
        }

        /// <summary>
        /// Convenience for the common GET case. Header injection and 426
        /// handling apply just like the other Send overloads.
        /// </summary>
        public static Task<HttpResponseMessage> GetAsync(
            string url,
            CancellationToken cancellationToken = default)
        {
            // The request message is not disposed here; it lives as long as the caller's use of
            // the response.
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Goes through SendAsync so GET requests get the version header, the bearer token and
            // 426 handling like any other request.
            return SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Convenience for the common POST case. The caller supplies the
        /// <see cref="HttpContent"/> (typically StringContent or
        /// MultipartFormDataContent).
        /// </summary>
        public static Task<HttpResponseMessage> PostAsync(
            string url,
            HttpContent content,
            CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content,
            };
            // Content ownership passes to the request; the caller should not reuse the same
            // content for a second post.
            return SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Logs the 426 and tries to enrich it with the body's
        /// <c>code</c> / <c>message</c> fields for diagnostic value. The
        /// body read itself doesn't impede the caller — it just lets us
        /// say <i>which</i> protocol surface refused us in the log line.
        /// </summary>
        private static async Task Handle426Async(HttpResponseMessage response)
        {
            // These start as null so that a body that is empty or not JSON still reaches the
            // handler, with null details.
            string code = null;
            string message = null;
            string minimumVersion = null;
            string clientVersion = null;
            string docsUrl = null;
            try
            {
                // Reading the body buffers it, so a caller can still read the 426 content after
                // this method has returned.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Throws on an empty body, a non-JSON body or a top-level array; the catch below
                // reduces that to a Debug line.
                var parsed = JObject.Parse(body);
                code = parsed["code"]?.ToString();
                // Accept both `message` and `error` so we never drop the
                // human text on the floor.
                message = parsed["message"]?.ToString() ?? parsed["error"]?.ToString();
                // Kept apart from the log text so the same values can be passed to the update
                // handler below.
                minimumVersion = parsed["minimum_version"]?.ToString();
                clientVersion = parsed["client_version"]?.ToString();
                // Backend keys: `docs` (preferred) and `update_url`;
                // pick whichever is present.
                docsUrl = parsed["docs"]?.ToString() ?? parsed["update_url"]?.ToString();

                // One line per signal so the two failure modes are
                // distinguishable:
                //   - backend agrees the plugin is too old → server's word
                //     for it.
                //   - backend thinks we're too OLD but our value is CURRENT
                //     → configuration mismatch on the server.
                // Logging the shipped-vs-required pair triages in two
                // seconds when the latter happens.
                Logger.Info(
                    $"MelratiaHttpClient: backend requires plugin update " +
                    $"(code={code ?? "?"}, " +
                    $"client={parsed["client_version"]}, " +
                    $"minimum={minimumVersion})");
                // The full body goes out at Debug only, because it may be long.
                Logger.Debug($"MelratiaHttpClient: 426 body — {body}");
                Logger.Warning(
                    $"Backend rejected plugin version: sent={PluginVersion}, " +
                    $"minimum_required={minimumVersion ?? "?"}, code={code ?? "?"}. " +
                    $"If this build is the latest published version, this is a server-side issue.");
            }
            catch (Exception ex)
            {
                // Parse failures are logged at Debug only, because the Warning above already
                // covers the usual case.
                Logger.Debug($"MelratiaHttpClient: could not parse 426 body — {ex.Message}");
            }
            // Notify the host application.
            UpdateRequiredHandler.Activate(message, minimumVersion, clientVersion, docsUrl);
        }
    }
}
