using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Project;
using Serializer = Maps.Common.Utils.DataContractSerializer;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public static class PerseusImagePyramidManager
    {
        /// <summary>
        /// The folder of a channel's image pyramid; channel index -1 gives the layer's pyramid root
        /// that holds them.
        /// </summary>
        public static string GetPyramidLocation(PerseusProject project, TileLayer tileLayer, int channelIndex)
        {
            var root = Path.Combine(tileLayer.GetTilesLocation(project.FileSystemLocation), "Pyramid");
            return channelIndex < 0 ? root : Path.Combine(root, $"Channel{channelIndex}");
        }
    }

    /// <summary>
    /// The preprocessing parameters of each channel of a tile layer, in channel order, kept in a
    /// file in the layer's pyramid root.
    /// </summary>
    [DataContract]
    public class MultiChannelPreprocessParameters
    {
        private const string FileName = "PreprocessParameters.xml";

        [DataMember] public List<string> Channels { get; set; } = new List<string>();

        public static MultiChannelPreprocessParameters ReadFromFile(string location)
        {
            using (var stream = File.OpenRead(Path.Combine(location, FileName)))
            {
                return Serializer.Deserialize<MultiChannelPreprocessParameters>(stream);
            }
        }

        public void RemoveChannel(int channelIndex)
        {
            Channels.RemoveAt(channelIndex);
        }

        public void WriteToFile(string location)
        {
            Directory.CreateDirectory(location);
            using (var stream = new FileStream(Path.Combine(location, FileName), FileMode.Create))
            {
                Serializer.Serialize(stream, this);
            }
        }
    }
}
