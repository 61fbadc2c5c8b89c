using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using Maps.Common.TilingMath;
using Maps.Common.Various;
using Maps.Plugins.Services.AnalyticsService;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using LinearUnit = Rendario.Types.LinearUnit;
using Serializer = Maps.Common.Utils.DataContractSerializer;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A grid of image tiles over a stage area. The origin is the centre of the grid; tiles are
    /// square, and neighbours overlap by the given percentages. Each tile keeps its image files
    /// per channel, plane and time frame below the layer's tiles location.
    /// </summary>
    [DataContract]
    public class TileLayer : IVisibleLayer, ICloneableLayer
    {
        [DataMember] private uint columns;
        [DataMember] private uint rows;
        [DataMember] private MaskShape maskShape;
        private TileData[,] tiles;

        public TileLayer(uint rows, uint columns)
        {
            Origin = new Position(new Length(0, LinearUnit.Meters), new Length(0, LinearUnit.Meters), null, Angle.Empty, null);
            LayerRotation = Angle.Empty;
            TileHfw = new Length(100, LinearUnit.Micrometers);
            OverlapHorizontal = new Quantity(10);
            OverlapVertical = new Quantity(10);
            SetGrid(columns, rows);
        }

        public event EventHandler<EventArgs<double>> CloneProgressChanged;

        [DataMember] public Guid Guid { get; private set; } = Guid.NewGuid();
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public Guid PluginGuid { get; set; }

        /// <summary>
        /// The name of the layer's folder in the project folder; null uses its Guid.
        /// </summary>
        [DataMember] public string FolderNameOverride { get; set; }

        [DataMember] public Position Origin { get; set; }
        [DataMember] public Angle LayerRotation { get; set; }
        [DataMember] public Length TileHfw { get; set; }
        public Length TileVfw => TileHfw;

        /// <summary>
        /// Overlap of neighbouring tiles in percent.
        /// </summary>
        [DataMember] public Quantity OverlapHorizontal { get; set; }
        [DataMember] public Quantity OverlapVertical { get; set; }

        public Length TotalHfw => StagePositioning.GetTotalSize(TileHfw, columns, OverlapHorizontal);
        public Length TotalVfw => StagePositioning.GetTotalSize(TileVfw, rows, OverlapVertical);

        /// <summary>
        /// Changing the count keeps the tiles that remain; new tiles are queued.
        /// </summary>
        public uint Columns { get => columns; set => SetGrid(value, rows); }
        public uint Rows { get => rows; set => SetGrid(columns, value); }

        /// <summary>
        /// Tiles[column, row].
        /// </summary>
        public TileData[,] Tiles => tiles;

        [DataMember(Name = "Tiles", Order = 1)]
        private TileData[] TileList
        {
            get => tiles.Cast<TileData>().ToArray();
            set
            {
                tiles = new TileData[columns, rows];
                foreach (var tile in value) tiles[tile.Column, tile.Row] = tile;
            }
        }

        /// <summary>
        /// Setting a new shape applies it: Circle queues just the tiles whose centre lies within the
        /// circle inscribed in the grid, any other shape queues every tile.
        /// </summary>
        public MaskShape MaskShape
        {
            get => maskShape;
            set
            {
                if (maskShape == value) return;
                maskShape = value;
                ApplyMask();
            }
        }

        [DataMember] public TransformHistory TransformHistory { get; private set; } = new TransformHistory();
        [DataMember] public bool Visible { get; set; } = true;
        [DataMember] public bool HiddenInTreeview { get; set; }

        /// <summary>
        /// Set while many tiles change at once, so that views wait for the end.
        /// </summary>
        public bool SuspendTileUpdates { get; set; }

        [DataMember] public List<ChannelDefinition> ChannelDefinitions { get; private set; } = new List<ChannelDefinition>();
        [DataMember] public int ReferenceChannelIndex { get; set; }
        [DataMember] public int TimeFrames { get; set; } = 1;
        [DataMember] public int Planes { get; set; } = 1;
        [DataMember] public int FirstPlaneIndex { get; set; }
        [DataMember] internal AnalyticsDataset AnalyticsDataset { get; private set; } = new AnalyticsDataset();

        public string GetTilesLocation(string projectLocation)
        {
            return Path.Combine(projectLocation, FolderNameOverride ?? Guid.ToString());
        }

        public StagePositioning CreateStagePositioning()
        {
            return new StagePositioning(Origin.X?.RawValue ?? 0, Origin.Y?.RawValue ?? 0, TileHfw, TileVfw,
                OverlapHorizontal, OverlapVertical, columns, rows);
        }

        /// <summary>
        /// Gives the grid the new size about its origin (moved first when a new origin is given).
        /// Unless forceUpdate is set, an unchanged size leaves the tiles alone. The edge anchors and
        /// the project are for the application's own resizes; this component keeps the centre.
        /// </summary>
        public void Resize(Position? newOrigin, uint newColumns, uint newRows, bool keepLeftEdge, bool keepTopEdge,
            bool keepCenter, PerseusProject project, bool forceUpdate = false)
        {
            if (newOrigin.HasValue) Origin = newOrigin.Value;
            if (forceUpdate || newColumns != columns || newRows != rows) SetGrid(newColumns, newRows);
        }

        /// <summary>
        /// A deep copy with a new Guid. The analytics settings and the folder name are copied only
        /// when asked; newPluginGuid replaces the plug-in. astiff: the grid and its tiles are always
        /// copied as they stand.
        /// </summary>
        public TileLayer Copy(bool astiff = false, bool copyAnalyticSettings = false, bool copyAbsoluteName = false,
            Guid? newPluginGuid = null)
        {
            TileLayer copy;
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, this);
                stream.Position = 0;
                copy = Serializer.Deserialize<TileLayer>(stream);
            }

            copy.Guid = Guid.NewGuid();
            if (!copyAnalyticSettings) copy.AnalyticsDataset = new AnalyticsDataset();
            if (!copyAbsoluteName) copy.FolderNameOverride = null;
            copy.PluginGuid = newPluginGuid ?? PluginGuid;
            return copy;
        }

        /// <summary>
        /// A copy with the same Guid for the target project; the layer's folder is copied into the
        /// target project's folder, reporting its progress.
        /// </summary>
        public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup parentGroup,
            DirectoryCopier directoryCopier)
        {
            var clone = Copy(true, true, true);
            clone.Guid = Guid;
            directoryCopier.Copy(GetTilesLocation(sourceProject.FileSystemLocation),
                clone.GetTilesLocation(targetProject.FileSystemLocation),
                percentage => CloneProgressChanged?.Invoke(this, new EventArgs<double>(percentage)));
            return clone;
        }

        private void SetGrid(uint newColumns, uint newRows)
        {
            var newTiles = new TileData[newColumns, newRows];
            for (var column = 0; column < newColumns; column++)
            {
                for (var row = 0; row < newRows; row++)
                {
                    newTiles[column, row] = column < columns && row < rows ? tiles[column, row] : new TileData(column, row);
                }
            }

            tiles = newTiles;
            columns = newColumns;
            rows = newRows;
        }

        private void ApplyMask()
        {
            var positioning = CreateStagePositioning();
            var radius = Math.Min(TotalHfw.RawValue, TotalVfw.RawValue) / 2;
            foreach (var tile in tiles)
            {
                var area = positioning.GetTileArea_IgnoreScanRotation((uint)tile.Row, (uint)tile.Column);
                var dx = area.X.RawValue + area.Width.RawValue / 2 - (Origin.X?.RawValue ?? 0);
                var dy = area.Y.RawValue - area.Height.RawValue / 2 - (Origin.Y?.RawValue ?? 0);
                tile.Queued = maskShape != MaskShape.Circle || Math.Sqrt(dx * dx + dy * dy) <= radius * (1 + 1e-9);
            }
        }
    }

    /// <summary>
    /// One tile of a tile layer. Its image file names follow from its column and row and the
    /// channel index, plane and time frame, so files moved to another slot keep matching.
    /// </summary>
    [DataContract]
    public class TileData
    {
        [DataMember] private List<string> clearedImages = new List<string>();

        public TileData(int column, int row)
        {
            Column = column;
            Row = row;
        }

        [DataMember] public int Column { get; private set; }
        [DataMember] public int Row { get; private set; }

        /// <summary>
        /// Whether the tile is to be acquired.
        /// </summary>
        [DataMember] public bool Queued { get; set; } = true;

        /// <summary>
        /// The image's file name relative to the tiles location; null once it is cleared.
        /// </summary>
        public string GetImageFilename(int channelIndex, int plane, int timeFrame)
        {
            var filename = $"Tile_{Column:D3}_{Row:D3}_c{channelIndex}_z{plane}_t{timeFrame}.tif";
            return clearedImages.Contains(filename) ? null : filename;
        }

        /// <summary>
        /// Marks the image as gone.
        /// </summary>
        public void ClearImageFilename(int channelIndex, int plane, int timeFrame)
        {
            var filename = GetImageFilename(channelIndex, plane, timeFrame);
            if (filename != null) clearedImages.Add(filename);
        }
    }

    /// <summary>
    /// The transforms applied to a layer, in stage coordinates, oldest first.
    /// </summary>
    [CollectionDataContract]
    public class TransformHistory : List<Matrix>
    {
        /// <summary>
        /// The product of all transforms: applying it applies each in turn.
        /// </summary>
        public Matrix Aggregate()
        {
            var result = Matrix.Identity;
            foreach (var transform in this) result.Append(transform);
            return result;
        }
    }
}
