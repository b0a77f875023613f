/*
 * Reports gripper calibration progress for one named module. Axis and Status start at their enum
 * defaults and change only together, through SetAxisAndStatus. The drawer variant adds the
 * calibrated slot and includes it in its text form. Both text forms list every property by name
 * for logging.
 */
using Flash.DataModel.MechanicalTeaching;

namespace Flash.DataModel.EventArguments;

public class GripperAxisCalibrationArgs
{
    public GripperAxisCalibrationArgs(string moduleName)
    {
        this.ModuleName = moduleName;
    }

    public GripperCalibrationAxis Axis { get; private set; }

    public GripperCalibrationStatus Status { get; private set; }

    public string ModuleName { get; }

    public override string ToString() => $"ModuleName: {this.ModuleName}, Status: {this.Status}, Axis: {this.Axis}";

    /// <summary>
    /// Axis and Status are set together here, so a caller cannot update one without the other.
    /// </summary>
    public void SetAxisAndStatus(GripperCalibrationAxis axis, GripperCalibrationStatus status)
    {
        this.Axis = axis;
        this.Status = status;
    }
}

public class GripperAxisCalibrationAtDrawerArgs : GripperAxisCalibrationArgs
{
    public GripperAxisCalibrationAtDrawerArgs(string moduleName, int slot)
        : base(moduleName)
    {
        this.DrawerSlot = slot;
    }

    public int DrawerSlot { get; }

    public override string ToString() => $"ModuleName: {this.ModuleName}, Status: {this.Status}, Axis: {this.Axis}, DrawerSlot: {this.DrawerSlot}";
}
