/*
 * Immutable snapshots of an automatic hand calibration's progress. The base class holds the
 * module, axis and error code. The drawer variant adds the slot. All values are set in the
 * constructors and exposed through get-only properties.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel.MechanicalTeaching;

namespace Flash.Features.Business.HandCalibration.Abstractions.Models
{
    /// <summary>
    /// Where an automatic hand calibration is: its target module, the axis it calibrates and its error code.
    /// </summary>
    public class GripperCalibrationState
    {
        public GripperCalibrationState(string moduleName, GripperCalibrationAxis axis, ServiceResponseCode errorCode)
        {
            ModuleName = moduleName;
            Axis = axis;
            ErrorCode = errorCode;
        }

        public string ModuleName { get; }

        public GripperCalibrationAxis Axis { get; }

        public ServiceResponseCode ErrorCode { get; }
    }

    /// <summary>
    /// Adds the drawer slot to the base fields, so one drawer module's slots can be told apart.
    /// </summary>
    public class GripperCalibrationStateAtDrawer : GripperCalibrationState
    {
        public GripperCalibrationStateAtDrawer(string moduleName, GripperCalibrationAxis axis, int slot, ServiceResponseCode errorCode)
            : base(moduleName, axis, errorCode)
        {
            Slot = slot;
        }

        public int Slot { get; }
    }
}
