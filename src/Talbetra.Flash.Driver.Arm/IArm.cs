using Flash.Common.Coordinate;

namespace Talbetra.Flash.Driver.Arm;

public interface ISupportSequenceArm
{
    ArmAxes GetAxisByMotorName(string motorName);
    void Home(ArmAxes axis, bool wait);
    void MoveAbsolute(ArmAxes axis, double position, double velocity = double.NaN, double acceleration = double.NaN, bool wait = true);
    void Stop(ArmAxes axis);
    void Wait(ArmAxes axis);

    // The sequence runners name the flags: homeInverseDirection (hand), sequentialMove (hand) and waitToFinish
    // (primer/roller). A motor here homes one way only; a single-axis move that is sequential waits for its end.
    void Home(ArmAxes axis, bool waitToFinish = true, bool homeInverseDirection = false) => Home(axis, waitToFinish);
    /// <summary>
    /// For example, waitToFinish false with sequentialMove true still waits for the move's end.
    /// </summary>
    void MoveAbsolute(ArmAxes axis, double position, double velocity, double acceleration, bool waitToFinish = true,
        bool sequentialMove = false) => MoveAbsolute(axis, position, velocity, acceleration, waitToFinish || sequentialMove);
}
