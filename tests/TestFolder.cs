using System;
using System.IO;
using LayerManager.Example;
using Maps.Common.Utils;
using Rendario.Applications.Perseus.Project;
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

        /// <summary>
        /// A template of the app's tile plug-in for the mode, not yet known to the service.
        /// </summary>
        protected static TileSetTemplate NewTemplate(StandInApplication app, string name, string mode = "SEM", bool isFactory = false)
        {
            return new TileSetTemplate
            {
                DisplayName = name, Mode = mode, IsFactory = isFactory,
                TileLayer = new TileLayer(2, 3) { PluginGuid = app.TilePluginGuid }
            };
        }

        /// <summary>
        /// A 3 x 4 tile layer of the app's tile plug-in, in the project's first group.
        /// </summary>
        protected static TileLayer AddLayer(StandInApplication app, string name = "Grid")
        {
            var layer = new TileLayer(3, 4) { PluginGuid = app.TilePluginGuid, DisplayName = name };
            app.Project.LayerGroups[0].Layers.Add(layer);
            return layer;
        }

        protected static void WriteTemplate(string path, TileSetTemplate template)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = new FileStream(path, FileMode.Create)) DataContractSerializer.Serialize(stream, template);
        }

        protected static TileSetTemplate ReadTemplate(string path)
        {
            using (var stream = File.OpenRead(path)) return DataContractSerializer.Deserialize<TileSetTemplate>(stream);
        }

        public void Dispose()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
