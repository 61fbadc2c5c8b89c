/*
 * Wires up every object the TileLayerService needs and exposes each one as a property so a caller
 * can inspect or drive it. Property initializers such as Log, Plugins and Projects run before the
 * constructor body, so they are ready for it. The constructor builds the microscope and the three
 * managers and registers them in the plug-in container, with the tile plug-in as the current one.
 * It then opens a project with one layer group, registers the services with MapsServices, and
 * creates the TileLayerService last. MapsServices is static and keyed by type, so each new
 * instance overwrites the registrations of the previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LayerManager.Stubs;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;

namespace LayerManager.Example
{
    /// <summary>
    /// The application's part, played by the stand-ins: its services registered with MapsServices,
    /// a microscope, the plug-ins of one tile plug-in, an open project with one layer group, and
    /// the TileLayerService made with them (Initialize is left to the caller).
    /// </summary>
    public class StandInApplication
    {
        public StandInApplication(string workingFolder, params string[] microscopeModes)
        {
            // The managers are built first because TemplateManager takes the microscope and all
            // three take TilePluginGuid, which its initializer has already set.
            Microscope = new StubMicroscope(microscopeModes);
            TileLayerManager = new StubTileLayerManager(TilePluginGuid);
            TemplateManager = new StubTileSetTemplateManager(TilePluginGuid, Microscope);
            ExternalTemplateManager = new StubExternalTemplateManager(TilePluginGuid);
            Plugins.CurrentPlugin = TilePluginGuid;
            // The tile plug-in serves two services under one Guid. The external template manager
            // gets its own Guid, and the annotation manager is registered under the Guid it
            // reports itself.
            Plugins.Register(TilePluginGuid, TileLayerManager);
            Plugins.Register(TilePluginGuid, TemplateManager);
            Plugins.Register(ExternalPluginGuid, ExternalTemplateManager);
            Plugins.Register(AnnotationManager.PluginGuid, AnnotationManager);

            // App data and the project live in separate subfolders of the working folder.
            // TemplatesFolder is derived from this provider's current-version path.
            ConfigurationProvider = new StubConfigurationProvider(Path.Combine(workingFolder, "AppData"), "2.0");
            Projects.CurrentProject = new PerseusProject(Path.Combine(workingFolder, "Project"));
            Projects.CurrentProject.LayerGroups.Add(new LayerGroup { DisplayName = "Group 1" });

            // Log is shared: the logging service writes into this StringWriter, and Program prints
            // its contents at the end.
            MapsServices.Register<ILoggingService>(new StubLoggingService(Log));
            MapsServices.Register<IProjectService>(Projects);
            MapsServices.Register<IHistogramService>(Histograms);
            MapsServices.Register<IImagePyramidManager>(Pyramids);
            MapsServices.Register<IViewerSuspendService>(Viewer);
            MapsServices.Register<ITranslationService>(new StubTranslationService(
                new Dictionary<string, string> { { "Core.DefaultTileSetName", "Tile Set" } }));
            MapsServices.Register<IConfigurationService>(Configuration);
            MapsServices.Register<IConfigurationProvider>(ConfigurationProvider);
            MapsServices.Register<IAnalyticsService>(Analytics);

            // Created only after all MapsServices registrations, and handed the same provider and
            // configuration objects that were registered there.
            Service = new TileLayerService(ConfigurationProvider, Configuration, new StubApplicationInfo("2.0.1"),
                new StubApplication { ActiveMicroscopeManager = Microscope });
        }

        /// <summary>
        /// A plug-in keeps its Guid from run to run, so that its saved templates stay its own.
        /// </summary>
        public Guid TilePluginGuid { get; } = new Guid("5b0c3f4e-8a61-4d2e-9f27-1c6e0d9a7b13");
        /// <summary>
        /// Kept apart from TilePluginGuid so that the container holds the external template
        /// manager's registration separately.
        /// </summary>
        public Guid ExternalPluginGuid { get; } = new Guid("0e4d7a92-3c15-4b8f-a6d1-72f95be04c38");
        public StringWriter Log { get; } = new StringWriter();
        public StubMicroscope Microscope { get; }
        public StubPluginContainer Plugins { get; } = new StubPluginContainer();
        public StubTileLayerManager TileLayerManager { get; }
        public StubTileSetTemplateManager TemplateManager { get; }
        public StubExternalTemplateManager ExternalTemplateManager { get; }
        public StubAnnotationManager AnnotationManager { get; } = new StubAnnotationManager();
        public StubConfigurationProvider ConfigurationProvider { get; }
        public StubConfigurationService Configuration { get; } = new StubConfigurationService();
        public StubProjectService Projects { get; } = new StubProjectService();
        public StubHistogramService Histograms { get; } = new StubHistogramService();
        public StubImagePyramidManager Pyramids { get; } = new StubImagePyramidManager();
        public StubViewerSuspendService Viewer { get; } = new StubViewerSuspendService();
        public StubAnalyticsService Analytics { get; } = new StubAnalyticsService();
        public TileLayerService Service { get; }
        /// <summary>
        /// Reads through to the project service, so it follows whatever CurrentProject is set to
        /// later.
        /// </summary>
        public PerseusProject Project => Projects.CurrentProject;
        /// <summary>
        /// Computed on each read from the provider's current-version app data folder.
        /// </summary>
        public string TemplatesFolder => Path.Combine(ConfigurationProvider.CurrentVersionAppDataFullPath, "Templates");
    }
}
