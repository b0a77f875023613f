/*
 * Serializable payload naming a drawer and a slot and the plate information to update there,
 * written with camel-case JSON keys.
 */
using Flash.DataModel.Suite;
using Newtonsoft.Json;

namespace Flash.DataModel.EventArguments;

public class FlashPlateInfoUpdateData
{
    [JsonProperty("drawerId")]
    public int DrawerId { get; set; }

    [JsonProperty("slotIndex")]
    public int SlotIndex { get; set; }

    [JsonProperty("flashPlateInfo")]
    public FlashPlateInfo FlashPlateInfo { get; set; }
}
