/*
 * Manages tile set templates and creates tile and annotation layers inside layer groups.
 * Initialize loads the saved .gridx templates from the application data folder, subscribes to each
 * one's PropertyChanged so every edit is written back to disk, and drops history entries for
 * templates it could not load. Every layer-creation path follows the same steps: copy or build a
 * TileLayer, give it a unique name in the target group, adjust its origin, angle and size, and
 * then offer adapters to plugin services. The layer is then added to the group and the group is
 * expanded. For each plugin hook the services registered under the layer's PluginGuid are asked in
 * turn, and the first one that returns true stops the loop. Loading and saving switch the thread
 * culture to invariant for the duration of serialization and restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.SAL;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Common.TilingMath;
using System.IO;
using Rendario.Applications.Perseus.Plugin.Services;
using System.Runtime.Serialization;
using System.Globalization;
using System.Threading;
using Rendario.Logging;
using Rendario.Types;
using Rendario.Applications.Perseus.Plugin.Adapters;

namespace Rendario.Applications.Perseus.LayerManager
{
    public class TileLayerManager : ITileLayerManager
    {
        #region Constants

        /// <summary>
        /// Folder name under the application data directory that holds one .gridx file per
        /// template, named by the template GUID.
        /// </summary>
        private const string TemplatesDir = "Templates";

        #endregion

        #region Properties
        /// <summary>
        /// Recomputed on every access from the configuration manager, so a change to the app data
        /// directory takes effect the next time this property is read.
        /// </summary>
        private string TemplatesPath { get { return Path.Combine(application.ConfigurationManager.AppDataDirectoryPath, TemplatesDir); } }
        #endregion

        #region Construction
        public TileLayerManager(IPerseusApplication application, ITileSetTemplatesSettings templatesSettings)
        {
            this.application = application;
            this.templatesSettings = templatesSettings;
        }

        /// <summary>
        /// Must run before templates are listed or used, because Templates is empty until then.
        /// Templates added later through AddTemplate are subscribed and saved there instead.
        /// </summary>
        public void Initialize()
        {

            if (Directory.Exists(this.TemplatesPath))
            {
                // Only top-level files are read, and a file that fails to load yields null from
                // LoadTemplate and is skipped, so one bad file does not stop the others.
                IEnumerable<string> templates = Directory.EnumerateFiles(this.TemplatesPath, "*.gridx", SearchOption.TopDirectoryOnly);
                foreach (string template in templates)
                {
                    TileSetTemplate t = this.LoadTemplate(template);

                    if (t != null)
                    {
                        // Subscribing here means any later property change on a loaded template
                        // rewrites its file through template_PropertyChanged.
                        t.PropertyChanged += this.template_PropertyChanged;
                        this.Templates.Add(t);
                    }
                }
            }

            // The obsolete GUIDs are gathered first and removed in a second loop because removing
            // while enumerating TemplatesHistory would invalidate the enumerator.
            List<Guid> obsoleteTemplateGuids = new List<Guid>();
            // Remove settings for obsolete templates
            foreach (Guid templateGuid in this.templatesSettings.TemplatesHistory)
            {
                // A history GUID is obsolete when no loaded template has that GUID, for example
                // after its file was deleted outside the application.
                if (this.Templates.FirstOrDefault(t => t.Guid == templateGuid) == null)
                {
                    obsoleteTemplateGuids.Add(templateGuid);
                }
            }

            foreach (Guid templateGuid in obsoleteTemplateGuids)
            {
                this.templatesSettings.TemplatesHistory.Remove(templateGuid);
            }

        }
        #endregion

        #region ITileLayerManagerMembers
        /// <summary>
        /// Create a new tile layer in a group
        /// </summary>
        /// <param name="tileLayerManager">Tile layer manager creating the layer</param>
        /// <param name="targetGroup">Target group</param>
        /// <param name="name">Layer name</param>
        /// <param name="origin">Layer origin</param>
        /// <param name="angle">Layer stage rotation</param>
        /// <param name="rows">Number of rows in the tile set</param>
        /// <param name="columns">Number of columns in the tile set</param>
        /// <param name="tileHfw">Tile HFW</param>
        /// <param name="template">Optional tile set template. If null, a tile layer with default settings is created.</param>
        public TileLayer CreateNewTileLayer(ITileLayerManager tileLayerManager, LayerGroup targetGroup, string name, PointLength origin, Angle angle, uint rows, uint columns, Length tileHfw, TileSetTemplate template)
        {
            if (targetGroup == null) throw new ArgumentNullException("Target group must be specified.");
            if (tileLayerManager == null) throw new ArgumentNullException("Tile layer manager must be specified.");

            if (template != null)
            {
                Adapters.CreateAdapter(template);
            }

            // Passes useCurrentRotation as false, so the given angle is added to the template or
            // default layer angle rather than to the current stage rotation; rows, columns and
            // tile HFW are explicit and size is null.
            TileLayer layer = this.CreateTileLayer_Internal(tileLayerManager, targetGroup, template, name, origin, null, rows, columns, tileHfw, angle, false, false);
            targetGroup.Layers.Add(layer);
            targetGroup.IsExpanded = true;
            return layer;
        }

        /// <summary>
        /// Creates a tile layer with a template or with default dimensions.
        /// </summary>
        /// <param name="tileLayerManager">TileLayerManager creating the tile layer</param>
        /// <param name="targetGroup">Target group</param>
        /// <param name="name">Layer name</param>
        /// <param name="origin">Layer location</param>
        /// <param name="template">Optional tile set template to use for the new tile layer. If specified, uses columns and rows specified.</param>
        /// <param name="initialRotation">initial rotation to be added to the current rotation</param>
        /// <param name="preferScanRotation">if the scan rotation is supported by the microscope, set the layer's scan rotation instead of the stage rotation.</param>
        public TileLayer CreateNewTileLayer(ITileLayerManager tileLayerManager, LayerGroup targetGroup, string name, PointLength origin, TileSetTemplate template, Angle initialRotation = null, bool preferScanRotation = false)
        {
            // Forwards with a null size, so the template's or default rows and columns are used
            // unless a size is given through the other overload.
            return CreateNewTileLayer(tileLayerManager, targetGroup, name, origin, null, template, initialRotation, preferScanRotation);
        }

        /// <summary>
        /// Creates a tile layer with a template or with default dimensions.
        /// </summary>
        /// <param name="tileLayerManager">TileLayerManager creating the tile layer</param>
        /// <param name="targetGroup">Target group</param>
        /// <param name="name">Layer name</param>
        /// <param name="origin">Layer location</param>
        /// <param name="size">Total size of the tile set field to create. If specified, the rows and columns from the specified template are overridden by rows and columns optimal for the specified width and height with the tile size from the template. The height and width specified must be at least large enough to contain a single tile.</param>
        /// <param name="template">Optional tile set template to use for the new tile layer. If specified, the tile size is taken from the template.</param>
        /// <param name="initialRotation">initial rotation to be added to the current rotation</param>
        /// <param name="preferScanRotation">if the scan rotation is supported by the microscope, set the layer's scan rotation instead of the stage rotation.</param>
        public TileLayer CreateNewTileLayer(ITileLayerManager tileLayerManager, LayerGroup targetGroup, string name, PointLength origin, SizeLength size, TileSetTemplate template, Angle initialRotation = null, bool preferScanRotation = false)
        {
            if (targetGroup == null) throw new ArgumentNullException("Target group must be specified.");
            if (tileLayerManager == null) throw new ArgumentNullException("Tile layer manager must be specified.");

            if (template != null)
            {
                Adapters.CreateAdapter(template);
            }

            // Rows and columns are passed as 0 and tile HFW as null, so the dimensions come from
            // the template, the default layer, or from size when it is given; useCurrentRotation
            // is true so the layer starts at the stage rotation.
            TileLayer layer = this.CreateTileLayer_Internal(tileLayerManager, targetGroup, template, name, origin, size, 0, 0, null, initialRotation, preferScanRotation, true);
            targetGroup.Layers.Add(layer);
            targetGroup.IsExpanded = true;
            return layer;
        }

        public AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager annotationManager, LayerGroup targetGroup, string name, PointLength origin, SizeLength size, Angle initialRotation)
        {
            if (targetGroup == null) throw new ArgumentNullException("Target group must be specified.");
            if (annotationManager == null) throw new ArgumentNullException("Tile layer manager must be specified.");

            // The annotation manager builds the layer, but the caller adds it to the group and
            // expands the group, the same order used for tile layers.
            AnnotationLayer layer = this.CreateAnnotationLayer_Internal(targetGroup, annotationManager, name, origin, size, initialRotation);
            targetGroup.Layers.Add(layer);
            targetGroup.IsExpanded = true;
            return layer;
        }
        #endregion

        #region Private Methods

        private AnnotationLayer CreateAnnotationLayer_Internal(ILayerGroup targetGroup, IAnnotationManager annotationManager, string name, PointLength origin, SizeLength size, Angle angle)
        {
            // DisplayName defaults to "Annotation" and is replaced below only when a non-empty
            // name is supplied; IsArea is always set, and the plugin GUID ties the layer to the
            // manager that created it.
            AnnotationLayer annotationLayer = new AnnotationLayer
            {
                StagePosition = new Position { X = origin.X, Y = origin.Y },
                DisplayName = "Annotation",
                Angle = angle,
                Size = size,
                IsArea = true,
                PluginGuid = annotationManager.PluginGuid
            };

            if (!String.IsNullOrEmpty(name)) annotationLayer.DisplayName = name;
            
            // Naming runs before the manager is notified, so the plugin sees the final,
            // group-unique display name.
            this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(targetGroup, annotationLayer, true);

            annotationManager.OnCreateNewAnnotationLayer(Adapters.CreateAdapter(annotationLayer));

            return annotationLayer;
        }

        /// <summary>
        /// Returns the first case-insensitive free name among name, "name (2)", "name (3)" and so
        /// on. For example, with "New template" and "new template (2)" already present, the loop
        /// checks "New template", then "New template (2)", and returns "New template (3)". Each
        /// suffix is appended to the original name, not to the previous attempt.
        /// </summary>
        private string AssignUniqueTemplateName(string name)
        {
            int iCount = 1;
            string templateName = name;
            TileSetTemplate template;

            do
            {
                template = this.Templates.FirstOrDefault(t => String.Compare(t.DisplayName, templateName, true) == 0);

                if (template == null)
                {
                    return templateName;
                }

                iCount++;
                templateName = string.Format("{0} ({1})", name, iCount);
            } while (true);
        }

        public TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer)
        {
            // The name is unique only among the templates currently in Templates.
            string templateName = AssignUniqueTemplateName("New template");
            return CreateTemplateFromTileLayer(templateName, tileLayer);
        }

        public TileSetTemplate CreateTemplateFromTileLayer(string templateName, TileLayer tileLayer)
        {
            // The template stores its own copy of the layer, so later edits to tileLayer do not
            // flow into it through this reference; AppVersion records the running application's
            // version.
            TileSetTemplate template = new TileSetTemplate()
            {
                DisplayName = templateName,
                TileLayer = tileLayer.Copy(true, true),
                AppVersion = application.PerseusApplicationInfo.Version

            };

            // The adapter wraps the source layer, not the template's copy, so plugins can read
            // state from the live layer when they fill in the template.
            ITileLayer iTileLayer = Adapters.CreateAdapter(tileLayer);
            ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);

            IEnumerable<ITileSetTemplateManager> tileSetTemplateManagers = this.application.PluginContainer.GetServices<ITileSetTemplateManager>(tileLayer.PluginGuid);
            foreach (ITileSetTemplateManager templateManager in tileSetTemplateManagers)
            {
                if (templateManager.OnCreateTemplate(iTileLayer, iTileSetTemplate)) break;
            }

            return template;
        }
 

        public TileLayer CreateTileLayerFromTemplate(LayerGroup targetGroup, TileSetTemplate template)
        {
            // Uses OnCreateNewTileLayer as the plugin hook, while ImportTileLayerFromTemplate uses
            // OnImportGrid; the name is null so the template layer's own display name is kept
            // before uniquing.
            TileLayer layer = this.CreateTileLayerFromTemplate_Internal(targetGroup, template, null, (mgr, tileLayer, tileSetTemplate) => mgr.OnCreateNewTileLayer(tileLayer, tileSetTemplate));
            targetGroup.Layers.Add(layer);
            targetGroup.IsExpanded = true;
            return layer;
        }

        private TileLayer ImportTileLayerFromTemplate(LayerGroup targetGroup, TileSetTemplate template)
        {
            // The lambda ignores the tileSetTemplate argument and builds a fresh adapter from
            // template instead, so the import hook receives a separate adapter object for the same
            // template.
            TileLayer layer = this.CreateTileLayerFromTemplate_Internal(targetGroup, template, null, (mgr, tileLayer, tileSetTemplate) => mgr.OnImportGrid(tileLayer, Adapters.CreateAdapter(template)));
            targetGroup.Layers.Add(layer);
            targetGroup.IsExpanded = true;
            return layer;
        }
 
        /// <summary>
        /// The layer is always added to the group; select only controls whether the group is
        /// expanded.
        /// </summary>
        private TileLayer CopyTileLayer(LayerGroup targetGroup, TileLayer sourceLayer, string newLayerName, bool select)
        {
            TileLayer newLayer = this.CreateTileLayerFromTileLayer_Internal(targetGroup, sourceLayer, newLayerName);
            targetGroup.Layers.Add(newLayer);

            if (select)
            {
                targetGroup.IsExpanded = true;
            }
            return newLayer;
        }

        private TileLayer CreateTileLayerFromTileLayer_Internal(LayerGroup targetGroup, TileLayer original, string name)
        {
            // Works on a copy so the source layer stays untouched, and the copy inherits the
            // source's PluginGuid, which selects the plugin services below.
            TileLayer layer = original.Copy(true, true);

            if (!String.IsNullOrEmpty(name)) layer.DisplayName = name;

            this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(targetGroup, layer, true);

            // Origin is replaced with the result of its own Copy call, so later changes to this
            // layer's origin go through a value owned by the new layer.
            layer.Origin = layer.Origin.Copy(true, true);

            ITileLayer iTempTileLayer = Adapters.CreateAdapter(original);
            ITileLayer iTileLayer = Adapters.CreateAdapter(layer);
            IEnumerable<ITileLayerManager> tileLayerManagers = this.application.PluginContainer.GetServices<ITileLayerManager>(layer.PluginGuid);
            foreach (ITileLayerManager tileLayerManager in tileLayerManagers)
            {
                // The && short-circuits, so OnCopyGrid is called only on managers whose CanServe
                // accepts the source layer, and the first one to return true ends the search.
                if (tileLayerManager.CanServe(iTempTileLayer) && tileLayerManager.OnCopyGrid(iTempTileLayer, iTileLayer)) break;
            }

            return layer;
        }

        /// <summary>
        /// Shared by create and import: onCreate chooses which layer-manager hook runs, while
        /// history update, naming, origin handling and the template-manager notification are the
        /// same for both.
        /// </summary>
        private TileLayer CreateTileLayerFromTemplate_Internal(LayerGroup targetGroup, TileSetTemplate template, string name, Func<ITileLayerManager, ITileLayer, ITileSetTemplate, bool> onCreate)
        {
            // NOTE: we need this code used every time a template is needed and has been selected in the UI.
            // It must be kept in sync between all invocations of the code in the app.
            this.templatesSettings.TemplatesHistory.Remove(template.Guid);
            // Removing first keeps a single entry per GUID, and where the collection appends, it
            // places this template after the others as the most recently used.
            this.templatesSettings.TemplatesHistory.Add(template.Guid);

            // The new layer starts as a copy of the template's stored layer, so changes to it do
            // not alter the template.
            TileLayer layer = template.TileLayer.Copy(true, true);
            if (!String.IsNullOrEmpty(name))
            {
                layer.DisplayName = name;
            }
            this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(targetGroup, layer, true);
            layer.Origin = layer.Origin.Copy(true, true);

            ITileLayer iTileLayer = Adapters.CreateAdapter(layer);
            ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);

            IEnumerable<ITileLayerManager> tileLayerManagers = this.application.PluginContainer.GetServices<ITileLayerManager>(layer.PluginGuid);
            foreach (ITileLayerManager tileLayerManager in tileLayerManagers)
            {
                if (onCreate(tileLayerManager, iTileLayer, iTileSetTemplate)) break;
            }

            // Template managers are notified after the layer managers, so they see the layer as
            // the layer managers left it.
            IEnumerable<ITileSetTemplateManager> tileSetTemplateManagers = this.application.PluginContainer.GetServices<ITileSetTemplateManager>(layer.PluginGuid);
            foreach (ITileSetTemplateManager templateManager in tileSetTemplateManagers)
            {
                if (templateManager.OnCreateTileLayer(iTileLayer, iTileSetTemplate)) break;
            }

            return layer;
        }

        /// <summary>
        /// Builds a layer from a template copy or from a default 10 by 10 TileLayer placed at the
        /// current stage position. It then applies name, origin, rotation and tile HFW, notifies
        /// the plugin, and resizes. Rows or cols of 0 mean "keep what the layer already has", and a
        /// non-null size overrides both.
        /// </summary>
        private TileLayer CreateTileLayer_Internal(ITileLayerManager tileLayerManager, LayerGroup targetGroup, TileSetTemplate template, string name, PointLength origin, SizeLength size, uint rows, uint cols, Length tileHfw, Angle angle, bool preferScanRotation, bool useCurrentRotation)
        {
            // With no active microscope manager a default Position is used, which also decides
            // whether HasR is set for the rotation step below.
            Position position = this.application.ActiveMicroscopeManager == null ? new Position() : this.application.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();

            TileLayer newGridLayer;

            if (null != template)
            {
                // NOTE: we need this code used every time a template is needed and has been selected in the UI.
                // It must be kept in sync between all invocations of the code in the app.
                this.templatesSettings.TemplatesHistory.Remove(template.Guid);
                // Same most-recently-used update as in CreateTileLayerFromTemplate_Internal, so
                // choosing a template through either path records it in history.
                this.templatesSettings.TemplatesHistory.Add(template.Guid);

                newGridLayer = template.TileLayer.Copy(true, true);
            }
            else
            {
                // Without a template, the default layer takes its PluginGuid from the requesting
                // manager, so later service lookups go to that manager's plugin.
                newGridLayer = new TileLayer(10, 10) 
                { Origin = new Position { X = position.X, Y = position.Y }, DisplayName = "Tile Set", PluginGuid = tileLayerManager.PluginGuid };
            }

            if (!String.IsNullOrEmpty(name)) newGridLayer.DisplayName = name;

            this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(targetGroup, newGridLayer, true);

            newGridLayer.Origin = newGridLayer.Origin.Copy(true, true);
            // An explicit origin replaces only X and Y; other members of the copied Position stay
            // as the template or default left them.
            if (origin != null)
            {
                Position p = newGridLayer.Origin;
                p.X = origin.X;
                p.Y = origin.Y;
                newGridLayer.Origin = p;
            }

            Angle layerAngle = newGridLayer.Angle;
            // With useCurrentRotation true and a stage R reading, the stage rotation replaces the
            // template angle; otherwise the template or default layer angle is the base.
            if (position.HasR && useCurrentRotation != false)
                layerAngle = new Angle((double)position.R, AngleUnit.Radians);

            // add on any user rotation
            if (angle != null)
            {
                // The user angle goes to ScanRotation only when it is preferred and supported.
                // Otherwise it is added to the base angle when stage rotation is supported, and it
                // is dropped when neither is supported.
                if (preferScanRotation && tileLayerManager.IsScanRotationSupported)
                    newGridLayer.ScanRotation = angle;
                else if (tileLayerManager.IsStageRotationSupported)
                    layerAngle += angle;
            }
            newGridLayer.Angle = layerAngle;

            if (tileHfw != null)
                newGridLayer.TileHfw = tileHfw;

            ITileLayer iTileLayer = Adapters.CreateAdapter(newGridLayer);
            ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);

            // The plugin is notified before rows and columns are worked out, so any tile size or
            // overlap it sets is used by GetRowsAndColsForSize.
            tileLayerManager.OnCreateNewTileLayer(iTileLayer, iTileSetTemplate);

            // If a total field size was specified then override the rows and columns
            if (size != null)
            {
                GetRowsAndColsForSize(newGridLayer, size, out rows, out cols);
            }

            // A computed or requested count of 0 falls back to the layer's current count. For
            // example, rows 0 and cols 5 on a 10 by 10 default give 10 rows and 5 columns.
            uint finalCols = cols > 0 ? cols : newGridLayer.Columns;
            uint finalRows = rows > 0 ? rows : newGridLayer.Rows;
            ResizeTileSet(newGridLayer, finalRows, finalCols, this.application.ProjectManager.CurrentProject, tileLayerManager);

            // Template managers are told only when the layer came from a template, and only after
            // the resize, so they see the final dimensions.
            if (null != template)
            {
                IEnumerable<ITileSetTemplateManager> tileSetTemplateManagers = this.application.PluginContainer.GetServices<ITileSetTemplateManager>(newGridLayer.PluginGuid);
                foreach (ITileSetTemplateManager templateManager in tileSetTemplateManagers)
                {
                    if (templateManager.OnCreateTileLayer(iTileLayer, iTileSetTemplate)) break;
                }
            }

            return newGridLayer;
        }

        public void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template)
        {
            // Overwrites the template's stored layer with a copy. Assigning TileLayer may raise
            // PropertyChanged on the template, which would save it through
            // template_PropertyChanged.
            template.TileLayer = tileLayer.Copy(true, true);

            ITileLayer iTileLayer = Adapters.CreateAdapter(tileLayer);
            ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);
            IEnumerable<ITileSetTemplateManager> templateManagers = application.PluginContainer.GetServices<ITileSetTemplateManager>(tileLayer.PluginGuid);
            foreach (ITileSetTemplateManager templateManager in templateManagers)
            {
                if (templateManager.OnApplyTileLayer(iTileLayer, iTileSetTemplate)) break;
            }
        }

        /// <summary>
        /// Sets the layer angle to the stage rotation when a microscope manager is connected, and
        /// to zero radians otherwise. If R has no value, GetValueOrDefault supplies the type's
        /// default.
        /// </summary>
        private void SetCurrentLayerAngle(TileLayer tileLayer)
        {
            if (application.ActiveMicroscopeManager != null && application.ActiveMicroscopeManager.IsConnected)
                tileLayer.Angle = new Angle(application.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Radians, AngleUnit.Radians);
            else
                tileLayer.Angle = new Angle(0, AngleUnit.Radians);
        }

        #region Template Methods

        /// <summary>
        /// Returns null when the file cannot be opened or deserialized. If deserialization succeeds
        /// but a plugin hook throws, the exception is logged and the already-read template is still
        /// returned.
        /// </summary>
        private TileSetTemplate LoadTemplate(string fullPath)
        {
            TileSetTemplate template = null;
            CultureInfo originalCI = Thread.CurrentThread.CurrentCulture;
            // The culture is forced to invariant so that any culture-sensitive text produced or
            // parsed during the read is the same on every machine; the finally block restores the
            // caller's culture on both success and failure.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    // maxItemsInObjectGraph is Int32.MaxValue so large templates are not cut off,
                    // and preserveObjectReferences is true so shared objects in the graph
                    // round-trip as shared; SaveTemplate uses the same settings so the formats
                    // match.
                    DataContractSerializer serializer = new DataContractSerializer(typeof(TileSetTemplate), null, Int32.MaxValue, false, true, null);
                    template = (TileSetTemplate)serializer.ReadObject(stream);
                }

                // Notify
                ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);
                
                // Services are looked up by the PluginGuid of the deserialized layer, so a
                // template is handled by the plugin that created its layer.
                IEnumerable<ITileSetTemplateManager> tileSetTemplateManagers = this.application.PluginContainer.GetServices<ITileSetTemplateManager>(template.TileLayer.PluginGuid);
                foreach (ITileSetTemplateManager templateManager in tileSetTemplateManagers)
                {
                    if (templateManager.OnLoadTemplate(iTileSetTemplate)) break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(String.Format("Error reading tile set template from {0}", fullPath), "InternalError", "TileLayerManager", ex);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCI;
            }

            return template;
        }

        /// <summary>
        /// Writes the template to its GUID-named file in TemplatesPath, creating the folder if
        /// needed. It returns the path, or null when the write failed; the inner overload has
        /// already logged the failure.
        /// </summary>
        private string SaveTemplate(TileSetTemplate template)
        {
            if (!Directory.Exists(this.TemplatesPath))
            {
                Directory.CreateDirectory(this.TemplatesPath);
            }
            string path = Path.Combine(this.TemplatesPath, String.Format("{0}.gridx", template.Guid));

            try
            {
                // The exception from the inner overload is swallowed here, so AddTemplate and
                // property-change saves continue even when the disk write fails.
                SaveTemplate(template, path);
            }
            catch
            {
                return null;
            }

            return path;
        }

        private void SaveTemplate(TileSetTemplate template, string fullPath)
        {
            CultureInfo originalCI = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            try
            {
                // Plugins get OnSaveTemplate before the file is written, so any data they put on
                // the template is included in the serialized output.
                ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);

                IEnumerable<ITileSetTemplateManager> tileSetTemplateManagers = application.PluginContainer.GetServices<ITileSetTemplateManager>(template.TileLayer.PluginGuid);
                foreach (ITileSetTemplateManager templateManager in tileSetTemplateManagers)
                {
                    if (templateManager.OnSaveTemplate(iTileSetTemplate)) break;
                }

                // FileMode.Create truncates an existing file, so each save fully replaces the
                // previous contents for that GUID.
                using (FileStream stream = new FileStream(fullPath, FileMode.Create))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(TileSetTemplate), null, Int32.MaxValue, false, true, null);
                    serializer.WriteObject(stream, template);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(String.Format("Error writing tile set template {0} to {1}", template.DisplayName, fullPath), "InternalError", "TileLayerManager", ex);
                // Rethrows after logging, so ExportGrid callers see the failure while the private
                // SaveTemplate(template) turns it into a null result.
                throw;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = originalCI;
            }
        }


        public TileLayer ImportGrid(LayerGroup targetGroup, string fullPath)
        {
            TileSetTemplate template = LoadTemplate(fullPath);
            // LoadTemplate reports failure only as null, and it is turned into an exception here
            // so importing never adds a layer without a template.
            if (template == null) throw new TemplateFileLoadFailedException();
            return ImportTileLayerFromTemplate(targetGroup, template);
        }

        public void ExportGrid(TileLayer tileLayer, string fullPath)
        {
            // The exported template gets a name that is unique among loaded templates but is not
            // added to Templates or saved to the templates folder; it is written only to fullPath.
            TileSetTemplate template = CreateTemplateFromTileLayer(tileLayer);
            SaveTemplate(template, fullPath);
        }

        public TileLayer CopyGrid(TileLayer sourceTileLayer, LayerGroup targetGroup, string newLayerName, bool select)
        {
            return CopyTileLayer(targetGroup, sourceTileLayer, newLayerName, select);
        }

        public IList<TileSetTemplate> Templates { get { return this.templates; } }

        /// <summary>
        /// The order matters: subscribing before SaveTemplate means later edits are persisted, and
        /// listeners of TemplateAdded and TemplatesChanged run only after the file, list and
        /// history are updated.
        /// </summary>
        public void AddTemplate(TileSetTemplate template)
        {
            template.PropertyChanged += this.template_PropertyChanged;
            this.SaveTemplate(template);
            this.Templates.Add(template);
            this.templatesSettings.TemplatesHistory.Add(template.Guid);
            OnTemplateAdded(template);
            OnTemplatesChanged();
        }

        public void RemoveTemplate(TileSetTemplate template)
        {
            template.PropertyChanged -= this.template_PropertyChanged;
            string fullPath = Path.Combine(this.TemplatesPath, String.Format("{0}.gridx", template.Guid));
            // The file path is rebuilt from the GUID the same way SaveTemplate builds it;
            // File.Delete does not throw when the file is already missing.
            File.Delete(fullPath);
            this.templatesSettings.TemplatesHistory.Remove(template.Guid);
            this.Templates.Remove(template);
            OnTemplateRemoved(template);
            OnTemplatesChanged();
        }

        /// <summary>
        /// Every property change rewrites the whole template file; a sender that is not a
        /// TileSetTemplate becomes null through the as cast.
        /// </summary>
        private void template_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.SaveTemplate(sender as TileSetTemplate);
        }

        /// <summary>
        /// A template is included when at least one template manager for the layer's plugin accepts
        /// it. The inner break keeps a template from being added twice when several managers accept
        /// it.
        /// </summary>
        public IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer)
        {
            List<TileSetTemplate> templates = new List<TileSetTemplate>();
            ITileLayer iTileLayer = Adapters.CreateAdapter(tileLayer);
            IEnumerable<ITileSetTemplateManager> templateManagers = application.PluginContainer.GetServices<ITileSetTemplateManager>(tileLayer.PluginGuid);

            foreach (TileSetTemplate template in this.Templates)
            {
                ITileSetTemplate iTileSetTemplate = Adapters.CreateAdapter(template);
                foreach (ITileSetTemplateManager templateManager in templateManagers)
                {
                    if (templateManager.CanApplyTemplateOn(iTileLayer, iTileSetTemplate))
                    {
                        templates.Add(template);
                        break;
                    }
                }
            }

            return templates;
        }
        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Raised after both AddTemplate and RemoveTemplate, after the more specific TemplateAdded
        /// or TemplateRemoved event.
        /// </summary>
        public event EventHandler TemplatesChanged;
        private void OnTemplatesChanged()
        {
            // The null check skips raising the event when no handler is subscribed.
            if (TemplatesChanged != null) TemplatesChanged(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;
        private void OnTemplateAdded(TileSetTemplate template)
        {
            if (TemplateAdded != null) TemplateAdded(this, new EventArgs<TileSetTemplate>(template));
        }

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;
        private void OnTemplateRemoved(TileSetTemplate template)
        {
            if (TemplateRemoved != null) TemplateRemoved(this, new EventArgs<TileSetTemplate>(template));
        }

        #endregion

        /// <summary>
        /// Each axis is worked out separately from the layer's tile field size and overlap on that
        /// axis, with width feeding columns and height feeding rows.
        /// </summary>
        private void GetRowsAndColsForSize(TileLayer tileLayer, SizeLength totalSize, out uint rows, out uint cols)
        {
            cols = StagePositioning.GetTileCount(tileLayer.TileHfw, totalSize.Width, tileLayer.OverlapHorizontal);
            rows = StagePositioning.GetTileCount(tileLayer.TileVfw, totalSize.Height, tileLayer.OverlapVertical);
        }

        private void ResizeTileSet(TileLayer tileLayer, SizeLength totalFieldSize, PerseusProject perseusProject, ITileLayerManager tileLayerManager)
        {
            uint cols;
            uint rows;

            GetRowsAndColsForSize(tileLayer, totalFieldSize, out rows, out cols);

            ResizeTileSet(tileLayer, rows, cols, perseusProject, tileLayerManager);
        }

        /// <summary>
        /// Without limits from the plugin the layer is resized to the requested counts as given.
        /// With limits, counts below 1 fall back to the current ones, and only dimensions larger
        /// than the current layer are shrunk until rows times columns fits TilesMax. If it still
        /// does not fit, the layer is left unchanged.
        /// </summary>
        private void ResizeTileSet(TileLayer tileLayer, uint newRows, uint newColumns, PerseusProject perseusProject, ITileLayerManager tileLayerManager)
        {
            if (tileLayerManager == null) throw new ArgumentNullException("Tile layer manager must be specified.");

            ITileLayer iTileLayer = Adapters.CreateAdapter(tileLayer);
            ITileLayerLimits limits = Adapters.CreateAdapter(tileLayerManager.GetLimits(iTileLayer));
            if (limits == null)
            {
                // no limits on tile set size, create 'complete' tile set
                tileLayer.Resize(null, newColumns, newRows, false, false, true, perseusProject);
                return;
            }

            if (newColumns < 1) newColumns = tileLayer.Columns;
            if (newRows < 1) newRows = tileLayer.Rows;

            // interesting case of mixed dimenstions -- reduce the one that is bigger than the current layer size until it fits within the limit
            if (newColumns * newRows > limits.TilesMax)
            {
                while (newRows > tileLayer.Rows)
                {
                    newRows--;
                    if (newColumns * newRows <= limits.TilesMax) break;
                }
                // Columns are reduced only when reducing rows down to the current row count was
                // not enough.
                if (newColumns * newRows > limits.TilesMax)
                {
                    while (newColumns > tileLayer.Columns)
                    {
                        newColumns--;
                        if (newColumns * newRows <= limits.TilesMax) break;
                    }
                }
            }

            // When both requested dimensions are no larger than the current ones but the product
            // still exceeds TilesMax, neither loop can shrink them and no resize happens.
            if (newColumns * newRows <= limits.TilesMax)
            {
                tileLayer.Resize(null, newColumns, newRows, false, false, true, perseusProject);
            }
        }

        #region Private Members

        /// <summary>
        /// Backing list for Templates; it is filled by Initialize and AddTemplate and emptied of
        /// entries by RemoveTemplate.
        /// </summary>
        private List<TileSetTemplate> templates = new List<TileSetTemplate>();

        private IPerseusApplication application;
        /// <summary>
        /// Holds the ordered GUID history of used templates. Initialize prunes it and every
        /// template selection moves the chosen GUID to the end.
        /// </summary>
        private ITileSetTemplatesSettings templatesSettings;
        #endregion
    }
}
