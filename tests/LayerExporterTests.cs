/*
 * Tests LayerExporter, which copies chosen layers from the started application's project into a
 * separate target PerseusProject. xUnit creates a new instance for every test, so the constructor
 * builds a fresh source tree and target each time. AddTileLayer puts real image files and a
 * histogram behind each tile layer. This lets TargetFiles count the files copied into the target
 * and Saved detect a saved target. The tests cover the rebuilt group hierarchy, routing to each
 * layer's own tile layer manager, the checks that fail an export before anything is copied, and
 * cancellation between layers and within a tile copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LayerManager.Example;
using LayerManager.Stubs;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;
using Xunit;
using State = Rendario.Applications.Perseus.LayerManager.ExportLayersResult.ExportState;

namespace LayerManager.Tests
{
    public class LayerExporterTests : TestFolder
    {
        private readonly StandInApplication app;
        private readonly LayerGroup root = new LayerGroup { DisplayName = "Root" };
        private readonly LayerGroup inner = new LayerGroup { DisplayName = "Inner" };
        private readonly TileLayer first;
        private readonly TileLayer second;
        private readonly PerseusProject target;
        private readonly LayerExporter exporter;

        /// <summary>
        /// Source: Root > Inner > (First, Second), tile layers of 2 x 2 tiles with an image file
        /// each and one channel with a histogram. Target: an empty project with one group.
        /// </summary>
        public LayerExporterTests()
        {
            app = Start();
            app.Service.Initialize(app.Plugins);
            root.Layers.Add(inner);
            app.Project.LayerGroups.Add(root);
            first = AddTileLayer("First");
            second = AddTileLayer("Second");
            target = new PerseusProject(Path.Combine(Folder, "Target"));
            target.LayerGroups.Add(new LayerGroup { DisplayName = "Existing" });
            // The exporter receives the tile layer managers registered at this point; a test that
            // registers another manager builds its own exporter.
            exporter = new LayerExporter(app.Plugins.GetServices<ITileLayerManager>());
        }

        private TileLayer AddTileLayer(string name)
        {
            // Two by two tiles, so each layer owns four image files.
            var layer = new TileLayer(2, 2) { PluginGuid = app.TilePluginGuid, DisplayName = name };
            layer.ChannelDefinitions.Add(new ChannelDefinition());
            // The histogram is keyed by the channel's Guid; the export writes it to
            // Histograms/<guid>.txt in the target as '1,2,3'.
            app.Histograms.Histograms[layer.ChannelDefinitions[0].Guid] = new[] { 1, 2, 3 };
            var location = layer.GetTilesLocation(app.Project.FileSystemLocation);
            Directory.CreateDirectory(location);
            // One file per tile, named by GetImageFilename(0, 0, 0) and holding the layer name.
            foreach (TileData tile in layer.Tiles) File.WriteAllText(Path.Combine(location, tile.GetImageFilename(0, 0, 0)), name);
            inner.Layers.Add(layer);
            return layer;
        }

        private int TargetFiles(TileLayer layer)
        {
            var location = layer.GetTilesLocation(target.FileSystemLocation);
            // Gives 0 rather than throwing when the layer's tile folder was never created in the
            // target.
            return Directory.Exists(location) ? Directory.GetFiles(location).Length : 0;
        }

        /// <summary>
        /// The target counts as saved once its project.layers file exists.
        /// </summary>
        private bool Saved => File.Exists(Path.Combine(target.FileSystemLocation, "project.layers"));

        [Fact]
        public void ExportLayers_ClonesTheLayersWithTheirFilesIntoTheSameHierarchy()
        {
            var progress = new List<double>();
            var activity = new List<ILayer>();
            exporter.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
            exporter.ActivityChanged += (s, e) => activity.Add(e.CurrentLayer);

            var result = exporter.ExportLayers(app.Project, target, new List<ILayer> { first, second }, app.Histograms);

            Assert.Equal(State.Success, result.Result);
            // The source Root group is recreated after the target's own Existing group, keeping
            // the source Guids of Root and Inner.
            Assert.Equal(new[] { "Existing", "Root" }, target.LayerGroups.Select(g => g.DisplayName));
            var rootCopy = target.LayerGroups[1];
            var innerCopy = Assert.IsType<LayerGroup>(Assert.Single(rootCopy.Layers));
            Assert.Equal((root.Guid, inner.Guid, "Inner"), (rootCopy.Guid, innerCopy.Guid, innerCopy.DisplayName));
            // Inside the copied Inner group the layers come out in reverse of the requested order,
            // second before first.
            Assert.Equal(new[] { second.Guid, first.Guid }, innerCopy.Layers.Select(l => l.Guid));
            Assert.Equal((4, 4), (TargetFiles(first), TargetFiles(second)));
            foreach (var layer in new[] { first, second })
            {
                Assert.Equal("1,2,3", File.ReadAllText(Path.Combine(target.FileSystemLocation, "Histograms", $"{layer.ChannelDefinitions[0].Guid}.txt")));
            }

            // Activity is reported once per layer in request order, while progress never decreases
            // and ends at 100.
            Assert.Equal(new ILayer[] { first, second }, activity);
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100, progress.Last(), 9);
            // The tile layer manager is handed a ConfigurationProvider whose project is the
            // target.
            Assert.Same(target, Assert.IsType<ConfigurationProvider>(app.TileLayerManager.ExportConfiguration).Project);
            Assert.True(Saved);
        }

        [Fact]
        public void ARootGroupWhoseNameATargetTileLayerHas_IsCreatedInTheTarget()
        {
            // A tile layer named 'Root' in the target does not count as a matching group: a new
            // Root group is still created, holding first directly and second through the copied
            // Inner group.
            target.LayerGroups[0].Layers.Add(new TileLayer(1, 1) { DisplayName = "Root" });
            inner.Layers.Remove(first);
            root.Layers.Add(first);

            var result = exporter.ExportLayers(app.Project, target, new List<ILayer> { first, second }, app.Histograms);

            Assert.Equal(State.Success, result.Result);
            var rootCopy = target.LayerGroups[1];
            Assert.Same(rootCopy, target.FindParentLayer(target.FindLayer(first.Guid)));
            Assert.Same(rootCopy, target.FindParentLayer(target.FindParentLayer(target.FindLayer(second.Guid))));
        }

        [Fact]
        public void EachExportedTileLayer_IsHandedToTheManagerThatServesIt()
        {
            var otherManager = new StubTileLayerManager(Guid.NewGuid());
            app.Plugins.Register(otherManager.PluginGuid, otherManager);
            first.PluginGuid = otherManager.PluginGuid;

            // Built after Register, so the managers passed in include otherManager; each manager
            // then sees one OnExportLayer, for the layer whose PluginGuid it serves.
            new LayerExporter(app.Plugins.GetServices<ITileLayerManager>()).ExportLayers(app.Project, target, new List<ILayer> { first, second }, app.Histograms);

            Assert.Equal(new[] { "OnExportLayer" }, otherManager.Calls);
            Assert.Equal(new[] { "OnExportLayer" }, app.TileLayerManager.Calls);
        }

        [Fact]
        public void AClonedGroupWhoseNameATargetGroupHas_IsSkipped()
        {
            var group = new LayerGroup { DisplayName = "Existing" };
            var tiles = new LayerGroup { DisplayName = "Tiles" };
            // The target already has a group named Existing and a tile layer named Tiles.
            target.LayerGroups[0].Layers.Add(new TileLayer(1, 1) { DisplayName = "Tiles" });
            app.Project.LayerGroups.Add(group);
            app.Project.LayerGroups.Add(tiles);

            var result = exporter.ExportLayers(app.Project, target, new List<ILayer> { group, tiles }, app.Histograms);

            Assert.Equal(State.Success, result.Result);
            // Two top-level groups result: the copied Tiles group, placed first with its source
            // Guid, and the target's own Existing group, whose Guid is not the source's, so the
            // source Existing group was not added again.
            Assert.Equal(new[] { tiles.Guid, target.LayerGroups[1].Guid }, target.LayerGroups.Select(g => g.Guid));
            Assert.NotEqual(group.Guid, target.LayerGroups[1].Guid);
        }

        [Fact]
        public void LayersThatCannotBeExported_FailTheExport_NamingTheLayer()
        {
            var note = new AnnotationLayer { DisplayName = "Note" };
            var foreign = new TileLayer(1, 1) { DisplayName = "Foreign", PluginGuid = Guid.NewGuid() };
            // Exporting first once leaves it present in the target for the duplicate case below.
            exporter.ExportLayers(app.Project, target, new List<ILayer> { first }, app.Histograms);
            var cases = new Dictionary<ILayer, string>
            {
                { note, "Layer 'Note' does not support exports." },
                { first, "It is not possible to export layer 'First'. The layer already exists in the target project." },
                { foreign, "It is not possible to export layer 'Foreign'. The manager for the layer is not found in available plugins." },
            };

            foreach (var pair in cases)
            {
                // second is listed before each failing layer, yet none of its files reach the
                // target, as the last assert shows, so all layers are checked before any copying
                // starts.
                var result = exporter.ExportLayers(app.Project, target, new List<ILayer> { second, pair.Key }, app.Histograms);
                Assert.Equal(State.Failed, result.Result);
                // The exception message is the reason followed by a CRLF line break.
                Assert.Equal(pair.Value + "\r\n", result.Exception.Message);
            }

            // With the manager refusing exports, CanExportLayers gives false and ExportLayers
            // fails with the matching reason.
            app.TileLayerManager.ExportAllowed = false;
            Assert.False(exporter.CanExportLayers(target, new List<ILayer> { second }));
            Assert.Equal("It is not possible to export layer 'Second'. The export is not allowed by the layer manager.\r\n",
                exporter.ExportLayers(app.Project, target, new List<ILayer> { second }, app.Histograms).Exception.Message);
            Assert.Equal(0, TargetFiles(second));
        }

        [Fact]
        public void Cancel_BetweenLayers_StopsBeforeTheNextLayer_WithoutSaving()
        {
            // Cancelling at the first report of 50 percent or more leaves first in the target,
            // keeps second out and leaves the target unsaved.
            exporter.ProgressChanged += (s, e) => { if (e.ProgressPercentage >= 50) exporter.Cancel(); };

            var result = exporter.ExportLayers(app.Project, target, new List<ILayer> { first, second }, app.Histograms);

            Assert.Equal(State.Cancelled, result.Result);
            Assert.NotNull(target.FindLayer(first.Guid));
            Assert.Null(target.FindLayer(second.Guid));
            Assert.False(Saved);
        }

        [Fact]
        public void Cancel_DuringATileCopy_StopsTheCopy()
        {
            // Cancelling on the very first progress report leaves one of first's four tile files
            // copied and none of second's, so the copy stops between files.
            exporter.ProgressChanged += (s, e) => exporter.Cancel();

            var result = exporter.ExportLayers(app.Project, target, new List<ILayer> { first, second }, app.Histograms);

            Assert.Equal(State.Cancelled, result.Result);
            Assert.Equal((1, 0), (TargetFiles(first), TargetFiles(second)));
            Assert.False(Saved);
        }
    }
}
