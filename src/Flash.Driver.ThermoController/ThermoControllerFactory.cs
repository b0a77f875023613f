/*
 * Builds a thermo controller from its setting's Type. It creates either the Teldedex
 * implementation, which also gets the dependencies provider's instrument function, or the
 * simulator.
 */
using System;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Driver.ThermoController
{
    public class ThermoControllerFactory
    {
        private readonly ITeldedexDependenciesProvider _dependenciesProvider;
        private readonly ICSWLogger _logger;

        public ThermoControllerFactory(ITeldedexDependenciesProvider dependenciesProvider, ICSWLogger logger)
        {
            _dependenciesProvider = dependenciesProvider;
            _logger = logger;
        }

        public IThermoController Create(ThermoControllerSetting setting)
        {
            // Any Type value other than these two cases throws ArgumentOutOfRangeException, so a
            // new controller type needs its own case here.
            return setting.Type switch
            {
                ThermoControllerType.Teldedex => new TeldedexThermoController(_dependenciesProvider.InstrumentFunction,
                    setting, _logger),
                ThermoControllerType.Simulation => new ThermoControllerSimulator(setting, _logger),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
