namespace Flash.Features.Business.HandCalibration.Core.GripperCalibration.Concrete;

/// <summary>
///     What a <see cref="GripperCommand" /> does.
/// </summary>
public enum GripperTaskType
{
    /// <summary>
    /// GripperCommand treats every value other than Grip as an ungrip.
    /// </summary>
    Grip,
    UnGrip
}
