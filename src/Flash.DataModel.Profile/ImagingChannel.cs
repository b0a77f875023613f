namespace Flash.DataModel.Profile
{
    /// <summary>
    /// One channel of the imaging run step: the LED and camera filters, and how to expose.
    /// </summary>
    public class ImagingChannel
    {
        public string Name { get; set; }

        public OpticalFilter LedFilter { get; set; }

        public OpticalFilter CameraFilter { get; set; }

        public float Gain { get; set; }

        public float DurationOfExposure { get; set; }

        public bool IsReferenceChannel { get; set; }

        public string ImageFileName { get; set; }

        /// <summary>
        /// Order of the channel for display; channels without one get 1, 2, ... as they come.
        /// </summary>
        public int DisplayOrder { get; set; }

        public override string ToString() =>
            $"{Name} (led={LedFilter}, camera={CameraFilter}, gain={Gain}, exposure={DurationOfExposure}{(IsReferenceChannel ? ", reference" : string.Empty)})";
    }
}
