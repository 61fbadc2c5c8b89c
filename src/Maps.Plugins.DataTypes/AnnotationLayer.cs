using System;

namespace Maps.Plugins.DataTypes
{
    /// <summary>
    /// An annotation layer as plug-ins see it.
    /// </summary>
    public class AnnotationLayer
    {
        private readonly Rendario.Applications.Perseus.Project.AnnotationLayer layer;

        public AnnotationLayer(Rendario.Applications.Perseus.Project.AnnotationLayer layer)
        {
            this.layer = layer;
        }

        public Guid Guid => layer.Guid;
    }
}
