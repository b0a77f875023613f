/*
 * Reads the whole file as text, then deserializes it with Json.NET's default settings.
 */
using System.IO;
using Newtonsoft.Json;

namespace Flash.Configuration
{
    public class JsonDeserializer<T> : IJsonDeserializer<T>
    {
        public T Deserialize(string path)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
    }
}
