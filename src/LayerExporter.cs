using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Common.Various;
using Maps.Plugins.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;

namespace Rendario.Applications.Perseus.LayerManager
{
    /// <summary>
    /// Provides layer exporter functionality.
    /// </summary>
    public class LayerExporter : IDisposable
    {
        #region Fields

        private readonly IEnumerable<ITileLayerManager> tileLayerManagerList;

        private DirectoryCopier dirCopier;

        private double percentage;

        private double layerPercentage;

        private bool cancelled;

        private ITileLayerManager? foundManagerForLayer;

        private EventHandler? dirCopierCancelHandler;

        private bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new instance of <see cref="LayerExporter"/> class.
        /// </summary>
        /// <param name="tileLayerManagerList">List of available tile layer managers.</param>
        public LayerExporter(IEnumerable<ITileLayerManager> tileLayerManagerList)
        {
            this.tileLayerManagerList = tileLayerManagerList;
            dirCopier = new DirectoryCopier();
            dirCopier.Started += dirCopier_Started;
            dirCopier.Finished += dirCopier_Finished;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Exports layers from source project to target project.
        /// </summary>
        /// <param name="sourceProject">Project where to export the layers from.</param>
        /// <param name="targetProject">Project where to export the layers to.</param>
        /// <param name="layersToExport">List of layers to be exported.</param>
        /// <param name="histogramService">Histogram service.</param>
        /// <returns>State of export process.</returns>
        public ExportLayersResult ExportLayers(PerseusProject sourceProject, PerseusProject targetProject, List<ILayer> layersToExport, IHistogramService histogramService)
        {
            // State is reset so one exporter instance can run several exports in a row.
            cancelled = false;
            percentage = 0;
            // Each layer's share of the 100 % bar. For example, 4 layers give 25 each. An empty
            // list divides by zero in double arithmetic, which yields infinity rather than
            // throwing.
            layerPercentage = 100d / layersToExport.Count();

            if (!CanExportLayers(targetProject, layersToExport))
            {
                return new ExportLayersResult(targetProject, ExportLayersResult.ExportState.Failed, new Exception(errorMessage.ToString()));
            }

            foreach (ILayer layer in layersToExport)
            {
                OnActivityChanged(layer);
                var parentGroup = FindTargetGroup(sourceProject, targetProject, layer);

                var clonableLayer = layer as ICloneableLayer;
                try
                {
                    // A new provider is built for each layer, combining the target project with
                    // the global configuration provider.
                    IConfigurationProvider configurationProvider = new ConfigurationProvider(targetProject, this.configurationProvider);

                    // Subscribed before Clone so the clone's own progress reaches ProgressChanged.
                    // The finally block detaches it even if Clone throws.
                    clonableLayer.CloneProgressChanged += cloneableLayer_CloneProgressChanged;
                    var clonedLayer = clonableLayer.Clone(sourceProject, targetProject, parentGroup, dirCopier);
                    if (clonedLayer is LayerGroup clonedGroup)
                    {
                        // Cloned groups are matched against the target's groups by display name,
                        // not by Guid.
                        var existingLayer = targetProject.FindLayer(clonedGroup.DisplayName) as LayerGroup;
                        if (existingLayer == null)
                        {
                            if (parentGroup != null)
                            {
                                // Inserting at index 0 puts the exported layer first in its
                                // parent.
                                parentGroup.Layers.Insert(0, clonedLayer);
                            }
                            else
                            {
                                targetProject.LayerGroups.Insert(0, clonedGroup);
                            }
                        }
                        else
                        {
                            // A group with this display name already exists in the target, so the
                            // clone is not inserted. Histogram copy, the manager callback and the
                            // progress step are skipped, and so is the cancel check for this
                            // iteration. The finally block still runs.
                            continue;
                        }
                    }
                    else
                    {
                        parentGroup.Layers.Insert(0, clonedLayer);
                    }

                    // Histograms are copied only when both the source and the clone are visible
                    // layers.
                    CopyHistogram(targetProject, clonableLayer, clonedLayer, histogramService);

                    // Each tile layer goes to the first manager that serves it; a layer that is not a
                    // TileLayer has no manager to tell.
                    foundManagerForLayer = clonableLayer is TileLayer sourceTileLayer
                        ? tileLayerManagerList.FirstOrDefault(manager => manager.CanServe(sourceTileLayer.CreateAdapter()))
                        : null;
                    foundManagerForLayer?.OnExportLayer(Adapters.CreateAdapter(clonableLayer as TileLayer), Adapters.CreateAdapter(clonedLayer as TileLayer), configurationProvider);
                    percentage += layerPercentage;
                    OnProgressChanged(percentage);
                }
                finally
                {
                    clonableLayer.CloneProgressChanged -= cloneableLayer_CloneProgressChanged;
                    
                }

                // Cancellation is only observed between layers. A directory copy in progress is
                // stopped through the handler invoked by Cancel.
                if (cancelled)
                {
                    return new ExportLayersResult(targetProject, ExportLayersResult.ExportState.Cancelled, new Exception("Cancelled by user"));
                }
            }
            // The target is saved only after every layer is processed. Cancelled and failed
            // results return without saving, although layers already inserted stay in the
            // in-memory target project.
            projectService.SaveProject(targetProject, true, false);
            return new ExportLayersResult(targetProject, ExportLayersResult.ExportState.Success, null);
        }

        /// <summary>
        /// Copies histogram of the source layer to the target layer in the target project.
        /// </summary>
        /// <param name="targetProject">Target project.</param>
        /// <param name="layer">Source layer.</param>
        /// <param name="clone">Target layer.</param>
        /// <param name="histogramService">Histogram service.</param>
        private void CopyHistogram(PerseusProject targetProject, ICloneableLayer layer, ILayer clone, IHistogramService histogramService)
        {
            if (layer is IVisibleLayer sourceLayer)
            {
                if (clone is IVisibleLayer targetLayer)
                {
                    // Channels are paired by position, so the clone must have at least as many
                    // channel definitions as the source.
                    for (int channel = 0; channel < sourceLayer.ChannelDefinitions.Count; channel++)
                    {
                        var sourceChannel = sourceLayer.ChannelDefinitions[channel];
                        var targetChannel = targetLayer.ChannelDefinitions[channel];

                        histogramService.ExportHistogramToProject(sourceChannel.Guid, targetProject, targetChannel.Guid);
                    }
                }
            }
        }

        private StringBuilder errorMessage { get; } = new StringBuilder();

        /// <summary>
        /// Returns information if layers can be exxported.
        /// </summary>
        /// <param name="targetProject">Target project.</param>
        /// <param name="layersToExport">List of layers to be exported.</param>
        /// <returns><b>True</b> if layers can be exported, <b>false</b> otherwise.</returns>
        public bool CanExportLayers(PerseusProject targetProject, List<ILayer> layersToExport)
        {
            // Cleared on every call, and each check returns at the first failure, so the message
            // describes only one layer.
            errorMessage.Clear();
            foreach (var layer in layersToExport)
            {
                if (!(layer is ICloneableLayer))
                {
                    errorMessage.Append(string.Format("Layer '{0}' does not support exports.\r\n", layer.DisplayName));
                    return false;
                }

                // A layer whose Guid is already in the target is rejected rather than duplicated.
                if (targetProject != null && targetProject.FindLayer(layer.Guid) != null)
                {
                    errorMessage.Append(string.Format("It is not possible to export layer '{0}'. The layer already exists in the target project.\r\n", layer.DisplayName));
                    return false;
                }

                if (layer is TileLayer tileLayer)
                {
                    var tileLayerAdapter = tileLayer.CreateAdapter();
                    // The first manager that can serve the layer is the one asked; ExportLayers
                    // finds it again for each layer it exports.
                    foundManagerForLayer = tileLayerManagerList.FirstOrDefault(
                        manager =>
                        {
                            return manager.CanServe(tileLayerAdapter);
                        });

                    if (foundManagerForLayer == null)
                    {
                        errorMessage.Append(string.Format("It is not possible to export layer '{0}'. The manager for the layer is not found in available plugins.\r\n", layer.DisplayName));
                        return false;
                    }

                    if (!foundManagerForLayer.CanBeExported(tileLayerAdapter))
                    {
                        errorMessage.Append(string.Format("It is not possible to export layer '{0}'. The export is not allowed by the layer manager.\r\n", layer.DisplayName));
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Finds as similar hierarchy in target project as is the layer in source project.
        /// If similar hierarchy does not exist, then it is created.
        /// </summary>
        /// <param name="layer">Layer to find target parent group for.</param>
        /// <returns>Similar hierarchy in target project.</returns>
        private ILayerGroup FindTargetGroup(PerseusProject sourceProject, PerseusProject targetProject, ILayer layer)
        {
            // Layers directly at the source root have no parent group, so the clone goes to the
            // top level.
            var sourceParentGroup = sourceProject.FindParentLayer(layer) as LayerGroup;
            if (sourceParentGroup == null)
                return null;

            // The stack's top is the outermost ancestor, because BuildNestedParentGroup pushes
            // from the innermost group outward.
            Stack<LayerGroup> nestedParentStack = BuildNestedParentGroup(sourceProject, sourceParentGroup);

            var currentParentGroup = FindRootTargetGroup(nestedParentStack, targetProject);
            while (nestedParentStack.Count > 0)
            {
                LayerGroup currentLayerGroup = nestedParentStack.Pop();

                // Nested groups already present in the target, found by Guid, are reused instead
                // of copied.
                var foundLayerGroup = targetProject.FindLayer(currentLayerGroup.Guid);
                if (foundLayerGroup == null)
                {
                    // The name is made unique against the target's current layer group before the
                    // copy is added.
                    var uniqueName = targetProject.GetUniqueLayerName(targetProject.GetCurrentLayerGroup(), currentLayerGroup.DisplayName, true, null);
                    currentLayerGroup = currentLayerGroup.Copy(true, false);
                    currentLayerGroup.DisplayName = uniqueName;
                    currentParentGroup?.Layers.Add(currentLayerGroup);
                }
                else
                {
                    currentLayerGroup = foundLayerGroup as LayerGroup;
                }

                // The group just found or created becomes the parent for the next level down.
                currentParentGroup = currentLayerGroup;
            }

            // Returns the innermost matching group, or null when the layer has no group parent in
            // the source.
            return currentParentGroup;
        }

        /// <summary>
        /// Returns root parent layer group stored in stack of all source parent layer groups.
        /// </summary>
        /// <param name="nestedParentStack">Stack of all source parent groups.</param>
        /// <param name="targetProject">Target project.</param>
        /// <returns>Root source parent layer group.</returns>
        private LayerGroup? FindRootTargetGroup(Stack<LayerGroup> nestedParentStack, PerseusProject targetProject)
        {
            var rootGroups = targetProject.LayerGroups.ToList();

            // Pops the outermost source ancestor, so the loop in FindTargetGroup continues from
            // its child. The root is matched by display name, while nested groups are matched by
            // Guid. A layer of that name that is no group does not match; the group is then
            // found by Guid, as a copy made for an earlier layer of this export may be renamed.
            LayerGroup? rootParent = nestedParentStack.Pop();
            var foundRootLayerGroup = targetProject.FindLayer(rootParent.DisplayName) as LayerGroup ?? targetProject.FindLayer(rootParent.Guid) as LayerGroup;
            if (foundRootLayerGroup == null)
            {
                var uniqueName = targetProject.GetUniqueLayerName(targetProject.GetCurrentLayerGroup(), rootParent.DisplayName, true, null);
                rootParent = rootParent.Copy(true, false);
                rootParent.DisplayName = uniqueName;
                targetProject.LayerGroups.Insert(0, rootParent);

                for (int groupNo = 0; groupNo < rootGroups.Count; groupNo++)
                {
                    // Moves the groups that existed before back to indices 0..n-1, so the new
                    // group ends up last. For example, with A,B present, inserting N gives N,A,B;
                    // moving A to 0 gives A,N,B; moving B to 1 gives A,B,N.
                    targetProject.LayerGroups.Move(targetProject.LayerGroups.IndexOf(rootGroups[groupNo]), groupNo);
                }
            }
            else
            {
                rootParent = foundRootLayerGroup;
            }

            return rootParent;
        }

        /// <summary>
        /// Finds all parent groups of the group.
        /// </summary>
        /// <param name="sourceProject">Source project where the group exists.</param>
        /// <param name="parentGroup">Group to find its parent groups for.</param>
        /// <returns>Stack of found parent groups.</returns>
        private Stack<LayerGroup> BuildNestedParentGroup(PerseusProject sourceProject, LayerGroup? parentGroup)
        {
            Stack<LayerGroup> nestedParentStack = new Stack<LayerGroup>();
            while (parentGroup != null)
            {
                // Pushed innermost first, so popping walks the hierarchy from the root down.
                nestedParentStack.Push(parentGroup);

                parentGroup = sourceProject.FindParentLayer(parentGroup) as LayerGroup;
            }

            return nestedParentStack;
        }

        /// <summary>
        /// Cancels ongoing export.
        /// </summary>
        public void Cancel()
        {
            // This handler is only set between the directory copier's Started and Finished events,
            // so outside a copy only the flag is set.
            dirCopierCancelHandler?.Invoke(this, EventArgs.Empty);
            cancelled = true;
        }

        /// <summary>
        /// Occurs when progress of the export to target project changes.
        /// </summary>
        public event EventHandler<ExportLayersProgressChangedEventArgs>? ProgressChanged;

        /// <summary>
        /// Raises <see cref="ProgressChanged"/> event.
        /// </summary>
        /// <param name="percentage">Progress percentage.</param>
        private void OnProgressChanged(double percentage)
        {
            ProgressChanged?.Invoke(this, new ExportLayersProgressChangedEventArgs(percentage));
        }

        /// <summary>
        /// Event fired when activity ongoing for cloning layers changes.
        /// </summary>
        public event EventHandler<ExportLayersCurrentActivityChangedEventArgs>? ActivityChanged;

        /// <summary>
        /// Raises <see cref="ActivityChanged"/> event.
        /// </summary>
        /// <param name="currentLayer">Currently processed layer.</param>
        private void OnActivityChanged(ILayer currentLayer)
        {
            ActivityChanged?.Invoke(this, new ExportLayersCurrentActivityChangedEventArgs(currentLayer));
        }

        /// <summary>
        /// Starte copying directory.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void dirCopier_Started(object? sender, DirectoryCopyStartedEventArgs e)
        {
            // Keeps the current copy's cancel handler so Cancel can stop a copy that is still
            // running.
            dirCopierCancelHandler = e.CancelHandler;
        }

        /// <summary>
        /// Finish copying directory.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void dirCopier_Finished(object? sender, DirectoryCopyFinishedEventArgs e)
        {
            // Cleared when the copy ends, so a later Cancel does not invoke a finished copy's
            // handler.
            dirCopierCancelHandler = null;
        }

        #endregion

        #region Events Handling

        /// <summary>
        /// Occurs when the clone progress changes.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        private void cloneableLayer_CloneProgressChanged(object sender, Base.Types.EventArgs<double> e)
        {
            // Adds the in-layer clone progress to the completed layers. For example, with 2 of 4
            // layers done (50) and the clone at 40, this reports 50 + 0.40 * 25 = 60.
            OnProgressChanged(percentage + e.Data / 100d * layerPercentage);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Resolved from the service locator on every access, not cached.
        /// </summary>
        private IConfigurationProvider configurationProvider => MapsServices.GetService<IConfigurationProvider>();
        
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Repeated Dispose calls are ignored after the first.
            if (!disposed)
            {
                OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detached before disposing so the copier no longer references this exporter.
                dirCopier.Started -= dirCopier_Started;
                dirCopier.Finished -= dirCopier_Finished;

                dirCopier.Dispose();
                dirCopier = null;
            }
        }

        ~LayerExporter() 
        {
            // Passes false so the finalizer never touches the copier, which may already be
            // finalized.
            OnDispose(false);
        }

        #endregion
    }

    /// <summary>
    /// Provides information about layer export result.
    /// </summary>
    public class ExportLayersResult
    {
        public enum ExportState
        {
            Cancelled,
            Success,
            Failed
        }

        public ExportLayersResult(PerseusProject targetProject, ExportState result, Exception exception)
        {
            TargetProject = targetProject;
            Exception = exception;
            Result = result;
        }

        public PerseusProject TargetProject { get; private set; }

        /// <summary>
        /// Null on success; otherwise it carries the failure text or the cancel reason.
        /// </summary>
        public Exception? Exception { get; private set; }

        public ExportState Result { get; private set; }
    }

    /// <summary>
    /// Class provides information about export progress percentage changed event arguments.
    /// </summary>
    public class ExportLayersProgressChangedEventArgs : EventArgs
    {
        public ExportLayersProgressChangedEventArgs(double percentage)
        {
            ProgressPercentage = percentage;
        }

        public double ProgressPercentage { get; private set; }
    }

    /// <summary>
    /// Class provides information about changed action event arguments.
    /// </summary>
    public class ExportLayersCurrentActivityChangedEventArgs : EventArgs
    {
        public ExportLayersCurrentActivityChangedEventArgs(ILayer layer)
        {
            CurrentLayer = layer;
        }

        public ILayer CurrentLayer { get; private set; }
    }
}
