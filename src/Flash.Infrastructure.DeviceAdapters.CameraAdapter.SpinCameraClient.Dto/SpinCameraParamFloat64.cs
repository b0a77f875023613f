/*
 * Holds a floating-point camera parameter's current value together with its lower and upper
 * bounds, and prints all three in one line.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient.Dto
{
    public struct SpinCameraParamFloat64
    {
        public double Value;
        public double Min;
        public double Max;

        public override string ToString()
        {
            return $"{nameof(SpinCameraParamFloat64)} Value: {Value}, Min={Min}, Max={Max}.";
        }
    }
}
