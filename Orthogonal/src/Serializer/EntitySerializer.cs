/*
 * Serializes an entity to JSON with Json.NET, optionally GZip-compressing its UTF-8 bytes, and
 * reads either form back into a given type. The compressed reader takes a byte slice, so a stored
 * field's buffer can be passed with its offset and length.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Orthogonal.Serializer
{
    /// <summary>
    /// Keeps a whole object in the index as JSON, GZip-compressed or as text.
    /// </summary>
    public static class EntitySerializer
    {
        public static string Serialize(object entity)
        {
            return JsonConvert.SerializeObject(entity);
        }

        public static byte[] SerializeCompressed(object entity)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] data = Encoding.UTF8.GetBytes(Serialize(entity));
                    zip.Write(data, 0, data.Length);
                }
                // The GZip stream has been disposed by this point, so its final block and trailer
                // are already in output; calling ToArray inside the inner using would return
                // incomplete data.
                return output.ToArray();
            }
        }

        public static object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        public static object DeserializeCompressed(byte[] data, int offset, int count, Type type)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data, offset, count), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                return Deserialize(reader.ReadToEnd(), type);
            }
        }
    }
}
