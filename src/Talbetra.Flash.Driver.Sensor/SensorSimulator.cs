using System;
using Flash.Driver.Sensor;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver.Sensor;

/// <summary>
///     The plate sensor of the simulated instrument (<see cref="SensorTypes.TrueFalseSimulation" />): it detects a
///     plate when the simulation file has one at its place (<see cref="PlateSimulation" />); its time-of-flight
///     distance is shorter when it does.
/// </summary>
public class SensorSimulator : ISensorValueType<bool>, ISimulatedDevice
{
    private const double PLATE_DISTANCE = 20.0;
    private const double EMPTY_DISTANCE = 120.0;

    private readonly SensorSetting _setting;
    private readonly ICSWLogger _logger;
    private bool? _lastReading;

    public SensorSimulator(SensorSetting setting, ICSWLogger logger)
    {
        _setting = setting;
        _logger = logger;
    }

    public event EventHandler<bool> ReadingChanged;

    public bool IsSimulatedDevice => true;

    public bool GetCurrentReading()
    {
        bool reading = PlateSimulation.HasPlate(_setting.DeviceType, _setting.Index);
        bool changed = _lastReading.HasValue && _lastReading != reading;
        _lastReading = reading;
        if (changed)
        {
            _logger.LogDebug($"Sensor {_setting.Name}, plate detected={reading}");
            ReadingChanged?.Invoke(this, reading);
        }

        return reading;
    }

    public double GetCurrentReadingValue() => GetCurrentReading() ? PLATE_DISTANCE : EMPTY_DISTANCE;

    public SensorDiagnosticInfo GetDiagnosticInfo()
    {
        bool reading = GetCurrentReading();
        return new SensorDiagnosticInfo
        {
            Identifier = _setting.Name,
            PlateDetected = reading,
            PlateRgb = reading ? "#FFFFFF" : "#000000"
        };
    }
}
