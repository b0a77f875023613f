/*
 * Builds the sensor for a setting's type. Only the true/false simulation is built, using the
 * logger kept from construction; the named hardware types throw NotSupportedException, and any
 * other type throws ArgumentOutOfRangeException.
 */
using System;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Driver.Sensor
{
    public class SensorFactory
    {
        private readonly ICSWLogger _logger;

        public SensorFactory(ITeldedexDependenciesProvider dependenciesProvider, ICSWLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        ///     The sensor the setting's type names. The Teldedex sensors sit on controller boards this build has no
        ///     driver for.
        /// </summary>
        public ISensorValueType<bool> Create(SensorSetting setting)
        {
            // E.g. a setting of type TeldedexPlateDrawer fails with a message naming the sensor
            // and its type.
            return setting.Type switch
            {
                SensorTypes.TrueFalseSimulation => new SensorSimulator(setting, _logger),
                SensorTypes.TeldedexPlateModule or SensorTypes.TeldedexPlateTeaching or SensorTypes.TeldedexPlateSealing
                    or SensorTypes.TeldedexPlateDrawer => throw new NotSupportedException(
                        $"Sensor {setting.Name}: {setting.Type} needs the Teldedex controller boards, which are not present"),
                _ => throw new ArgumentOutOfRangeException(nameof(setting), setting.Type, null)
            };
        }
    }
}
