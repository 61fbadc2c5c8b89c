using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Project;
using Serializer = Maps.Common.Utils.DataContractSerializer;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// What stitching knows of a tile layer: its tiles with their images.
    /// </summary>
    [DataContract]
    public class StitchingDataStore
    {
        [DataMember] public List<TileData> Tiles { get; set; } = new List<TileData>();
    }

    /// <summary>
    /// Reads and writes a tile layer's stitching data file in the layer's tiles location.
    /// </summary>
    public static class StitchingDataStoreManager
    {
        private const string FileName = "StitchingData.xml";

        /// <summary>
        /// The stored data, or an empty store when the layer has none yet.
        /// </summary>
        public static StitchingDataStore LoadTileLayerStitchData(TileLayer tileLayer, string projectLocation)
        {
            var path = Path.Combine(tileLayer.GetTilesLocation(projectLocation), FileName);
            if (!File.Exists(path)) return new StitchingDataStore();
            using (var stream = File.OpenRead(path))
            {
                return Serializer.Deserialize<StitchingDataStore>(stream);
            }
        }

        /// <summary>
        /// Brings the store up to the layer's current tiles and writes it.
        /// </summary>
        public static void SaveTileLayerStitchData(TileLayer tileLayer, StitchingDataStore store, string projectLocation)
        {
            store.Tiles = tileLayer.Tiles.Cast<TileData>().ToList();
            var location = tileLayer.GetTilesLocation(projectLocation);
            Directory.CreateDirectory(location);
            using (var stream = new FileStream(Path.Combine(location, FileName), FileMode.Create))
            {
                Serializer.Serialize(stream, store);
            }
        }
    }
}
