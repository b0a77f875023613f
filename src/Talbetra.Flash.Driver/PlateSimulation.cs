using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talbetra.Flash.Driver;

/// <summary>
///     Where the simulated instrument has plates: Config/Simulation.json, the stand-in for the plates the sensors
///     and the barcode scanner of a real instrument see. It lists, per device, the barcode of the plate at each
///     index (a drawer's slots; null for none). It is read each time a simulated device is asked, so editing it
///     places or removes plates. The simulated hand moves plates in it: its gripper takes the plate of the place
///     the hand is at, or leaves its plate there.
/// </summary>
public static class PlateSimulation
{
    public static readonly string FilePath = Path.Combine("Config", "Simulation.json");

    private static readonly string SequencesPath = Path.Combine("Config", "Sequences");
    private static readonly Regex HandSequenceFile = new(@"^HandSequences(?:RetrieveFrom|StoreTo)(\w+)\.json$");
    private static readonly Regex DrawerSlot = new(@"^(Drawer\d+)Slot(\d+)$");
    private static readonly ConcurrentDictionary<DeviceType, double> MotorPositions = new();
    private static readonly object Sync = new();

    /// <summary>
    ///     The barcode of the plate at the index of the device, null when there is none.
    /// </summary>
    public static string GetBarcode(DeviceType device, int index)
    {
        lock (Sync)
        {
            return Plates(Read())[device.ToString()] is JArray barcodes && index >= 0 && index < barcodes.Count
                ? (string)barcodes[index]
                : null;
        }
    }

    public static bool HasPlate(DeviceType device, int index) => GetBarcode(device, index) != null;

    /// <summary>
    ///     A simulated motor reached <paramref name="position" />.
    /// </summary>
    public static void MotorMoved(DeviceType motor, double position) => MotorPositions[motor] = position;

    /// <summary>
    ///     The hand's gripper closed (<paramref name="gripped" />) or opened at the place whose hand sequences
    ///     (Config/Sequences/HandSequencesRetrieveFrom{place}.json, ...StoreTo{place}.json) bring the hand to where it
    ///     is: the place's plate goes into the gripper, or the gripper's plate to the place. Elsewhere nothing moves.
    /// </summary>
    public static void GripperMoved(bool gripped)
    {
        (string Device, int Index)? place = PlaceOfHand();
        if (place == null)
        {
            return;
        }

        lock (Sync)
        {
            JObject file = Read();
            (string device, int index) from = gripped ? place.Value : (nameof(DeviceType.HandGripper), 0);
            (string device, int index) to = gripped ? (nameof(DeviceType.HandGripper), 0) : place.Value;
            string barcode = Take(file, from.device, from.index);
            if (barcode != null)
            {
                Put(file, to.device, to.index, barcode);
                File.WriteAllText(FilePath, file.ToString(Formatting.Indented));
            }
        }
    }

    private static (string Device, int Index)? PlaceOfHand()
    {
        if (!MotorPositions.TryGetValue(DeviceType.HandX, out double x) || !MotorPositions.TryGetValue(DeviceType.HandY, out double y) ||
            !Directory.Exists(SequencesPath))
        {
            return null;
        }

        foreach (string path in Directory.GetFiles(SequencesPath, "HandSequences*.json"))
        {
            Match name = HandSequenceFile.Match(Path.GetFileName(path));
            if (!name.Success)
            {
                continue;
            }

            var steps = JObject.Parse(File.ReadAllText(path))["Sequences"]?.Children<JObject>().ToList();
            double? LastPosition(DeviceType motor) =>
                (double?)steps?.LastOrDefault(s => (string)s["MotorName"] == motor.ToString() && s["Position"] != null)?["Position"];

            if (Math.Abs((LastPosition(DeviceType.HandX) ?? double.NaN) - x) < 0.01 && Math.Abs((LastPosition(DeviceType.HandY) ?? double.NaN) - y) < 0.01)
            {
                string target = name.Groups[1].Value;
                Match slot = DrawerSlot.Match(target);
                // a place is named as its plate sensor's device: the primer/roller's is the fill arm's
                return slot.Success ? (slot.Groups[1].Value, int.Parse(slot.Groups[2].Value) - 1)
                    : target == "PrimerRoller" ? (nameof(DeviceType.Fill), 0)
                    : (target, 0);
            }
        }

        return null;
    }

    private static JObject Read() => JObject.Parse(File.ReadAllText(FilePath));

    private static JObject Plates(JObject file) => file["Plates"] as JObject ?? (JObject)(file["Plates"] = new JObject());

    private static string Take(JObject file, string device, int index)
    {
        if (Plates(file)[device] is not JArray barcodes || index >= barcodes.Count)
        {
            return null;
        }

        string barcode = (string)barcodes[index];
        barcodes[index] = JValue.CreateNull();
        return barcode;
    }

    private static void Put(JObject file, string device, int index, string barcode)
    {
        JArray barcodes = Plates(file)[device] as JArray ?? (JArray)(Plates(file)[device] = new JArray());
        while (barcodes.Count <= index)
        {
            barcodes.Add(JValue.CreateNull());
        }

        barcodes[index] = barcode;
    }
}
