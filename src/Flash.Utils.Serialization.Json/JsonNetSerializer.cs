using Newtonsoft.Json;

namespace Flash.Utils.Serialization.Json;

/// <summary>
/// JSON through Newtonsoft.Json, for the callers that take an <see cref="IJsonConverter"/> and those that make one.
/// </summary>
public class JsonNetSerializer : IJsonConverter
{
	public string Serialize(object value) => SerializeObject(value);

	public TModel DeserializeObject<TModel>(string json, JsonSerializerSettings settings = null)
		=> JsonConvert.DeserializeObject<TModel>(json, settings);

	public string SerializeObject(object value, JsonSerializerSettings settings = null)
		=> JsonConvert.SerializeObject(value, settings);
}
