/*
 * Expands a thermocycling profile into new cycles where a step that needs a big enough temperature
 * jump becomes a short over- or undershoot step followed by the target step.
 * GetCyclesWithOverUndershoot walks the cycles in Index order and carries the last processed step
 * across them. That way each step is judged against the step run just before it. The ShouldApply
 * checks decide from the configured time and temperature thresholds, the Get...Settings methods
 * pick the configuration entry, and GetOverUndershootStepsWithSettings builds the replacement
 * steps, clamped to the cycler's range.
 */
using Flash.Configuration;
using Flash.DataModel.Profile;

namespace Flash.Module.Thermocycler.FunctionalFeatures;

public sealed class OverUndershootFunction : IOverUndershootFunction
{
    private readonly float _maxThermocyclerTemperature;
    private readonly float _minThermocyclerTemperature;
    private readonly OverUndershootSettings _overUndershootSettings;

    public OverUndershootFunction(
        OverUndershootSettings overUndershootSettings,
        float minThermocyclerTemperature,
        float maxThermocyclerTemperature,
        float minAmbientTemperature)
    {
        _overUndershootSettings = overUndershootSettings;
        _minThermocyclerTemperature = minThermocyclerTemperature;
        _maxThermocyclerTemperature = maxThermocyclerTemperature;
        MinAmbientTemperature = minAmbientTemperature;
    }

    /// <summary>
    /// The input is not changed, because each output cycle and step is a new object. Cycles with
    /// null CyclingSteps are dropped. A repeated cycle may come out as two cycles when its first
    /// run and its repeats need different treatment.
    /// </summary>
    public IReadOnlyList<ThermocycleProfileCycling> GetCyclesWithOverUndershoot(
        IReadOnlyList<ThermocycleProfileCycling> cycles)
    {
        var output = new List<ThermocycleProfileCycling>();
        // Passed by ref into every cycle. The first step of a cycle is therefore compared with the
        // last step of the previous cycle, and with the ambient or zero fallback only when it is
        // null.
        ThermocycleProfileStep? previousStep = null;
        foreach (var cycle in cycles
                     .OrderBy(x => x.Index)
                     .Where(x => x.CyclingSteps != null))
        {
            // Must be decided before the first part is built, because building it moves
            // previousStep to this cycle's last step.
            var cycleNeedSplitting = CycleNeedSplitting(cycle, previousStep);

            var firstPart = GetNewCycleToBeAttachedToOutput(cycle, ref previousStep);
            output.Add(firstPart);

            if (cycleNeedSplitting)
            {
                var secondPart = GetNewCycleToBeAttachedToOutput(cycle, ref previousStep);
                output.Add(secondPart);

                // Both parts were copied with the full count, so the counts are fixed afterwards.
                // For example, 40 repeats become one run shaped by the preceding step, then 39
                // runs shaped by re-entry from the cycle's own last step.
                firstPart.NumberOfCycles = 1;
                secondPart.NumberOfCycles -= 1; // Exclude first cycle
            }
        }

        return output;
    }

    public float MinAmbientTemperature { get; }

    /// <summary>
    /// A single run is never split. Otherwise the first step is checked twice: once as entered from
    /// the previous step, and once as entered from this cycle's last step on a repeat. Any
    /// difference in either decision means the first run and the repeats need different steps.
    /// </summary>
    private bool CycleNeedSplitting(ThermocycleProfileCycling cycle, ThermocycleProfileStep? previousStep)
    {
        if (cycle.NumberOfCycles == 1)
            return false;

        var firstStep = cycle.CyclingSteps.OrderBy(x => x.Index).First();
        var lastStep = cycle.CyclingSteps.OrderByDescending(x => x.Index).First();

        var overshootFirstStep = ShouldApplyOvershoot(firstStep, previousStep);
        var undershootFirstStep = ShouldApplyUndershoot(firstStep, previousStep);

        var overshootLastStep = ShouldApplyOvershoot(firstStep, lastStep);
        var undershootLastStep = ShouldApplyUndershoot(firstStep, lastStep);

        return overshootFirstStep != overshootLastStep ||
               undershootFirstStep != undershootLastStep;
    }

    private static ThermocycleProfileCycling GetNewCycleBasedOnDifferent(ThermocycleProfileCycling cycleBase)
    {
        return new ThermocycleProfileCycling
        {
            Index = cycleBase.Index,
            CyclingSteps = new List<ThermocycleProfileStep>(),
            LastCycle = cycleBase.LastCycle,
            NumberOfCycles = cycleBase.NumberOfCycles
        };
    }

