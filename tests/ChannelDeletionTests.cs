using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LayerManager.Example;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Xunit;

namespace LayerManager.Tests
{
    public class ChannelDeletionTests : TestFolder
    {
        private readonly StandInApplication app;
        private readonly TileLayer layer;
        private readonly List<ChannelDefinition> channels;

        /// <summary>
        /// A 2 x 2 layer of 2 planes, 2 time frames and 4 channels, each image file holding the
        /// Guid of its channel, each channel with a pyramid folder and a histogram.
        /// </summary>
        public ChannelDeletionTests()
        {
            app = Start();
            app.Service.Initialize(app.Plugins);
            layer = AddLayer(app);
            layer.Rows = layer.Columns = 2;
            layer.Planes = layer.TimeFrames = 2;
            layer.ChannelDefinitions.AddRange(Enumerable.Range(0, 4).Select(i => new ChannelDefinition()));
            channels = layer.ChannelDefinitions.ToList();
            var location = layer.GetTilesLocation(app.Project.FileSystemLocation);
            for (var c = 0; c < 4; c++)
            {
                foreach (var image in Images(c)) WriteFile(Path.Combine(location, image), channels[c].Guid.ToString());
                WriteFile(Path.Combine(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, c), "level0"), channels[c].Guid.ToString());
                app.Histograms.Histograms[channels[c].Guid] = new[] { c };
            }

            new MultiChannelPreprocessParameters { Channels = { "p0", "p1", "p2", "p3" } }
                .WriteToFile(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, -1));
        }

        private IEnumerable<string> Images(int channel) =>
            from TileData tile in layer.Tiles from t in new[] { 0, 1 } from p in new[] { 0, 1 } select tile.GetImageFilename(channel, p, t);

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private Dictionary<string, string> FilesOnDisk() => Directory
            .GetFiles(layer.GetTilesLocation(app.Project.FileSystemLocation), "*", SearchOption.AllDirectories)
            .ToDictionary(file => file, File.ReadAllText);

        [Fact]
        public void DeleteChannelInTileLayer_ShiftsTheHigherChannelsDown_OnDiskAndInTheLayer()
        {
            app.Service.DeleteChannelInTileLayer(layer, channels[1]);

            var location = layer.GetTilesLocation(app.Project.FileSystemLocation);
            Assert.Equal(new[] { channels[0], channels[2], channels[3] }, layer.ChannelDefinitions);
            for (var c = 0; c < 3; c++)
            {
                Assert.All(Images(c), image => Assert.Equal(layer.ChannelDefinitions[c].Guid.ToString(), File.ReadAllText(Path.Combine(location, image))));
                Assert.Equal(layer.ChannelDefinitions[c].Guid.ToString(),
                    File.ReadAllText(Path.Combine(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, c), "level0")));
            }

            Assert.All(Images(3), Assert.Null);
            // 3 channels of 16 images and a pyramid each, the parameters and the stitching data.
            Assert.Equal(3 * 16 + 3 + 2, Directory.GetFiles(location, "*", SearchOption.AllDirectories).Length);
            Assert.False(Directory.Exists(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, 3)));
            Assert.Equal(new[] { "p0", "p2", "p3" },
                MultiChannelPreprocessParameters.ReadFromFile(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, -1)).Channels);
            Assert.False(app.Histograms.Histograms.ContainsKey(channels[1].Guid));
            var stitching = StitchingDataStoreManager.LoadTileLayerStitchData(layer, app.Project.FileSystemLocation);
            Assert.Null(stitching.Tiles[0].GetImageFilename(3, 0, 0));
            Assert.Equal(new[] { layer }, app.Pyramids.Refreshed);
            Assert.Equal(0, app.Viewer.Suspensions);
        }

        [Fact]
        public void Run_ReportsStartProgressAndEnd_WithTheViewerSuspended()
        {
            var deleter = new TileLayerChannelDeleter(app.Project, layer, channels[2]);
            var events = new List<string>();
            var progress = new List<double>();
            deleter.Started += (s, e) => events.Add("started");
            deleter.ProgressChanged += (s, e) => { progress.Add(e.ProgressPercentage); Assert.Equal(1, app.Viewer.Suspensions); };
            deleter.Finished += (s, e) => events.Add("finished " + e.Exception);

            Assert.True(deleter.Run());

            Assert.Null(deleter.ResultException);
            Assert.Equal(new[] { "started", "finished " }, events);
            Assert.Equal(100, progress.Last());
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(0, app.Viewer.Suspensions);
        }

        [Fact]
        public void Run_RefusesAChannelNotInTheLayer_AndTheRegistrationChannel_ChangingNothing()
        {
            var before = FilesOnDisk();
            foreach (var channel in new[] { new ChannelDefinition(), channels[0] })
            {
                var deleter = new TileLayerChannelDeleter(app.Project, layer, channel);
                Exception finishedWith = null;
                deleter.Finished += (s, e) => finishedWith = e.Exception;

                Assert.False(deleter.Run());

                Assert.IsType<InvalidOperationException>(deleter.ResultException);
                Assert.Same(deleter.ResultException, finishedWith);
            }

            Assert.Equal(before, FilesOnDisk());
            Assert.Equal(channels, layer.ChannelDefinitions);
            Assert.Equal(0, app.Viewer.Suspensions);
        }

        [Fact]
        public void AFileCommandThatFails_EndsTheRunWithAnIOException_ThatTheServiceLogs()
        {
            File.Delete(Path.Combine(layer.GetTilesLocation(app.Project.FileSystemLocation), Images(2).Last()));

            app.Service.DeleteChannelInTileLayer(layer, channels[1]);

            Assert.Contains($"ERROR Error when deleting channel {channels[1].Guid} of tile layer Grid: I/O error during channel deletion.",
                app.Log.ToString());
            Assert.Equal(channels, layer.ChannelDefinitions);
        }
    }
}
