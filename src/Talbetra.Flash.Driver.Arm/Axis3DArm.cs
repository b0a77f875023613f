/*
 * Drives a three-axis arm through the base class's Motors map, keyed by ArmAxes and converted to
 * coordinate axes by ArmUtils.ToAxis or a cast. Initialize attaches one position handler per motor
 * and Shutdown detaches them before the base shuts down, so the two run as a pair. A move raises
 * MoveStarted, starts each motor without waiting, then waits per axis or for all of them.
 * MoveStopped is raised only when the move returns normally. Failures are logged and rethrown.
 * Per-axis position reports are merged into one Coordinates event.
 */
using System;
using System.Collections.Generic;
using Flash.Common.Coordinate;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Utility;

namespace Talbetra.Flash.Driver.Arm;

public class Axis3DArm : ArmBase, ISupportSequenceArm
{
    /// <summary>
    /// Only X, Y and Z have handlers, so every key in Motors must be one of them, or the lookups in
    /// Initialize and Shutdown throw KeyNotFoundException.
    /// </summary>
    private readonly IDictionary<ArmAxes, OneValueHandler<double>> _positionChangedHandlers;
    /// <summary>
    /// Scratch values for the merged event: a handler sets its own axis, raises PositionChanged and
    /// resets all three to zero, so each event carries one axis's reported value and zero on the
    /// others.
    /// </summary>
    private double _xPositionChange;
    private double _yPositionChange;
    private double _zPositionChange;

    public Axis3DArm(ArmSetting setting, ICSWLogger logger) : base(setting, logger)
    {
        _positionChangedHandlers = new Dictionary<ArmAxes, OneValueHandler<double>>
        {
            { ArmAxes.X, ArmAxisXPositionChangedEventHandler },
            { ArmAxes.Y, ArmAxisYPositionChangedEventHandler },
            { ArmAxes.Z, ArmAxisZPositionChangedEventHandler }
        };
    }

    public event OneValueHandler<Coordinates> PositionChanged;
    public virtual event VoidHandler MoveStarted;
    public virtual event VoidHandler MoveStopped;

    /// <summary>
    ///     Current position of all axes
    /// </summary>
    public Coordinates Position
    {
        get
        {
            // Built fresh on each read from the motors' current positions; only axes that have a
            // motor are set.
            var position = new Coordinates();
            foreach (var axis in Motors.Keys)
                position[ArmUtils.ToAxis(axis)] = Motors[axis].Position;

            return position;
        }
    }

    public override void Initialize()
    {
        base.Initialize();
        foreach (var axis in Motors.Keys)
            Motors[axis].PositionChanged += _positionChangedHandlers[axis];
    }

    public override void Shutdown()
    {
        foreach (var axis in Motors.Keys)
            Motors[axis].PositionChanged -= _positionChangedHandlers[axis];
        base.Shutdown();
    }

    /// <summary>
    /// Clamps each axis of the target into the motors' travel range, and sets only the target's
    /// axes in the result. Example: with limits 0 to 300, a target of 350 gives 300 and a target of
    /// -5 gives 0.
    /// </summary>
    public Coordinates ClampTargetPosition(Coordinates targetPosition)
    {
        GetTravelLimits(out var lowerLimit, out var upperLimit);

        var clampedPosition = new Coordinates();

        foreach (var axis in targetPosition.Axes)
        {
            var minTravel = lowerLimit[axis];
            var maxTravel = upperLimit[axis];
            var target = targetPosition[axis];

            clampedPosition[axis] = Math.Max(minTravel, Math.Min(target, maxTravel));
        }

        return clampedPosition;
    }

    public void GetTravelLimits(out Coordinates lowerLimit, out Coordinates upperLimit)
    {
        var minTravelPosition = new Coordinates();
        var maxTravelPosition = new Coordinates();

        foreach (var axis in Motors.Keys)
        {
            var coordAxis = ArmUtils.ToAxis(axis);
            Motors[axis].GetTravelLimits(out var minTravel, out var maxTravel);
            minTravelPosition[coordAxis] = minTravel;
            maxTravelPosition[coordAxis] = maxTravel;
        }

        lowerLimit = minTravelPosition;
        upperLimit = maxTravelPosition;
    }

