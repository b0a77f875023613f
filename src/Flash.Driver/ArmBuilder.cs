/*
 * Fills an arm's axis dictionary with one device per entry in the given settings, choosing the
 * device class from each setting's type. Simulators take only the setting and the logger, while
 * hardware devices also take the instrument function from the dependencies provider. An unknown
 * type throws ArgumentOutOfRangeException and leaves in the arm the axes built before it.
 */
using System;
using System.Collections.Generic;
using Flash.Driver.Arm;
using Flash.Driver.Motor;
using Flash.Driver.PressureArm;
using Flash.Driver.TwoStateActuator;
using Flash.Driver.TwoStateArm;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Motor.Simulation;
using Talbetra.Flash.Driver.PressureMotor;
using Talbetra.Flash.Driver.TwoStateActuator;

namespace Flash.Driver
{
    /// <summary>
    ///     Puts into an arm one device per axis, each of the type its setting names.
    /// </summary>
    public class ArmBuilder
    {
        /// <summary>
        /// Only the hardware branches read its instrument function. With the simulated provider
        /// that value is null, and the simulation branches never use it.
        /// </summary>
        private readonly ITeldedexDependenciesProvider _dependenciesProvider;
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public ArmBuilder(ITeldedexDependenciesProvider dependenciesProvider, ICacheService cacheService, ICSWLogger logger)
        {
            _dependenciesProvider = dependenciesProvider;
            _cacheService = cacheService;
            _logger = logger;
        }

        public void Build(ArmBase arm, IDictionary<ArmAxes, MotorSetting> axisSettings)
        {
            foreach (var (axis, setting) in axisSettings)
            {
                // Assigning through the indexer replaces any entry already present for that axis,
                // so building twice into the same arm still keeps one device per axis.
                arm.Motors[axis] = new ArmMotor(CreateMotor(setting), setting);
            }
        }

        public void Build(TwoStateArmBase arm, IDictionary<ArmAxes, TsActuatorSetting> axisSettings)
        {
            foreach (var (axis, setting) in axisSettings)
            {
                arm.TwoStateActuators[axis] = new TwoStateArmActuator(CreateTwoStateActuator(setting), setting);
            }
        }

        public void Build(Axis1DPressureArm arm, IDictionary<ArmAxes, PressureMotorSetting> axisSettings)
        {
            foreach (var (axis, setting) in axisSettings)
            {
                arm.PressureMotors[axis] = new ArmPressureMotor(CreatePressureMotor(setting), setting);
            }
        }

        private IMotor CreateMotor(MotorSetting setting)
        {
            return setting.Type switch
            {
                MotorTypes.Simulation => new MotorSimulator(setting, _logger),
                MotorTypes.Teldedex => new TeldedexMotor(setting, _dependenciesProvider.InstrumentFunction, _logger),
                _ => throw new ArgumentOutOfRangeException(nameof(setting), setting.Type, null)
            };
        }

        /// <summary>
        /// The hardware actuator is given a motor built from the same setting and sharing the same
        /// instrument function, together with the cache service, which no other device built here
        /// receives.
        /// </summary>
        private ITwoStateActuator<bool> CreateTwoStateActuator(TsActuatorSetting setting)
        {
            return setting.Type switch
            {
                TwoStateTypes.Simulation => new TwoStateActuatorSimulator(setting, _logger),
                TwoStateTypes.Teldedex => new TeldedexTwoStateActuator(setting, _dependenciesProvider.InstrumentFunction,
                    new TeldedexMotor(setting, _dependenciesProvider.InstrumentFunction, _logger), _cacheService, _logger),
                _ => throw new ArgumentOutOfRangeException(nameof(setting), setting.Type, null)
            };
        }

        private IPressureMotor CreatePressureMotor(PressureMotorSetting setting)
        {
            // Only the simulated pressure motor can be built. The hardware type always throws
            // NotSupportedException, so a hardware setting stops the Build at that axis.
            return setting.Type switch
            {
                PressureMotorTypes.Simulation => new PressureMotorSimulator(setting, _logger),
                PressureMotorTypes.Teldedex => throw new NotSupportedException(
                    $"Pressure motor {setting.Name}: the Teldedex pressure motor needs the Teldedex controller boards, which are not present"),
                _ => throw new ArgumentOutOfRangeException(nameof(setting), setting.Type, null)
            };
        }
    }
}
