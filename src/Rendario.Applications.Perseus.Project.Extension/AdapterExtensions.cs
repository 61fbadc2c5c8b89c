/*
 * Lets tile layers, templates and annotation layers be turned into the plug-in interface types
 * with extension syntax, and a template adapter be turned back into its template. Every method
 * only forwards to the plug-in Adapters class.
 */
using Maps.Plugins.Interfaces;
using MapsAnnotationLayer = Maps.Plugins.DataTypes.AnnotationLayer;
using PluginAdapters = Maps.Plugins.Adapters.Adapters;

namespace Rendario.Applications.Perseus.Project.Extension
{
    /// <summary>
    /// The plug-in adapters as extension methods of the project's objects.
    /// </summary>
    public static class AdapterExtensions
    {
        public static ITileLayer CreateAdapter(this TileLayer tileLayer) => PluginAdapters.CreateAdapter(tileLayer);

        public static ITileSetTemplate CreateAdapter(this TileSetTemplate template) => PluginAdapters.CreateAdapter(template);

        public static MapsAnnotationLayer CreateAdapter(this AnnotationLayer annotationLayer) => PluginAdapters.CreateAdapter(annotationLayer);

        public static TileSetTemplate GetTemplateForAdapter(this ITileSetTemplate adapter) => PluginAdapters.GetTemplateForAdapter(adapter);
    }
}
