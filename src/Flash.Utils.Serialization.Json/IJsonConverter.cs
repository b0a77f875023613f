/*
 * Abstracts Newtonsoft.Json serialization, accepting optional serializer settings per call.
 */
using Newtonsoft.Json;

namespace Flash.Utils.Serialization.Json;

public interface IJsonConverter
{
	TModel? DeserializeObject<TModel>(string json, JsonSerializerSettings? settings = null);

	string SerializeObject(object? value, JsonSerializerSettings? settings = null);
}
