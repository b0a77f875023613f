using System;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Driver.TwoStateArm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flash.Configuration.Sequence
{
    /// <summary>
    /// A sequence file (Config/Sequences/{key}.json): the steps a module runs one after the other.
    /// </summary>
    public class ModuleSequence
    {
        public string SequenceFileName { get; set; }

        public Sequence[] Sequences { get; set; }
    }

    /// <summary>
    /// One step of a sequence file; its "Type" names the step kind.
    /// </summary>
    [JsonConverter(typeof(SequenceJsonConverter))]
    public abstract class Sequence
    {
        public string Name { get; set; }

        /// <summary>
        /// The step ends before the next one starts; otherwise it runs beside the next steps.
        /// </summary>
        public bool WaitUntilDone { get; set; } = true;

        public Task Execute(Action action)
        {
            if (!WaitUntilDone)
            {
                return Task.Run(action);
            }

            action();
            return Task.CompletedTask;
        }

        public override string ToString() => $"{GetType().Name} {Name}";
    }

    public class SequenceWait : Sequence
    {
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int Period { get; set; }
    }

    public class SequenceIterativeWait : Sequence
    {
        /// <summary>
        /// Milliseconds, one per iteration.
        /// </summary>
        public int[] Periods { get; set; } = Array.Empty<int>();
    }

    public class SequenceArmWait : Sequence
    {
    }

    public class SequenceMotorHome : Sequence
    {
        public string ArmName { get; set; }

        public string MotorName { get; set; }
    }

    public class SequenceMotorHomePlateConditional : SequenceMotorHome
    {
        public bool HomeWithPlate { get; set; }
    }

    public class SequenceMotorMove : Sequence
    {
        public string ArmName { get; set; }

        public string MotorName { get; set; }

        public double Position { get; set; }

        public double Velocity { get; set; } = double.NaN;

        public double Acceleration { get; set; } = double.NaN;
    }

    public class SequenceMotorStop : Sequence
    {
        public string ArmName { get; set; }

        public string MotorName { get; set; }
    }

    public class SequenceMotorUnconditionalMove : Sequence
    {
        public string MotorName { get; set; }

        public double Distance { get; set; }

        public double Velocity { get; set; } = double.NaN;

        public double Acceleration { get; set; } = double.NaN;
    }

    public class SequenceMovePlateConditional : Sequence
    {
        public string ArmName { get; set; }

        public string MotorName { get; set; }

        public double PositionWithPlate { get; set; }

        public double PositionWithoutPlate { get; set; }

        public double Velocity { get; set; } = double.NaN;

        public double Acceleration { get; set; } = double.NaN;
    }

    /// <summary>
    /// A move of the pressure arm by the distance from where it is to the position (with or without a plate).
    /// </summary>
    public class SequenceMovePlateUnConditional : Sequence
    {
        public string MotorName { get; set; }

        public double PositionWithPlate { get; set; }

        public double PositionWithoutPlate { get; set; }

        public double Velocity { get; set; } = double.NaN;

        public double Acceleration { get; set; } = double.NaN;
    }

    public class SequenceMultiAxisArmMove : Sequence
    {
        public Coordinates Position { get; set; }

        public double Velocity { get; set; } = double.NaN;

        public double Acceleration { get; set; } = double.NaN;
    }

    public class SequenceTwoStateMove : Sequence
    {
        public string ArmName { get; set; }

        public TwoStatePosition Position { get; set; }

        public double Velocity { get; set; }

        public double Acceleration { get; set; }
    }

    public class SequenceStartPress : Sequence
    {
        public int Force { get; set; }
    }

    public class SequenceStopPress : Sequence
    {
    }

    public class SequenceScannerStartStopScanning : Sequence
    {
        public ScannerAction Action { get; set; }
    }

    /// <summary>
    /// The names of the steps of the hand's retrieve sequences that the hand looks up.
    /// </summary>
    public static class SequenceNamesConstants
    {
        public static string AxisPickupPlatePositionName(Axis axis) => $"{axis}PickupPlatePosition";

        public static string AxisInitialPositionName(Axis axis) => $"{axis}InitialPosition";

        // words in the names of a scan sequence's moves (e.g. "ZSafePosition", "XScanPosition")
        public const string SafePosition = "SafePosition";

        public const string ScanPosition = "ScanPosition";
    }

    public enum ScannerAction
    {
        StartScanning,
        StopScanning
    }

    /// <summary>
    /// Reads a step as the kind its "Type" names (a class of this namespace).
    /// </summary>
    public sealed class SequenceJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(Sequence);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject item = JObject.Load(reader);
            string typeName = (string)item["Type"];
            Type type = typeof(Sequence).Assembly.GetType($"{typeof(Sequence).Namespace}.{typeName}")
                        ?? throw new JsonSerializationException($"Unknown sequence type '{typeName}'");
            var sequence = (Sequence)Activator.CreateInstance(type);
            serializer.Populate(item.CreateReader(), sequence);
            return sequence;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
