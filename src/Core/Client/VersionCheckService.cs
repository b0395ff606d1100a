using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using CyreTra.Core.Update;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// Polls the backend's version endpoint and decides whether the
    /// running plugin build is allowed to talk to it.
    ///
    /// Endpoint contract:
    ///   GET /api/v1/system/version
    ///   → 200 { minimum_version, client_version, update_required,
    ///           code, message, docs }
    ///
    /// A 426 Upgrade Required response (handled by the
    /// <see cref="MelratiaHttpClient"/> on any request, not just here) is
    /// treated as incompatible.
    /// </summary>
    public static class VersionCheckService
    {
        /// <summary>
        /// Hits the backend version endpoint once and returns true if the
        /// caller may continue (compatible or already-compatible).
        /// </summary>
        /// <param name="httpBaseUrl">Backend HTTP base URL (host/authority).</param>
        public static async Task<bool> CheckAsync(string httpBaseUrl)
        {
            string url = httpBaseUrl.TrimEnd('/') + "/api/v1/system/version";
            Logger.Info("VersionCheckService: checking compatibility with backend…");

            // Everything from here on fails open: a network or parse error returns true, and only
            // an explicit refusal returns false.
            try
            {
                // Route through MelratiaHttpClient so the X-Plugin-Version
                // header is stamped uniformly and any 426 surfaces via the
                // shared handler. We rely on returning early from the 426
                // case rather than emitting a separate warning here.
                var response = await MelratiaHttpClient.GetAsync(url).ConfigureAwait(false);

                // This check runs before the success check, because a 426 is not a success status
                // and would otherwise be treated as "degraded, continue".
                if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                {
                    // Already logged by MelratiaHttpClient.Handle426Async; nothing
                    // to add here other than disallowing the caller to
                    // proceed.
                    return false;
                }

                // Any other non-2xx status, such as 404 or 500, lets the plugin continue instead
                // of blocking it.
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warning($"VersionCheckService: server returned {(int)response.StatusCode} " +
                                   $"— continuing in degraded mode.");
                    return true;   // can't tell; assume OK so we don't brick the plugin
                }

                // A 200 whose body is not JSON throws here and ends in the catch, which returns
                // true.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var json    = JObject.Parse(body);

                // A missing key counts as compatible. A value that is not a boolean makes
                // Value<bool>() throw, and that also ends up returning true through the catch.
                bool updateRequired = json["update_required"]?.Value<bool>() ?? false;
                string code         = json["code"]?.ToString();
                string minVersion   = json["minimum_version"]?.ToString();
                string clientVer    = json["client_version"]?.ToString();

                Logger.Info($"VersionCheckService: update_required={updateRequired} " +
                            $"code={code ?? "?"} " +
                            $"client={clientVer ?? "(not sent)"} " +
                            $"minimum={minVersion ?? "?"}");

                // Only this flag blocks the plugin; minimum_version and client_version are logged
                // but never compared here.
                if (updateRequired)
                {
                    // Notify the host. Prefer `message`; fall back to `error`
                    // so a response that ships `error` still surfaces a
                    // human line.
                    var message = json["message"]?.ToString()
                                  ?? json["error"]?.ToString();
                    // Backend keys: `docs` (preferred) and `update_url`.
                    var docsUrl  = json["docs"]?.ToString()
                                   ?? json["update_url"]?.ToString();
                    // This is the same handler and the same key fallbacks as the 426 path, so the
                    // host sees one kind of notice whichever route reports the update.
                    UpdateRequiredHandler.Activate(
                        message, minVersion, clientVer, docsUrl);
                    return false;
                }

                Logger.Info("VersionCheckService: plugin version is compatible.");
                return true;
            }
            catch (Exception ex)
            {
                // Network / parse issue: don't hard-block (backend may be
                // restarting). Logged so an operator looking at downstream
                // failures can spot the cause.
                Logger.Warning($"VersionCheckService: could not reach backend " +
                               $"({ex.GetType().Name}: {ex.Message}) " +
                               $"— continuing in degraded mode.");
                // An unreachable backend never blocks start-up; the only result is the warning
                // above.
                return true;
            }
        }
    }
}
