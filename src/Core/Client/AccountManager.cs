/*
 * Saves the account returned by the sign-in exchange under the storage key "account" and keeps one
 * copy in memory. It also copies that account's plug-in token into
 * MelratiaHttpClient.CurrentAuthToken. Sign-in, the first read and sign-out each go through Use,
 * so the cached account, the loaded flag and the HTTP token always change together. Storage is
 * read at most once; after that every query answers from memory, including the answer that no one
 * is signed in. When no account is stored, the identity and cohort queries fall back to the
 * licence that LicenseManager keeps.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Config;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Client
{
    /// <summary>The signed-in account, as the sign-in exchange returned it.</summary>
    public class StoredAccountInfo
    {
        /// <summary>
        /// A non-empty token is what makes IsTokenAuthedAsync true, and it is the value Use passes
        /// to MelratiaHttpClient.
        /// </summary>
        public string PluginToken { get; set; }
        public string Email { get; set; }
        public string UserId { get; set; }
        public string LicenseId { get; set; }
        public string PlanId { get; set; }
        public DateTime? CurrentPeriodEnd { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public bool Granted { get; set; }
        /// <summary>
        /// Null when the exchange response had no acting_account object.
        /// </summary>
        public ActingAccountInfo ActingAccount { get; set; }
    }

    /// <summary>Whom the plug-in acts for: "individual", or "team" with the team's name.</summary>
    public class ActingAccountInfo
    {
        public string Type { get; set; }
        public string TeamName { get; set; }
    }

    /// <summary>
    /// Keeps the signed-in account (its plug-in token) in local storage and hands the token to
    /// <see cref="MelratiaHttpClient"/>.
    /// </summary>
    public class AccountManager
    {
        private const string AccountStorageKey = "account";

        private readonly MelratiaSettings _settings;
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Null together with _loaded true means a known signed-out state; _loaded false means
        /// storage has not been read yet.
        /// </summary>
        private StoredAccountInfo _account;
        private bool _loaded;

        public AccountManager(MelratiaSettings settings, LicenseManager licenseManager)
        {
            _settings = settings;
            _licenseManager = licenseManager;
        }

        /// <summary>Stores the /auth/plugin/exchange response as the signed-in account.</summary>
        public async Task StoreAccountAsync(JObject data)
        {
            // Missing string keys become null and missing flags become false; acting_account
            // counts only when it is a JSON object, so a string or null there gives no
            // ActingAccount.
            var account = new StoredAccountInfo
            {
                PluginToken = data.Value<string>("plugin_token"),
                Email = data.Value<string>("email"),
                UserId = data.Value<string>("user_id"),
                LicenseId = data.Value<string>("license_id"),
                PlanId = data.Value<string>("plan_id"),
                CurrentPeriodEnd = data.Value<DateTime?>("current_period_end"),
                CancelAtPeriodEnd = data.Value<bool?>("cancel_at_period_end") ?? false,
                Granted = data.Value<bool?>("granted") ?? false,
                ActingAccount = data["acting_account"] is JObject acting
                    ? new ActingAccountInfo { Type = acting.Value<string>("type"), TeamName = acting.Value<string>("team_name") }
                    : null
            };
            // Storage is written before Use, so if the write throws, the in-memory account and the
            // HTTP token stay as they were.
            await CrossPlatformStorage.StoreDataAsync(AccountStorageKey, account);
            Use(account);
            // The last-authed user id is saved only when the response carried a non-empty user_id
            // and settings were supplied.
            if (_settings != null && !string.IsNullOrEmpty(account.UserId))
            {
                _settings.LastAuthedUserId = account.UserId;
                _settings.Save();
            }
        }

        public async Task<StoredAccountInfo> GetStoredAccountAsync()
        {
            // Reads once; the result is cached even when it is null, so later calls return it
            // without touching storage.
            if (!_loaded)
            {
                try
                {
                    Use(await CrossPlatformStorage.RetrieveDataAsync<StoredAccountInfo>(AccountStorageKey));
                }
                catch (Exception ex)
                {
                    // A file that cannot be read or decrypted is treated as signed out; the file
                    // itself is left on disk.
                    Logger.Warning("Stored account could not be read: " + ex.Message);
                    Use(null);
                }
            }
            return _account;
        }

        /// <summary>
        /// Before the first load this only checks that the file exists, without decrypting it.
        /// </summary>
        public bool HasStoredAccount() => _loaded ? _account != null : CrossPlatformStorage.DataExists(AccountStorageKey);

        /// <summary>
        /// A stored account whose token is empty counts as not signed in.
        /// </summary>
        public async Task<bool> IsTokenAuthedAsync()
            => !string.IsNullOrEmpty((await GetStoredAccountAsync())?.PluginToken);

        /// <summary>The account's user and licence ids, else the stored licence's.</summary>
        public async Task<(string UserId, string LicenseId)> GetIdentityAsync()
        {
            var account = await GetStoredAccountAsync();
            // Any stored account wins, even one with null ids; the licence is consulted only when
            // no account is stored.
            if (account != null)
                return (account.UserId, account.LicenseId);
            var license = await _licenseManager.GetStoredLicenseInfoAsync();
            return (license?.UserId, license?.LicenseId);
        }

        public async Task<AuthCohort> GetCohortAsync()
        {
            // The order of precedence is token, then stored licence, then none.
            if (await IsTokenAuthedAsync())
                return AuthCohort.Token;
            return await _licenseManager.GetStoredLicenseInfoAsync() != null ? AuthCohort.License : AuthCohort.None;
        }

        public async Task<ActingAccountInfo> TryGetActingAccountAsync() => (await GetStoredAccountAsync())?.ActingAccount;

        public Task LogoutAsync()
        {
            CrossPlatformStorage.DeleteData(AccountStorageKey);
            Use(null);
            Logger.Info("Signed out; stored account removed.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Use is the only place that sets _account, _loaded and the HTTP token.
        /// </summary>
        private void Use(StoredAccountInfo account)
        {
            _account = account;
            _loaded = true;
            MelratiaHttpClient.CurrentAuthToken = account?.PluginToken;
        }
    }
}
