using Flash.DataModel.MechanicalTeaching;

namespace Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration
{
    /// <summary>
    /// The search settings of the automatic hand calibration, one file per target (HandTeaching{target}.json).
    /// </summary>
    public interface IHandTeachingSettingsService
    {
        void ApplyNewSearchStartPositionOffsetZ(HandTeachingOffset settings);

        void SaveAllSettings();
    }
}
