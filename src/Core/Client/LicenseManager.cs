/*
 * Reads the licence stored under "license" and validates it by posting its key and a machine
 * fingerprint to the server's /api/v1/licenses/validate endpoint. Every outcome except
 * cancellation comes back as a LicenseValidationResult rather than an exception. There are three
 * failure shapes: no stored key; server not reached, where ServerReached is false and the stored
 * id, tier and expiry are copied; and a server error or non-JSON reply, which gets a message only.
 * Storage read failures are logged and return null, which AccountManager treats as having no
 * licence.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Config;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Client
{
    /// <summary>
    /// The licence stored on this machine and its validation by the server, which alone decides
    /// whether it is valid.
    /// </summary>
    public class LicenseManager
    {
        private const string LicenseStorageKey = "license";

        public async Task<StoredLicenseInfo> GetStoredLicenseInfoAsync()
        {
            try
            {
                // A missing license file returns null, the default for the type.
                return await CrossPlatformStorage.RetrieveDataAsync<StoredLicenseInfo>(LicenseStorageKey);
            }
            catch (Exception ex)
            {
                // Decryption and JSON errors end up here, so a damaged file looks the same as no
                // licence.
                Logger.Warning("Stored license could not be read: " + ex.Message);
                return null;
            }
        }

        public void ClearStoredLicense()
        {
            CrossPlatformStorage.DeleteData(LicenseStorageKey);
            Logger.Info("Stored license cleared.");
        }

        /// <summary>
        /// Asks the server to validate the stored licence for this machine. Without a stored
        /// licence the result is invalid; without an answer from the server it is invalid with
        /// <see cref="LicenseValidationResult.ServerReached"/> false.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateLicenseAsync(CancellationToken ct = default)
        {
            var stored = await GetStoredLicenseInfoAsync();
            // A licence whose key is blank or whitespace counts as no licence.
            if (stored == null || string.IsNullOrWhiteSpace(stored.LicenseKey))
                return new LicenseValidationResult { IsValid = false, Message = "No license found on this machine." };

            var fingerprint = await MachineFingerprinting.GenerateMachineFingerprintAsync(ct);
            var body = new JObject
            {
                ["license_key"] = stored.LicenseKey,
                ["machine_fingerprint"] = fingerprint.Succeeded ? fingerprint.Fingerprint : stored.MachineFingerprint
            };

            string raw;
            HttpResponseMessage response;
            try
            {
                // TrimEnd('/') keeps the path to a single slash whether or not the base address
                // ends in one.
                response = await MelratiaHttpClient.PostAsync(
                    ConnectionSettings.GetHttpServerUrl().TrimEnd('/') + "/api/v1/licenses/validate",
                    new StringContent(body.ToString(), Encoding.UTF8, "application/json"),
                    ct);
                raw = await response.Content.ReadAsStringAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Logger.Warning("License server not reached: " + ex.Message);
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ServerReached = false,
                    LicenseId = stored.LicenseId,
                    Tier = stored.Tier,
                    ExpiresAt = stored.ExpiresAt,
                    Message = "Could not reach the license server."
                };
            }

            // Both result branches below run inside this using, so the response is disposed on
            // each path.
            using (response)
            {
                JObject data = null;
                // A body that is not JSON leaves data null instead of throwing.
                try { data = JObject.Parse(raw); } catch (Exception) { }

                // The message is the reply's error, else its message, else the status code, e.g.
                // "License validation failed (403).".
                if (!response.IsSuccessStatusCode || data == null)
                {
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        LicenseId = stored.LicenseId,
                        Message = data?.Value<string>("error") ?? data?.Value<string>("message") ?? $"License validation failed ({(int)response.StatusCode})."
                    };
                }

                // A missing valid flag counts as false, a missing license_id falls back to the
                // stored one, and a missing max_concurrent_files becomes 0.
                return new LicenseValidationResult
                {
                    IsValid = data.Value<bool?>("valid") ?? false,
                    LicenseId = data.Value<string>("license_id") ?? stored.LicenseId,
                    UserId = data.Value<string>("user_id"),
                    Tier = data.Value<string>("tier"),
                    MaxConcurrentFiles = data.Value<int?>("max_concurrent_files") ?? 0,
                    ExpiresAt = data.Value<DateTime?>("expires_at"),
                    Email = data.Value<string>("email"),
                    Claimed = data.Value<bool?>("claimed") ?? false,
                    ClaimableExpired = data.Value<bool?>("claimable_expired") ?? false,
                    Message = data.Value<string>("message")
                };
            }
        }
    }
}
