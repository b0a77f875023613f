/*
 * Converts user units to motor steps by dividing by the size of one step, and converts back by
 * multiplying.
 */
namespace Talbetra.Flash.Driver.Motor.PositionMapper;

/// <summary>
///     Maps mm (or degree) to motor steps and back, by the distance of one step.
/// </summary>
public class MotorUnitMapper : IMotorUnitMapper
{
    private readonly double _unitPerStep;

    public MotorUnitMapper(double unitPerStep)
    {
        _unitPerStep = unitPerStep;
    }

    /// <summary>
    /// Velocity and acceleration use the same divisor, so units per second become steps per second.
    /// </summary>
    public double AccelerationToNative(double acceleration) => acceleration / _unitPerStep;

    /// <summary>
    /// With unitPerStep 0.005, a distance of 10 gives 2000 steps, and NativeToPosition(2000) gives
    /// 10 again. A unitPerStep of 0 gives infinity or NaN.
    /// </summary>
    public double DistanceToNative(double distance) => distance / _unitPerStep;

    public void MapMoveArg(double position, double velocity, double acceleration, out double mappedPosition,
        out double mappedVelocity, out double mappedAcceleration)
    {
        mappedPosition = PositionToNative(position);
        mappedVelocity = VelocityToNative(velocity);
        mappedAcceleration = AccelerationToNative(acceleration);
    }

    public double NativeToPosition(double position) => position * _unitPerStep;

    public double PositionToNative(double position) => position / _unitPerStep;

    public double VelocityToNative(double velocity) => velocity / _unitPerStep;
}
