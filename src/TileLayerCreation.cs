/*
 * Builds a new tile layer from a copy of a template's layer, or from a fresh 10 by 10 layer at the
 * current stage position when no template is given. It names the layer uniquely and applies the
 * caller's origin, rotation, tile width and grid counts. It then hands the layer to the plugin
 * tile layer manager and template managers, whose validated origin, size and rotation replace its
 * own, and recomputes rows and columns from that size within the plugin's tile limit. Unless
 * coverBounds is set, the grid shrinks to fit the requested bounds and, for circular masks, until
 * every queued tile corner lies inside the circle. The geometry helpers find rotated extents by
 * projecting rectangle corners onto a rotated axis.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Project.Extension;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Common.Quantities;
using Rendario.Types;
using Length = Rendario.Types.Length;
using Point = System.Windows.Point;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.TilingMath;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Services.AnalyticsService;
using Angle = Rendario.Types.Angle;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;

namespace Rendario.Applications.Perseus.LayerManager
{
    class TileLayerCreation
    {
        /// <summary>
        /// Supplies the templates history, which each template-based creation updates.
        /// </summary>
        private readonly ITileSetTemplatesSettings templatesSettings;
        /// <summary>
        /// Fallback when the caller passes no template; if this is also null, the non-template path
        /// builds a default layer.
        /// </summary>
        private readonly TileSetTemplate activeTemplate;
        private readonly IPluginContainer pluginContainer;
        private readonly IMicroscopeManager microscopeManager;
        /// <summary>
        /// Translation key for the name used when the layer would otherwise have a blank display
        /// name.
        /// </summary>
        internal const string defaultTileSetNameUid = "Core.DefaultTileSetName";

        /// <summary>
        /// Looked up through MapsServices on every access rather than stored.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        public TileLayerCreation(
            IPluginContainer pluginContainer,
            IMicroscopeManager microscopeManager,
            ITileSetTemplatesSettings templatesSettings,
            TileSetTemplate activeTemplate)
        {
            this.pluginContainer = pluginContainer;
            this.microscopeManager = microscopeManager;
            this.activeTemplate = activeTemplate;
            this.templatesSettings = templatesSettings;
        }

        private IAnalyticsService AnalyticsService => MapsServices.GetService<IAnalyticsService>();

        /// <summary>
        /// All three flags must be true; because &amp;&amp; short-circuits, Current is only queried
        /// once the outer service reports it is available.
        /// </summary>
        private bool IsAnalyticsTemplatesAvailable => AnalyticsService.IsAvailable && AnalyticsService.Current.IsAvailable
                                                                                  && AnalyticsService.Current.IsTemplatesAvailable;

        /// <summary>
        /// Null pluginTileLayerManager, targetGroup and template fall back to the current services,
        /// group and active template, but desiredLayerRotation is required. Zero rows or cols keep
        /// the layer's own counts. The returned layer has already been added to the target group.
        /// </summary>
        internal TileLayer CreateTileLayer_Internal(
            ITileLayerManager pluginTileLayerManager,
            ILayerGroup targetGroup,
            TileSetTemplate template,
            string name,
            string folderNameOverride,
            Position origin,
            SizeLength size,
            uint rows,
            uint cols,
            Length tileHfw,
            Angle desiredLayerRotation,
            bool hiddenInTreeview,
            bool expandParent,
            MaskShape maskShape,
            bool coverBounds)
        {
            if (pluginTileLayerManager == null)
            {
                pluginTileLayerManager = pluginContainer.GetCurrentService<ITileLayerManager>();
            }

            if (targetGroup == null)
            {
                targetGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            }

            if (template == null)
            {
                template = activeTemplate;
            }

            if (desiredLayerRotation == null)
            {
                throw new ArgumentNullException(nameof(desiredLayerRotation));
            }

            TileLayer tileLayer;
            if (template != null)
            {
                // The guid is removed before it is added, so a template used again is re-added
                // rather than appended next to its earlier entry.
                templatesSettings.TemplatesHistory.Remove(template.Guid);
                templatesSettings.TemplatesHistory.Add(template.Guid);

                // Works on a copy so that the edits below leave the template's own layer
                // unchanged.
                tileLayer = template.TileLayer.Copy();

                // The analytics template is applied only when analytics reports templates
                // available, holds one for this guid and that template is enabled.
                if (IsAnalyticsTemplatesAvailable && AnalyticsService.Current.HasTemplate(template.Guid))
                {
                    var analyticsTemplate = AnalyticsService.Current.GetTemplate(template.Guid);
                    if (analyticsTemplate.IsTemplateEnabled)
                    {
                        var analyticsDataset = tileLayer.CreateAdapter().GetAnalyticsDataset();
                        analyticsDataset.ApplyTemplate(analyticsTemplate);
                    }
                }
            }
            else
            {
                // With no microscope manager the null-conditional chain yields null, so the origin
                // falls back to default(Position).
                var currentStagePosition = microscopeManager?.CurrentStagePosition.ToSal() ?? default(Position);

                // Only X, Y and R come from the stage position; the other origin components keep
                // their defaults.
                tileLayer = new TileLayer(10, 10) { Origin = new Position {
                                                        X = currentStagePosition.X,
                                                        Y = currentStagePosition.Y,
                                                        R = currentStagePosition.R
                                                    } };

                tileLayer.DisplayName = pluginTileLayerManager.TileLayerDefaultName;
                tileLayer.PluginGuid = pluginTileLayerManager.PluginGuid;
            }

            // Assigned even when null, which clears any override carried by the template's layer.
            tileLayer.FolderNameOverride = folderNameOverride;

            // An empty name keeps the template or plugin name; a name of spaces passes this check
            // but is then replaced by the translated default below.
            if (!string.IsNullOrEmpty(name))
            {
                tileLayer.DisplayName = name;
            }

            if (string.IsNullOrWhiteSpace(tileLayer.DisplayName))
            {
                tileLayer.DisplayName = MapsServices.GetService<ITranslationService>().Translate(defaultTileSetNameUid);
            }

            // Naming happens within the target group, and before the layer is added to it.
            projectService.CurrentProject.AssignUniqueLayerName(targetGroup, tileLayer);

            // Giving the layer its own copy of Origin before editing keeps the changes below from
            // reaching any Position object it may share.
            tileLayer.Origin = tileLayer.Origin.Copy();

            // The caller's origin is used only when both X and Y are set; R is copied along with
            // them even if it is null.
            if (origin.X != null && origin.Y != null)
            {
                var newOrigin = tileLayer.Origin;
                newOrigin.X = origin.X;
                newOrigin.Y = origin.Y;
                newOrigin.R = origin.R;
                tileLayer.Origin = newOrigin;
            }

            tileLayer.LayerRotation = desiredLayerRotation;

            // A null tile width keeps the width the layer already has.
            if (tileHfw != null)
                tileLayer.TileHfw = tileHfw;

            if (rows > 0)
                tileLayer.Rows = rows;

            if (cols > 0)
                tileLayer.Columns = cols;

            var pluginTileLayer = tileLayer.CreateAdapter();
            // CreateAdapter is called on the template even when it is null; the plugin manager receives
            // whatever that yields.
            var pluginTileSetTemplate = template.CreateAdapter();

            // The plugin manager is told of the new layer before its creation parameters are
            // validated below.
            pluginTileLayerManager.OnCreateNewTileLayer(pluginTileLayer, pluginTileSetTemplate);
            // Single() throws unless exactly one template manager is registered for the layer's
            // plugin guid.
            var pluginTileSetManager = template != null
                                           ? pluginContainer.GetServices<ITileSetTemplateManager>(tileLayer.PluginGuid)
                                                            .Single()
                                           : null;
            // External template parameters are applied only when the template manager reports
            // success; a key with no registered service is skipped through the null-conditional
            // call.
            if (template != null && pluginTileSetManager.OnCreateTileLayer(pluginTileLayer, pluginTileSetTemplate))
            {
                foreach (var externalPluginParameter in template.ExternalPluginParameters)
                {
                    pluginContainer.GetService<IExternalTileSetTemplateManager>(externalPluginParameter.Key)
                                   ?.ApplyTemplateToTileSet(pluginTileLayer, externalPluginParameter.Value);
                }
            }

            SizeLength totalSize;

            Angle rotation = null;
            if (size == null)
            {
                rotation = Angle.Empty;
                totalSize = GetAreaSize_IncludingRotation(tileLayer.Origin, new SizeLength(tileLayer.TotalHfw, tileLayer.TotalVfw), rotation);
            }
            else
            {
                rotation = tileLayer.LayerRotation - desiredLayerRotation;
                totalSize = size;
            }

            // The plugin may move the origin, change the size or the rotations; the results
            // replace the layer's values below.
            var newPluginTileLayerCreationParameters = pluginTileLayerManager.GetValidTileLayerCreationParameters(
                new PreviewTileLayerCreationParameters(
                    tileLayer.Origin.X.ToBaseType(),
                    tileLayer.Origin.Y.ToBaseType(),
                    tileLayer.LayerRotation.ToBaseType(),
                    totalSize.Width.ToBaseType(),
                    totalSize.Height.ToBaseType(),
                    tileLayer.Origin.R.ToBaseType()));

            // X, Y and stage rotation come from the plugin; Z and AT are carried over from the
            // previous origin.
            tileLayer.Origin = new Position(
                Maps.Common.Extensions.BaseTypesConversions.ToQuantity(
                    newPluginTileLayerCreationParameters.X),
                Maps.Common.Extensions.BaseTypesConversions.ToQuantity(
                    newPluginTileLayerCreationParameters.Y),
                tileLayer.Origin.Z,
                Maps.Common.Extensions.BaseTypesConversions.ToQuantity(
                    newPluginTileLayerCreationParameters.StageRotation),
                tileLayer.Origin.AT
            );

            var newTotalSize = new SizeLength(
                newPluginTileLayerCreationParameters.Width.ToRendarioType(),
                newPluginTileLayerCreationParameters.Height.ToRendarioType()
            );

            // Converts the validated size back through the same rotation before it is turned into
            // tile counts.
            var newTotalSizeWithoutRotation = GetAreaSize_IncludingRotation(tileLayer.Origin, newTotalSize, rotation);

            // Update tileLayer.Columns/Rows if resulting TileLayer would be too large
            GetRowsAndColsForSize(tileLayer, newTotalSizeWithoutRotation, out var newLayerRows, out var newLayerColumns);

            // Resizing happens only when the counts derived from the validated size differ from
            // the current grid, and ResizeTileSet may still refuse if the plugin's tile limit is
            // exceeded.
            if (newLayerColumns != tileLayer.Columns || newLayerRows != tileLayer.Rows)
            {
                ResizeTileSet(
                    tileLayer,
                    newLayerRows,
                    newLayerColumns,
                    pluginTileLayerManager.GetLimits(pluginTileLayer),
                    projectService.CurrentProject
                );
            }

            // Applied after the resize so the plugin's rotation is the final one on the layer.
            tileLayer.LayerRotation = newPluginTileLayerCreationParameters.LayerRotation.ToRendarioType();

            tileLayer.MaskShape = maskShape;

            // if the mask is a circle, ensure all tiles are within the rim of the circle
            if (!coverBounds)
            {
                // Drops columns, then rows, until the layer's total extent fits the requested
                // size.
                EnsureTileSetIsContainedWithinBounds(tileLayer, size);

                if (maskShape == MaskShape.Circle)
                {
                    // The circle radius is half the requested width. Each pass drops one column
                    // and one row while each stays above one, so a 5 by 3 grid goes 4 by 2, 3 by
                    // 1, 2 by 1, 1 by 1, and the loop then ends even if tiles still lie outside.
                    while (!AllTilesWithinCircle(tileLayer, size.Width.RawValue / 2.0))
                    {
                        var wasRowOrColReduced = false;
                        if (tileLayer.Columns > 1)
                        {
                            tileLayer.Columns--;
                            wasRowOrColReduced = true;
                        }

                        if (tileLayer.Rows > 1)
                        {
                            tileLayer.Rows--;
                            wasRowOrColReduced = true;
                        }

                        if (!wasRowOrColReduced)
                        {
                            break;
                        }

                        // Setting Rectangle and then Circle assigns the circular mask again to the
                        // smaller grid before the next check.
                        tileLayer.MaskShape = MaskShape.Rectangle;
                        tileLayer.MaskShape = MaskShape.Circle;
                    }
                }
            }

            tileLayer.HiddenInTreeview = hiddenInTreeview;

            // Added only after all sizing, so the group never holds a half-configured layer.
            targetGroup.Layers.Add(tileLayer);

            if (expandParent)
            {
                targetGroup.IsExpanded = true;
            }

            return tileLayer;
        }

        /// <summary>
        /// Each dimension stops at one tile even if that single tile still exceeds the bound, so
        /// the result can remain larger than bounds.
        /// </summary>
        private void EnsureTileSetIsContainedWithinBounds(TileLayer tileLayer, SizeLength bounds)
        {
            // if tiles exceed X bounds, keep reducing the number of columns until all tiles are contained
            var tileLayerTotalHfwMeters = tileLayer.TotalHfw.GetValue(LinearUnit.Meters);
            var tileLayerTotalVfwMeters = tileLayer.TotalVfw.GetValue(LinearUnit.Meters);

            while (tileLayerTotalHfwMeters > bounds.Width.RawValue)
            {
                if (tileLayer.Columns == 1)
                {
                    break;
                }

                tileLayer.Columns--;
                tileLayerTotalHfwMeters = tileLayer.TotalHfw.GetValue(LinearUnit.Meters);
            }

            // if tiles exceed Y bounds, keep reducing the number of rows until all tiles are contained
            while (tileLayerTotalVfwMeters > bounds.Height.RawValue)
            {
                if (tileLayer.Rows == 1)
                {
                    break;
                }

                tileLayer.Rows--;
                tileLayerTotalVfwMeters = tileLayer.TotalVfw.GetValue(LinearUnit.Meters);
            }
        }

        /// <summary>
        /// Tiles that are not queued, such as those outside the mask, are skipped; every corner of
        /// each queued tile must lie within maxDistanceFromCenter of the layer origin.
        /// </summary>
        private bool AllTilesWithinCircle(TileLayer tileLayer, double maxDistanceFromCenter)
        {
            var stagePositioning = tileLayer.CreateStagePositioning();
            var circleCenter = new Point(tileLayer.Origin.X.Value, tileLayer.Origin.Y.Value);

            for (uint columnIndex = 0; columnIndex < tileLayer.Columns; columnIndex++)
            {
                for (uint rowIndex = 0; rowIndex < tileLayer.Rows; rowIndex++)
                {
                    if (!tileLayer.Tiles[(int)columnIndex, (int)rowIndex].Queued)
                    {
                        continue;
                    }

                    var tileArea = stagePositioning.GetTileArea_IgnoreScanRotation(rowIndex, columnIndex);

                    // Y grows northward here: the tile area's Y is its top edge, so the south edge
                    // lies at Y minus the height.
                    var westCoordinate = tileArea.X;
                    var eastCoordinate = tileArea.X + tileArea.Width;
                    var northCoordinate = tileArea.Y;
                    var southCoordinate = tileArea.Y - tileArea.Height;

                    if (IsPointTooFarAway(westCoordinate.RawValue, northCoordinate.RawValue, maxDistanceFromCenter, circleCenter))
                    {
                        return false;
                    }

                    if (IsPointTooFarAway(eastCoordinate.RawValue, northCoordinate.RawValue, maxDistanceFromCenter, circleCenter))
                    {
                        return false;
                    }

                    if (IsPointTooFarAway(eastCoordinate.RawValue, southCoordinate.RawValue, maxDistanceFromCenter, circleCenter))
                    {
                        return false;
                    }

                    if (IsPointTooFarAway(westCoordinate.RawValue, southCoordinate.RawValue, maxDistanceFromCenter, circleCenter))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private bool IsPointTooFarAway(double x, double y, double maxDistance, Point center)
        {
            return Distance(new Point(x, y), center) > maxDistance;
        }

        /// <summary>
        /// Plain Euclidean distance; for example (3, 4) against (0, 0) gives 5.
        /// </summary>
        private double Distance(Point point1, Point point2)
        {
            return Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));
        }


        /// <summary>
        /// Null limits resize straight to the requested counts. Otherwise zero counts keep the
        /// current ones, and an over-limit request first drops rows, then columns, never below the
        /// current counts. For a 4 by 4 layer asked to become 10 columns by 8 rows with TilesMax
        /// 50, rows fall from 8 to 5, giving 50 tiles and a 10 by 5 resize. If no reduction reaches
        /// the limit, the layer is left unchanged.
        /// </summary>
        internal void ResizeTileSet(TileLayer tileLayer, uint newRows, uint newColumns, ITileLayerLimits limits, PerseusProject perseusProject)
        {
            // No limitations in divide templates
            if (limits == null)
            {
                tileLayer.Resize(null, newColumns, newRows, false, false, true, perseusProject, forceUpdate:true);
                return;
            }

            if (newColumns < 1)
            {
                newColumns = tileLayer.Columns;
            }

            if (newRows < 1)
            {
                newRows = tileLayer.Rows;
            }

            if (newColumns * newRows > limits.TilesMax)
            {
                while (newRows > tileLayer.Rows) // Give rows chance to decrease
                {
                    newRows--;
                    if (newColumns * newRows <= limits.TilesMax)
                    {
                        break;
                    }
                }

                if (newColumns * newRows > limits.TilesMax)
                {
                    while (newColumns > tileLayer.Columns) // Give columns chance to decrease
                    {
                        newColumns--;
                        if (newColumns * newRows <= limits.TilesMax)
                        {
                            break;
                        }
                    }
                }
            }

            if (newColumns * newRows <= limits.TilesMax)
            {
                tileLayer.Resize(null, newColumns, newRows, false, false, true, perseusProject, forceUpdate:true); // change numbers of tiles
            }
        }

        /// <summary>
        /// Each count comes from the tile size, the total extent and the overlap in that direction.
        /// </summary>
        internal void GetRowsAndColsForSize(TileLayer tileLayer, SizeLength totalSize, out uint rows, out uint cols)
        {
            cols = StagePositioning.GetTileCount(tileLayer.TileHfw, totalSize.Width, tileLayer.OverlapHorizontal);
            rows = StagePositioning.GetTileCount(tileLayer.TileVfw, totalSize.Height, tileLayer.OverlapVertical);
        }

        /// <summary>
        /// Rotations with a magnitude below Double.Epsilon return the size unchanged. Otherwise the
        /// unrotated rectangle's corners, in micrometers, are projected onto the rotated X axis and
        /// its perpendicular, and the spread of each projection gives the width and height. A 100
        /// by 50 rectangle at 90 degrees yields 50 by 100.
        /// </summary>
        internal SizeLength GetAreaSize_IncludingRotation(
            Position origin, SizeLength size, Angle rotation)
        {
            if (rotation == null || Math.Abs(rotation.RawValue) < Double.Epsilon)
            {
                return size;
            }

            var rotatedXAxisVector = new Vector(Math.Cos(rotation.GetValue(AngleUnit.Radians)), Math.Sin(rotation.GetValue(AngleUnit.Radians)));

            var corners = GetRegionCorners(0,
                                                origin.X.ToBaseType().Micrometers,
                                                origin.Y.ToBaseType().Micrometers,
                                                size.Width.GetValue(LinearUnit.Micrometers),
                                                size.Height.GetValue(LinearUnit.Micrometers));

            // The projections are measured from the coordinate origin rather than the layer
            // origin, which shifts every value equally and leaves the max minus min spread
            // unchanged.
            var xProjectsOnAxis = corners.Select(corner => ProjectOnAxis(rotatedXAxisVector, corner, true));
            var yProjectsOnAxis = corners.Select(corner => ProjectOnAxis(rotatedXAxisVector, corner, false));

            return new SizeLength(
                Math.Abs(xProjectsOnAxis.Max() - xProjectsOnAxis.Min()),
                Math.Abs(yProjectsOnAxis.Max() - yProjectsOnAxis.Min()),
                LinearUnit.Micrometers);
        }

        /// <summary>
        /// Returns the point's component along the unit axis for cosine or across it for sine.
        /// Vector.AngleBetween gives a signed angle in degrees, hence the conversion. For point (1,
        /// 1) and axis (1, 0), the length is the square root of 2 at 45 degrees, so both components
        /// are 1.
        /// </summary>
        internal double ProjectOnAxis(Vector axisVector, Point point, bool axisX)
        {
            Func<double, double> function = axisX ? (Func<double, double>)Math.Cos : Math.Sin;
            var pointAsVector = new Vector(point.X, point.Y);
            return pointAsVector.Length * function(DegreeToRadian(Vector.AngleBetween(axisVector, pointAsVector)));
        }

        private double DegreeToRadian(double degree)
        {
            return Math.PI * degree / 180.0;
        }

        /// <summary>
        /// Adds one row and one column per pass until the layer's rotated outline fully contains
        /// originalArea.
        /// </summary>
        private void AdjustLayerSizeToCoverArea(Point[] originalArea, TileLayer currentLayer)
        {
            var tileLayerRegion = GetTileLayerRegion(currentLayer);
            while (!Utilities.IsPolygonAFullyContainedInPolygonB(originalArea, tileLayerRegion))
            {
                currentLayer.Rows++;
                currentLayer.Columns++;
                tileLayerRegion = GetTileLayerRegion(currentLayer);
            }
        }

        /// <summary>
        /// The layer's rotated outline in micrometers, centred on its origin.
        /// </summary>
        private Point[] GetTileLayerRegion(TileLayer currentLayer)
        {
            return GetRegionCorners(currentLayer.LayerRotation.GetValue(AngleUnit.Degrees),
                                       currentLayer.Origin.X.ToBaseType().Micrometers,
                                       currentLayer.Origin.Y.ToBaseType().Micrometers,
                                       currentLayer.TotalHfw.ToBaseType().Micrometers,
                                       currentLayer.TotalVfw.ToBaseType().Micrometers);
        }

        // retruns coordinates in an array starting left-top and then in clockwise order
        private Point[] GetRegionCorners(double rotation, double originX, double originY, double width, double height)
        {
            // The origin is the rectangle's centre, and north is the larger Y.
            var westCoordinate = originX - width / 2;
            var eastCoordinate = originX + width / 2;
            var northCoordinate = originY + height / 2;
            var southCoordinate = originY - height / 2;
            var leftTopPoint = new Point(westCoordinate, northCoordinate);
            var rightTopPoint = new Point(eastCoordinate, northCoordinate);
            var bottomRightPoint = new Point(eastCoordinate, southCoordinate);
            var bottomLeftPoint = new Point(westCoordinate, southCoordinate);
            var resultPolygon = new Point[] { leftTopPoint, rightTopPoint, bottomRightPoint, bottomLeftPoint };

            // Matrix.RotateAt takes degrees; the angle is negated, so a positive rotation turns
            // the corners clockwise about the origin in these north-up coordinates, and Transform
            // rewrites the array in place.
            var matrix = Matrix.Identity;
            matrix.RotateAt(-rotation, originX, originY);
            matrix.Transform(resultPolygon);

            return resultPolygon;
        }
    }
}
