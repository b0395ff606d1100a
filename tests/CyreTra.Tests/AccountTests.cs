/*
 * Drives the account window end to end. Each test either starts an in-process BackendServer or
 * leaves it off so the server is unreachable, and may seed an earlier license into storage. It
 * then submits the MelratiaAccount command through TestHost and watches the view model's
 * CurrentState, the stored records and the host's console output. For sign-in, the plug-in logs an
 * address carrying the port it listens on, and the test's HttpClient fetches that address as a
 * browser would. SignIn, OpenAccountWindow and WaitForBrowserUrl are internal static so ChatTests
 * and FloatingButtonTests can reuse them with their own TestHost.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using CyreTra.Core;
using CyreTra.Core.Client;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Update;
using CyreTra.UI.ViewModels;
using CyreTra.UI.Views;
using Eto.Headless;
using MelratiaBackend;
using Xunit;

namespace CyreTra.Tests
{
    /// <summary>
    /// The account window as MelratiaAccount opens it, with DevelopmentMode on and the backend
    /// stand-in running in this process where DevelopmentMode points.
    /// </summary>
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// Key of the license that StoreEarlierLicense seeds; the claim test passes the same value
        /// to MarkClaimable, so the backend treats exactly that seeded license as claimable.
        /// </summary>
        private const string LicenseKey = "MLR1-2345-6789-ABCD";
        /// <summary>
        /// Matches the sign-in address in the output. Group 1 captures the port query value, and
        /// the trailing [^' ]* keeps any further query text up to a quote or space, so the whole
        /// match can be fetched. For example, "...device?port=51234&amp;x=1" gives group 1 = 51234.
        /// </summary>
        private static readonly Regex BrowserUrl = new Regex(@"http://localhost:3000/signin/device\?port=(\d+)[^' ]*");
        private readonly TestHost _test = new TestHost();
        private readonly HttpClient _browser = new HttpClient();
        /// <summary>
        /// Stays null until StartBackend runs; the unreachable-server test never starts one, hence
        /// the null-conditional dispose.
        /// </summary>
        private BackendServer _backend;

        public AccountTests()
        {
            // The setting lives on the shared plug-in instance and is process-wide, so every test
            // sets it before any window opens.
            global::CyreTra.CyreTra.Instance.AppSettings.DevelopmentMode = true;
            // UpdateRequiredHandler keeps static state; resetting it both here and in Dispose
            // keeps one test's update-required flag and minimum version out of the next.
            UpdateRequiredHandler.Reset();
        }

        public void Dispose()
        {
            // The host goes first, before the backend and the browser client it may still be
            // using.
            _test.Dispose();
            _backend?.Dispose();
            _browser.Dispose();
            UpdateRequiredHandler.Reset();
        }

        private void StartBackend(Version minimumPluginVersion = null)
        {
            // The minimum version is passed through as given (null unless a test supplies one, as
            // UpdateRequired does with 99.0). TextWriter.Null discards the backend's log, because
            // these tests assert on the host's output instead.
            _backend = new BackendServer(new BackendOptions { MinimumPluginVersion = minimumPluginVersion }, TextWriter.Null);
            _backend.Start();
        }

        /// <summary>
        /// Seeds the "license" record with a beta-tier license so that opening the window begins by
        /// validating it. The async store is blocked on so the record exists before the window
        /// opens.
        /// </summary>
        private static void StoreEarlierLicense() =>
            CrossPlatformStorage.StoreDataAsync("license", new StoredLicenseInfo { LicenseId = "lic-1", LicenseKey = LicenseKey, Tier = "beta" }).GetAwaiter().GetResult();

        private LicenseManagementViewModel OpenAccountWindow() => OpenAccountWindow(_test);

        /// <summary>
        /// Submits the command, then finds the LicenseManagementView on the UI thread and reads its
        /// private _viewModel field by reflection. Single fails the test if no window or more than
        /// one is open, which is why UpdateRequired closes the window before reopening it.
        /// </summary>
        internal static LicenseManagementViewModel OpenAccountWindow(TestHost test)
        {
            test.Host.Submit("MelratiaAccount");
            var view = test.Host.OnUiThread(() => HeadlessDesktop.Windows.OfType<LicenseManagementView>().Single());
            return (LicenseManagementViewModel)typeof(LicenseManagementView)
                .GetField("_viewModel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
        }

        /// <summary>
        /// Text rendering of the open account window, for asserting on labels as a user would see
        /// them.
        /// </summary>
        private string AccountWindowText() =>
            _test.Host.OnUiThread(() => HeadlessDesktop.Describe(HeadlessDesktop.Windows.OfType<LicenseManagementView>().Single()));

        private Match WaitForBrowserUrl() => WaitForBrowserUrl(_test);

        /// <summary>The address the plug-in failed to open in a browser, from its log on the command line.</summary>
        private static Match WaitForBrowserUrl(TestHost test)
        {
            // Polls the accumulated output until an address appears; since the output only grows,
            // Last picks the most recently logged address when there are several.
            Assert.True(TestHost.WaitFor(() => BrowserUrl.IsMatch(test.Output)));
            return BrowserUrl.Matches(test.Output).Last();
        }

        /// <summary>
        /// Asserting Submit's result turns a click line the host did not accept into a test
        /// failure.
        /// </summary>
        private void Click(string text) => Assert.True(_test.Host.Submit("click " + text));

        private void SignIn() => SignIn(_test, _browser);

        /// <summary>Signs in from MelratiaAccount, opening the logged address as a browser would.</summary>
        internal static void SignIn(TestHost test, HttpClient browser)
        {
            // Waiting for WelcomeSignIn makes sure the sign-in page, and its Sign In button, is
            // showing before the click.
            var vm = OpenAccountWindow(test);
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.WelcomeSignIn));
            Assert.True(test.Host.Submit("click Sign In"));
            // Fetching the logged address completes the sign-in as the user's browser would, and
            // the page must answer with a success status.
            var page = browser.GetAsync(WaitForBrowserUrl(test).Value).GetAwaiter().GetResult();
            Assert.True(page.IsSuccessStatusCode);
            // Sign-in counts as finished once the "Separate chats per account" label has been
            // written to the output; callers assert on the stored account only after this.
            Assert.True(TestHost.WaitFor(() => test.Output.Contains("label: Separate chats per account")));
        }

        [Fact]
        public void SignIn_StoresTheAccount_ConnectsTheDocument_AndReopensOnAccountInfo()
        {
            StartBackend();

            SignIn();

            // The stored account must carry the backend's e-mail and a non-empty plugin token.
            // Sign-in also turns AutoStart on, connects the open document (the active connection's
            // file path) and opens the Getting Started window.
            var account = MelratiaDependencyInjection.AccountManager.GetStoredAccountAsync().GetAwaiter().GetResult();
            Assert.Equal("user@melratia.localhost", account.Email);
            Assert.False(string.IsNullOrEmpty(account.PluginToken));
            Assert.True(MelratiaDependencyInjection.Settings.AutoStart);
            Assert.Equal(_test.DocumentPath, MelratiaDependencyInjection.ConnectionManager.ActiveConnection.CurrentFilePath);
            Assert.Contains("[window] Melratia — Getting Started", _test.Output);

            // Reopening after sign-in starts directly in AccountInfo, with the signed-in e-mail
            // shown.
            var vm = OpenAccountWindow();
            Assert.Equal(LicenseManagementState.AccountInfo, vm.CurrentState);
            Assert.Contains("label: user@melratia.localhost", AccountWindowText());
        }

        [Fact]
        public void RefusedCode_ShowsTheServersErrorOnTheWelcomePage()
        {
            StartBackend();
            var vm = OpenAccountWindow();
            Click("Sign In");
            // The port from the logged address is where the plug-in waits for the browser to
            // return with a code.
            var port = WaitForBrowserUrl().Groups[1].Value;

            // Delivers a code the backend never issued straight to that port, skipping the sign-in
            // page, so the backend refuses the exchange.
            _browser.GetAsync($"http://127.0.0.1:{port}/?code=not-issued").GetAwaiter().GetResult();

            // Both conditions are awaited together because the state is already WelcomeSignIn
            // before the error arrives. The message shown is the server's text, and no token may
            // be stored.
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.WelcomeSignIn && vm.ErrorMessage.Length > 0));
            Assert.Equal("This sign-in code is invalid or was already used.", vm.ErrorMessage);
            Assert.False(MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void SignOut_ReturnsToTheWelcomePage_AndForgetsTheAccount()
        {
            StartBackend();
            SignIn();
            var vm = OpenAccountWindow();

            // Signing out must drop the token and also delete the stored "account" record.
            Click("Sign out");

            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.WelcomeSignIn));
            Assert.False(MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync().GetAwaiter().GetResult());
            Assert.False(CrossPlatformStorage.DataExists("account"));
        }

        [Fact]
        public void EarlierLicense_RefusedByTheServer_ShowsInvalidLicense_ThenSignIn()
        {
            StartBackend();
            // The backend has not been told this key is claimable, so validating the seeded
            // license gets a plain refusal.
            StoreEarlierLicense();

            var vm = OpenAccountWindow();

            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.InvalidLicense));
            Assert.Equal("This license has expired. Sign in with a Melratia account to keep using Melratia.", vm.ErrorMessage);
            // From InvalidLicense, the Sign In button leads to the welcome sign-in page.
            Click("Sign In");
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.WelcomeSignIn));
        }

        [Fact]
        public void EarlierLicense_ServerUnreachable_ClearLicense_ThenRetryGoesToSignIn()
        {
            // No backend is started, so validation cannot reach a server; the window lands in
            // ServerUnreachable with the status "Unconfirmed".
            StoreEarlierLicense();

            var vm = OpenAccountWindow();

            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.ServerUnreachable));
            Assert.Equal("Unconfirmed", vm.ValidationStatus);
            // ClearLicenseCommand must be executable in this state. Running it removes the stored
            // license, so Retry has nothing left to validate and goes to sign-in.
            Assert.True(vm.ClearLicenseCommand.CanExecute(null));
            vm.ClearLicenseCommand.Execute(null);
            Assert.False(CrossPlatformStorage.DataExists("license"));
            Click("Retry");
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.WelcomeSignIn));
        }

        [Fact]
        public void ClaimableRefusal_ClaimsThroughTheBrowser_AndCompletesTheAccountSetup()
        {
            StartBackend();
            // Marking the seeded key claimable changes the refusal into a migration offer, which
            // the window shows as BetaMigration.
            _backend.MarkClaimable(LicenseKey);
            StoreEarlierLicense();
            var vm = OpenAccountWindow();
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.BetaMigration));

            // Set Up My Account starts a browser sign-in just like Sign In. Completing it claims
            // the license: the old license record is removed, a token is stored and the claimed
            // e-mail is shown.
            Click("Set Up My Account");
            _browser.GetAsync(WaitForBrowserUrl().Value).GetAwaiter().GetResult();

            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.AccountSetupComplete));
            Assert.Equal("user@melratia.localhost", vm.ClaimEmail);
            Assert.False(CrossPlatformStorage.DataExists("license"));
            Assert.True(MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void UpdateRequired_ShowsTheDialogOnce_AndOpensThePackageManager()
        {
            // A minimum version of 99.0 makes the backend report that an update is required, while
            // the window itself still ends in InvalidLicense.
            StartBackend(new Version(99, 0));
            StoreEarlierLicense();

            var vm = OpenAccountWindow();
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.InvalidLicense));
            // Closing and reopening the window runs validation a second time, and the update
            // dialog must still have appeared only once.
            _test.Host.Submit("close Melratia License");
            vm = OpenAccountWindow();
            Assert.True(TestHost.WaitFor(() => vm.CurrentState == LicenseManagementState.InvalidLicense));

            Assert.True(UpdateRequiredHandler.IsUpdateRequired);
            Assert.Equal("99.0", UpdateRequiredHandler.LastMinimumVersion);
            // Exactly one "Update Required" window in the whole output proves the second
            // validation did not show the dialog again.
            Assert.Single(Regex.Matches(_test.Output, @"\[window\] Melratia — Update Required"));
            Click("Open Package Manager");
            Assert.Contains("Package Manager opened", _test.Output);
        }
    }
}
