/*
 * Tests that deleting one channel of a tile layer, through the layer service or through
 * TileLayerChannelDeleter directly, removes that channel's data and moves each higher channel down
 * one index. The fixture writes each image and pyramid file with the Guid of its channel as its
 * text, so reading a file after the deletion shows which channel's data now sits at which index.
 * The tests check the image files, pyramid folders, preprocess parameters, histograms, stitching
 * data, events and viewer suspension. They also cover a refused deletion and a failing file
 * command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LayerManager.Example;
using Maps.Common.Types;
using Maps.Plugins.Data;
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
            // This snapshot keeps the original order. The deletion changes
            // layer.ChannelDefinitions in place, so the assertions compare against this list.
            channels = layer.ChannelDefinitions.ToList();
            var location = layer.GetTilesLocation(app.Project.FileSystemLocation);
            for (var c = 0; c < 4; c++)
            {
                // A 2 × 2 layer with 2 planes and 2 time frames gives 4 × 2 × 2 = 16 image files
                // per channel, 64 in all.
                foreach (var image in Images(c)) WriteFile(Path.Combine(location, image), channels[c].Guid.ToString());
                WriteFile(Path.Combine(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, c), "level0"), channels[c].Guid.ToString());
                // Each histogram holds only its channel index, so it can be traced to its channel.
                app.Histograms.Histograms[channels[c].Guid] = new[] { c };
            }

            // Index -1 gives the folder that holds the parameters shared by all channels. Their
            // names p0 to p3 mark the channel order, so the list can be checked after the
            // deletion.
            new MultiChannelPreprocessParameters { Channels = { "p0", "p1", "p2", "p3" } }
                .WriteToFile(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, -1));
        }

        /// <summary>
        /// Every tile is paired with every time frame and plane, so this yields the 16 file names
        /// of one channel index, taken from the layer as it is at the time of the call.
        /// </summary>
        private IEnumerable<string> Images(int channel) =>
            from TileData tile in layer.Tiles from t in new[] { 0, 1 } from p in new[] { 0, 1 } select tile.GetImageFilename(channel, p, t);

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// A map from each file path under the tiles folder to its text. Comparing two such maps
        /// shows whether anything on disk was added, removed or rewritten.
        /// </summary>
        private Dictionary<string, string> FilesOnDisk() => Directory
            .GetFiles(layer.GetTilesLocation(app.Project.FileSystemLocation), "*", SearchOption.AllDirectories)
            .ToDictionary(file => file, File.ReadAllText);

        [Fact]
        public void DeleteChannelInTileLayer_ShiftsTheHigherChannelsDown_OnDiskAndInTheLayer()
        {
            // Channel 1 is deleted. Old channels 2 and 3 are expected to take indices 1 and 2.
            app.Service.DeleteChannelInTileLayer(layer, channels[1]);

            var location = layer.GetTilesLocation(app.Project.FileSystemLocation);
            Assert.Equal(new[] { channels[0], channels[2], channels[3] }, layer.ChannelDefinitions);
            for (var c = 0; c < 3; c++)
            {
                // Each file at index c must hold the Guid of the channel now at c. This proves the
                // files were moved along with the definitions and not just renamed.
                Assert.All(Images(c), image => Assert.Equal(layer.ChannelDefinitions[c].Guid.ToString(), File.ReadAllText(Path.Combine(location, image))));
                Assert.Equal(layer.ChannelDefinitions[c].Guid.ToString(),
                    File.ReadAllText(Path.Combine(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, c), "level0")));
            }

            // With three channels left, the tiles give no file name for index 3 at all.
            Assert.All(Images(3), Assert.Null);
            // 3 channels of 16 images and a pyramid each, the parameters and the stitching data.
            Assert.Equal(3 * 16 + 3 + 2, Directory.GetFiles(location, "*", SearchOption.AllDirectories).Length);
            // The top index's pyramid folder is gone, because its contents moved down to index 2.
            Assert.False(Directory.Exists(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, 3)));
            Assert.Equal(new[] { "p0", "p2", "p3" },
                MultiChannelPreprocessParameters.ReadFromFile(PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, -1)).Channels);
            // The deleted channel's histogram is unregistered, and the histograms of the remaining
            // channels are kept.
            Assert.False(app.Histograms.Histograms.ContainsKey(channels[1].Guid));
            var stitching = StitchingDataStoreManager.LoadTileLayerStitchData(layer, app.Project.FileSystemLocation);
            // The stitching data saved on disk agrees with the layer and names no image for index
            // 3 either.
            Assert.Null(stitching.Tiles[0].GetImageFilename(3, 0, 0));
            // The layer is refreshed exactly once after the deletion.
            Assert.Equal(new[] { layer }, app.Pyramids.Refreshed);
            // The suspension taken during the deletion has been released.
            Assert.Equal(0, app.Viewer.Suspensions);
        }

        [Fact]
        public void AChannelOfACircleMaskedLayer_WhoseOutsideTilesHaveNoFiles_IsDeleted()
        {
            var circle = app.Service.CreateNewTileLayer(new TileLayerCreationParameters
            {
                Width = new Length(0.5e-3), Height = new Length(0.5e-3), AreaRotation = new Angle(0), CoverBounds = true
            });
            circle.MaskShape = MaskShape.Circle;
            circle.ChannelDefinitions.AddRange(Enumerable.Range(0, 3).Select(i => new ChannelDefinition()));
            var definitions = circle.ChannelDefinitions.ToList();
            var location = circle.GetTilesLocation(app.Project.FileSystemLocation);
            // Only the queued tiles get files. The 4 tiles outside the circle have none, and the
            // deletion must still succeed.
            var acquired = circle.Tiles.Cast<TileData>().Where(tile => tile.Queued).ToList();
            string Pyramid(int channel) => PerseusImagePyramidManager.GetPyramidLocation(app.Project, circle, channel);
            for (var c = 0; c < 3; c++)
            {
                foreach (var tile in acquired) WriteFile(Path.Combine(location, tile.GetImageFilename(c, 0, 0)), definitions[c].Guid.ToString());
                // Channel 2 has no pyramid folder, so after deleting channel 1 there is nothing to
                // move into index 1.
                if (c < 2) WriteFile(Path.Combine(Pyramid(c), "level0"), definitions[c].Guid.ToString());
            }

            new MultiChannelPreprocessParameters { Channels = { "p0", "p1", "p2" } }.WriteToFile(Pyramid(-1));

            Assert.True(new TileLayerChannelDeleter(app.Project, circle, definitions[1]).Run());

            // 36 tiles minus the 4 masked corners gives 32 acquired tiles.
            Assert.Equal((6u, 6u, 32), (circle.Rows, circle.Columns, acquired.Count));
            // Two channels remain, each with 32 images, so 64 tif files.
            Assert.Equal(2 * 32, Directory.GetFiles(location, "*.tif").Length);
            // Channel 2's images now sit at index 1 on every acquired tile.
            Assert.All(acquired, tile => Assert.Equal(definitions[2].Guid.ToString(), File.ReadAllText(Path.Combine(location, tile.GetImageFilename(1, 0, 0)))));
            // The channel pyramid folders are subfolders of the index -1 folder. Only index 0 is
            // left, because channel 1's folder was removed and channel 2 had no folder to move.
            Assert.Equal(new[] { Pyramid(0) }, Directory.GetDirectories(Pyramid(-1)));
            Assert.Equal(new[] { "p0", "p2" }, MultiChannelPreprocessParameters.ReadFromFile(Pyramid(-1)).Channels);
            Assert.Equal(new[] { definitions[0], definitions[2] }, circle.ChannelDefinitions);
        }

        [Fact]
        public void Run_ReportsStartProgressAndEnd_WithTheViewerSuspended()
        {
            var deleter = new TileLayerChannelDeleter(app.Project, layer, channels[2]);
            var events = new List<string>();
            var progress = new List<double>();
            deleter.Started += (s, e) => events.Add("started");
            // Every progress report must arrive while the viewer is suspended exactly once.
            deleter.ProgressChanged += (s, e) => { progress.Add(e.ProgressPercentage); Assert.Equal(1, app.Viewer.Suspensions); };
            // On success the exception is null, so the text becomes "finished " with a trailing
            // space.
            deleter.Finished += (s, e) => events.Add("finished " + e.Exception);

            Assert.True(deleter.Run());

            Assert.Null(deleter.ResultException);
            // Started and Finished are each raised once, in that order.
            Assert.Equal(new[] { "started", "finished " }, events);
            Assert.Equal(100, progress.Last());
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(0, app.Viewer.Suspensions);
        }

        [Fact]
        public void Run_RefusesAChannelNotInTheLayer_AndTheRegistrationChannel_ChangingNothing()
        {
            var before = FilesOnDisk();
            // Two refused cases: a new definition that is not in the layer, and the layer's first
            // channel, which the test name calls the registration channel.
            foreach (var channel in new[] { new ChannelDefinition(), channels[0] })
            {
                var deleter = new TileLayerChannelDeleter(app.Project, layer, channel);
                Exception finishedWith = null;
                deleter.Finished += (s, e) => finishedWith = e.Exception;

                // Run returns false instead of throwing. The reason goes into ResultException, and
                // the same exception object is passed to Finished.
                Assert.False(deleter.Run());

                Assert.IsType<InvalidOperationException>(deleter.ResultException);
                Assert.Same(deleter.ResultException, finishedWith);
            }

            // A refusal leaves every file, the channel list and the viewer suspension count
            // unchanged.
            Assert.Equal(before, FilesOnDisk());
            Assert.Equal(channels, layer.ChannelDefinitions);
            Assert.Equal(0, app.Viewer.Suspensions);
        }

        [Fact]
        public void AFileCommandThatFails_EndsTheRunWithAnIOException_ThatTheServiceLogs()
        {
            // A file where channel 1's pyramid folder was: channel 2's folder cannot move there.
            var pyramid = PerseusImagePyramidManager.GetPyramidLocation(app.Project, layer, 1);
            Directory.Delete(pyramid, true);
            // An empty file now stands at the path of channel 1's pyramid folder.
            File.WriteAllText(pyramid, "");

            app.Service.DeleteChannelInTileLayer(layer, channels[1]);

            Assert.Contains($"ERROR Error when deleting channel {channels[1].Guid} of tile layer Grid: I/O error during channel deletion.",
                app.Log.ToString());
            // After the failed run the layer still lists all four channels in their original
            // order.
            Assert.Equal(channels, layer.ChannelDefinitions);
        }
    }
}