    private ThermocycleProfileCycling GetNewCycleToBeAttachedToOutput(ThermocycleProfileCycling cycle,
        ref ThermocycleProfileStep? previousStep)
    {
        var output = GetNewCycleBasedOnDifferent(cycle);

        foreach (var step in cycle.CyclingSteps.OrderBy(x => x.Index))
        {
            var applyOvershoot = ShouldApplyOvershoot(step, previousStep);
            var applyUndershoot = ShouldApplyUndershoot(step, previousStep);
            if (applyOvershoot || applyUndershoot)
            {
                var overshootSettings = applyOvershoot ? GetOvershootSettings(step, previousStep) : null;
                var undershootSettings = applyUndershoot ? GetUndershootSettings(step, previousStep) : null;
                // When both apply, overshoot wins, because applyOvershoot is passed as the mode
                // flag.
                var overUndershootSteps =
                    GetOverUndershootStepsWithSettings(step, overshootSettings, undershootSettings, applyOvershoot);
                foreach (var overUndershootStep in overUndershootSteps)
                    output.CyclingSteps.Add(overUndershootStep);
            }
            else
            {
                var newStepBasedOnDifferent = GetNewStepBasedOnDifferent(step);
                output.CyclingSteps.Add(newStepBasedOnDifferent);
            }

            // Set to the source step, not the generated one, so the next decision uses the
            // programmed temperatures rather than the shot temperature.
            previousStep = step;
        }

        return output;
    }

    /// <summary>
    /// Copies the temperatures, duration, ramp speed, gradient bounds and Index, with an empty
    /// string for the text argument.
    /// </summary>
    private static ThermocycleProfileStep GetNewStepBasedOnDifferent(ThermocycleProfileStep step)
    {
        return new ThermocycleProfileStep(step.TemperatureArray.Temperatures, step.Duration, step.RampingSpeed,
            string.Empty, step.GradientFrom, step.GradientTo)
        {
            Index = step.Index
        };
    }

    /// <summary>
    /// Walks the entries in ascending OverTimeDeltaThreshold and keeps the last one whose threshold
    /// does not exceed the step duration. It stops at an equal threshold, so of duplicates the
    /// first is kept. For example, thresholds 5, 10 and 30 with Duration 20 select 10. It returns
    /// null when the first threshold is already above the duration.
    /// </summary>
    private OvershootSettings? GetOvershootSettings(ThermocycleProfileStep currentStep,
        ThermocycleProfileStep? previousStep)
    {
        OvershootSettings? output = null;
        var orderedOvershootSteps = _overUndershootSettings.OvershootSteps
            .OrderBy(o => o.OverTimeDeltaThreshold);
        foreach (var overshootConfigurationStep in orderedOvershootSteps)
        {
            if (currentStep.Duration < overshootConfigurationStep.OverTimeDeltaThreshold)
                break;

            if (overshootConfigurationStep.OverTimeDeltaThreshold > (output?.OverTimeDeltaThreshold ?? -1))
                output = overshootConfigurationStep;
            else
                break;
        }

        return output;
    }

    /// <summary>
    /// Returns two steps. The first is the shot step at the shifted temperatures for OverTime or
    /// UnderTime, reached at the step's own ramp speed. The second goes back toward the target at
    /// the configured shot ramp rate. The settings for the unused mode may be null because they are
    /// not read.
    /// </summary>
    private IList<ThermocycleProfileStep> GetOverUndershootStepsWithSettings(ThermocycleProfileStep currentStep,
        OvershootSettings? overshootSettings, UndershootSettings? undershootSettings, bool overshoot)
    {
        var output = new List<ThermocycleProfileStep>();
        var temperaturesList = new List<float>();
        foreach (var temp in currentStep.TemperatureArray.Temperatures)
        {
            var overUnderTemperature = GetOverUnderTemperature(temp,
                overshoot ? overshootSettings.OverTemp : undershootSettings.UnderTemp, overshoot);
            temperaturesList.Add(overUnderTemperature);
        }

        var overRampingSpeed = overshoot ? overshootSettings.OverRampRate : undershootSettings.UnderRampRate;

        output.Add(new ThermocycleProfileStep(temperaturesList.ToArray(),
            overshoot ? overshootSettings.OverTime : undershootSettings.UnderTime,
            currentStep.RampingSpeed, string.Empty)
        {
            Index = currentStep.Index,
            OverUnderShoot = overshoot ? OverUnderShootEnum.Over : OverUnderShootEnum.Under
        });

        // Time needed to ramp from the highest shot temperature back to the step maximum, floored
        // to a whole number. For example, target 95, OverTemp 3 and OverRampRate 0.5 give |98 -
        // 95| / 0.5 = 6.
        var coolingDownTime = (int)Math.Floor(Math.Abs((temperaturesList.Max() -
                                                        currentStep.TemperatureArray.MaxTemperature) /
                                                       overRampingSpeed));
        // If that ramp outlasts the step, only part of the way back is covered. With Duration 4,
        // the temperatures move 4 * 0.5 = 2, which gives a zero-duration step at 96 without Index
        // or gradient bounds. Otherwise the target is held for Duration minus the ramp time, for
        // example 10 - 6 = 4.
        if (coolingDownTime > currentStep.Duration)
        {
            var temperature = currentStep.Duration * overRampingSpeed;
            for (var index = 0; index < temperaturesList.Count; index++)
            {
                if (overshoot)
                    temperaturesList[index] -= temperature;
                else
                    temperaturesList[index] += temperature;
            }

            output.Add(new ThermocycleProfileStep(temperaturesList.ToArray(), 0, overRampingSpeed, string.Empty));
        }
        else
        {
            output.Add(new ThermocycleProfileStep(currentStep.TemperatureArray.Temperatures,
                currentStep.Duration - coolingDownTime,
                overRampingSpeed, string.Empty, currentStep.GradientFrom, currentStep.GradientTo)
            {
                Index = currentStep.Index
            });
        }

        return output;
    }

