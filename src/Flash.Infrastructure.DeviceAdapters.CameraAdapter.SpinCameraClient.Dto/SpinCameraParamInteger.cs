/*
 * Carries an unsigned integer camera parameter's value and its minimum and maximum in an immutable
 * struct that prints all three on one line.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient.Dto
{
    public readonly struct SpinCameraParamInteger
    {
        public readonly uint Value;
        public readonly uint Min;
        public readonly uint Max;

        public override string ToString()
        {
            return $"{nameof(SpinCameraParamInteger)} Value: {Value}, Min={Min}, Max={Max}.";
        }
    }
}
