using System;
using System.IO;
using System.Threading;
using Rhino.Host;

namespace CyreTra.Tests
{
    /// <summary>
    /// The host stand-in with the plug-in loaded on a saved document, its storage, settings and
    /// data folder (where Desktop's discovery file is looked for) in a temporary folder, and its
    /// command-line output captured.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        private readonly TestStorage _storage = new TestStorage();
        private readonly StringWriter _output = new StringWriter();
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        /// <param name="dataHome">The data folder; by default the temporary folder itself.</param>
        public TestHost(string dataHome = null)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome ?? _storage.Root);
            Grasshopper.Instances.Reset();
            Rhino.PlugIns.PlugIn.SettingsRoot = Path.Combine(_storage.Root, "Rhino", "8.0", "Plug-ins");
            DocumentPath = Path.Combine(_storage.Root, "model.3dm");
            Host = RhinoHost.Start(DocumentPath, TextWriter.Synchronized(_output));
        }

        public RhinoHost Host { get; private set; }
        public string DocumentPath { get; }
        public string Root => _storage.Root;
        public string Output => _output.ToString();

        /// <summary>Exits the host and starts it again on the same document, storage and settings.</summary>
        public void Restart()
        {
            Host.Exit();
            Grasshopper.Instances.Reset();
            Rhino.RhinoDoc.SetActiveDoc(null);
            Host = RhinoHost.Start(DocumentPath, TextWriter.Synchronized(_output));
        }

        /// <summary>Waits up to 10 s for a condition that the UI thread or the plug-in's background work makes true.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        public void Dispose()
        {
            Host.Exit();
            Grasshopper.Instances.Reset();
            Rhino.RhinoDoc.SetActiveDoc(null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            _storage.Dispose();
        }
    }
}