    /// <summary>
    /// Starts the motor with wait false and calls the arm's Wait only when asked. An exception is
    /// logged and rethrown without MoveStopped.
    /// </summary>
    public void MoveAbsolute(ArmAxes axis, double position, double velocity, double acceleration, bool wait)
    {
        MoveStarted?.Invoke();
        try
        {
            Motors[axis].MoveAbsolute(position, velocity, acceleration, false);
            if (wait)
            {
                Wait(axis);
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex.Message, ex);
            throw;
        }

        MoveStopped?.Invoke();
    }

    /// <summary>
    /// Axes are commanded in axisExecutionOrder, and those missing from position are skipped. The
    /// cast to ArmAxes relies on Axis and ArmAxes values matching. A sequential move finishes each
    /// axis before starting the next; otherwise all axes start, then WaitAll runs.
    /// </summary>
    public void MoveAbsolute(Coordinates position, IList<Axis> axisExecutionOrder, double velocity,
        double acceleration, bool sequentialAxesMove)
    {
        _logger.LogInfo(
            $"{ToString()}, MoveAbsolute commanded, args: {position}, vel={velocity}, acc={acceleration}, sequentialMove={sequentialAxesMove}, executionOrder={string.Join(string.Empty, axisExecutionOrder)}.");
        MoveStarted?.Invoke();
        // Records the axes already commanded, so a failure stops only those.
        var movedAxes = new List<ArmAxes>();
        try
        {
            foreach (var axis in axisExecutionOrder)
            {
                if (!position.HasAxis(axis))
                    continue;

                var commandedPosition = position[axis];
                var axisToMove = (ArmAxes)axis;
                Motors[axisToMove].MoveAbsolute(commandedPosition, velocity, acceleration, false);
                movedAxes.Add(axisToMove);
                if (sequentialAxesMove)
                {
                    Wait(axisToMove);
                }
            }

            if (!sequentialAxesMove)
            {
                WaitAll();
            }
        }
        catch (Exception e)
        {
            _logger.LogException(e.Message, e);

            // A timeout, or a failure before any axis started, is rethrown as is; otherwise the
            // started axes are stopped first. Example: with order X, Y, Z and Z's command failing,
            // X and Y are stopped.
            if (e is TimeoutException || movedAxes.Count == 0)
            {
                throw;
            }

            StopMove(movedAxes.ToArray());
            _logger.LogInfo($"{ToString()}, MoveAbsolute command completed with failure");
            throw;
        }

        MoveStopped?.Invoke();
        _logger.LogInfo($"{ToString()}, MoveAbsolute command completed successfully");
    }

    /// <summary>
    /// Stops one motor directly, raising neither MoveStarted nor MoveStopped.
    /// </summary>
    public void Stop(ArmAxes axis)
    {
        Motors[axis].StopMotor();
    }

    /// <summary>
    /// Returns without touching the scratch fields when nobody listens. Example: a reported 2.5 is
    /// raised as Coordinates(2.5, 0, 0).
    /// </summary>
    private void ArmAxisXPositionChangedEventHandler(double xPositionChange)
    {
        if (PositionChanged is null)
        {
            return;
        }

        _xPositionChange = xPositionChange;
        PositionChanged(new Coordinates(_xPositionChange, _yPositionChange, _zPositionChange));
        _xPositionChange = _yPositionChange = _zPositionChange = 0.0;
    }

    private void ArmAxisYPositionChangedEventHandler(double yPositionChange)
    {
        if (PositionChanged is null)
        {
            return;
        }

        _yPositionChange = yPositionChange;
        PositionChanged(new Coordinates(_xPositionChange, _yPositionChange, _zPositionChange));
        _xPositionChange = _yPositionChange = _zPositionChange = 0.0;
    }

    private void ArmAxisZPositionChangedEventHandler(double zPositionChange)
    {
        if (PositionChanged is null)
        {
            return;
        }

        _zPositionChange = zPositionChange;
        PositionChanged(new Coordinates(_xPositionChange, _yPositionChange, _zPositionChange));
        _xPositionChange = _yPositionChange = _zPositionChange = 0.0;
    }
}
