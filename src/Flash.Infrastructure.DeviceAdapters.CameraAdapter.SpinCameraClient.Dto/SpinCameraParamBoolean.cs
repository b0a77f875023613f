/*
 * Carries one boolean parameter value, marshaled straight from the camera service reply; ToString
 * formats it for debug logs.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient.Dto
{
    public struct SpinCameraParamBoolean
    {
        public bool Value;

        public override string ToString()
        {
            return $"{nameof(SpinCameraParamBoolean)} Value: {Value}.";
        }
    }
}
