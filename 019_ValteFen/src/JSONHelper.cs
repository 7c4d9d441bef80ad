using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ValteFen
{
    public static class JsonHelper
    {
        public static T Deserialize<T>(string json)
        {
            // remove empty array brackets from json
            if (typeof(T) == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T)))
                json = json.Trim('[', ']');

            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        public static string Serialize(Object objectToSerialize)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(objectToSerialize.GetType());
                serializer.WriteObject(stream, objectToSerialize);
                // Rewinds the stream so the reader sees the JSON written above instead of starting
                // at its end.
                stream.Position = 0;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
