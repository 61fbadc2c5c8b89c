/*
 * Declares the service that keeps the list of tile set templates and the active one, announces
 * changes through events, and builds layers: tile layers from templates or parameters, copies and
 * imported grids, and annotation layers. Templates go both ways: they are made from a tile layer
 * or used to make one, and they are imported and exported by file path. The added, removed and
 * active-template events carry the template in their EventArgs Data.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Tile set templates, and the tile and annotation layers made from them.
    /// </summary>
    public interface ITileLayerService
    {
        IList<TileSetTemplate> Templates { get; }

        TileSetTemplate ActiveTemplate { get; set; }

        event EventHandler TemplatesChanged;

        event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;

        event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;

        event EventHandler<EventArgs<TileSetTemplate>> ActiveTemplateChanged;

        void Initialize(IPluginContainer pluginContainer);

        void AddTemplate(TileSetTemplate template);

        void RemoveTemplate(TileSetTemplate template);

        IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer);

        TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer);

        TileSetTemplate CreateTemplateFromTileLayer(string templateName, TileLayer tileLayer);

        void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template);

        TileLayer CreateTileLayerFromTemplate(ILayerGroup targetGroup, TileSetTemplate template);

        TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);

        /// <summary>
        /// Position, SizeLength and Angle are the types AnnotationLayer keeps as StagePosition,
        /// Size and LayerRotation.
        /// </summary>
        AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager annotationManager, ILayerGroup targetGroup,
            string name, Position origin, SizeLength size, Angle layerRotation, bool hiddenInTreeview = false,
            bool expandParent = true, bool withCenterCrosshairs = false, bool checkDisplayName = true);

        /// <summary>
        /// newPluginGuid is nullable as in TileLayer.Copy, where null keeps the source layer's
        /// plug-in.
        /// </summary>
        TileLayer CopyGrid(TileLayer sourceTileLayer, ILayerGroup targetGroup, string newLayerName, Guid? newPluginGuid);

        TileLayer ImportGrid(ILayerGroup targetGroup, string fullPath);

        void ExportGrid(TileLayer tileLayer, string fullPath);

        void ImportTemplates(string fullPath);

        void ExportTemplates(string fullPath, bool overwriteIfExists);

        void DeleteChannelInTileLayer(TileLayer tileLayer, ChannelDefinition channel);

        /// <summary>
        /// Holders and templates are both named by Guid, and one template Guid is kept per holder
        /// Guid.
        /// </summary>
        Guid GetDefaultTemplateIdForHolder(Guid holderId);

        void SetDefaultTemplateForHolder(Guid holderId, Guid templateId);
    }
}
