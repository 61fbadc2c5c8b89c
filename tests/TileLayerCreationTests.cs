using System;
using System.Linq;
using Maps.Common.Types;
using Maps.Plugins.Adapters;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;
using Angle = Maps.Common.Types.Angle;
using Length = Maps.Common.Types.Length;

namespace LayerManager.Tests
{
    public class TileLayerCreationTests : TestFolder
    {
        /// <summary>
        /// Square-cornered area with zero rotation; width and height use the same raw units as the
        /// asserted positions and the circle radius below.
        /// </summary>
        private static TileLayerCreationParameters Area(double width, double height, bool coverBounds = true) => new TileLayerCreationParameters
        {
            Width = new Length(width), Height = new Length(height), AreaRotation = new Angle(0), CoverBounds = coverBounds
        };

        [Fact]
        public void WithoutTemplate_MakesA10By10LayerAtTheStage_NamedByThePlugin()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            app.Microscope.CurrentStagePosition = new Position { X = new Length(1e-3), Y = new Length(2e-3), R = new Angle(0.1) };
            app.TileLayerManager.TileLayerDefaultName = "SEM tiles";
            // No Width or Height is given, so the grid falls back to the 10 by 10 size asserted
            // below.
            var parameters = new TileLayerCreationParameters { AreaRotation = new Angle(0), CoverBounds = true, HiddenInTreeview = true, ExpandParent = true };

            var named = app.Service.CreateNewTileLayer(parameters);
            // With an empty default name, the name comes from the plug-in instead, asserted as
            // "Tile Set".
            app.TileLayerManager.TileLayerDefaultName = "";
            var unnamed = app.Service.CreateNewTileLayer(parameters);

            Assert.Equal((10u, 10u), (named.Rows, named.Columns));
            Assert.Equal((1e-3, 2e-3, 0.1), (named.Origin.X.RawValue, named.Origin.Y.RawValue, named.Origin.R.RawValue));
            Assert.Equal("SEM tiles", named.DisplayName);
            Assert.Equal("Tile Set", unnamed.DisplayName);
            Assert.Equal(app.TilePluginGuid, named.PluginGuid);
            Assert.True(named.HiddenInTreeview);
            var group = app.Project.LayerGroups[0];
            // Both layers land in the project's first group in creation order, and ExpandParent
            // leaves that group expanded.
            Assert.Equal(new ILayer[] { named, unnamed }, group.Layers);
            Assert.True(group.IsExpanded);
        }

        [Fact]
        public void WithActiveTemplate_CopiesItsLayer_AndAppliesAnalyticsAndExternalParameters()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var template = NewTemplate(app, "Mine");
            // 50 micrometres, later read back as a raw value of 50e-6, so raw lengths are in
            // metres.
            template.TileLayer.TileHfw = new Rendario.Types.Length(50, LinearUnit.Micrometers);
            template.ExternalPluginParameters[app.ExternalPluginGuid] = "focus stacking";
            app.Service.AddTemplate(template);
            // A second template added after "Mine" shows that the history records the active
            // template, not the last one added.
            app.Service.AddTemplate(NewTemplate(app, "Later"));
            var dataset = template.TileLayer.CreateAdapter().GetAnalyticsDataset();
            dataset.Settings["threshold"] = "5";
            // An enabled analytics template keyed by the template's Guid; its threshold of "5"
            // must reach the new layer's own dataset.
            app.Analytics.CreateTemplate(template.Guid, dataset).IsTemplateEnabled = true;
            // The parameters carry no TileSetTemplate, so creation takes this active one.
            app.Service.ActiveTemplate = template;

            var layer = app.Service.CreateNewTileLayer(new TileLayerCreationParameters
            {
                Name = "From template", Position = new Position { X = new Length(3e-3), Y = new Length(4e-3) },
                AreaRotation = new Angle(0.2), CoverBounds = true
            });

