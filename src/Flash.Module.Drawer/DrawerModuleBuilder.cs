/*
 * Builds a DrawerModule from its settings. The arm must have exactly one axis whose push and press
 * flags differ; the builder builds that arm and keeps its first actuator's base actuator for
 * GetMotor. It then checks that the slot keys cover exactly the expected slot count. For each slot
 * it creates the LED, the plate ToF sensor and the sealing sensor and wraps them in a DrawerSlot.
 * Collaborators come in through the constructor and are passed on to the module.
 */
using Flash.Configuration;
using Flash.Driver;
using Flash.Driver.TwoStateArm;
using Flash.Driver.Illuminator;
using Talbetra.Flash.Driver.TwoStateActuator;
using Flash.Driver.TwoStateActuator;
using Flash.Driver.Sensor;
using Flash.Storages.Cache.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Common;
using Talbetra.Flash.Common.Logger;
using Flash.Utils.Time;
using System;
using System.Linq;
using System.Collections.Generic;
using Talbetra.Flash.Driver.Illuminator;
using Talbetra.Flash.Driver.Sensor;
using Flash.Module.Drawer.Interfaces;

namespace Flash.Module.Drawer
{
    public class DrawerModuleBuilder : ModuleBuilder<DrawerModule, DrawerModuleSettings>
    {
        private readonly DrawerSlotsStatus _drawerSlotsStatuses;
        private readonly IConfigFileSaver _configFileSaver;
        private readonly IDelayer _delayer;
        private readonly IMessageBus _messageBus;
        private readonly ICSWLogger _logger;
        private readonly ICacheService _cacheService;
        private readonly IluminatorConfigJson _iluminatorConfig;
        private readonly int _numberOfSlots;
        /// <summary>
        /// Set only during Build, so GetMotor returns null before that, and each later build
        /// overwrites it.
        /// </summary>
        private ITwoStateActuator<bool> _baseActuator;

        public DrawerModuleBuilder(
            DrawerModuleSettings drawerModuleSettings,
            DrawerSlotsStatus drawerSlotsStatuses,
            ITeldedexDependenciesProvider dependenciesProvider,
            int numberOfSlots,
            IluminatorConfigJson iluminatorConfig,
            ICacheService cacheService,
            ICSWLogger logger,
            IConfigFileSaver configFileSaver,
            IDelayer delayer,
            IMessageBus messageBus)
            : base(drawerModuleSettings, dependenciesProvider)
        {
            _numberOfSlots = numberOfSlots;
            _iluminatorConfig = iluminatorConfig;
            _cacheService = cacheService;
            _logger = logger;
            _configFileSaver = configFileSaver;
            _delayer = delayer;
            _messageBus = messageBus;
            _drawerSlotsStatuses = drawerSlotsStatuses;
        }

        protected override DrawerModule Build(DrawerModuleSettings moduleSettings)
        {
            ValidateSetting(moduleSettings);

            int moduleId = moduleSettings.ModuleID;
            var drawerArm = new Axis1DTwoStateArm(moduleSettings.ArmSetting, _logger);
            var builder = new ArmBuilder(DependenciesProvider, _cacheService, _logger);
            builder.Build(drawerArm, moduleSettings.ArmSetting.AxisSetting);
            // Takes the base actuator of the arm's first two-state actuator entry; First throws if
            // the arm has none.
            _baseActuator = drawerArm.TwoStateActuators.First().Value.BaseActuator;

            var indices = moduleSettings.SlotSettings.Keys;
            // Together the three checks require keys 0..N-1: the count must equal N, keys must be
            // unique, and none may reach N. Example with N=3: keys {0,1,3} pass the first two
            // checks but fail the range check.
            if (indices.Count != _numberOfSlots)
                throw new InvalidOperationException($"Number of sensors doesn't match available slots (actual: {indices.Count}, expected: {_numberOfSlots})");
            if (indices.Distinct().Count() != _numberOfSlots)
                throw new InvalidOperationException("Duplicate sensor's slot index are not allowed");
            if (indices.Any(slot => slot >= _numberOfSlots))
                throw new InvalidOperationException("Sensor's slot index is out of range");

            // Separate factory instances for plate and sealing sensors, built from the same
            // provider and logger.
            var plateSensorFactory = new SensorFactory(DependenciesProvider, _logger);
            var plateSealSensorFactory = new SensorFactory(DependenciesProvider, _logger);

            var illuminatorFactory = new IlluminatorFactory(DependenciesProvider, _logger);
            var slots = new List<IDrawerSlot>();
            // Slots are added in the settings' enumeration order; the list is not sorted by slot
            // index.
            foreach (var kvp in moduleSettings.SlotSettings)
            {
                int i = kvp.Key;
                DrawerSlotSettings drawerSlotSetting = kvp.Value;

                var hmiLed = illuminatorFactory.Create(drawerSlotSetting.HmiLed, _delayer);
                var plateSensor = plateSensorFactory.Create(drawerSlotSetting.PlateSensor);
                var sealingSensor = plateSealSensorFactory.Create(drawerSlotSetting.PlateSealingSensor);
                // Only the plate sensor gets the module-wide ToF threshold; the sealing sensor
                // uses the constructor without one, so its threshold stays 0.
                var plateState = new DrawerSlotSensor(plateSensor, i, moduleSettings.ToFThreshold, _logger);
                var sealingState = new DrawerSlotSensor(sealingSensor, i, _logger);
                var led = new DrawerLEDIndicator(hmiLed, i);

                // Every part was given the same index i, which DrawerSlot checks against slotIndex
                // and rejects on mismatch.
                var slot = new DrawerSlot(moduleId, i, plateState, sealingState, led, _logger);
                slots.Add(slot);
            }

            // Passes on the HMI LED event configuration and the shared slot status store along
            // with the slots.
            return new DrawerModule(moduleId, drawerArm, slots, _iluminatorConfig.HmiLedEvents, _drawerSlotsStatuses,
                _logger, _configFileSaver, _messageBus);
        }

        public ITwoStateActuator<bool> GetMotor() => _baseActuator;

        private void ValidateSetting(DrawerModuleSettings setting)
        {
            // Zero axes or more than one both throw ArgumentException, so the First call below
            // always sees exactly one axis.
            if (setting.ArmSetting.AxisSetting.Count == 0)
                throw new ArgumentException("drawer axis settings cannot be empty", nameof(DrawerModuleSettings.ArmSetting.AxisSetting));

            if (setting.ArmSetting.AxisSetting.Count > 1)
                throw new ArgumentException("drawer axis setting cannot contains more than 1-axis", nameof(DrawerModuleSettings.ArmSetting.AxisSetting));

            var drawerActuatorSetting = setting.ArmSetting.AxisSetting.First().Value;
            // Press and push flags of the single axis must differ.
            if (drawerActuatorSetting.HmiPressEventFlag == drawerActuatorSetting.HmiPushEventFlag)
                throw new ArgumentException("HmiPushEventFlag cannot have the same value as HmiPressEventFlag");
        }
    }
}
