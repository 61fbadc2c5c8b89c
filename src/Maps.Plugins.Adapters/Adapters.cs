/*
 * Wraps project objects in the interfaces plug-ins receive, and unwraps a template adapter back to
 * its template. Adapters keep a reference and read through it on each access, so they reflect
 * later changes to the wrapped object. Every call creates a new adapter object.
 */
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Rendario.Applications.Perseus.Project;
using MapsAnnotationLayer = Maps.Plugins.DataTypes.AnnotationLayer;

namespace Maps.Plugins.Adapters
{
    /// <summary>
    /// Wraps the project's objects in the types that plug-ins see. Null gives null.
    /// </summary>
    public static class Adapters
    {
        public static ITileLayer CreateAdapter(this TileLayer tileLayer)
        {
            return tileLayer == null ? null : new TileLayerAdapter(tileLayer);
        }

        public static ITileSetTemplate CreateAdapter(this TileSetTemplate template)
        {
            return template == null ? null : new TileSetTemplateAdapter(template);
        }

        public static MapsAnnotationLayer CreateAdapter(this AnnotationLayer annotationLayer)
        {
            return annotationLayer == null ? null : new MapsAnnotationLayer(annotationLayer);
        }

        /// <summary>
        /// The template that an adapter wraps.
        /// </summary>
        public static TileSetTemplate GetTemplateForAdapter(this ITileSetTemplate adapter)
        {
            // Returns null when given null or any ITileSetTemplate that was not made by
            // CreateAdapter here.
            return (adapter as TileSetTemplateAdapter)?.Template;
        }

        private class TileLayerAdapter : ITileLayer
        {
            private readonly TileLayer tileLayer;

            public TileLayerAdapter(TileLayer tileLayer)
            {
                this.tileLayer = tileLayer;
            }

            public Guid PluginGuid => tileLayer.PluginGuid;

            public IAnalyticsDataset GetAnalyticsDataset() => tileLayer.AnalyticsDataset;
        }

        private class TileSetTemplateAdapter : ITileSetTemplate
        {
            public TileSetTemplateAdapter(TileSetTemplate template)
            {
                Template = template;
            }

            public TileSetTemplate Template { get; }

            public string Mode => Template.Mode;

            /// <summary>
            /// A new tile layer adapter is made on every read, so two reads give different objects.
            /// A template without a tile layer gives null.
            /// </summary>
            public ITileLayer TileLayer => Template.TileLayer.CreateAdapter();
        }
    }
}
