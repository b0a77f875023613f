using Flash.Common.Coordinate;

namespace Talbetra.Flash.Driver.Arm;

public interface ISupportSequenceArm
{
    ArmAxes GetAxisByMotorName(string motorName);
    void Home(ArmAxes axis, bool wait);
    void MoveAbsolute(ArmAxes axis, double position, double velocity = double.NaN, double acceleration = double.NaN, bool wait = true);
    void Stop(ArmAxes axis);
    void Wait(ArmAxes axis);
}
