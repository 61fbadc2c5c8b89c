/*
 * Declares the contracts between the application and its plug-ins. Each plug-in's services are
 * found under its Guid in the IPluginContainer. Tile layer and template managers receive
 * ITileLayer and ITileSetTemplate adapters through On callbacks, most of them returning bool, as
 * layers and templates are created, copied, imported, loaded, saved or applied. External template
 * managers add parameters to another plug-in's templates, and the microscope manager reports its
 * connection, model, modes and stage position.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using MapsAnnotationLayer = Maps.Plugins.DataTypes.AnnotationLayer;
using Position = Maps.Common.Types.Position;

namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// The loaded plug-ins: each serves its services under its Guid, and one is the current one.
    /// </summary>
    public interface IPluginContainer
    {
        /// <summary>
        /// Resolves T from the plug-in marked current. The Guid overloads pick one plug-in, and
        /// GetServices&lt;T&gt;() spans all of them.
        /// </summary>
        T GetCurrentService<T>() where T : class;

        IEnumerable<T> GetServices<T>() where T : class;

        IEnumerable<T> GetServices<T>(Guid pluginGuid) where T : class;

        T GetService<T>(Guid pluginGuid) where T : class;
    }

    /// <summary>
    /// A tile layer as plug-ins see it.
    /// </summary>
    public interface ITileLayer
    {
        Guid PluginGuid { get; }

        IAnalyticsDataset GetAnalyticsDataset();
    }

    /// <summary>
    /// A tile set template as plug-ins see it.
    /// </summary>
    public interface ITileSetTemplate
    {
        string Mode { get; }

        ITileLayer TileLayer { get; }
    }

    /// <summary>
    /// A layer group as plug-ins name it.
    /// </summary>
    public interface ILayerGroup
    {
        Guid Guid { get; }
    }

    public interface ITileLayerLimits
    {
        uint TilesMax { get; }
    }

    public interface ITileLayerManager
    {
        Guid PluginGuid { get; }

        string TileLayerDefaultName { get; }

        bool CanServe(ITileLayer tileLayer);

        bool CanBeExported(ITileLayer tileLayer);

        bool OnCreateNewTileLayer(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnImportGrid(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnCopyGrid(ITileLayer source, ITileLayer copy);

        void OnExportLayer(ITileLayer source, ITileLayer exported, IConfigurationProvider targetConfigurationProvider);

        /// <summary>
        /// Takes the proposed area, position, size and rotations, and returns the area the plug-in
        /// accepts, which may be corrected.
        /// </summary>
        PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters);

        ITileLayerLimits GetLimits(ITileLayer tileLayer);
    }

    public interface ITileSetTemplateManager
    {
        Guid PluginGuid { get; }

        bool CanServe(ITileSetTemplate template);

        /// <summary>
        /// Template objects come from templateCreator, which turns a Guid into a template. The
        /// manager returns the list it builds for the given mode.
        /// </summary>
        IList<ITileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> templateCreator);

        string GetModeForTileLayer(ITileLayer tileLayer);

        bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnLoadTemplate(ITileSetTemplate template);

        bool OnSaveTemplate(ITileSetTemplate template);
    }

    /// <summary>
    /// A plug-in that adds its own parameters to the templates of another plug-in.
    /// </summary>
    public interface IExternalTileSetTemplateManager
    {
        /// <summary>
        /// The Guid overload asks whether this manager extends templates of the plug-in with that
        /// Guid; the other overload asks about one template.
        /// </summary>
        bool CanServe(Guid pluginGuid);

        bool CanServe(ITileSetTemplate template);

        /// <summary>
        /// Is handed another plug-in's template list together with the same kind of
        /// templateCreator. Because the list is an IList, it can be changed in place.
        /// </summary>
        void CreateFactoryTemplateForExternalPlugin(IList<ITileSetTemplate> templates, Func<Guid, ITileSetTemplate> templateCreator);

        void OnLoadTemplate(ITileSetTemplate template);

        void OnSaveTemplate(ITileSetTemplate template);

        void OnApplyTileLayer(ITileSetTemplate template, ITileLayer tileLayer);

        void ApplyTemplateToTileSet(ITileLayer tileLayer, object parameters);
    }

    public interface IAnnotationManager
    {
        Guid PluginGuid { get; }

        void OnCreateNewAnnotationLayer(MapsAnnotationLayer annotationLayer);
    }

    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }

        bool IsConnected { get; }

        string MicroscopeModel { get; }

        string MicroscopeVersion { get; }

        string CurrentMode { get; }

        /// <summary>
        /// Each part of Position is nullable, so an unknown stage axis can come back as null rather
        /// than zero.
        /// </summary>
        Position CurrentStagePosition { get; }

        IEnumerable<string> GetAllModes();
    }
}
