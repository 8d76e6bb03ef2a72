/*
 * Gives request payload types JSON conversion: Serialize writes an instance to bytes and the
 * static Deserialize rebuilds a T from bytes. The serializer is a static field of the generic
 * class, so each closed type, such as JsonMessage<ActionPayload>, builds one serializer for T and
 * reuses it.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace SmartSearch.Plugin.Common.Request
{
    /// <summary>
    /// 所有Request消息負載必須繼承此類，以實現類型安全的序列化與反序列化
    /// </summary>
    public abstract class JsonMessage<T> where T : JsonMessage<T>, new()
    {
        private static readonly DataContractJsonSerializer _serializer =
            new DataContractJsonSerializer(typeof(T));

        /// <summary>
        /// 將自身序列化為字節數組（用於透過 Send() 發送）
        /// </summary>
        public byte[] Serialize()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                _serializer.WriteObject(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// 從字節數組反序列化為類型 T
        /// </summary>
        public static T Deserialize(byte[] value)
        {
            // Null or zero-length input skips parsing and yields a default T.
            if (value == null || value.Length == 0)
            {
                return new T();
            }

            using (MemoryStream stream = new MemoryStream(value))
            {
                return (T)_serializer.ReadObject(stream);
            }
        }
    }
}
