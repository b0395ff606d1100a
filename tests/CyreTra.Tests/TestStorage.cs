using System;
using System.IO;
using CyreTra.Core.Common.Storage;

namespace CyreTra.Tests
{
    /// <summary>Points the plug-in's storage at a fresh temporary folder for one test.</summary>
    public sealed class TestStorage : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "cyretra-tests", Guid.NewGuid().ToString("N"));

        public TestStorage() => StoragePathProvider.SetTestRoot(Root);

        public void Dispose()
        {
            StoragePathProvider.ClearTestRoot();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
