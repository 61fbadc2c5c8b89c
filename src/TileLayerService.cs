/*
 * Keeps tile set templates in step between an in-memory list and one `<Guid>.gridx` file per
 * template, and builds tile layers, annotation layers and layer copies in the current project.
 * `Initialize` must run before anything that touches plugins. It stores the plugin container,
 * imports user templates from older version folders, and loads the current folder into
 * `Templates`. It then prunes the template history, rebuilds one set of factory templates per
 * microscope mode and reads the holder defaults. Template managers chosen by a layer's plugin guid
 * get load, save, create and apply hooks. The first manager that returns true ends the loop, after
 * which any external managers that can serve the template are called as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager.Properties;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Project.Extension;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Services.AnalyticsService;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Common.Quantities.Length;
using Quantity = Rendario.Common.Quantities.Quantity;
using Size = System.Windows.Size;
using SizeLength = Rendario.Types.SizeLength;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;

using MapsAnnotationLayer = Maps.Plugins.DataTypes.AnnotationLayer;
using AnnotationLayer = Rendario.Applications.Perseus.Project.AnnotationLayer;

using Point = System.Windows.Point;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.LayerManager
{
    /// <summary>
    /// Holds the template list, the active template, the holder-to-template defaults and the change
    /// events; edits made through `AddTemplate` and `RemoveTemplate` are written to disk straight
    /// away.
    /// </summary>
    public class TileLayerService : ITileLayerService
    {
        /// <summary>
        /// Null until `Initialize` runs; `activeTemplateManager` and every plugin loop below
        /// dereference it.
        /// </summary>
        private IPluginContainer pluginContainer;

        /// <summary>
        /// Folder name joined onto an app data path to form the templates directory.
        /// </summary>
        private const string TemplatesDir = "Templates";
        /// <summary>
        /// Written into `TemplatesPath` by `BackupAvailableTemplates` and read back by
        /// `RestoreBackedUpTemplates`; its .xml extension keeps it out of the `*.gridx` scans.
        /// </summary>
        private const string templateBackupFileName = "templates.backup.xml";

        /// <summary>
        /// Fetched once in the constructor; its `ImportedTemplatesByVersion` map and
        /// `TemplatesHistory` list are changed in place by this class.
        /// </summary>
        private readonly ITileSetTemplatesSettings templatesSettings;
        private readonly IConfigurationProvider configurationProvider;
        private IConfigurationService configurationService;
        private IPerseusApplicationInfo perseusApplicationInfo;
        private IPerseusApplication application;
        /// <summary>
        /// Backing field for `ActiveTemplate`; `CreateNewTileLayer` hands its current value to
        /// `TileLayerCreation`.
        /// </summary>
        private TileSetTemplate activeTemplate;

        /// <summary>
        /// These three properties resolve their service on every access, so `activeTemplateManager`
        /// can be null when no current template manager is registered; callers check for that.
        /// </summary>
        private IMicroscopeManager activeMicroscopeManager => application.ActiveMicroscopeManager;
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private ITileSetTemplateManager activeTemplateManager => pluginContainer.GetCurrentService<ITileSetTemplateManager>();

        private string LegacyTemplatesPath => Path.Combine(configurationProvider.AppDataFullPath,
            TemplatesDir);

        /// <summary>
        /// Folder under the current version's app data path; every template save, delete, backup
        /// and the holder defaults file live here.
        /// </summary>
        private string TemplatesPath => Path.Combine(configurationProvider.CurrentVersionAppDataFullPath,
            TemplatesDir);

        /// <summary>
        /// Returns a new list, not a live view: `RemoveExistingFactoryTemplates` removes from
        /// `Templates` while looping over the result, which only works because of the `ToList`
        /// snapshot. With no current template manager the result is empty.
        /// </summary>
        private IList<TileSetTemplate> GetTemplatesForMode(string mode)
        {
            return Templates.Where(t => activeTemplateManager != null &&
                                        activeTemplateManager.CanServe(t.CreateAdapter()) && mode == t.Mode).ToList();
        }
        /// <summary>
        /// Looked up on each access, so it reflects whatever analytics service is registered at the
        /// time.
        /// </summary>
        private IAnalyticsService AnalyticsService
        {
            get { return MapsServices.GetService<IAnalyticsService>(); }
        }

        /// <summary>
        /// True only when the service, its current provider and that provider's template support
        /// are all available; guards each copy of an analytics dataset into a template.
        /// </summary>
        private bool IsAnalyticsTemplatesAvailable
        {
            get { return AnalyticsService.IsAvailable && AnalyticsService.Current.IsAvailable && AnalyticsService.Current.IsTemplatesAvailable; }
        }

        /// <summary>
        /// Only stores dependencies and reads the templates settings; disk and plugin work waits
        /// for `Initialize`.
        /// </summary>
        public TileLayerService(IConfigurationProvider configurationProvider,
            IConfigurationService configurationService,
            IPerseusApplicationInfo perseusApplicationInfo,
            IPerseusApplication application)
        {
            this.application = application;
            this.perseusApplicationInfo = perseusApplicationInfo;

            this.configurationProvider = configurationProvider;
            this.configurationService = configurationService;
            this.templatesSettings = configurationService.GetSettings<ITileSetTemplatesSettings>();
        }

        /// <summary>
        /// Order matters: folder creation, legacy import, loading, history pruning, factory
        /// template rebuild, holder defaults. The factory step needs `Templates` filled so it can
        /// find and remove old factory templates.
        /// </summary>
        public void Initialize(IPluginContainer pluginContainer)
        {
            this.pluginContainer = pluginContainer;
            // Created first so that saves during the legacy import and the enumeration below have
            // a target folder.
            if (!Directory.Exists(TemplatesPath))
            {
                Directory.CreateDirectory(TemplatesPath);
            }
            // Each legacy app data directory counts only when its leaf folder name parses as a
            // `Version`; for example "2.1.0" becomes version 2.1.0, while names like "backup" are
            // skipped.
            foreach (var legacyVersionAppDataDir in configurationProvider.LegacyVersionAppDataDirs)
            {
                Version version;
                var di = new DirectoryInfo(legacyVersionAppDataDir);
                if (string.IsNullOrWhiteSpace(di.Name)) continue;

                if (!Version.TryParse(di.Name, out version)) continue;
                var legacyProductTemplatesPath = Path.Combine(legacyVersionAppDataDir, TemplatesDir);
                if (!Directory.Exists(legacyProductTemplatesPath)) continue;

                // An existing entry for this version is taken out here and added again at the end
                // of the loop, because `Dictionary.Add` throws on a key that is already present.
                List<Guid> alreadyImportedTemplates;
                if (templatesSettings.ImportedTemplatesByVersion.ContainsKey(version))
                {
                    alreadyImportedTemplates = templatesSettings.ImportedTemplatesByVersion[version];
                    templatesSettings.ImportedTemplatesByVersion.Remove(version);
                }
                else
                {
                    alreadyImportedTemplates = new List<Guid>();
                }

                foreach (var gridxFile in Directory.EnumerateFiles(legacyProductTemplatesPath, "*.gridx",
                    SearchOption.TopDirectoryOnly))
                {
                    Guid templateId;
                    var filename = Path.GetFileNameWithoutExtension(gridxFile);
                    // Copy over the templates from older version to the current version's path if it's not already in the current version's dir.            
                    // If both old and new templates have the same file name and guid but different path, the current folder version takes precedence.
                    var templateFilename = Path.Combine(TemplatesPath, $"{filename}.gridx");
                    // A legacy file is skipped when a file of the same name already exists in the
                    // current folder, when its name is not a GUID, or when that GUID was imported
                    // before. A template the user deleted after import therefore stays gone.
                    if (File.Exists(templateFilename) || !Guid.TryParse(filename, out templateId) ||
                        alreadyImportedTemplates.Contains(templateId)) continue;

                    var template = LoadTemplate(gridxFile);
                    // Factory templates are not imported, because
                    // `EnsureInitialTemplatesAreCreated` recreates them for each mode.
                    if (template == null || template.IsFactory) continue;

                    SaveTemplate(template, templateFilename, true);
                    Log.Info(
                        $"Imported template {template.DisplayName} for {template.Mode} mode from version {version}.");
                    // Records the GUID read from the file contents, while the skip check above
                    // tests the GUID parsed from the file name.
                    alreadyImportedTemplates.Add(template.Guid);
                }

                templatesSettings.ImportedTemplatesByVersion.Add(version, alreadyImportedTemplates);
            }

            // Unreadable files give null from `LoadTemplate` and are skipped. Each loaded template
            // gets the `PropertyChanged` handler so later edits are written back. No
            // `TemplateAdded` events fire here.
            if (Directory.Exists(TemplatesPath))
            {
                foreach (var templateFile in Directory.EnumerateFiles(TemplatesPath, "*.gridx",
                    SearchOption.TopDirectoryOnly))
                {
                    var template = LoadTemplate(templateFile);
                    if (template == null) continue;

                    template.PropertyChanged += template_PropertyChanged;
                    Templates.Add(template);
                }
            }

            // Collects history GUIDs that no loaded template has, then removes them in a second
            // loop, since removing from the list while enumerating it would throw.
            var expiredTemplateGuids = new List<Guid>();
            foreach (var templateGuid in templatesSettings.TemplatesHistory)
            {
                if (Templates.FirstOrDefault(t => t.Guid == templateGuid) == null)
                {
                    expiredTemplateGuids.Add(templateGuid);
                }
            }

            foreach (var templateGuid in expiredTemplateGuids)
            {
                templatesSettings.TemplatesHistory.Remove(templateGuid);
            }

            // Factory templates are rebuilt on every start, so a factory template file from a
            // previous run is deleted and replaced.
            EnsureInitialTemplatesAreCreated();
            ReadHolderTemplateDefaults();
        }

        /// <summary>
        /// Does nothing when no microscope manager or current template manager exists; otherwise
        /// each mode the microscope reports gets its factory template rebuilt.
        /// </summary>
        private void EnsureInitialTemplatesAreCreated()
        {
            var currentTemplateManager = pluginContainer.GetCurrentService<ITileSetTemplateManager>();
            if (activeMicroscopeManager != null && currentTemplateManager != null)
            {
                foreach (var mode in activeMicroscopeManager.GetAllModes())
                {
                    EnsureUniqueFactoryTemplateForMode(mode);
                }
            }
        }

        /// <summary>
        /// The order is required: `SetFactoryTemplateAsDefaultIfNoDefaultTemplate` throws unless
        /// the create step has produced a factory template for the mode.
        /// </summary>
        private void EnsureUniqueFactoryTemplateForMode(string mode)
        {
            RemoveExistingFactoryTemplates(mode);
            CreateNewFactoryTemplateIfNotExists(mode);
            SetFactoryTemplateAsDefaultIfNoDefaultTemplate(mode);
        }

        private void CreateNewFactoryTemplateIfNotExists(string mode)
        {
            // the call to RemoveExistingFactoryTemplates has already removed any existing Factory templates
            // so we should avoid doing the following sanity check every time we create a new factory template
            if (GetTemplatesForMode(mode).Count(t => t.IsFactory) > 0)
            {
                // Guards the removal step; any factory template still present for the mode at this
                // point is treated as an error.
                throw new Exception("all factory templates should have been removed by now");
            }

            CreateFactoryTemplates(mode);
        }

        private void SetFactoryTemplateAsDefaultIfNoDefaultTemplate(string mode)
        {
            var templatesForMode = GetTemplatesForMode(mode);
            TileSetTemplate factoryTemplate = null;
            bool hasDefault = false;
            // need to guarantee that the factory template is default if nothing else
            foreach (var template in templatesForMode)
            {
                // Scanning in list order, the first non-factory template marked default keeps the
                // flag and later non-factory ones lose it. For example, A(default), B(default),
                // F(factory) leaves A default, clears B and leaves F unchanged.
                if (template.IsFactory)
                {
                    factoryTemplate = template;
                }
                else if (hasDefault)
                {
                    template.IsDefault = false;
                }
                else if (template.IsDefault)
                {
                    hasDefault = true;
                }
            }
            if (factoryTemplate == null)
            {
                // Reached when the manager's `CreateFactoryTemplates` produced nothing for this
                // mode that the current manager can serve.
                throw new Exception("Factory template expected to be created at time of assigning a default template.");
            }
            if (!hasDefault)
            {
                // With no user default, the factory template becomes the mode's default, so every
                // mode with a factory template ends with exactly one non-factory default or the
                // factory one.
                factoryTemplate.IsDefault = true;
            }
        }

        private void CreateFactoryTemplates(string mode)
        {
            // Each call builds a factory template with the GUID the manager chooses, the current
            // app version, the mode, the default name and a 10 x 10 tile layer tagged with the
            // current manager's plugin guid. It returns the template as an adapter, so the manager
            // decides how many templates are created.
            Func<Guid, ITileSetTemplate> templateCreator = templateId =>
            new TileSetTemplate
            {
                Guid = templateId,
                IsFactory = true,
                AppVersion = perseusApplicationInfo.Version,
                Mode = mode,
                DisplayName = TileSetTemplate.DefaultTemplateName,
                TileLayer = new TileLayer(10, 10)
                {
                    PluginGuid = activeTemplateManager.PluginGuid
                }
            }.CreateAdapter();

            var templates = activeTemplateManager.CreateFactoryTemplates(mode, templateCreator);

            // External managers that accept the current manager's plugin guid may add to or adjust
            // the list through the same creator.
            foreach (var externTemplateManager in
                pluginContainer.GetServices<IExternalTileSetTemplateManager>())
            {
                if (externTemplateManager.CanServe(activeTemplateManager.PluginGuid))
                {
                    externTemplateManager.CreateFactoryTemplateForExternalPlugin(templates, templateCreator);
                }
            }

            foreach (var template in templates)
            {
                // `AddTemplate` already saves through `ExposeTemplate`; the second `SaveTemplate`
                // writes the same file again with overwrite.
                var tileSetTemplate = template.GetTemplateForAdapter();
                AddTemplate(tileSetTemplate);
                SaveTemplate(tileSetTemplate, true);
                Log.Info($"Created factory template {tileSetTemplate.DisplayName} for {tileSetTemplate.Mode} mode.");
            }
        }

        private void RemoveExistingFactoryTemplates(string mode)
        {
            // Iterates a snapshot, so `RemoveTemplate` can delete from `Templates` inside the
            // loop.
            foreach (var template in GetTemplatesForMode(mode))
            {
                if (template.IsFactory)
                {
                    RemoveTemplate(template);
                }
            }
        }

        /// <summary>
        /// A null `targetGroup` falls back to the current project's current layer group, so an open
        /// project is required. The layer is named before it is added, and the group is expanded
        /// only when `expandParent` is true.
        /// </summary>
        public AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager annotationManager, ILayerGroup targetGroup,
            string name, Position origin, SizeLength size, Angle layerRotation, bool hiddenInTreeview = false,
            bool expandParent = true, bool withCenterCrosshairs = false, bool checkDisplayName = true)
        {
            if (targetGroup == null)
            {
                targetGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            }

            var al = CreateAnnotationLayer_Internal(targetGroup, annotationManager, name, origin, size, layerRotation,
                hiddenInTreeview, withCenterCrosshairs, checkDisplayName);

            targetGroup.Layers.Add(al);
            if (expandParent) targetGroup.IsExpanded = true;

            return al;
        }

        private AnnotationLayer CreateAnnotationLayer_Internal(ILayerGroup targetGroup,
          IAnnotationManager annotationManager, string name, Position origin, SizeLength size,
          Angle layerRotation, bool hiddenInTreeview, bool withCenterCrosshairs, bool checkDisplayName)
        {
            // Font family, size, bold and italic for the new layer come from the viewer font
            // settings.
            var fontSettings = MapsServices.GetService<IConfigurationService>().GetSettings<IViewerFontSettings>();

            // A layer is an area when either dimension is non-zero. Size 0 x 0 gives a site that
            // uses `DefaultSiteColor`; 5 x 0 gives an area that uses `DefaultAnnotationColor`.
            var isArea = Math.Abs(size.Width.RawValue) > double.Epsilon
                         || Math.Abs(size.Height.RawValue) > double.Epsilon;

            var annotationLayer = new AnnotationLayer
            {
                StagePosition = origin,
                LayerRotation = layerRotation,
                DisplayName = "Annotation",
                Size = size,
                IsArea = isArea,
                PluginGuid = annotationManager?.PluginGuid ?? Guid.Empty,
                HiddenInTreeview = hiddenInTreeview,
                Color = isArea
                    ? ColorUtilities.ToDrawingColor(configurationService.GetSettings<IProjectSettings>().DefaultAnnotationColor)
                    : ColorUtilities.ToDrawingColor(configurationService.GetSettings<IProjectSettings>().DefaultSiteColor),
                FontFormat = new FontFormat(fontSettings.FontFamily, fontSettings.FontSize, fontSettings.BoldText,
                    fontSettings.ItalicText),
                ShowCenterCrosshairs = withCenterCrosshairs
            };

            // A null or empty name keeps the "Annotation" display name set above.
            if (!string.IsNullOrEmpty(name))
            {
                annotationLayer.DisplayName = name;
            }

            // Machine name and app version are always recorded; plugin guid, model and version are
            // added only while the microscope manager is connected.
            annotationLayer.MicroscopeData = new AnnotationLayerMicroscopeData();

            annotationLayer.MicroscopeData.ComputerName = Environment.MachineName;
            annotationLayer.MicroscopeData.ApplicationVersion = perseusApplicationInfo.Version;
            if (activeMicroscopeManager != null && activeMicroscopeManager.IsConnected)
            {
                annotationLayer.MicroscopeData.PluginGuid = activeMicroscopeManager.PluginGuid;
                annotationLayer.MicroscopeData.MicroscopeModel = activeMicroscopeManager.MicroscopeModel;
                annotationLayer.MicroscopeData.MicroscopeVersion = activeMicroscopeManager.MicroscopeVersion;
            }

            // When `checkDisplayName` is false the layer keeps its name even if the group already
            // has one like it.
            if (checkDisplayName)
            {
                projectService.CurrentProject.AssignUniqueLayerName(targetGroup, annotationLayer, true);
            }

            // The annotation manager sees the finished layer before the caller adds it to a group;
            // with no manager the layer's `PluginGuid` stays `Guid.Empty`.
            annotationManager?.OnCreateNewAnnotationLayer(annotationLayer.CreateAdapter());

            return annotationLayer;
        }

        /// <summary>
        /// Compares names case-insensitively against templates of the current microscope mode only.
        /// If "New template" exists, the result is "New template (1)", then "New template (2)". The
        /// suffix is always added to the original name. The name is returned unchanged when the
        /// mode has no templates or no current manager exists.
        /// </summary>
        private string AssignUniqueTemplateName(string name)
        {
            var counter = 1;
            var templateName = name;
            var templateDict = Templates.GroupBy(t => t.Mode)
                .ToDictionary(g => g.Key, g => g.ToList());
            while (activeTemplateManager != null && templateDict.ContainsKey(activeMicroscopeManager.CurrentMode))
            {
                var sameNameTemplate = templateDict[activeMicroscopeManager.CurrentMode].FirstOrDefault(t => string.Compare(t.DisplayName, templateName, true) == 0);
                if (sameNameTemplate == null) return templateName;
                templateName = $"{name} ({counter})";
                ++counter;
            }

            return templateName;
        }

        /// <summary>
        /// The chosen name goes through `AssignUniqueTemplateName` again in the overload; since
        /// nothing was added in between, it comes back unchanged.
        /// </summary>
        public TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer)
        {
            var templateName = AssignUniqueTemplateName("New template");
            return CreateTemplateFromTileLayer(templateName, tileLayer);
        }

        /// <summary>
        /// Builds a template from a prepared copy of the layer; the original layer is not modified.
        /// The template is neither added to `Templates` nor saved here. `Mode` comes from the
        /// current manager and stays null without one, in which case `SaveTemplate` later fills it
        /// from the current microscope mode.
        /// </summary>
        public TileSetTemplate CreateTemplateFromTileLayer(string templateName, TileLayer tileLayer)
        {
            var layerCopy = tileLayer.Copy(astiff: true, copyAnalyticSettings: true, copyAbsoluteName: true);
            PrepareTileSetForTemplate(layerCopy);

            templateName = AssignUniqueTemplateName(templateName);
            var adapterLayer = tileLayer.CreateAdapter();
            var template = new TileSetTemplate
            {
                DisplayName = templateName,
                TileLayer = layerCopy,
                AppVersion = perseusApplicationInfo.Version,
                Mode = activeTemplateManager?.GetModeForTileLayer(adapterLayer)
            };
            var adapterTemplate = template.CreateAdapter();

            // The copy's analytics dataset receives the original layer's data, and an analytics
            // template is registered under the new template's GUID; it is enabled only while a
            // project is open.
            if (IsAnalyticsTemplatesAvailable)
            {
                var analyticsDataset = adapterLayer.GetAnalyticsDataset();
                var templateDataset = layerCopy.CreateAdapter().GetAnalyticsDataset();
                templateDataset.Copy(analyticsDataset);
                var analyticsTemplate = AnalyticsService.Current.CreateTemplate(template.Guid, templateDataset);
                analyticsTemplate.IsTemplateEnabled = projectService.CurrentProject != null;
            }

            // Managers for the copy's plugin guid are offered the new template in turn; the first
            // that returns true stops the loop.
            foreach (var templateManager in pluginContainer.GetServices<ITileSetTemplateManager>(layerCopy.PluginGuid))
            {
                if (templateManager.OnCreateTemplate(adapterLayer, adapterTemplate)) break;
            }

            return template;
        }

        /// <summary>
        /// Clearing the mask re-queues every tile so the template covers the full grid; transform
        /// history is dropped and the layer is made visible. Callers pass a copy, so the source
        /// layer keeps its state.
        /// </summary>
        private void PrepareTileSetForTemplate(TileLayer tileLayer)
        {
            if (tileLayer.MaskShape != MaskShape.None)
            {
                tileLayer.MaskShape = MaskShape.None;
                EnableAllTiles(tileLayer);
            }

            if (tileLayer.TransformHistory.Count > 0)
            {
                tileLayer.TransformHistory.Clear();
            }

            tileLayer.Visible = true;
        }

        /// <summary>
        /// Runs the shared creation path with each tile layer manager's `OnCreateNewTileLayer`
        /// hook.
        /// </summary>
        public TileLayer CreateTileLayerFromTemplate(ILayerGroup targetGroup, TileSetTemplate template)
        {
            return CreateTileLayerFromTemplate_Internal(targetGroup, template, null,
                (mgr, tileLayer, tileSetTemplate) => mgr.OnCreateNewTileLayer(tileLayer, tileSetTemplate));
        }

        /// <summary>
        /// Same path as creation, but tile layer managers receive `OnImportGrid` with a fresh
        /// adapter of the loaded template.
        /// </summary>
        private TileLayer ImportTileLayerFromTemplate(ILayerGroup targetGroup, TileSetTemplate template)
        {
            return CreateTileLayerFromTemplate_Internal(targetGroup, template, null,
                (mgr, tileLayer, tileSetTemplate) => mgr.OnImportGrid(tileLayer, template.CreateAdapter()));
        }

        /// <summary>
        /// A null `targetGroup` means the current project's current layer group. Any transform
        /// history on the source is folded into the copy's origin, rotation, columns and rows,
        /// after which the copy's history is cleared.
        /// </summary>
        private TileLayer CopyTileLayer(ILayerGroup targetGroup,
            TileLayer sourceLayer, string newLayerName, Guid? newPluginGuid = null)
        {
            if (targetGroup == null)
            {
                targetGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            }

            // `newPluginGuid` is passed through, so the copy may belong to a different plugin than
            // the source.
            var layerCopy = sourceLayer.Copy(astiff: true, copyAnalyticSettings: true, copyAbsoluteName: true, newPluginGuid: newPluginGuid);
            if (!string.IsNullOrEmpty(newLayerName))
            {
                layerCopy.DisplayName = newLayerName;
            }

            projectService.CurrentProject.AssignUniqueLayerName(targetGroup, layerCopy, true);

            // Origin is replaced by its `Copy(true, true)` result before the code below writes X
            // and Y through the position value.
            layerCopy.Origin = layerCopy.Origin.Copy(true, true);

            // Only layers with transform history are recalculated; all others keep the copied
            // geometry.
            if (sourceLayer.TransformHistory.Count > 0)
            {
                var rotationMatrix = Matrix.Identity;
                rotationMatrix.Rotate(sourceLayer.LayerRotation.GetValue(AngleUnit.Degrees));
                // The first point is a vector one tile width along x; the other four are the
                // corners of the total field centred on zero. All five are rotated by the source
                // rotation.
                Point[] ptsTile =
                {
                    new Point(sourceLayer.TileHfw.RawValue, 0),
                    new Point(-sourceLayer.TotalHfw.RawValue/2, -sourceLayer.TotalVfw.RawValue/2),
                    new Point(sourceLayer.TotalHfw.RawValue/2, -sourceLayer.TotalVfw.RawValue/2),
                    new Point(sourceLayer.TotalHfw.RawValue/2, sourceLayer.TotalVfw.RawValue/2),
                    new Point(-sourceLayer.TotalHfw.RawValue/2, sourceLayer.TotalVfw.RawValue/2),
                };
                rotationMatrix.Transform(ptsTile);

                // transform history records in stage coordinates
                var transMatrix = sourceLayer.TransformHistory.Aggregate();

                // deepcopy of ptsTile to ptx as basic transformation
                var ptx = new Point[6];
                // `ptx[0]` is the origin, and `ptx[1]` to `ptx[5]` are the origin plus the rotated
                // offsets. After the history transform, `ptx[1]` minus `ptx[0]` gives the new tile
                // x direction and `ptx[2..5]` give the moved corners.
                ptx[0] = new Point((double)layerCopy.Origin.X, (double)layerCopy.Origin.Y);
                for (var i = 1; i < 6; ++i)
                {
                    ptx[i] = new Point((double)layerCopy.Origin.X + ptsTile[i - 1].X, (double)layerCopy.Origin.Y + ptsTile[i - 1].Y);
                }

                // actual transformation in stage coordinates to get ptx
                transMatrix.Transform(ptx);

                // rotate the stitching field according to the offset of the first pt from transforming transHist
                // reset the origin      
                {
                    var position = layerCopy.Origin;
                    position.X = new Length(ptx[0].X);
                    position.Y = new Length(ptx[0].Y);
                    layerCopy.Origin = position;
                    // For example, a transformed x direction of (0, w) gives atan2(w, 0), which is
                    // 90 degrees.
                    layerCopy.LayerRotation = new Angle(Math.Atan2(ptx[1].Y - ptx[0].Y, ptx[1].X - ptx[0].X), AngleUnit.Radians);
                }

                // recalculate parameters to make stitching field cover granularity area
                {
                    // Undoing the new rotation makes the corners axis-aligned in the layer frame,
                    // so the min and max over `ptx[2..5]` give the field's true width and height.
                    var inverseRotationMatrix = Matrix.Identity;
                    inverseRotationMatrix.Rotate(-layerCopy.LayerRotation.GetValue(AngleUnit.Degrees));
                    inverseRotationMatrix.Transform(ptx);

                    var minx = ptx[2].X;
                    var maxx = ptx[2].X;
                    var miny = ptx[2].Y;
                    var maxy = ptx[2].Y;
                    for (var i = 3; i < 6; ++i)
                    {
                        if (ptx[i].X < minx)
                        {
                            minx = ptx[i].X;
                        }

                        if (ptx[i].X > maxx)
                        {
                            maxx = ptx[i].X;
                        }

                        if (ptx[i].Y < miny)
                        {
                            miny = ptx[i].Y;
                        }

                        if (ptx[i].Y > maxy)
                        {
                            maxy = ptx[i].Y;
                        }
                    }

                    var actualWidth = maxx - minx; // stage width = sites*hfw - div*hfw 
                    var actualHeight = maxy - miny;

                    // Nominal span means tiles minus overlaps: hfw 100, 4 columns and 10 % overlap
                    // give 100 × (4 − 3 × 0.1) = 370. Columns are recomputed only when the actual
                    // width is more than 0.1 % away from this value.
                    var nominalWidth = layerCopy.TileHfw.RawValue * (layerCopy.Columns - (layerCopy.Columns - 1) * layerCopy.OverlapHorizontal.RawValue / 100);
                    if (Math.Abs(actualWidth - nominalWidth) > 0.001 * nominalWidth)
                    {
                        // Inverts the span formula and rounds up so the field covers the area. For
                        // example, an actual width of 460 gives ceil((460 − 10) / 90) = 5 columns,
                        // and 100 × (5 − 4 × 0.1) = 460.
                        var newColumns = (int)Math.Ceiling((actualWidth - layerCopy.TileHfw.RawValue * layerCopy.OverlapHorizontal.RawValue / 100) / (layerCopy.TileHfw.RawValue * (1 - layerCopy.OverlapHorizontal.RawValue / 100)));
                        layerCopy.Columns = (uint)newColumns;
                    }

                    var nominalHeight = layerCopy.TileVfw.RawValue * (layerCopy.Rows - (layerCopy.Rows - 1) * layerCopy.OverlapVertical.RawValue / 100);
                    if (Math.Abs(actualHeight - nominalHeight) > 0.001 * nominalHeight)
                    {
                        // Same inversion for rows, using the vertical field width and vertical
                        // overlap.
                        var newRows = (int)Math.Ceiling((actualHeight - layerCopy.TileVfw.RawValue * layerCopy.OverlapVertical.RawValue / 100) / (layerCopy.TileVfw.RawValue * (1 - layerCopy.OverlapVertical.RawValue / 100)));
                        layerCopy.Rows = (uint)newRows;
                    }
                }
            }

            // clear history after recalculation is done
            layerCopy.TransformHistory.Clear();

            // `copyGridAdapter` wraps the source layer. The first manager for the copy's plugin
            // guid that can serve the source and returns true from `OnCopyGrid` ends the loop.
            var copyGridAdapter = sourceLayer.CreateAdapter();
            var layerCopyAdapter = layerCopy.CreateAdapter();
            foreach (var tileLayerManager in pluginContainer.GetServices<ITileLayerManager>(layerCopy.PluginGuid))
            {
                if (tileLayerManager.CanServe(copyGridAdapter) &&
                    tileLayerManager.OnCopyGrid(copyGridAdapter, layerCopyAdapter)) break;
            }

            targetGroup.Layers.Add(layerCopy);
            // The analytics data is copied after the copy is added to the group.
            CopyAnalyticsDataset(layerCopyAdapter, copyGridAdapter);
            return layerCopy;
        }

        /// <summary>
        /// Copies only when the analytics service is available and the original has a dataset; a
        /// copy without a dataset gets nothing.
        /// </summary>
        private void CopyAnalyticsDataset(ITileLayer copy, ITileLayer original)
        {
            if (AnalyticsService.IsAvailable && original.GetAnalyticsDataset() != null)
            {
                var originalAnalyticsDataset = original.GetAnalyticsDataset();
                var copyAnalyticsDataset = copy.GetAnalyticsDataset();
                if (copyAnalyticsDataset != null)
                {
                    copyAnalyticsDataset.Copy(originalAnalyticsDataset);
                }
            }
        }

        /// <summary>
        /// Shared by create and import. The template moves to the end of the history, its layer is
        /// copied and named, and tile layer managers are tried until `onCreate` returns true. Then
        /// the single template manager for the plugin guid is told, and the layer is added and its
        /// group expanded.
        /// </summary>
        private TileLayer CreateTileLayerFromTemplate_Internal(
            ILayerGroup targetGroup, TileSetTemplate template, string name,
            Func<ITileLayerManager, ITileLayer, ITileSetTemplate, bool> onCreate)
        {
            if (targetGroup == null)
            {
                targetGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            }

            // Removing before adding keeps one history entry per template, with the most recently
            // used template last.
            templatesSettings.TemplatesHistory.Remove(template.Guid);
            templatesSettings.TemplatesHistory.Add(template.Guid);

            var tileLayer = template.TileLayer.Copy(astiff: true, copyAnalyticSettings: true, copyAbsoluteName: true);
            if (!string.IsNullOrEmpty(name))
            {
                tileLayer.DisplayName = name;
            }

            projectService.CurrentProject.AssignUniqueLayerName(targetGroup, tileLayer, true);

            tileLayer.Origin = tileLayer.Origin.Copy(true, true);

            var tileLayerAdapter = tileLayer.CreateAdapter();
            var templateAdapter = template.CreateAdapter();
            foreach (var tileLayerManager in pluginContainer.GetServices<ITileLayerManager>(tileLayer.PluginGuid))
            {
                if (onCreate(tileLayerManager, tileLayerAdapter, templateAdapter)) break;
            }

            // `Single` throws unless exactly one template manager is registered for the layer's
            // plugin guid.
            pluginContainer.GetServices<ITileSetTemplateManager>(tileLayer.PluginGuid).Single().OnCreateTileLayer(tileLayerAdapter, templateAdapter);

            targetGroup.Layers.Add(tileLayer);
            targetGroup.IsExpanded = true;

            return tileLayer;
        }

        /// <summary>
        /// A null group gives null back. A GUID that is not found in the project, or that names
        /// something other than a `LayerGroup`, throws.
        /// </summary>
        private LayerGroup FindTargetProjectGroup(Maps.Plugins.Interfaces.ILayerGroup targetLayerGroup)
        {
            LayerGroup targetProjectGroup = null;
            if (targetLayerGroup != null)
            {
                targetProjectGroup =
                    projectService.CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;

                if (targetProjectGroup == null)
                {
                    throw new Exception("Target Layer not found");
                }
            }

            return targetProjectGroup;
        }

        public TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters)
        {
            // Viewer rotation is used for layers created from the viewer, area rotation otherwise.
            var rotation = parameters.CreatedFromViewer ? parameters.ViewerRotation : parameters.AreaRotation;
            var group = FindTargetProjectGroup(parameters.TargetGroup);
            var template = parameters.TileSetTemplate.GetTemplateForAdapter();
            SizeLength size = null;
            // A size is built only when both width and height are given; otherwise null is passed
            // on.
            if (parameters.Width.HasValue && parameters.Height.HasValue)
            {
                size = new SizeLength(parameters.Width.Value.ToRendarioType(), parameters.Height.Value.ToRendarioType());
            }

            // The work is delegated to `TileLayerCreation`, which receives the current
            // `ActiveTemplate` and the templates settings.
            var layerCreator = new TileLayerCreation(pluginContainer, activeMicroscopeManager, templatesSettings, this.ActiveTemplate);
            return layerCreator.CreateTileLayer_Internal(parameters.TileLayerManager,
                group, template, parameters.Name, parameters.FolderNameOverride, parameters.Position.ToSal(), size, parameters.Rows,
                parameters.Columns, parameters.TileHfw?.ToRendarioType(), rotation?.ToRendarioType(),
                parameters.HiddenInTreeview, parameters.ExpandParent, parameters.Shape, parameters.CoverBounds);
        }

        public void DeleteChannelInTileLayer(TileLayer tileLayer, ChannelDefinition channel)
        {
            var removeChannelTask = new TileLayerChannelDeleter(projectService.CurrentProject, tileLayer, channel);
            // A failed delete is logged with the task's exception and not thrown to the caller.
            if (!removeChannelTask.Run())
            {
                Log.Error($"Error when deleting channel {channel.Guid} of tile layer {tileLayer.DisplayName}",
                    removeChannelTask.ResultException);
            }
        }

        /// <summary>
        /// Replaces the template's layer with a prepared copy of `tileLayer`, then updates the
        /// analytics template and plugin state. It always saves the template file at the end,
        /// whatever the hooks return.
        /// </summary>
        public void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template)
        {
            var layerCopy = tileLayer.Copy(astiff: true, copyAnalyticSettings: true, copyAbsoluteName: true);
            PrepareTileSetForTemplate(layerCopy);
            template.TileLayer = layerCopy;
            var tileLayerAdapter = tileLayer.CreateAdapter();
            var templateAdapter = template.CreateAdapter();
            if (IsAnalyticsTemplatesAvailable)
            {
                var templateAnalyticsDataset = layerCopy.CreateAdapter().GetAnalyticsDataset();
                var layerAnalyticsDataset = tileLayerAdapter.GetAnalyticsDataset();
                templateAnalyticsDataset.Copy(layerAnalyticsDataset);
                // The analytics template is stored under the template's GUID, the same key
                // `CreateTemplateFromTileLayer` used to create it.
                AnalyticsService.Current.SaveTemplate(template.Guid, templateAnalyticsDataset);
            }

            foreach (var templateManager in pluginContainer.GetServices<ITileSetTemplateManager>(layerCopy.PluginGuid))
            {
                // Only after a template manager accepts `OnApplyTileLayer` are external managers
                // that can serve the template asked to apply it; the loop then stops.
                if (templateManager.OnApplyTileLayer(tileLayerAdapter, templateAdapter))
                {
                    foreach (var externTemplateManager in
                      pluginContainer.GetServices<IExternalTileSetTemplateManager>())
                    {
                        if (externTemplateManager.CanServe(templateAdapter))
                        {
                            externTemplateManager.OnApplyTileLayer(templateAdapter, tileLayerAdapter);
                        }
                    }
                    break;
                }
            }
            SaveTemplate(template, true);
        }

        /// <summary>
        /// A file that cannot be read throws `TemplateFileLoadFailedException` before anything
        /// changes. Otherwise every non-factory template is backed up, all current templates are
        /// deleted, and the imported ones are saved and added. On failure the backup is restored
        /// when it exists and the error is rethrown. Factory templates are rebuilt and
        /// `TemplatesChanged` raised in every case.
        /// </summary>
        public void ImportTemplates(string fullPath)
        {
            var backupSucceeded = false;
            List<TileSetTemplate> extractedTemplates;
            try
            {
                extractedTemplates = ExtractTemplatesFromFile(fullPath);
            }
            catch (Exception)
            {
                throw new TemplateFileLoadFailedException();
            }

            try
            {
                // `BackupAvailableTemplates` either returns true or throws, so a failed backup
                // leaves the flag false and nothing has been deleted yet.
                backupSucceeded = BackupAvailableTemplates();

                RemoveAllExistingTemplates();

                foreach (var template in extractedTemplates)
                {
                    ExposeTemplate(template);
                }
            }
            catch (Exception importEx)
            {
                Log.Error($"Error while importing templates from {fullPath}. Import has been aborted. Trying to restore previous state", importEx);
                if (backupSucceeded) RestoreBackedUpTemplates();
                throw;
            }
            finally
            {
                EnsureInitialTemplatesAreCreated();
                OnTemplatesChanged();
            }
        }

        /// <summary>
        /// Overwrites `templates.backup.xml` with all non-factory templates; any failure is logged
        /// and rethrown.
        /// </summary>
        private bool BackupAvailableTemplates()
        {
            try
            {
                if (!Directory.Exists(TemplatesPath))
                {
                    Directory.CreateDirectory(TemplatesPath);
                }

                ExportTemplates(Path.Combine(TemplatesPath, templateBackupFileName), true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Could not create a backup of the templates. Import of templates should be aborted", ex);
                throw;
            }
        }

        /// <summary>
        /// Clears whatever a partial import added, then reloads the backup. Factory templates are
        /// not in the backup; the `finally` in `ImportTemplates` recreates them.
        /// </summary>
        private void RestoreBackedUpTemplates()
        {
            RemoveAllExistingTemplates();

            var backedUpTemplates = ExtractTemplatesFromFile(Path.Combine(TemplatesPath, templateBackupFileName));
            foreach (var template in backedUpTemplates)
            {
                ExposeTemplate(template);
            }
        }

        /// <summary>
        /// `DisposeTemplate` does not touch `Templates`, so the list can be enumerated here and
        /// cleared afterwards. No `TemplateRemoved` events are raised.
        /// </summary>
        private void RemoveAllExistingTemplates()
        {
            foreach (var template in Templates)
            {
                DisposeTemplate(template);
            }

            Templates.Clear();
        }

        /// <summary>
        /// Unhooks the handler first so no later property change rewrites the file. It deletes
        /// `&lt;Guid&gt;.gridx` and drops the history entry but leaves the list to the caller;
        /// `File.Delete` does not throw for a missing file.
        /// </summary>
        private void DisposeTemplate(TileSetTemplate template)
        {
            template.PropertyChanged -= template_PropertyChanged;

            var filename = $"{template.Guid}.gridx";
            var file = Path.Combine(TemplatesPath, filename);
            File.Delete(file);
            templatesSettings.TemplatesHistory.Remove(template.Guid);
        }

        /// <summary>
        /// The save comes before `Add`, so a template that cannot be written throws before it
        /// enters `Templates` or the history.
        /// </summary>
        private void ExposeTemplate(TileSetTemplate template)
        {
            template.PropertyChanged += template_PropertyChanged;
            SaveTemplate(template, true);
            Templates.Add(template);

            templatesSettings.TemplatesHistory.Add(template.Guid);
        }

        /// <summary>
        /// Reads a whole list of templates from one file and runs the plugin load hooks on each;
        /// any failure is logged and rethrown.
        /// </summary>
        private List<TileSetTemplate> ExtractTemplatesFromFile(string templateFile)
        {
            List<TileSetTemplate> templates;
            try
            {
                using (var stream = new FileStream(templateFile, FileMode.Open, FileAccess.Read))
                {
                    templates = DataContractSerializer.Deserialize<List<TileSetTemplate>>(stream);
                }

                foreach (var tileSetTemplate in templates)
                {
                    DivertTemplateLoadingToPlugin(tileSetTemplate);
                }
            }
            catch (Exception loadEx)
            {
                Log.Error("Could not extract a collection of templates from " + templateFile, loadEx);
                throw;
            }
            return templates;
        }

        /// <summary>
        /// Returns silently when the file exists and `overwriteIfExists` is false. Factory
        /// templates are never exported. On failure a user-facing message is attached to the
        /// exception's `Data` before it is rethrown.
        /// </summary>
        public void ExportTemplates(string fullPath, bool overwriteIfExists)
        {
            if (!overwriteIfExists && File.Exists(fullPath)) return;
            try
            {
                using (var stream = new FileStream(fullPath, FileMode.Create))
                {
                    DataContractSerializer.Serialize(stream, Templates.Where(t => !t.IsFactory).ToList());
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while exporting templates to " + fullPath, ex);
                ex.Data.Add("UserMessage", "Please ensure you have sufficient access rights for the provided file location.");
                throw;
            }
        }

        /// <summary>
        /// Tile updates are suspended during the loop and always resumed in `finally`; errors are
        /// logged and not rethrown. Tiles are indexed column first, then row.
        /// </summary>
        private void EnableAllTiles(TileLayer tilelayer)
        {
            try
            {
                tilelayer.SuspendTileUpdates = true;
                for (var column = 0; column < tilelayer.Columns; column++)
                {
                    for (var row = 0; row < tilelayer.Rows; row++)
                    {
                        tilelayer.Tiles[column, row].Queued = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occurred when trying to enable all tiles on tile layer. Message: " + ex.Message, ex);
            }
            finally
            {
                tilelayer.SuspendTileUpdates = false;
            }
        }

        /// <summary>
        /// Any read or deserialise error is logged and gives null, so callers must check for null;
        /// plugin load hooks run only on a template that deserialised.
        /// </summary>
        private TileSetTemplate LoadTemplate(string fullPath)
        {
            TileSetTemplate template = null;
            try
            {
                using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    template = DataContractSerializer.Deserialize<TileSetTemplate>(stream);
                }
                if (template == null) return null;

                DivertTemplateLoadingToPlugin(template);
            }
            catch (Exception ex)
            {
                Log.Error("Error reading tile set template from " + fullPath, ex);
                template = null;
            }

            return template;
        }

        /// <summary>
        /// Managers for the layer's plugin guid are asked in turn; external managers are called
        /// only after one returns true. When none accepts, no external manager is called.
        /// </summary>
        private void DivertTemplateLoadingToPlugin(TileSetTemplate template)
        {
            var adapterTemplate = template.CreateAdapter();
            foreach (var templateManager in
              pluginContainer.GetServices<ITileSetTemplateManager>(template.TileLayer.PluginGuid))
            {
                if (templateManager.OnLoadTemplate(adapterTemplate))
                {
                    foreach (var externTemplateManager in
                      pluginContainer.GetServices<IExternalTileSetTemplateManager>())
                    {
                        if (externTemplateManager.CanServe(adapterTemplate))
                        {
                            externTemplateManager.OnLoadTemplate(adapterTemplate);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// The template's GUID is its file name, so saving a template again overwrites its earlier
        /// file. Errors are logged here and rethrown.
        /// </summary>
        private void SaveTemplate(TileSetTemplate template, bool overwriteIfExists)
        {
            if (!Directory.Exists(TemplatesPath))
            {
                Directory.CreateDirectory(TemplatesPath);
            }

            var fileName = $"{template.Guid}.gridx";
            var fullFileName = Path.Combine(TemplatesPath, fileName);

            try
            {
                SaveTemplate(template, fullFileName, overwriteIfExists);
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while trying to save template " + template.DisplayName, ex);
                throw;
            }
        }

        /// <summary>
        /// A template with no `Mode` takes the current microscope mode before the plugin save hooks
        /// run; the hooks run before serialising so plugins can adjust the template first.
        /// `FileMode.Create` truncates an existing file.
        /// </summary>
        private void SaveTemplate(TileSetTemplate template, string fullPath, bool overwriteIfExists)
        {
            if (!overwriteIfExists && File.Exists(fullPath)) return;

            try
            {
                if (string.IsNullOrEmpty(template.Mode))
                {
                    template.Mode = activeMicroscopeManager.CurrentMode;
                }

                var adapter = template.CreateAdapter();
                foreach (var templateManager in
                    pluginContainer.GetServices<ITileSetTemplateManager>(template.TileLayer.PluginGuid))
                {
                    if (templateManager.OnSaveTemplate(adapter))
                    {
                        foreach (var externTemplateManager in
                            pluginContainer.GetServices<IExternalTileSetTemplateManager>())
                        {
                            if (externTemplateManager.CanServe(adapter))
                            {
                                externTemplateManager.OnSaveTemplate(adapter);
                            }
                        }
                        break;
                    }
                }

                using (var stream = new FileStream(fullPath, FileMode.Create))
                {
                    DataContractSerializer.Serialize(stream, template);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error writing tile set template " + template.DisplayName + " to " + fullPath, ex);
                throw;
            }
        }

        public TileLayer ImportGrid(ILayerGroup targetGroup, string fullPath)
        {
            // LoadTemplate returns null for a file that cannot be read as a template.
            var template = LoadTemplate(fullPath) ?? throw new TemplateFileLoadFailedException();
            // The loaded template is used only to build the layer and is not added to `Templates`.
            return ImportTileLayerFromTemplate(targetGroup, template);
        }

        /// <summary>
        /// Builds a uniquely named template that never enters `Templates` and writes it to
        /// `fullPath`. When analytics templates are available, an analytics template is registered
        /// under its GUID.
        /// </summary>
        public void ExportGrid(TileLayer tileLayer, string fullPath)
        {
            var template = CreateTemplateFromTileLayer(tileLayer);
            SaveTemplate(template, fullPath, true);
        }

        public TileLayer CopyGrid(TileLayer sourceTileLayer, ILayerGroup targetGroup, string newLayerName,
            Guid? newPluginGuid)
        {
            // Thin public wrapper that only reorders the arguments for `CopyTileLayer`.
            return CopyTileLayer(targetGroup, sourceTileLayer, newLayerName, newPluginGuid);
        }

        /// <summary>
        /// `AddTemplate` and `RemoveTemplate` keep files, history and events in step; the direct
        /// changes made in `Initialize` and during import raise no per-template events.
        /// </summary>
        public IList<TileSetTemplate> Templates { get; } = new List<TileSetTemplate>();

        public TileSetTemplate ActiveTemplate
        {
            get { return activeTemplate; }
            set
            {
                // Events fire only when the reference changes; assigning the same template again
                // raises nothing.
                if (activeTemplate != value)
                {
                    activeTemplate = value;
                    OnActiveTemplateChanged(activeTemplate);
                }
            }
        }

        /// <summary>
        /// Saves the file and adds the template to the list and history, then raises
        /// `TemplateAdded` followed by `TemplatesChanged`.
        /// </summary>
        public void AddTemplate(TileSetTemplate template)
        {
            ExposeTemplate(template);
            OnTemplateAdded(template);
            OnTemplatesChanged();
        }

        /// <summary>
        /// Deletes the file and history entry, takes the template out of the list, then raises
        /// `TemplateRemoved` followed by `TemplatesChanged`.
        /// </summary>
        public void RemoveTemplate(TileSetTemplate template)
        {
            DisposeTemplate(template);
            Templates.Remove(template);
            OnTemplateRemoved(template);
            OnTemplatesChanged();
        }

        private void template_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change rewrites the whole template file with overwrite.
            SaveTemplate(sender as TileSetTemplate, true);
        }

        /// <summary>
        /// A template is listed when any template manager for the layer's plugin guid says it can
        /// be applied. Errors are logged, and whatever was gathered before the error is returned.
        /// </summary>
        public IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer)
        {
            var templates = new List<TileSetTemplate>();
            try
            {
                var adapterTileLayer = tileLayer.CreateAdapter();
                var templateManagers =
                    pluginContainer.GetServices<ITileSetTemplateManager>(tileLayer.PluginGuid);
                foreach (var template in Templates)
                {
                    var adapterTileSetTemplate = template.CreateAdapter();
                    foreach (var templateManager in templateManagers)
                    {
                        if (templateManager.CanApplyTemplateOn(adapterTileLayer, adapterTileSetTemplate))
                        {
                            templates.Add(template);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error occured when trying to retrieve template for layer {tileLayer.DisplayName}.", ex);
            }

            return templates;
        }

        public event EventHandler TemplatesChanged;

        private void OnTemplatesChanged()
        {
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;

        private void OnTemplateAdded(TileSetTemplate template)
        {
            TemplateAdded?.Invoke(this, new EventArgs<TileSetTemplate>(template));
        }

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;

        private void OnTemplateRemoved(TileSetTemplate template)
        {
            TemplateRemoved?.Invoke(this, new EventArgs<TileSetTemplate>(template));
        }

        public event EventHandler<EventArgs<TileSetTemplate>> ActiveTemplateChanged;

        private void OnActiveTemplateChanged(TileSetTemplate template)
        {
            ActiveTemplateChanged?.Invoke(this, new EventArgs<TileSetTemplate>(template));
        }

        /// <summary>
        /// Maps a holder GUID to a template GUID. It is replaced wholesale by
        /// `ReadHolderTemplateDefaults` and written out in full on every change.
        /// </summary>
        private Dictionary<Guid, Guid> holderIdToDefaultTemplateId = new Dictionary<Guid, Guid>();

        public Guid GetDefaultTemplateIdForHolder(Guid holderId)
        {
            if (holderIdToDefaultTemplateId.ContainsKey(holderId))
            {
                return holderIdToDefaultTemplateId[holderId];
            }
            // An unknown holder gives `Guid.Empty`.
            return Guid.Empty;
        }

        /// <summary>
        /// Inserts or overwrites the entry, then persists; write errors are only logged, so the
        /// in-memory value stands even when the file is stale.
        /// </summary>
        public void SetDefaultTemplateForHolder(Guid holderId, Guid templateId)
        {
            if (holderIdToDefaultTemplateId.ContainsKey(holderId))
            {
                holderIdToDefaultTemplateId[holderId] = templateId;
            }
            else
            {
                holderIdToDefaultTemplateId.Add(holderId, templateId);
            }

            SaveDefaultTemplatesForHolders();
        }

        private void SaveDefaultTemplatesForHolders()
        {
            if (!Directory.Exists(TemplatesPath))
            {
                Directory.CreateDirectory(TemplatesPath);
            }
            // The file shares the templates folder but is not a .gridx file, so template scans
            // ignore it.
            var defaultTemplateFilename = Path.Combine(TemplatesPath, "DefaultHolderTemplates.xml");
            try
            {
                using (var stream = new FileStream(defaultTemplateFilename, FileMode.Create))
                {
                    DataContractSerializer.Serialize(stream, holderIdToDefaultTemplateId);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error trying to save out default tempaltes for holders.", e);
            }

        }

        /// <summary>
        /// A missing file leaves the map empty. If deserialising throws, the assignment never
        /// happens and the previous map is kept.
        /// </summary>
        private void ReadHolderTemplateDefaults()
        {
            var defaultTemplateFilename = Path.Combine(TemplatesPath, "DefaultHolderTemplates.xml");
            if (!File.Exists(defaultTemplateFilename))
            {
                Log.Trace("No saved default templates for holders saved.");
                return;
            }

            try
            {
                using (var stream = new FileStream(defaultTemplateFilename, FileMode.Open, FileAccess.Read))
                {
                    holderIdToDefaultTemplateId = DataContractSerializer.Deserialize<Dictionary<Guid, Guid>>(stream);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error trying to save out default tempaltes for holders.", ex);
            }
        }
    }
}
