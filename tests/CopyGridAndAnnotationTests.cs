/*
 * Runs the layer service's CopyGrid and CreateNewAnnotationLayer on an application built by Start,
 * with Service.Initialize called first in each test. The copy tests show that a copy gets a new
 * Guid, a unique name and its source's grid and analytics settings. They also show that the
 * source's TransformHistory is folded into the copy's origin, rotation and column count, while the
 * copy's own history starts empty. The annotation test checks names, colours, fonts and the
 * MicroscopeData on each new layer, and that the annotation manager hears of each layer in
 * creation order.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using Maps.Plugins.Adapters;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using Xunit;

namespace LayerManager.Tests
{
    public class CopyGridAndAnnotationTests : TestFolder
    {
        /// <summary>
        /// Builds a Length in millimetres; positions are read back through RawValue, where 1 mm
        /// shows as 1e-3.
        /// </summary>
        private static Length Mm(double value) => new Length(value, LinearUnit.Millimeters);

        [Fact]
        public void CopyGrid_AddsACopyWithItsOwnIdentity_NamedUniquely()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var source = AddLayer(app, "Grid");
            source.CreateAdapter().GetAnalyticsDataset().Settings["threshold"] = "5";
            var otherPlugin = Guid.NewGuid();

            // With null group, name and plugin, the copy goes after its source in the same group,
            // takes 'Grid (1)' because 'Grid' is taken, and keeps the tile plug-in Guid.
            var copy = app.Service.CopyGrid(source, null, null, null);
            var named = app.Service.CopyGrid(source, app.Project.LayerGroups[0], "Named", otherPlugin);

            Assert.Equal(new ILayer[] { source, copy, named }, app.Project.LayerGroups[0].Layers);
            Assert.NotEqual(source.Guid, copy.Guid);
            Assert.Equal(("Grid (1)", app.TilePluginGuid), (copy.DisplayName, copy.PluginGuid));
            Assert.Equal(("Named", otherPlugin), (named.DisplayName, named.PluginGuid));
            Assert.Equal((source.Rows, source.Columns), (copy.Rows, copy.Columns));
            Assert.Equal("5", copy.CreateAdapter().GetAnalyticsDataset().Settings["threshold"]);
            // The second copy carries otherPlugin, which is never registered, and the recorded
            // calls hold a single OnCopyGrid, from the first copy.
            Assert.Equal(new[] { "OnCopyGrid" }, app.TileLayerManager.Calls);
        }

        [Fact]
        public void CopyGrid_OfATranslatedLayer_MovesTheOrigin_AndKeepsTheGrid()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var source = AddLayer(app);
            source.Origin = new Position(Mm(1), Mm(1), null, null, null);
            // A pure translation by (2e-3, -1e-3): the origin (1e-3, 1e-3) becomes (3e-3, 0), with
            // no rotation and the 3 by 4 grid unchanged.
            source.TransformHistory.Add(new Matrix(1, 0, 0, 1, 2e-3, -1e-3));

            var copy = app.Service.CopyGrid(source, null, null, null);

            Assert.Equal(3e-3, copy.Origin.X.RawValue, 12);
            Assert.Equal(0, copy.Origin.Y.RawValue, 12);
            Assert.Equal(0, copy.LayerRotation.RawValue, 12);
            Assert.Equal((3u, 4u), (copy.Rows, copy.Columns));
            // The shift is baked into the copy's origin, so the copy's history is empty while the
            // source keeps its one entry.
            Assert.Empty(copy.TransformHistory);
            Assert.Single(source.TransformHistory);
        }

        [Fact]
        public void CopyGrid_OfARotatedAndStretchedLayer_TurnsTheCopy_AndAddsColumns()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var source = AddLayer(app);
            source.Columns = 10;
            source.Rows = 5;
            source.Origin = new Position(Mm(1), Mm(2), null, null, null);
            var transform = Matrix.Identity;
            // Both steps pivot on the origin (1e-3, 2e-3), so the origin stays put; the 1.1
            // stretch along X widens the grid, and the copy expects a 90 degree rotation, 5 rows
            // and 12 columns instead of 10.
            transform.ScaleAt(1.1, 1, 1e-3, 2e-3);
            transform.RotateAt(90, 1e-3, 2e-3);
            source.TransformHistory.Add(transform);

            var copy = app.Service.CopyGrid(source, null, null, null);

            Assert.Equal(90, copy.LayerRotation.GetValue(AngleUnit.Degrees), 9);
            Assert.Equal((1e-3, 2e-3), (Math.Round(copy.Origin.X.RawValue, 12), Math.Round(copy.Origin.Y.RawValue, 12)));
            Assert.Equal((5u, 12u), (copy.Rows, copy.Columns));
        }

        [Fact]
        public void CreateNewAnnotationLayer_MakesAreasAndSites_WithTheSettingsAndMicroscopeData()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var origin = new Position(Mm(1), Mm(2), null, null, null);

            var area = app.Service.CreateNewAnnotationLayer(app.AnnotationManager, null, "Mark", origin,
                new SizeLength(100, 50, LinearUnit.Micrometers), Angle.Empty);
            // Disconnecting first makes the second layer's MicroscopeData carry an empty plug-in
            // Guid and null model and version, while its application version is still set.
            app.Microscope.IsConnected = false;
            // A zero size gives a site rather than an area, and since 'Mark' is taken it is named
            // 'Mark (1)'.
            var site = app.Service.CreateNewAnnotationLayer(app.AnnotationManager, null, "Mark", origin,
                new SizeLength(0, 0, LinearUnit.Micrometers), Angle.Empty, expandParent: false);

            Assert.Equal(new ILayer[] { area, site }, app.Project.LayerGroups[0].Layers);
            // The group is expanded even though the second call passes expandParent false.
            Assert.True(app.Project.LayerGroups[0].IsExpanded);
            // Areas come out opaque yellow and sites opaque green.
            Assert.Equal(("Mark", true, Color.FromArgb(255, 255, 255, 0).ToArgb()), (area.DisplayName, area.IsArea, area.Color.ToArgb()));
            Assert.Equal(("Mark (1)", false, Color.FromArgb(255, 0, 0xC0, 0).ToArgb()), (site.DisplayName, site.IsArea, site.Color.ToArgb()));
            Assert.Equal(("Arial", 12.0), (area.FontFormat.FontFamily, area.FontFormat.FontSize));
            Assert.Equal((Environment.MachineName, "2.0.1"), (area.MicroscopeData.ComputerName, area.MicroscopeData.ApplicationVersion));
            Assert.Equal((app.Microscope.PluginGuid, "Stand-in SEM", "1.0"),
                (area.MicroscopeData.PluginGuid, area.MicroscopeData.MicroscopeModel, area.MicroscopeData.MicroscopeVersion));
            Assert.Equal((Guid.Empty, null, null, "2.0.1"),
                (site.MicroscopeData.PluginGuid, site.MicroscopeData.MicroscopeModel, site.MicroscopeData.MicroscopeVersion, site.MicroscopeData.ApplicationVersion));
            Assert.Equal(new[] { area.Guid, site.Guid }, app.AnnotationManager.Created.ConvertAll(a => a.Guid));
        }
    }
}
