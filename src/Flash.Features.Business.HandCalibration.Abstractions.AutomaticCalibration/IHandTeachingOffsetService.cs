using Flash.DataModel.MechanicalTeaching;

namespace Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration
{
    /// <summary>
    /// The offsets the automatic hand calibration applies to the found positions (HandTeachingOffset.json).
    /// </summary>
    public interface IHandTeachingOffsetService
    {
        HandTeachingOffset GetSettings();

        void SetSettings(HandTeachingOffset settings);

        void SaveSettings();
    }
}
