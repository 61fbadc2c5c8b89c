// Stand-ins: the plug-in container of the application and the plug-ins that serve tile layers,
// tile set templates (their own and an external plug-in's) and annotations.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Types;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using MapsAnnotationLayer = Maps.Plugins.DataTypes.AnnotationLayer;

namespace LayerManager.Stubs
{
    /// <summary>Services registered under their plug-in's Guid; one plug-in is the current one.</summary>
    public class StubPluginContainer : IPluginContainer
    {
        private readonly List<KeyValuePair<Guid, object>> services = new List<KeyValuePair<Guid, object>>();

        public Guid CurrentPlugin { get; set; }

        public void Register(Guid pluginGuid, object service) => services.Add(new KeyValuePair<Guid, object>(pluginGuid, service));

        public T GetCurrentService<T>() where T : class => GetService<T>(CurrentPlugin);

        public IEnumerable<T> GetServices<T>() where T : class => services.Select(entry => entry.Value).OfType<T>().ToList();

        public IEnumerable<T> GetServices<T>(Guid pluginGuid) where T : class =>
            services.Where(entry => entry.Key == pluginGuid).Select(entry => entry.Value).OfType<T>().ToList();

        public T GetService<T>(Guid pluginGuid) where T : class => GetServices<T>(pluginGuid).FirstOrDefault();
    }

    /// <summary>
    /// Serves the tile layers of its plug-in Guid. Its limits allow TilesMax tiles (none when 0);
    /// valid creation parameters keep the area within MaxAreaSize metres. Calls lists the hooks run.
    /// </summary>
    public class StubTileLayerManager : ITileLayerManager, ITileLayerLimits
    {
        public StubTileLayerManager(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public string TileLayerDefaultName { get; set; } = "Tile Set";

        public uint TilesMax { get; set; }

        public double MaxAreaSize { get; set; } = 0.1;

        public bool ExportAllowed { get; set; } = true;

        public List<string> Calls { get; } = new List<string>();

        public IConfigurationProvider ExportConfiguration { get; private set; }

        public bool CanServe(ITileLayer tileLayer) => tileLayer.PluginGuid == PluginGuid;

        public bool CanBeExported(ITileLayer tileLayer) => ExportAllowed;

        public bool OnCreateNewTileLayer(ITileLayer tileLayer, ITileSetTemplate template) => Called(nameof(OnCreateNewTileLayer));

        public bool OnImportGrid(ITileLayer tileLayer, ITileSetTemplate template) => Called(nameof(OnImportGrid));

        public bool OnCopyGrid(ITileLayer source, ITileLayer copy) => Called(nameof(OnCopyGrid));

        public void OnExportLayer(ITileLayer source, ITileLayer exported, IConfigurationProvider targetConfigurationProvider)
        {
            ExportConfiguration = targetConfigurationProvider;
            Called(nameof(OnExportLayer));
        }

        public PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters)
        {
            return new PreviewTileLayerCreationParameters(parameters.X, parameters.Y, parameters.LayerRotation,
                new Length(Math.Min(parameters.Width.Meters, MaxAreaSize)), new Length(Math.Min(parameters.Height.Meters, MaxAreaSize)),
                parameters.StageRotation);
        }

        public ITileLayerLimits GetLimits(ITileLayer tileLayer) => TilesMax > 0 ? this : null;

        private bool Called(string hook)
        {
            Calls.Add(hook);
            return true;
        }
    }

    /// <summary>
    /// Serves the templates whose layer belongs to its plug-in: one factory template per mode, made
    /// by the creator it is given; a template applies to a layer of its plug-in in the current mode.
    /// </summary>
    public class StubTileSetTemplateManager : ITileSetTemplateManager
    {
        private readonly IMicroscopeManager microscope;

        public StubTileSetTemplateManager(Guid pluginGuid, IMicroscopeManager microscope)
        {
            PluginGuid = pluginGuid;
            this.microscope = microscope;
        }

        public Guid PluginGuid { get; }

        public List<string> Calls { get; } = new List<string>();

        public bool CanServe(ITileSetTemplate template) => template.TileLayer.PluginGuid == PluginGuid;

        public IList<ITileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> templateCreator)
        {
            return new List<ITileSetTemplate> { templateCreator(Guid.NewGuid()) };
        }

        public string GetModeForTileLayer(ITileLayer tileLayer) => microscope.CurrentMode;

        public bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template) =>
            template.TileLayer.PluginGuid == tileLayer.PluginGuid && template.Mode == microscope.CurrentMode;

        public bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template) => Called(nameof(OnCreateTemplate));

        public bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template) => Called(nameof(OnCreateTileLayer));

        public bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template) => Called(nameof(OnApplyTileLayer));

        public bool OnLoadTemplate(ITileSetTemplate template) => Called(nameof(OnLoadTemplate));

        public bool OnSaveTemplate(ITileSetTemplate template) => Called(nameof(OnSaveTemplate));

        private bool Called(string hook)
        {
            Calls.Add(hook);
            return true;
        }
    }

    /// <summary>
    /// Another plug-in's template parameters for the templates of the plug-in it serves; Applied
    /// lists the parameters it applied to new tile layers.
    /// </summary>
    public class StubExternalTemplateManager : IExternalTileSetTemplateManager
    {
        private readonly Guid servedPluginGuid;

        public StubExternalTemplateManager(Guid servedPluginGuid)
        {
            this.servedPluginGuid = servedPluginGuid;
        }

        public List<string> Calls { get; } = new List<string>();

        public List<object> Applied { get; } = new List<object>();

        public bool CanServe(Guid pluginGuid) => pluginGuid == servedPluginGuid;

        public bool CanServe(ITileSetTemplate template) => CanServe(template.TileLayer.PluginGuid);

        public void CreateFactoryTemplateForExternalPlugin(IList<ITileSetTemplate> templates, Func<Guid, ITileSetTemplate> templateCreator) =>
            Calls.Add(nameof(CreateFactoryTemplateForExternalPlugin));

        public void OnLoadTemplate(ITileSetTemplate template) => Calls.Add(nameof(OnLoadTemplate));

        public void OnSaveTemplate(ITileSetTemplate template) => Calls.Add(nameof(OnSaveTemplate));

        public void OnApplyTileLayer(ITileSetTemplate template, ITileLayer tileLayer) => Calls.Add(nameof(OnApplyTileLayer));

        public void ApplyTemplateToTileSet(ITileLayer tileLayer, object parameters) => Applied.Add(parameters);
    }

    /// <summary>Keeps the annotation layers it is told of.</summary>
    public class StubAnnotationManager : IAnnotationManager
    {
        public Guid PluginGuid { get; } = Guid.NewGuid();

        public List<MapsAnnotationLayer> Created { get; } = new List<MapsAnnotationLayer>();

        public void OnCreateNewAnnotationLayer(MapsAnnotationLayer annotationLayer) => Created.Add(annotationLayer);
    }
}
