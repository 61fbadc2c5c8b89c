using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Common.Various;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayer
    {
        Guid Guid { get; }

        string DisplayName { get; set; }
    }

    public interface ILayerGroup : ILayer
    {
        ObservableCollection<ILayer> Layers { get; }

        bool IsExpanded { get; set; }
    }

    /// <summary>
    /// A layer that shows image channels.
    /// </summary>
    public interface IVisibleLayer : ILayer
    {
        List<ChannelDefinition> ChannelDefinitions { get; }
    }

    /// <summary>
    /// A layer that can be copied into another project, keeping its Guid.
    /// </summary>
    public interface ICloneableLayer : ILayer
    {
        /// <summary>
        /// Percentage of the clone done.
        /// </summary>
        event EventHandler<EventArgs<double>> CloneProgressChanged;

        ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup parentGroup,
            DirectoryCopier directoryCopier);
    }

    public enum MaskShape
    {
        None,
        Rectangle,
        Circle
    }

    [DataContract]
    public class ChannelDefinition
    {
        [DataMember]
        public Guid Guid { get; private set; } = Guid.NewGuid();
    }

    /// <summary>
    /// A group of layers; plug-ins name it by its Guid.
    /// </summary>
    public class LayerGroup : ILayerGroup, ICloneableLayer, Maps.Plugins.Interfaces.ILayerGroup
    {
        public Guid Guid { get; private set; } = Guid.NewGuid();

        public string DisplayName { get; set; }

        public ObservableCollection<ILayer> Layers { get; } = new ObservableCollection<ILayer>();

        public bool IsExpanded { get; set; }

        public event EventHandler<EventArgs<double>> CloneProgressChanged;

        /// <summary>
        /// A copy of the group, with the same Guid when keepGuid is set; with withLayers it lists
        /// the same layers, otherwise it is empty.
        /// </summary>
        public LayerGroup Copy(bool keepGuid, bool withLayers)
        {
            var copy = new LayerGroup { DisplayName = DisplayName, IsExpanded = IsExpanded };
            if (keepGuid) copy.Guid = Guid;
            if (withLayers)
            {
                foreach (var layer in Layers) copy.Layers.Add(layer);
            }

            return copy;
        }

        /// <summary>
        /// The group with the same Guid, holding clones of its cloneable layers.
        /// </summary>
        public ILayer Clone(PerseusProject sourceProject, PerseusProject targetProject, ILayerGroup parentGroup,
            DirectoryCopier directoryCopier)
        {
            var clone = Copy(true, false);
            var layers = Layers.OfType<ICloneableLayer>().ToList();
            for (var i = 0; i < layers.Count; i++)
            {
                clone.Layers.Add(layers[i].Clone(sourceProject, targetProject, clone, directoryCopier));
                CloneProgressChanged?.Invoke(this, new EventArgs<double>(100.0 * (i + 1) / layers.Count));
            }

            return clone;
        }
    }
}