            Assert.Equal((2u, 3u), (layer.Rows, layer.Columns));
            Assert.Equal(50e-6, layer.TileHfw.RawValue, 12);
            // The layer is a copy of the template's layer with its own Guid, while name, origin
            // and rotation come from the parameters.
            Assert.NotEqual(template.TileLayer.Guid, layer.Guid);
            Assert.Equal(("From template", 3e-3, 4e-3, 0.2), (layer.DisplayName, layer.Origin.X.RawValue, layer.Origin.Y.RawValue, layer.LayerRotation.RawValue));
            Assert.Equal(template.Guid, app.Configuration.GetSettings<ITileSetTemplatesSettings>().TemplatesHistory.Last());
            Assert.Equal("5", layer.CreateAdapter().GetAnalyticsDataset().Settings["threshold"]);
            Assert.Equal(new object[] { "focus stacking" }, app.ExternalTemplateManager.Applied);
            Assert.Contains("OnCreateTileLayer", app.TemplateManager.Calls);
        }

        [Fact]
        public void AreaBeyondThePluginsTileLimit_GrowsColumnsFirst()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var template = NewTemplate(app, "4 x 4");
            template.TileLayer.Rows = template.TileLayer.Columns = 4;
            template.TileLayer.OverlapHorizontal = template.TileLayer.OverlapVertical = new Rendario.Common.Quantities.Quantity(0);
            // The expected 6 by 10 grid uses exactly this 60-tile cap, with more columns than
            // rows.
            app.TileLayerManager.TilesMax = 60;
            var parameters = Area(1e-3, 1e-3);
            // Passed in the parameters without being added to the service or made active.
            parameters.TileSetTemplate = template.CreateAdapter();

            var layer = app.Service.CreateNewTileLayer(parameters);

            Assert.Equal((6u, 10u), (layer.Rows, layer.Columns));
        }

        [Fact]
        public void WithoutCoverBounds_TheGridIsTrimmedToTheArea()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);

            var covering = app.Service.CreateNewTileLayer(Area(950e-6, 500e-6));
            var bounded = app.Service.CreateNewTileLayer(Area(950e-6, 500e-6, coverBounds: false));

            // For the same area, covering the bounds gives one more row and one more column than
            // the trimmed grid.
            Assert.Equal((6u, 11u), (covering.Rows, covering.Columns));
            Assert.Equal((5u, 10u), (bounded.Rows, bounded.Columns));
        }

        [Fact]
        public void WithACircleMask_TheGridShrinksUntilEveryQueuedTileIsInsideTheCircle()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var parameters = Area(1e-3, 1e-3, coverBounds: false);
            parameters.Shape = MaskShape.Circle;

            var layer = app.Service.CreateNewTileLayer(parameters);

            Assert.True(layer.Columns < 10 && layer.Rows < 10);
            var positioning = layer.CreateStagePositioning();
            // Every queued tile's four corners must lie within 0.5e-3 of the origin, half the 1e-3
            // side of the area.
            foreach (var tile in layer.Tiles.Cast<TileData>().Where(t => t.Queued))
            {
                var area = positioning.GetTileArea_IgnoreScanRotation((uint)tile.Row, (uint)tile.Column);
                // Corners run from X to X plus width and from Y down to Y minus height, so the
                // area's Y is the tile's top edge.
                foreach (var x in new[] { area.X.RawValue, area.X.RawValue + area.Width.RawValue })
                foreach (var y in new[] { area.Y.RawValue, area.Y.RawValue - area.Height.RawValue })
                    Assert.True(Math.Sqrt(x * x + y * y) <= 0.5e-3);
            }
        }

        [Fact]
        public void RotatedArea_IsMeasuredAlongTheRotatedAxes()
        {
            // Null dependencies suffice because the size calculation uses none of them.
            var creation = new TileLayerCreation(null, null, null, null);
            var origin = new Rendario.Applications.SAL.Position(
                new Rendario.Types.Length(5, LinearUnit.Millimeters), new Rendario.Types.Length(0.5, LinearUnit.Millimeters), null, null, null);

            var size = creation.GetAreaSize_IncludingRotation(origin, new SizeLength(1000, 500, LinearUnit.Micrometers),
                new Rendario.Types.Angle(30, AngleUnit.Degrees));

            // At 30 degrees, width is 1000 cos 30 plus 500 sin 30, about 866.03 + 250 = 1116.03
            // micrometres, and height is 500 + 433.01 = 933.01; the origin does not enter the
            // expected values.
            Assert.Equal(1000 * Math.Cos(Math.PI / 6) + 500 * 0.5, size.Width.GetValue(LinearUnit.Micrometers), 6);
            Assert.Equal(1000 * 0.5 + 500 * Math.Cos(Math.PI / 6), size.Height.GetValue(LinearUnit.Micrometers), 6);
        }

        [Fact]
        public void TargetGroupNotInTheProject_Throws()
        {
            var app = Start();
            app.Service.Initialize(app.Plugins);
            var parameters = Area(1e-3, 1e-3);
            parameters.TargetGroup = new LayerGroup { DisplayName = "Elsewhere" };

            // A group absent from the project makes creation throw, and nothing is added to the
            // first group.
            Assert.Throws<Exception>(() => app.Service.CreateNewTileLayer(parameters));
            Assert.Empty(app.Project.LayerGroups[0].Layers);
        }
    }
}
