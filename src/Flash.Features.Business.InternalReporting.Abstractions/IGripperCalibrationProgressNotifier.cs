using Flash.DataModel.EventArguments;

namespace Flash.Features.Business.InternalReporting.Abstractions;

/// <summary>
/// Tells the UI which axis the automatic hand calibration starts and ends (SignalR topic HandCalibrationOnAxisStartEnd).
/// </summary>
public interface IGripperCalibrationProgressNotifier
{
    void NotifyGripperCalibrationAxis(GripperAxisCalibrationArgs args);
}
