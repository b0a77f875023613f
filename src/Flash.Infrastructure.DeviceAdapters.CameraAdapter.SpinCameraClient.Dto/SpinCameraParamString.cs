/*
 * Reports only the length of a string camera parameter, as an unsigned count, and prints it.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient.Dto
{
    public struct SpinCameraParamString
    {
        public readonly uint Length;

        public override string ToString()
        {
            return $"{nameof(SpinCameraParamString)} Length: {Length}.";
        }
    }
}
