/*
 * Static helpers over DataContractJsonSerializer. Read turns a stream into T, ReadFile opens a
 * file and hands its stream to Read, and WriteFile creates or truncates a file and writes the
 * value into it. Each call builds its own serializer, and file streams are closed when the call
 * ends.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace CydaVan
{
    /// <summary>DataContractJsonSerializer, so the single installed exe needs no extra DLL.</summary>
    internal static class Json
    {
        public static T Read<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static T ReadFile<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Read<T>(stream);
            }
        }

        public static void WriteFile<T>(string path, T value)
        {
            using (var stream = File.Create(path))
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            }
        }
    }
}
