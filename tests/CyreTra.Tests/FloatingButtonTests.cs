/*
 * Tests the floating button, its right-click menu, and the notice shown when Desktop hands a
 * document over for another account. The constructor starts, in order, a temporary XDG_DATA_HOME,
 * an in-process DesktopServer and BackendServer, and then the host, so the host's Desktop
 * connection can come up without any sign-in. Dispose tears these down and restores the variable.
 * Button() looks up the AgentFloatingButton window on the UI thread and returns null when none is
 * shown, which is how the tests check visibility.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using CyreTra.Core;
using CyreTra.Core.Adapter;
using CyreTra.Core.Common;
using CyreTra.Core.Connection;
using CyreTra.UI.Controls;
using Eto.Headless;
using MelratiaBackend;
using MelratiaDesktop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyreTra.Tests
{
    /// <summary>
    /// The floating button and its menu, and Desktop's hand-off note, with the Desktop and backend
    /// stand-ins running and the host's data folder (where Desktop writes its files) temporary.
    /// </summary>
    public class FloatingButtonTests : IDisposable
    {
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "cyretra-tests", Guid.NewGuid().ToString("N"));
        private readonly BackendServer _backend = new BackendServer(new BackendOptions(), TextWriter.Null);
        private readonly HttpClient _browser = new HttpClient();
        private readonly DesktopServer _desktop;
        private readonly TestHost _test;

        public FloatingButtonTests()
        {
            Directory.CreateDirectory(_dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            _desktop = new DesktopServer(DesktopServer.NewEndpointName(), PipeProof.NewToken(), TextWriter.Null, DesktopDiscovery.DefaultSignalPath());
            _desktop.Start();
            _backend.Start();
            _test = new TestHost(_dataHome);
            // AccountTests.SignIn relies on this setting to reach the in-process backend.
            global::CyreTra.CyreTra.Instance.AppSettings.DevelopmentMode = true;
        }

        public void Dispose()
        {
            _test.Dispose();
            _desktop.Dispose();
            _backend.Dispose();
            _browser.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            try { Directory.Delete(_dataHome, true); } catch (IOException) { }
        }

        private IMelratiaConnection Connection => MelratiaDependencyInjection.ConnectionManager.ActiveConnection;

        private AgentFloatingButton Button() => _test.Host.OnUiThread(() => HeadlessDesktop.Windows.OfType<AgentFloatingButton>().FirstOrDefault());

        [Fact]
        public void Button_ShowsOnceTheConnectionIsUp_OnlyForASignedInAccount()
        {
            // With the connection up but no account signed in, the button must stay hidden; the
            // 500 ms sleep gives a late button time to show before its absence is asserted.
            Assert.True(TestHost.WaitFor(() => Connection?.Status == ConnectionStatus.Connected));
            Thread.Sleep(500);
            Assert.Null(Button());

            AccountTests.SignIn(_test, _browser);

            // After sign-in the button appears, and the connection stays Connected.
            Assert.True(TestHost.WaitFor(() => Button() != null));
            Assert.Equal(ConnectionStatus.Connected, Connection.Status);
        }

        [Fact]
        public void Menu_TogglesAutoStartIntoTheSettings_AndQuitStopsTheConnection()
        {
            AccountTests.SignIn(_test, _browser);
            Assert.True(TestHost.WaitFor(() => Button() != null));

            Assert.True(_test.Host.Submit("rightclick AgentFloatingButton"));
            // The menu item's text shows the current value, On. Clicking it turns AutoStart off,
            // and false is already in settings.json in the test root when the file is read right
            // after.
            Assert.True(_test.Host.Submit("click AutoStart: On"));
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(_test.Root, "settings.json")));
            Assert.False((bool)saved["AutoStart"]);

            Assert.True(_test.Host.Submit("rightclick AgentFloatingButton"));
            // Quit Melratia removes the active connection, and the button goes away with it.
            Assert.True(_test.Host.Submit("click Quit Melratia"));
            Assert.True(TestHost.WaitFor(() => Connection == null));
            Assert.Null(Button());
        }

        [Fact]
        public void HandOffNote_ForAnotherAccount_ShowsTheNotice_AndAStaleOneIsIgnored()
        {
            // Waits until the plug-in has given the document a GUID, then saves it to DocumentPath
            // before the hand-off notes are written for it.
            Assert.True(TestHost.WaitFor(() => _test.Host.OnUiThread(() => FileIntegrityManager.GetExistingDocumentGUID()) != null));
            _test.Host.Submit("_Save");

            // An intent timestamped three minutes ago is stale: reopening the file must delete
            // that note.
            var stale = _desktop.WriteOpenIntent(_test.DocumentPath, "other-user", DateTimeOffset.UtcNow.AddMinutes(-3));
            _test.Host.Submit("_Open " + _test.DocumentPath);
            Assert.True(TestHost.WaitFor(() => !File.Exists(stale)));
            // A fresh intent for another user makes the reopen show the "Different Melratia
            // account" notice, and Single proves the stale note produced none.
            _desktop.WriteOpenIntent(_test.DocumentPath, "other-user");
            _test.Host.Submit("_Open " + _test.DocumentPath);

            Assert.True(TestHost.WaitFor(() => _test.Output.Contains("label: Different Melratia account")));
            Assert.Single(Regex.Matches(_test.Output, "label: Different Melratia account"));
        }
    }
}
