namespace Flash.DataModel.Service
{
    /// <summary>
    /// One image taken by hand at the imager: the LED and camera filters, the gain and the exposure (ms).
    /// </summary>
    public class ImagerSingleCaptureData
    {
        public string LedFilter { get; set; }

        public string CameraFilter { get; set; }

        public double Gain { get; set; }

        public double ExposureDuration { get; set; }
    }
}
