/*
 * Signs this plugin into an account through the browser and stores the credentials the server
 * returns. RunConnectHandoffAsync first reads the machine fingerprint, then takes a free loopback
 * port and starts an HttpListener on it. It passes the port to the caller's callback to get a
 * browser URL, opens that URL, and waits for the browser's one-time code. It then posts the code
 * with the fingerprint to the exchange endpoint and hands the parsed reply to the account store.
 * GetClaimLinkAsync returns a setup URL in RedirectUrl, and AccountAuthResult carries each outcome
 * back to the caller.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Config;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// Orchestrates account sign-in through a browser handoff. Credentials are captured by an
    /// ephemeral loopback listener and exchanged server-side.
    /// </summary>
    public static class AccountAuthService
    {
        // How long the plugin waits on the loopback listener for the handoff GET.
        private static readonly TimeSpan HandoffTimeout = TimeSpan.FromMinutes(5);

        // Raised with a license_id when an account claim is pushed by the server.
        public static event EventHandler<string> AccountClaimed;

        /// <summary>
        /// Browser-handoff sign-in: starts a loopback listener, builds the platform URL via the
        /// caller, opens it in the default browser, and exchanges the returned one-time code
        /// for a plugin_token.
        /// </summary>
        public static async Task<AccountAuthResult> RunConnectHandoffAsync(
            Func<int, Task<AccountAuthResult>> buildBrowserUrl,
            CancellationToken ct = default)
        {
            // The fingerprint is read before any port or listener exists, so this failure needs no
            // cleanup.
            var fpResult = await MachineFingerprinting.GenerateMachineFingerprintAsync(ct);
            if (!fpResult.Succeeded) return AccountAuthResult.Fail("Could not read this machine's hardware ID right now. Please try again in a moment.");
            var fingerprint = fpResult.Fingerprint;
            // Declared outside the try so the finally block can stop it; it stays null if an
            // exception occurs before construction.
            HttpListener listener = null;

            try
            {
                // The port comes from binding a socket to port 0; that number then builds the
                // listener prefix and is handed to the URL callback.
                int port = GetFreeLoopbackPort();

                listener = new HttpListener();
                // A root prefix matches every path on this port, so the browser's GET is accepted
                // whatever path it uses.
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();

                // The listener is already started here, so the browser cannot come back before
                // something is listening. A failed callback result is returned unchanged and the
                // browser is never opened.
                var result = await buildBrowserUrl(port);
                if (!result.Success) return result;
                Logger.Info($"[account] connect handoff: loopback on 127.0.0.1:{port}/callback");
                OpenBrowser(result.RedirectUrl);

                var context = await WaitForCallbackAsync(listener, ct);
                // Null means the five-minute HandoffTimeout elapsed or the token was cancelled.
                if (context == null) return AccountAuthResult.Fail("Sign-in timed out. Please try again.");

                string code = context.Request.QueryString["code"];
                // The tab is redirected before the code is checked, so the user reaches the
                // account page even when sign-in is cancelled.
                RedirectBrowserToAccount(context);

                if (string.IsNullOrEmpty(code))
                    return AccountAuthResult.Fail("Sign-in was cancelled.");

                return await ExchangeCodeAsync(code, fingerprint, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                Logger.Error("RunConnectHandoffAsync failed: " + ex.Message);
                return AccountAuthResult.Fail("Sign-in failed unexpectedly. Please try again.");
            }
            finally
            {
                // Stop and Close are guarded separately so a throw from one neither skips the
                // other nor replaces the result being returned.
                try { listener?.Stop(); } catch { }
                try { listener?.Close(); } catch { }
            }
        }

        /// <summary>
        /// This method has no try block; network or JSON exceptions propagate to
        /// RunConnectHandoffAsync's catch.
        /// </summary>
        private static async Task<AccountAuthResult> ExchangeCodeAsync(string code, string fingerprint, CancellationToken ct)
        {
            var body = new JObject { ["code"] = code, ["machine_fingerprint"] = fingerprint };
            using var resp = await MelratiaHttpClient.PostAsync(
                BaseUrl() + "/auth/plugin/exchange",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"),
                ct);

            string raw = await resp.Content.ReadAsStringAsync();
            Logger.Info($"[account] exchange status: {(int)resp.StatusCode}");
            // The raw body is logged only at debug level, and only after passing through
            // SanitizeJson.
            Logger.Debug("[account] exchange body: " + Logger.SanitizeJson(raw));

            if (!resp.IsSuccessStatusCode)
            {
                // Only "machine_limit_reached" is mapped to a friendly message. Any other server
                // error code is shown verbatim. A null code, from a body that is not JSON or has
                // no "error" field, falls back to the generic text.
                var errCode = ExtractError(raw);
                if (errCode == "machine_limit_reached")
                    return AccountAuthResult.Fail("You've reached the device limit for your plan. Sign out another device on the web portal, then try again.");
                return AccountAuthResult.Fail(errCode ?? "Sign-in failed. Please try again.");
            }

            // On a success status the body must be JSON, otherwise Parse throws; it is stored
            // whole.
            var data = JObject.Parse(raw);
            await MelratiaDependencyInjection.AccountManager.StoreAccountAsync(data);
            Logger.Success("Account sign-in complete; plugin_token persisted.");
            // A successful exchange carries only an email, which is null if the response has no
            // "email" field, and no redirect URL.
            return AccountAuthResult.Ok(null, data["email"]?.ToString());
        }
        /// <summary>
        /// Requests a single-use account setup URL for a license key and loopback port.
        /// </summary>
        public static async Task<AccountAuthResult> GetClaimLinkAsync(string licenseKey, int port, CancellationToken ct = default)
        {
            // A null or empty key fails without any request.
            if (string.IsNullOrEmpty(licenseKey))
                return AccountAuthResult.Fail("No license found to set up. Please contact support@vendor.example.");

            try
            {
                // The port goes to the server along with the key.
                var body = new JObject { ["license_key"] = licenseKey, ["port"] = port };
                using var resp = await MelratiaHttpClient.PostAsync(
                    BaseUrl() + "/auth/web/claim-link",
                    new StringContent(body.ToString(), Encoding.UTF8, "application/json"),
                    ct);

                string raw = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warning($"[claim-link] {(int)resp.StatusCode} — {ExtractError(raw)}");
                    // The error is parsed twice, once for the log line and once for the result.
                    return AccountAuthResult.Fail(ExtractError(raw) ?? "Could not start account setup. Please try again.");
                }

                // The URL is returned in RedirectUrl, the field RunConnectHandoffAsync opens in
                // the browser.
                string url = JObject.Parse(raw)["url"]?.ToString();
                if (string.IsNullOrEmpty(url))
                    return AccountAuthResult.Fail("Account setup link was empty. Please try again.");
                return AccountAuthResult.Ok(url, null);
            }
            catch (Exception ex)
            {
                Logger.Error("GetClaimLinkAsync failed: " + ex.Message);
                return AccountAuthResult.Fail("Could not reach the server. Check your connection and try again.");
            }
        }

        /// <summary>Push-driven auto-sign-in for an account.claimed event (licenseId).</summary>
        public static void HandleAccountClaimedPush(string licenseId) => AccountClaimed?.Invoke(null, licenseId);

        // ---- helpers ---------------------------------------------------------

        private static string BaseUrl() => ConnectionSettings.GetHttpServerUrl().TrimEnd('/');

        /// <summary>Waits for the first loopback GET or the handoff timeout.</summary>
        private static async Task<HttpListenerContext> WaitForCallbackAsync(HttpListener listener, CancellationToken ct)
        {
            // GetContextAsync completes on the first request of any method or path.
            var getContext = listener.GetContextAsync();
            // Cancelling the token completes the delay task as well, so cancellation also yields
            // null here instead of throwing.
            var completed = await Task.WhenAny(getContext, Task.Delay(HandoffTimeout, ct));
            return completed != getContext ? null : getContext.Result;
        }

        /// <summary>
        /// Redirects the browser tab that hit the loopback listener to the web app's account page.
        /// </summary>
        private static void RedirectBrowserToAccount(HttpListenerContext context)
        {
            try
            {
                context.Response.StatusCode = 302;
                // The redirect target is the web app's base URL with trailing slashes removed and
                // "/account" appended.
                context.Response.Headers["Location"] = ConnectionSettings.GetWebAppUrl().TrimEnd('/') + "/account";
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // Redirect failures are only logged at debug level so the code exchange still
                // runs.
                Logger.Debug("RedirectBrowserToAccount failed: " + ex.Message);
            }
        }

        private static int GetFreeLoopbackPort()
        {
            // The socket is released again at once; only the port number is kept.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string ExtractError(string json)
        {
            // Non-JSON input or a missing "error" field returns null.
            try { return JObject.Parse(json)["error"]?.ToString(); } catch { return null; }
        }

        private static void OpenBrowser(string url)
        {
            try
            {
                // UseShellExecute lets the OS open the URL in the default browser. A failure is
                // only logged, so the handoff then waits until it times out.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open browser: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Instances come only from Ok and Fail because the setters are private. Ok leaves Message
    /// null, and Fail leaves RedirectUrl and Email null.
    /// </summary>
    public class AccountAuthResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public string RedirectUrl { get; private set; }
        public string Email { get; private set; }

        public static AccountAuthResult Ok(string redirectUrl, string email) =>
            new AccountAuthResult { Success = true, RedirectUrl = redirectUrl, Email = email };

        public static AccountAuthResult Fail(string message) =>
            new AccountAuthResult { Success = false, Message = message };
    }
}
