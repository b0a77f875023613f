using Newtonsoft.Json;

namespace Flash.Configuration.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// A deep copy, made through JSON.
        /// </summary>
        public static T Clone<T>(this object source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }
}
