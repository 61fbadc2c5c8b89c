/*
 * Declares the services that application components use: the active microscope manager, the
 * application version, the current project and its saving, histograms, image pyramids, suspending
 * the viewer's drawing, and settings for templates, project colours and viewer fonts. Only member
 * signatures are declared here. Histograms and pyramids name a channel by its Guid, the Guid of a
 * ChannelDefinition, while pyramid refreshes and stopped updates work on a whole TileLayer.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        IMicroscopeManager ActiveMicroscopeManager { get; }
    }

    public interface IPerseusApplicationInfo
    {
        string Version { get; }
    }

    public interface IProjectService
    {
        PerseusProject CurrentProject { get; }

        void SaveProject(PerseusProject project, bool overwrite, bool showDialog);
    }

    public interface IHistogramService
    {
        void UnregisterHistogram(Guid channelGuid);

        /// <summary>
        /// Source and target channels are named separately, so a histogram can go to a channel with
        /// another Guid in another project.
        /// </summary>
        void ExportHistogramToProject(Guid sourceChannelGuid, PerseusProject targetProject, Guid targetChannelGuid);
    }

    public interface IImagePyramidManager
    {
        void StopQueuedPyramidUpdates(TileLayer tileLayer);

        void ClearPyramid(Guid channelGuid, bool deleteFiles);

        void RefreshTileLayer(TileLayer tileLayer);
    }

    public interface IViewerSuspendService
    {
        /// <summary>
        /// Holds the viewer's drawing until the returned object is disposed.
        /// </summary>
        IDisposable SuspendDrawing(string reason);
    }

    public interface ITileSetTemplatesSettings
    {
        Dictionary<Version, List<Guid>> ImportedTemplatesByVersion { get; }

        /// <summary>
        /// Template Guids, the last used last.
        /// </summary>
        List<Guid> TemplatesHistory { get; }
    }

    public interface IProjectSettings
    {
        /// <summary>
        /// Colours as "#RRGGBB" or "#AARRGGBB".
        /// </summary>
        string DefaultAnnotationColor { get; }

        string DefaultSiteColor { get; }
    }

    /// <summary>
    /// Gives the four values that the FontFormat constructor takes, in the same order.
    /// </summary>
    public interface IViewerFontSettings
    {
        string FontFamily { get; }

        double FontSize { get; }

        bool BoldText { get; }

        bool ItalicText { get; }
    }
}
