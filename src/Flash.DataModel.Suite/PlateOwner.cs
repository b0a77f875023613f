using Newtonsoft.Json;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// A user who owns a plate in Suite; only owners may link the plate unless they may link any plate.
    /// </summary>
    public class PlateOwner
    {
        public PlateOwner(string name, string id)
        {
            Name = name;
            Id = id;
        }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("id")]
        public string Id { get; }
    }
}
