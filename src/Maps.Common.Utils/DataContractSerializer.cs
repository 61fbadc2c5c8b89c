/*
 * Reads and writes objects of type T as DataContract XML on a stream the caller supplies. A new
 * System serializer is created for each call, and the stream is not closed here.
 */
using System.IO;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Writes and reads objects as DataContract XML.
    /// </summary>
    public static class DataContractSerializer
    {
        public static void Serialize<T>(Stream stream, T value)
        {
            new System.Runtime.Serialization.DataContractSerializer(typeof(T)).WriteObject(stream, value);
        }

        public static T Deserialize<T>(Stream stream)
        {
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
