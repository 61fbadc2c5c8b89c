using System;
using System.IO;
using LayerManager.Example;
using Xunit;

// MapsServices is one registry for the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LayerManager.Tests
{
    /// <summary>
    /// A new empty folder per test, and the application wired in it as the example wires it.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "layermanager-tests", Guid.NewGuid().ToString());

        protected StandInApplication Start(params string[] modes)
        {
            return new StandInApplication(Folder, modes.Length == 0 ? new[] { "SEM" } : modes);
        }

        public void Dispose()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
