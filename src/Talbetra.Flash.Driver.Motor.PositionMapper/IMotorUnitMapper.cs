/*
 * Declares conversions between caller units and a motor's native units: positions in both
 * directions, and distance, velocity and acceleration toward native. MapMoveArg maps one move's
 * three values together.
 */
namespace Talbetra.Flash.Driver.Motor.PositionMapper;

public interface IMotorUnitMapper
{
    double AccelerationToNative(double acceleration);
    double DistanceToNative(double distance);

    /// <summary>
    ///     Maps the given motion parameters
    /// </summary>
    void MapMoveArg(double position, double velocity, double acceleration, out double mappedPosition,
        out double mappedVelocity, out double mappedAcceleration);

    double NativeToPosition(double position);

    double PositionToNative(double position);
    double VelocityToNative(double velocity);
}
