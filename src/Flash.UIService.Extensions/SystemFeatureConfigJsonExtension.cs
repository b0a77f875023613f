/*
 * Builds the system feature DTO from the stored feature config. The cycling, task-count and
 * priming-rolling values are copied as they are, and the imaging feature is taken from the
 * five-plex section when the instrument is five-plex.
 */
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Common.Instrument;
using Flash.Configuration;
using Flash.UIService.Controllers.Dtos;

namespace Flash.UIService.Extensions
{
    public static class SystemFeatureConfigJsonExtension
    {
        public static SystemFeatureConfigDto ConvertToConfigDto(this SystemFeatureConfigJson systemFeatureConfig, InstrumentSettingsJson instrumentSettings)
        {
            return new SystemFeatureConfigDto
            {
                CyclingFeature = systemFeatureConfig.CyclingFeature,
                MaxTaskCount = systemFeatureConfig.MaxTaskCount,
                PrimingRollingFeature = systemFeatureConfig.PrimingRollingFeature,
                ImagingFeature = instrumentSettings.PlexType == PlexType.five ? systemFeatureConfig.FivePlex.ImagingFeature : systemFeatureConfig.TwoPlex.ImagingFeature
            };
        }
    }
}
