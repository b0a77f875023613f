/*
 * Checks how the data model reads and writes plates and run steps with Newtonsoft.Json, how a run
 * step's status follows its task, and how coordinates combine and compare. The run step tests feed
 * Suite-style JSON and compare the result, and its serialized round trip, against
 * AssertSuiteSteps.
 */
using Flash.Common.Coordinate;
using Flash.DataModel.Converters;
using Flash.DataModel.Plates;
using Flash.DataModel.Profile;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Suite;
using Flash.DataModel.Tasks;
using Newtonsoft.Json;

namespace Flash.Tests;

public class DataModelTests
{
    // A plate as Suite sends it: run steps in any order, one kind per step, status given as "completed".
    private const string SuitePlate = """
        {
          "barcode": "B1", "uuid": "U1", "plateStatus": "IDLE",
          "dpcrRunSteps": [
            { "index": 2, "completed": false, "referenceChannelName": "REF1",
              "imagingChannels": [
                { "name": "Green", "ledFilter": "GREEN", "cameraFilter": "GREEN", "gain": 1.5, "durationOfExposure": 300 },
                { "name": "Red", "ledFilter": "RED", "cameraFilter": "RED", "displayOrder": 7 } ] },
            { "index": 0, "completed": true, "velocityProfile": "vp-1" },
            { "index": 1, "completed": false,
              "cycles": [ { "index": 0, "numberOfCycles": 40, "cyclingSteps": [
                { "index": 0, "temperature": 95, "duration": 30, "rampingSpeed": 2.5 },
                { "index": 1, "temperature": null, "gradient": [50, 52, 54, 56, 58, 60], "duration": 60, "rampingSpeed": 1 } ] } ] }
          ]
        }
        """;

    [Fact]
    public void SuiteRunStepsBecomeTheirKindsInIndexOrderAndSurviveARoundTrip()
    {
        var plate = JsonConvert.DeserializeObject<FlashPlateInfo>(SuitePlate);

        AssertSuiteSteps(plate.DpcrRunSteps);

        // Serializing and reading back must give the same steps, so the converter's output has to
        // be readable by its own reading side.
        var again = JsonConvert.DeserializeObject<FlashPlateInfo>(JsonConvert.SerializeObject(plate));
        AssertSuiteSteps(again.DpcrRunSteps);

        // the step converter also reads a single step, as it says it can
        var step = JsonConvert.DeserializeObject<ThermocycleProfileStep>(
            """{ "temperature": 72, "duration": 30, "rampingSpeed": 2 }""", new ThermocycleProfileStepConverter());
        // A single temperature is spread into six equal values, the same width as the gradient in
        // the Suite plate.
        Assert.Equal(Enumerable.Repeat(72f, 6), step.TemperatureArray.Temperatures);
    }

    private static void AssertSuiteSteps(List<RunStepBase> steps)
    {
        // The JSON lists the steps as 2, 0, 1; reading sorts them by index.
        Assert.Equal(new[] { 0, 1, 2 }, steps.Select(s => s.Index));

        // Each step's kind is chosen by the field it carries: velocityProfile gives prime and
        // roll, cycles gives thermocycling, and imagingChannels gives imaging.
        var prime = Assert.IsType<PrimeAndRollRunStep>(steps[0]);
        Assert.Equal("vp-1", prime.VelocityProfile);
        Assert.True(prime.IsCompleted);

        var thermo = Assert.IsType<ThermocycleRunStep>(steps[1]);
        // A completed value of false reads as Ready.
        Assert.Equal(TaskState.Ready, thermo.Status);
        var cycling = Assert.Single(thermo.Cycles);
        Assert.Equal(40, cycling.NumberOfCycles);
        Assert.Equal(Enumerable.Repeat(95f, 6), cycling.CyclingSteps[0].TemperatureArray.Temperatures);
        Assert.True(cycling.CyclingSteps[0].IsAllTemperaturesSame);
        Assert.Equal(new[] { 50f, 52f, 54f, 56f, 58f, 60f }, cycling.CyclingSteps[1].TemperatureArray.Temperatures);
        // A null temperature beside a gradient leaves the single temperature at 0, while the
        // gradient keeps all six values.
        Assert.Equal(0f, cycling.CyclingSteps[1].Temperature);
        Assert.Equal(OverUnderShootEnum.NoOverUnderShoot, cycling.CyclingSteps[1].OverUnderShoot);

        var imaging = Assert.IsType<ImagingRunStep>(steps[2]);
        Assert.Equal("REF1", imaging.ReferenceChannelName);
        Assert.Equal(OpticalFilter.Red, imaging.ImagingChannels[1].LedFilter);
        // The Green channel gives no displayOrder and reads as 1; the Red one keeps its 7.
        Assert.Equal(new[] { 1, 7 }, imaging.ImagingChannels.Select(c => c.DisplayOrder));
    }

    [Theory]
    [InlineData("""[ { "index": 1, "velocityProfile": "a" }, { "index": 1, "cycles": [] } ]""")]
    [InlineData("""[ { "index": 1, "velocityProfile": "a", "imagingChannels": [] } ]""")]
    [InlineData("""[ { "index": 3 } ]""")]
    public void RunStepsThatCannotBeToldApartAreRejected(string steps)
    {
        // Each case must throw ArgumentException: two steps with index 1, one step carrying the
        // fields of two kinds, or a step with no kind's field.
        Assert.Throws<ArgumentException>(() =>
            JsonConvert.DeserializeObject<FlashPlateInfo>($$"""{ "dpcrRunSteps": {{steps}} }"""));
    }

    [Fact]
    public void TheRunStepFollowsTheStateOfTheTaskThatExecutesIt()
    {
        var runStep = new ThermocycleRunStep { Index = 1, Cycles = new List<ThermocycleProfileCycling>() };
        var task = new ThermocycleTask(runStep, runStep.GetTaskProgressInfoInstance(), null);
        // The step is Queued as soon as a task is built for it.
        Assert.Equal(TaskState.Queued, runStep.Status);

        // Setting the task's state is enough; the run step shows Completed without being touched.
        task.State = TaskState.Finished;

        Assert.Equal(TaskState.Completed, runStep.Status);
        Assert.True(runStep.IsCompleted);
    }

    [Fact]
    public void CoordinatesMoveOnlyTheAxesGivenAndCompareByValue()
    {
        var position = new Coordinates(10, 20, 30);

        // Only the axes set in the operand take part: Z becomes 30 + 5 = 35 here and Y becomes 20
        // - 2 = 18 below, while X stays unchanged.
        var raised = position + new Coordinates { [Axis.Z] = 5 };
        var back = position - new Coordinates { [Axis.Y] = 2 };

        Assert.Equal(new Coordinates(10, 20, 35), raised);
        Assert.Equal(new Coordinates(10, 18, 30), back);
        Assert.True(position == (Coordinates)position.Clone());
        // Equality compares the axes present, so the same X and Y without a Z is not equal to the
        // three-axis position.
        Assert.False(position == new Coordinates { [Axis.X] = 10, [Axis.Y] = 20 });
        Assert.False(new Coordinates { [Axis.Z] = 0 }.HasAxis(Axis.X));
    }
}
