/*
 * Simulates an LED that keeps a power percentage and a colour and counts the seconds it has been
 * on. Each change of power first adds the time since the previous change to the total, if the LED
 * was on, and then starts a new interval, all under one lock. TotalDutySeconds is the stored total
 * plus the open interval while the LED is powered. Shutdown sets the power to zero, which closes
 * the interval.
 */
using System;
using Flash.Driver.Illuminator;
using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver.Illuminator;

/// <summary>
///     The LEDs of the simulated instrument (<see cref="IlluminatorTypes.LEDSimulation" />, the imager's light
///     source, and <see cref="IlluminatorTypes.HmiSimulation" />, a drawer slot's LED): they keep their colour and
///     power.
/// </summary>
public class IlluminatorSimulator : IIlluminator, ISimulatedDevice
{
    private readonly object _sync = new();
    private readonly IlluminatorSetting _setting;
    private double _powerPercentage;
    private double _dutySeconds;
    /// <summary>
    /// This is the time of the last power change. It counts towards the duty total only while
    /// _powerPercentage is above zero.
    /// </summary>
    private DateTime _onSince;

    public IlluminatorSimulator(IlluminatorSetting setting)
    {
        _setting = setting;
    }

    public LedColor Color { get; set; }

    public uint TotalDutySeconds
    {
        get
        {
            lock (_sync)
                return (uint)(_dutySeconds + (_powerPercentage > 0 ? (DateTime.UtcNow - _onSince).TotalSeconds : 0));
        }
    }

    public string Name => _setting.Name;

    public bool IsSimulatedDevice => true;

    public void Initialize()
    {
    }

    public void Shutdown() => SetPowerPercentage(0);

    public void ClearFaults()
    {
    }

    public DiagnosticInfo GetDiagnosticInfo()
    {
        // Only the LEDSimulation type reports power and current. Any other type reports just its
        // identifier.
        if (_setting.Type != IlluminatorTypes.LEDSimulation)
        {
            return new DiagnosticInfo { Identifier = Name };
        }

        return new HiPowerLedDiagnosticInfo
        {
            Identifier = Name,
            PowerOutputInfo = $"{GetPowerPercentage()}%",
            CurrentInfo = $"{GetPower()}",
            TemperatureInfo = "simulated"
        };
    }

    public int GetHardwareVersion() => 0;

    public string GetSerialNumber() => $"SIM-{Name}";

    public Version GetVersion() => new(0, 0);

    /// <summary>
    /// At 50 % with MaxPower 2, this gives 1.0.
    /// </summary>
    public double GetPower() => GetPowerPercentage() / 100.0 * _setting.MaxPower;

    public double GetPowerPercentage()
    {
        lock (_sync)
            return _powerPercentage;
    }

    public void Refresh()
    {
    }

    public void SelfTest()
    {
    }

    public void SetPowerPercentage(double targetPower, bool ignoreMaxCurrentLimitation = false)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            // The open interval is banked before the power changes, so the time already spent at
            // the old power is not lost. Any value at or below zero counts as off.
            if (_powerPercentage > 0)
                _dutySeconds += (now - _onSince).TotalSeconds;

            _onSince = now;
            _powerPercentage = targetPower;
        }
    }
}
