using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Talbetra.Flash.Driver;

/// <summary>
///     Where the simulated instrument has plates: Config/Simulation.json, the stand-in for the plates the sensors
///     and the barcode scanner of a real instrument see. It lists, per device, the barcode of the plate at each
///     index (a drawer's slots; null for none). It is read each time a simulated device is asked, so editing it
///     places or removes plates.
/// </summary>
public static class PlateSimulation
{
    public static readonly string FilePath = Path.Combine("Config", "Simulation.json");

    /// <summary>
    ///     The barcode of the plate at the index of the device, null when there is none.
    /// </summary>
    public static string GetBarcode(DeviceType device, int index)
    {
        var file = JsonConvert.DeserializeObject<SimulationFile>(File.ReadAllText(FilePath));
        return file?.Plates != null && file.Plates.TryGetValue(device, out var barcodes) && index >= 0 &&
               index < barcodes.Length
            ? barcodes[index]
            : null;
    }

    public static bool HasPlate(DeviceType device, int index) => GetBarcode(device, index) != null;

    private sealed class SimulationFile
    {
        public Dictionary<DeviceType, string[]> Plates { get; set; }
    }
}
