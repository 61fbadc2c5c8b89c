using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using MaskShape = Rendario.Applications.Perseus.Project.MaskShape;

namespace Maps.Plugins.Data
{
    /// <summary>
    /// What a plug-in asks for when it has a new tile layer made. Unset values fall back to the
    /// template, the microscope or the current layer group.
    /// </summary>
    public class TileLayerCreationParameters
    {
        public ITileLayerManager TileLayerManager { get; set; }
        public ILayerGroup TargetGroup { get; set; }
        public ITileSetTemplate TileSetTemplate { get; set; }
        public string Name { get; set; }
        public string FolderNameOverride { get; set; }
        public Position Position { get; set; }
        public Length? Width { get; set; }
        public Length? Height { get; set; }
        public uint Rows { get; set; }
        public uint Columns { get; set; }
        public Length? TileHfw { get; set; }
        public bool CreatedFromViewer { get; set; }
        public Angle? ViewerRotation { get; set; }
        public Angle? AreaRotation { get; set; }
        public bool HiddenInTreeview { get; set; }
        public bool ExpandParent { get; set; }
        public MaskShape Shape { get; set; }
        public bool CoverBounds { get; set; }
    }

    /// <summary>
    /// The area of a tile layer about to be made, for its plug-in to check and correct.
    /// </summary>
    public class PreviewTileLayerCreationParameters
    {
        public PreviewTileLayerCreationParameters(Length x, Length y, Angle layerRotation, Length width, Length height,
            Angle stageRotation)
        {
            X = x;
            Y = y;
            LayerRotation = layerRotation;
            Width = width;
            Height = height;
            StageRotation = stageRotation;
        }

        public Length X { get; }
        public Length Y { get; }
        public Angle LayerRotation { get; }
        public Length Width { get; }
        public Length Height { get; }
        public Angle StageRotation { get; }
    }
}
