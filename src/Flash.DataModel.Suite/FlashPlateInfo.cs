/*
 * Holds the JSON shape of one plate as the suite side sends and receives it: identity, layout,
 * progress, ownership, seal state and its run steps. Newtonsoft.Json maps each property through
 * the camel-case key in its JsonProperty attribute. The run-step list goes through
 * PlateTaskJsonConverter, which picks a concrete step type for each array element, sorts them by
 * index and rejects duplicate indexes. FlashUuidSource records where the plate's uuid came from.
 */
using System;
using System.Collections.Generic;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Flash.DataModel.Suite
{
    public class FlashPlateInfo
    {
        [JsonProperty("expirationDate")]
        public DateTime? ExpirationDate { get; set; }

        [JsonProperty("modificationDate")]
        public DateTime ModificationDate { get; set; }

        [JsonProperty("status")]
        public FlashPlateStatus Status { get; set; }

        [JsonProperty("source")]
        public FlashUuidSource Source  { get; set; }

        [JsonProperty("progress")]
        public float Progress { get; set; }

        [JsonProperty("numberOfColumns")]
        public int NumberOfColumns { get; set; }

        [JsonProperty("numberOfRows")]
        public int NumberOfRows { get; set; }

        [JsonProperty("remainingTime")]
        public int RemainingTime { get; set; }

        [JsonProperty("runPriority")]
        public int RunPriority { get; set; }

        [JsonProperty("dpcrRunSteps")]
        [JsonConverter(typeof(PlateTaskJsonConverter))]
        public List<RunStepBase> DpcrRunSteps { get; set; }

        [JsonProperty("plateStatus")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PlateState PlateStatus { get; set; }

        [JsonProperty("errorStatus")]
        public ServiceResponseCode ErrorStatus { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("plateType")]
        public string PlateType { get; set; }

        [JsonProperty("runBy")]
        public string RunBy { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Starts as an empty list, so a payload that omits plateOwners leaves an empty list
        /// instead of null.
        /// </summary>
        [JsonProperty("plateOwners")]
        public IList<PlateOwner> PlateOwners { get; set; } = new List<PlateOwner>();

        [JsonProperty("topSealState")]
        public TopSealState TopSealState { get; set; }
    }

    public class FlashUuidSource
    {
        /// <summary>
        /// Written and read as the enum member name. The class has no JsonProperty attributes, so
        /// its keys follow the serializer's naming of the C# property names.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public FlashUuidSourceType SourceType { get; set; }

        public string SourceId { get; set; }
    }
}
