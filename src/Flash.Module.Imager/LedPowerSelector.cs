using Flash.DataModel.Profile;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Module.Imager
{
    /// <summary>
    /// The light source power of each LED filter from the imaging settings (RelativeLedPowers); full power for a filter
    /// they do not name.
    /// </summary>
    public class LedPowerSelector : ILedPowerSelector
    {
        private const double FULL_POWER = 1.0;

        private readonly ICacheService _cacheService;

        public LedPowerSelector(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        public IReadOnlyDictionary<OpticalFilter, double> GetOptimalLedPowers(OpticalFilter[] ledFilters)
        {
            var settings = _cacheService.GetImagingSettings().RelativeLedPowers;
            return ledFilters.Distinct().ToDictionary(filter => filter,
                filter => settings != null && settings.TryGetValue(filter, out double power) ? power : FULL_POWER);
        }
    }
}
