namespace Flash.Configuration
{
    /// <summary>
    /// Reads a JSON file into a <typeparamref name="T"/>.
    /// </summary>
    public interface IJsonDeserializer<out T>
    {
        T Deserialize(string path);
    }
}
