using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A project: a tree of layer groups and layers, with its files in one folder.
    /// </summary>
    public class PerseusProject
    {
        public PerseusProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
        }

        public string FileSystemLocation { get; }

        public ObservableCollection<LayerGroup> LayerGroups { get; } = new ObservableCollection<LayerGroup>();

        /// <summary>
        /// The group new layers go to when none is named: the first root group, null in an empty
        /// project.
        /// </summary>
        public ILayerGroup GetCurrentLayerGroup() => LayerGroups.FirstOrDefault();

        public ILayer FindLayer(Guid guid) => AllLayers().FirstOrDefault(layer => layer.Guid == guid);

        public ILayer FindLayer(string displayName) => AllLayers().FirstOrDefault(layer => layer.DisplayName == displayName);

        /// <summary>
        /// The group that holds the layer; null for a root group or a layer not in the project.
        /// </summary>
        public ILayer FindParentLayer(ILayer layer) => AllLayers().OfType<ILayerGroup>().FirstOrDefault(group => group.Layers.Contains(layer));

        /// <summary>
        /// The name, or the name followed by " (1)", " (2)", ..., that no other layer of the group
        /// (of the root groups when group is null) has, layer itself left out.
        /// </summary>
        public string GetUniqueLayerName(ILayerGroup group, string name, bool ignoreCase, ILayer layer)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var names = (group?.Layers ?? LayerGroups.Cast<ILayer>()).Where(other => other != layer)
                .Select(other => other.DisplayName).ToList();
            var uniqueName = name;
            for (var counter = 1; names.Any(other => string.Equals(other, uniqueName, comparison)); counter++)
            {
                uniqueName = $"{name} ({counter})";
            }

            return uniqueName;
        }

        public void AssignUniqueLayerName(ILayerGroup group, ILayer layer, bool ignoreCase = false)
        {
            layer.DisplayName = GetUniqueLayerName(group, layer.DisplayName, ignoreCase, layer);
        }

        private IEnumerable<ILayer> AllLayers()
        {
            var pending = new Stack<ILayer>(LayerGroups.Reverse());
            while (pending.Count > 0)
            {
                var layer = pending.Pop();
                yield return layer;
                if (layer is ILayerGroup group)
                {
                    foreach (var child in group.Layers.Reverse()) pending.Push(child);
                }
            }
        }
    }
}
