using System;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Illuminator;

namespace Flash.Driver.Illuminator
{
    public class IlluminatorFactory
    {
        public IlluminatorFactory(ITeldedexDependenciesProvider dependenciesProvider, ICSWLogger logger)
        {
        }

        /// <summary>
        ///     The LED the setting's type names. The Teldedex LEDs sit on controller boards this build has no driver
        ///     for.
        /// </summary>
        public IIlluminator Create(IlluminatorSetting setting, IDelayer delayer)
        {
            return setting.Type switch
            {
                IlluminatorTypes.LEDSimulation or IlluminatorTypes.HmiSimulation => new IlluminatorSimulator(setting),
                IlluminatorTypes.TeldedexHiPowerLed or IlluminatorTypes.TeldedexHmiLed => throw new NotSupportedException(
                    $"LED {setting.Name}: {setting.Type} needs the Teldedex controller boards, which are not present"),
                _ => throw new ArgumentOutOfRangeException(nameof(setting), setting.Type, null)
            };
        }
    }
}
