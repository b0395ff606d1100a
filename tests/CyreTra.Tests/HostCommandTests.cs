using System.Linq;
using CyreTra.Core;
using CyreTra.Core.Adapter;
using CyreTra.Core.Events;
using Eto.Headless;
using Xunit;

namespace CyreTra.Tests
{
    /// <summary>The plug-in as the host stand-in loads it, and its four commands from the host's command line.</summary>
    public class HostCommandTests
    {
        [Fact]
        public void Load_StartsServicesEventsAndTheDesktopChannelForTheSavedDocument()
        {
            using var test = new TestHost();
            // global:: is needed because inside CyreTra.Tests the name CyreTra.CyreTra would bind
            // the first CyreTra to the class rather than the namespace.
            var plugIn = global::CyreTra.CyreTra.Instance;

            Assert.Same(plugIn, test.Host.PlugIn);
            Assert.Same(MelratiaDependencyInjection.Settings, plugIn.AppSettings);
            var connection = Assert.IsType<DesktopConnection>(plugIn.ConnectionManager.ActiveConnection);
            Assert.Equal(test.DocumentPath, connection.CurrentFilePath);

            var selected = 0;
            // The handler counts events, not objects, so one _SelAll must raise exactly one
            // ObjectsSelected.
            RhinoEventManager.Instance.ObjectsSelected += (s, e) => selected++;
            test.Host.Submit("_Point 1,2,3");
            test.Host.Submit("_SelAll");
            Assert.Equal(1, selected);
        }

        [Fact]
        public void LaunchMelratia_ShowsTheDesktopNotice()
        {
            using var test = new TestHost();

            Assert.True(test.Host.Submit("LaunchMelratia"));

            // Windows are read on the UI thread, and Last() takes the most recently opened one as
            // the notice.
            var notice = test.Host.OnUiThread(() => HeadlessDesktop.Windows.Last());
            Assert.Equal("Melratia", notice.Title);
            Assert.Contains("button: Get Melratia Desktop", test.Output);
        }

        [Fact]
        public void MelratiaPrompt_QuitStopsTheConnection_AndAnUnknownAnswerCancels()
        {
            using var test = new TestHost();
            var manager = MelratiaDependencyInjection.ConnectionManager;

            test.Host.Submit("Melratia");
            // "Later" is not an option the prompt accepts, so the command cancels and leaves the
            // connection running.
            test.Host.Submit("Later");
            Assert.Contains("Melratia: Cancel", test.Output);
            Assert.NotNull(manager.ActiveConnection);

            test.Host.Submit("Melratia");
            test.Host.Submit("Quit");
            // The connection stops off the test thread, so this polls for up to 10 s rather than
            // asserting at once.
            Assert.True(TestHost.WaitFor(() => manager.ActiveConnection == null));
        }

        [Fact]
        public void QuitMelratia_StopsTheConnection()
        {
            using var test = new TestHost();
            var manager = MelratiaDependencyInjection.ConnectionManager;
            Assert.NotNull(manager.ActiveConnection);

            test.Host.Submit("QuitMelratia");

            Assert.True(TestHost.WaitFor(() => manager.ActiveConnection == null));
        }

        [Fact]
        public void MelratiaAccount_OpensTheAccountWindowOnItsFirstState()
        {
            using var test = new TestHost();

            test.Host.Submit("MelratiaAccount");

            Assert.True(TestHost.WaitFor(() => test.Output.Contains("label: Welcome to Melratia")));
            Assert.Contains("[window] Melratia License", test.Output);
        }
    }
}
