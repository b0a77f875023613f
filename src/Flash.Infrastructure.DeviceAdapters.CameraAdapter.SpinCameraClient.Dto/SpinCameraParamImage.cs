/*
 * Bundles a camera's image settings (size, shutter, gain, black levels and sharpening) as
 * read-only fields. The shutter is exposed only after conversion to milliseconds.
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.SpinCameraClient.Dto
{
    public struct SpinCameraParamImage
    {
        public readonly uint Width;
        public readonly uint Height;
        public readonly uint Size;
        /// <summary>
        /// Private, so callers read the shutter only through ShutterInMilliseconds.
        /// </summary>
        private readonly double Shutter;
        public readonly double Gain;
        public readonly double BlackLevel;
        public readonly int AnalogBlackLevelRaw;
        public readonly int DigitalBlackLevelRaw;
        public readonly double AnalogBlackLevel;
        public readonly double DigitalBlackLevel;
        public readonly bool SharpeningEnable;
        public readonly bool SharpeningAuto;
        public readonly double Sharpening;
        public readonly double SharpeningThreshold;

        /// <summary>
        /// Divides the stored shutter by 1000, so a stored 20000 reads as 20.
        /// </summary>
        public double ShutterInMilliseconds => Shutter / 1000d;

        /// <summary>
        /// The shutter is printed through its millisecond form, and the sharpening enable, auto and
        /// value fields do not appear in the text.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(SpinCameraParamImage)} Width: {Width}, Height={Height}, Size={Size}, Shutter={ShutterInMilliseconds}, " +
                $"Gain={Gain}, BlackLevel={BlackLevel}, AnalogBlackLevelRaw={AnalogBlackLevelRaw}, " +
                $"DigitalBlackLevelRaw: {DigitalBlackLevelRaw}, AnalogBlackLevel: {AnalogBlackLevel}, DigitalBlackLevel={DigitalBlackLevel}, SharpeningThreshold={SharpeningThreshold}.";
        }
    }
}
