using System;
using System.Collections.Generic;
using Flash.DataModel.RunSteps;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flash.DataModel.Tasks;

/// <summary>
/// Newtonsoft.Json converter between a JSON array of plate run steps and a List&lt;RunStepBase&gt;.
/// When reading, it decides each element's concrete step type from the properties it carries. It
/// then fills in a status from legacy completion flags and sorts the steps by Index. A duplicate
/// index, an element that fits several step types, or one that fits none throws ArgumentException.
/// Writing serializes the list as it stands with the caller's serializer.
/// </summary>
public class PlateTaskJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        // True for any type that an IList<RunStepBase> can be assigned to. When the converter is
        // attached with a JsonConverter attribute, as on FlashPlateInfo, Newtonsoft.Json uses it
        // without asking CanConvert.
        return objectType.IsAssignableFrom(typeof(IList<RunStepBase>));
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var plateSteps = new List<RunStepBase>();
        // Each array element is cast to JObject, so an element that is not a JSON object fails the
        // cast instead of being skipped.
        foreach (JObject o in JArray.Load(reader))
        {
            plateSteps.Add(ToRunStep(o));
        }

        // After sorting, equal indexes sit side by side, so the loop below only needs to compare
        // neighbours. Indexes 2, 0, 1 become 0, 1, 2, while 0, 1, 1 throws.
        plateSteps.Sort((a, b) => a.Index.CompareTo(b.Index));

        for (var i = 1; i < plateSteps.Count; i++)
        {
            if (plateSteps[i - 1].Index == plateSteps[i].Index)
            {
                throw new ArgumentException("Duplicated index");
            }
        }

        return plateSteps;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        var jsonPlateSteps = JArray.FromObject(value, serializer);
        jsonPlateSteps.WriteTo(writer);
    }

    private static void AssertNull(RunStepBase runStep)
    {
        if (runStep != null)
        {
            throw new ArgumentException("Multiple tasks defined in a node");
        }
    }

    /// <summary>
    /// Runs only when the element has no status key. It reads "completed", or failing that
    /// "isCompleted", ignoring case. True sets Completed, false sets Queued, and with neither key
    /// the status from deserialization stays.
    /// </summary>
    private static void AssignStatus(RunStepBase runStep, JObject o)
    {
        if (o.GetValue("status", StringComparison.OrdinalIgnoreCase) == null)
        {
            var completed = o.GetValue("completed", StringComparison.OrdinalIgnoreCase) ??
                            o.GetValue("isCompleted", StringComparison.OrdinalIgnoreCase);

            if (completed != null)
            {
                runStep.Status = completed.Value<bool>() ? TaskState.Completed : TaskState.Queued;
            }
        }
    }

    /// <summary>
    /// Both a missing key and an explicit JSON null give -1, so only a literal index of 0 counts as
    /// the first step in ToRunStep.
    /// </summary>
    private static int GetIndexStepBase(string propertyName, JObject o)
    {
        var index = o.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
        if (index == null || index.Type == JTokenType.Null)
        {
            return -1;
        }

        return index.ToObject<int>();
    }

    private static bool IsNull(string propertyName, JObject o)
    {
        var index = o.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
        return index == null || index.Type == JTokenType.Null;
    }

    /// <summary>
    /// Chooses the step type by which non-null key is present: cycles gives a thermocycle step,
    /// imagingChannels an imaging step and velocityProfile a prime-and-roll step. A second match
    /// throws "Multiple tasks defined in a node". ToObject uses a default serializer, not the one
    /// handed to ReadJson.
    /// </summary>
    private static RunStepBase ToRunStep(JObject o)
    {
        RunStepBase runStep = null;

        if (!IsNull("cycles", o))
        {
            runStep = o.ToObject<ThermocycleRunStep>();
        }

        if (!IsNull("imagingChannels", o))
        {
            AssertNull(runStep);
            runStep = o.ToObject<ImagingRunStep>();

            if (runStep is ImagingRunStep imagingRunStep && imagingRunStep.ImagingChannels != null)
            {
                // Numbers only channels whose DisplayOrder is 0, in list order, and the counter
                // advances only on those. So orders [0, 5, 0] become [1, 5, 2].
                var counter = 1;
                foreach (var imagingChannel in imagingRunStep.ImagingChannels)
                {
                    if (imagingChannel.DisplayOrder == 0)
                    {
                        imagingChannel.DisplayOrder = counter++;
                    }
                }
            }
        }

        if (!IsNull("velocityProfile", o))
        {
            AssertNull(runStep);
            runStep = o.ToObject<PrimeAndRollRunStep>();
        }

        // An element with none of the three keys but with index 0 becomes an empty prime-and-roll
        // step. With any other index it reaches the "Unknown task" exception.
        if (GetIndexStepBase("index", o) == 0 && runStep == null)
        {
            runStep = new PrimeAndRollRunStep();
        }

        if (runStep == null)
        {
            throw new ArgumentException("Unknown task");
        }

        AssignStatus(runStep, o);

        return runStep;
    }
}
