/*
 * Numbers the operations a camera client can request: acquisition start and end, execute, grab,
 * retrieve, shutdown, and getting, setting or checking parameters.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient
{
    /// <summary>
    /// Values run from 1 to 16 with no gaps, and none is zero.
    /// </summary>
    internal enum SpinCameraCommand : int
    {
        BeginAcquisitionCommand = 1,
        EndAcquisitionCommand = 2,
        ExecuteCommand = 3,
        GetParamStringCommand = 4,
        SetParamEnumerationCommand = 5,
        GetParamEnumerationCommand = 6,
        GetParamIntegerCommand = 7,
        SetParamIntegerCommand = 8,
        GetParamFloat64Command = 9,
        SetParamFloat64Command = 10,
        GrabCommand = 11,
        RetrieveCommand = 12,
        ShutdownCommand = 13,
        GetParamBooleanCommand = 14,
        SetParamBooleanCommand = 15,
        CheckParamExistCommand = 16,
    }
}
