/*
 * Drives an arm as a set of motors keyed by axis. The whole-arm calls (initialize, shutdown, clear
 * faults, diagnostics, home all) loop over every motor in Motors. The per-axis calls look up the
 * motor for an axis, and an axis with no motor makes the dictionary indexer throw
 * KeyNotFoundException. Moves and homing start without waiting and are waited on afterwards
 * through Wait, so several axes can run at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     An arm of motors, one per axis; the arm builder puts the motors in <see cref="Motors" />.
/// </summary>
public abstract class ArmBase
{
    protected readonly ICSWLogger _logger;

    protected ArmBase(ArmSetting setting, ICSWLogger logger)
    {
        Name = setting.Name;
        _logger = logger;
    }

    public string Name { get; }

    public IDictionary<ArmAxes, ArmMotor> Motors { get; } = new Dictionary<ArmAxes, ArmMotor>();

    public override string ToString() => $"{GetType().Name} {Name}";

    public virtual void Initialize()
    {
        foreach (var motor in Motors.Values)
            motor.Initialize();
    }

    public virtual void Shutdown()
    {
        foreach (var motor in Motors.Values)
            motor.Shutdown();
    }

    public void ClearFaults()
    {
        foreach (var motor in Motors.Values)
            motor.ClearFaults();
    }

    public ArmDiagnosticInfo GetDiagnosticInfo()
    {
        return new ArmDiagnosticInfo
        {
            Identifier = Name,
            MotorDiagnostics = Motors.Values.Select(motor => motor.GetDiagnosticInfo()).ToList()
        };
    }

    /// <summary>
    /// Searches the motors in turn by name and returns the axis of the first match. When no motor
    /// has that name, it throws ArgumentException.
    /// </summary>
    public ArmAxes GetAxisByMotorName(string motorName)
    {
        foreach (var (axis, motor) in Motors)
        {
            if (motor.Name == motorName)
                return axis;
        }

        throw new ArgumentException($"{this} has no motor named '{motorName}'", nameof(motorName));
    }

    public void Home(ArmAxes axis, bool wait)
    {
        _logger.LogInfo($"{this}, Home axis={axis}");
        Motors[axis].Home();
        if (wait)
            Wait(axis);
    }

    /// <summary>
    ///     Homes every axis.
    /// </summary>
    public void Home(bool waitToFinish = true)
    {
        // Every axis is started without waiting so that all axes home together. WaitAll then waits
        // on each axis in turn.
        foreach (var axis in Motors.Keys)
            Home(axis, false);

        if (waitToFinish)
            WaitAll();
    }

    public void MoveUnconditionally(ArmAxes axis, double distance, double velocity, double acceleration,
        bool sequentialAxisMove)
    {
        // The move starts without waiting. With sequentialAxisMove set, the call returns only once
        // this axis has stopped, so axes moved one call after another run in sequence.
        Motors[axis].MoveUnconditional(distance, velocity, acceleration, false);
        if (sequentialAxisMove)
            Wait(axis);
    }

    public void Wait(ArmAxes axis) => Motors[axis].Wait();

    public void Wait(params ArmAxes[] axes)
    {
        foreach (var axis in axes)
            Wait(axis);
    }

    /// <summary>
    /// The keys are copied into an array to fit the params overload of Wait.
    /// </summary>
    public void WaitAll() => Wait(Motors.Keys.ToArray());

    /// <summary>
    /// Sends a stop to each listed axis. An empty list does nothing.
    /// </summary>
    public void StopMove(params ArmAxes[] axes)
    {
        foreach (var axis in axes)
            Motors[axis].StopMotor();
    }

    protected void InvokeMoveStarted() => _logger.LogDebug($"{this}, move started");

    protected void InvokeMoveStopped() => _logger.LogDebug($"{this}, move stopped");
}
