using Flash.Common.Configuration;
using Flash.DataModel.Profile;

namespace Flash.Configuration
{
    /// <summary>
    /// SystemFeature.json: which of the instrument's features are offered, the imaging one per plex type.
    /// </summary>
    public class SystemFeatureConfigJson : ConfigJson<SystemFeatureConfigJson>
    {
        public CyclingFeature CyclingFeature { get; set; }

        public PrimingRollingFeature PrimingRollingFeature { get; set; }

        public PlexFeature TwoPlex { get; set; }

        public PlexFeature FivePlex { get; set; }

        /// <summary>
        /// How many tasks may be queued at once.
        /// </summary>
        public int MaxTaskCount { get; set; }
    }

    public class PlexFeature
    {
        public ImagingFeature ImagingFeature { get; set; }
    }

    public class CyclingFeature
    {
        public bool Enabled { get; set; }
    }

    public class PrimingRollingFeature
    {
        public bool Enabled { get; set; }
    }

    public class ImagingFeature
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// The reference channels the imaging adds to a plate's channels (REF1 always, REF2 when chosen as the plate's reference).
        /// </summary>
        public ReferenceFilterDefinition[] AvailableReferenceFilters { get; set; } = [];
    }

    public class ReferenceFilterDefinition
    {
        public string FilterName { get; set; }

        public OpticalFilter LedFilter { get; set; }

        public OpticalFilter CameraFilter { get; set; }

        public float Exposure { get; set; }

        public float Gain { get; set; }
    }
}