    /// <summary>
    /// Shifts the temperature up for overshoot and down for undershoot, then clamps it to the
    /// cycler range. For example, 98 + 5 with a maximum of 100 yields 100.
    /// </summary>
    private float GetOverUnderTemperature(float startTemp, float tempDifference, bool overshoot)
    {
        var newTemp = startTemp;
        if (overshoot)
            newTemp += tempDifference;
        else
            newTemp -= tempDifference;

        if (newTemp < _minThermocyclerTemperature)
            return _minThermocyclerTemperature;

        if (newTemp > _maxThermocyclerTemperature)
            return _maxThermocyclerTemperature;

        return newTemp;
    }

    private UndershootSettings? GetUndershootSettings(ThermocycleProfileStep currentStep,
        ThermocycleProfileStep? previousStep)
    {
        UndershootSettings? output = null;
        var orderedUndershootSteps = _overUndershootSettings.UndershootSteps
            .OrderBy(o => o.UnderTimeDeltaThreshold);
        foreach (var undershootConfigurationStep in orderedUndershootSteps)
        {
            if (currentStep.Duration < undershootConfigurationStep.UnderTimeDeltaThreshold)
                break;

            if (undershootConfigurationStep.UnderTimeDeltaThreshold > (output?.UnderTimeDeltaThreshold ?? -1))
                output = undershootConfigurationStep;
            else
                break;
        }

        return output;
    }

    /// <summary>
    /// Overshoot is considered only when heating: the previous step's minimum, or
    /// MinAmbientTemperature for the first step, must not exceed the current maximum. It then
    /// applies if any entry with a time threshold below the step duration has a temperature
    /// threshold below the jump. For example, going from 60 to 95 is a jump of 35, which exceeds a
    /// threshold of 10.
    /// </summary>
    private bool ShouldApplyOvershoot(ThermocycleProfileStep currentStep, ThermocycleProfileStep? previousStep)
    {
        var comingTemperature = previousStep?.TemperatureArray.MinTemperature ?? MinAmbientTemperature;
        if (comingTemperature > currentStep.TemperatureArray.MaxTemperature)
            return false;

        var stepsByDuration = new List<OvershootSettings>();
        foreach (var configurationStep in _overUndershootSettings.OvershootSteps)
            if (currentStep.Duration > configurationStep.OverTimeDeltaThreshold)
                stepsByDuration.Add(configurationStep);

        if (stepsByDuration.Count == 0)
            return false;

        foreach (var configurationStep in stepsByDuration)
        {
            var previousMin = previousStep?.TemperatureArray.MinTemperature ?? MinAmbientTemperature;
            var maxCurrent = currentStep.TemperatureArray.MaxTemperature;
            var temperatureDelta = Math.Abs(previousMin - maxCurrent);
            var willApplyOvershoot = temperatureDelta > configurationStep.OverTempDeltaThreshold;
            if (willApplyOvershoot)
                return true;
        }

        return false;
    }

    private bool ShouldApplyUndershoot(ThermocycleProfileStep currentStep, ThermocycleProfileStep? previousStep)
    {
        // Mirrors the overshoot check for cooling. With no previous step the coming temperature is
        // 0, so the very first step gets an undershoot only if its minimum is 0 or below.
        var comingTemperature = previousStep?.TemperatureArray.MaxTemperature ?? 0;
        if (comingTemperature < currentStep.TemperatureArray.MinTemperature)
            return false;

        var stepsByDuration = new List<UndershootSettings>();
        foreach (var configurationStep in _overUndershootSettings.UndershootSteps)
            if (currentStep.Duration > configurationStep.UnderTimeDeltaThreshold)
                stepsByDuration.Add(configurationStep);

        if (stepsByDuration.Count == 0)
            return false;

        foreach (var configurationStep in stepsByDuration)
        {
            var previousMax = previousStep?.TemperatureArray.MaxTemperature ?? 0;
            var minCurrent = currentStep.TemperatureArray.MinTemperature;
            var temperatureDelta = Math.Abs(previousMax - minCurrent);
            var willApplyUndershoot = temperatureDelta > configurationStep.UnderTempDeltaThreshold;
            if (willApplyUndershoot)
                return true;
        }

        return false;
    }
}
