/*
 * Gripper state: Gripped, UnGripped, or Undefined, the default value.
 */
namespace Flash.Module.Hand.Enums;

public enum GripperPosition
{
    Undefined,
    Gripped,
    UnGripped,
}
