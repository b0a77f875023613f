/*
 * Builds the thermocycler and runs its clamper commands. Each command is a state transition: Home
 * from any initialized state, and Clamp, HalfClamp and ClampCartridge from the clamp prerequisite
 * states. Each one runs its sequence through RunClamperSequence while the module is Busy, ending
 * Clamped, or HalfClamped for a half clamp. The constructor also derives the maximum number of
 * unclamp iterations from the UnClamp sequence. RunClamperSequence logs a failure and turns it
 * into a ServiceResponseException with the command's error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.Configuration.Sequence;
using Flash.DataModel;
using Flash.DataModel.Modules;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Module.Thermocycler.FunctionalFeatures;
using Flash.Storages.Cache.Abstractions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Sensor;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Module.Thermocycler
{
    public partial class TCModule
    {
        /// <summary>
        /// The step of the clamp sequence where a half clamp stops.
        /// </summary>
        private const string HALF_CLAMP_STEP = "HalfClamp";

        public TCModule(int id, IThermoController thermoController, Axis1DArm clamperArm, DetectionSensor platePresenceSensor,
            IThermocyclerStatisticsService statisticsService, IOverUndershootFunction overUndershootFunction,
            ICSWLogger logger, ICacheService cacheService, IDelayer delayer)
            : base(ModuleType.Thermocycler, id, logger, cacheService)
        {
            // The builder keys the thermocycler's statistics and settings by "Thermocycler{index}"; the statistics
            // service finds them by the module's name.
            Name = $"{ModuleType}{id}";
            ThermoController = thermoController;
            ClamperArm = clamperArm;
            PlatePresenceSensor = platePresenceSensor;
            PlatePresenceSensor.ErrorOccurred += PlatePresenceSensorErrorOccurred;
            OverUndershootFunction = overUndershootFunction;
            _statisticsService = statisticsService;
            _delayer = delayer;

            // An unclamp may be retried as many times as its sequence has waits for.
            _maxUnclampIteration = GetSequence(TCSequence.UnClamp).Sequences.OfType<SequenceIterativeWait>()
                .Select(wait => wait.Periods.Length).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// Homes the clamper: the cycler ends clamped, its idle state (the plate commands take a cycler that is ready to
        /// unclamp, and open it to store a plate).
        /// </summary>
        public void Home()
        {
            // Homing is allowed from any state but Uninitialized, and its failures carry
            // ModuleHomingError.
            StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Begin(TCModuleState.Busy)
                .End(TCModuleState.Clamped)
                .Execute(() => RunClamperSequence(TCSequence.Home, ServiceResponseCode.ModuleHomingError));
        }

        public void Clamp()
        {
            // The three clamp commands share one prerequisite list and the PrimeClampError code.
            // They differ in the sequence they run and where it stops.
            StateTransition.Prerequisite.Any(_clampPrerequisite).Begin(TCModuleState.Busy)
                .End(TCModuleState.Clamped)
                .Execute(() => RunClamperSequence(TCSequence.Clamp, ServiceResponseCode.PrimeClampError));
        }

        /// <summary>
        /// Runs the clamp sequence up to its half clamp step.
        /// </summary>
        public void HalfClamp()
        {
            // Runs the Clamp sequence only until its "HalfClamp" step, then leaves the module
            // HalfClamped rather than Clamped.
            StateTransition.Prerequisite.Any(_clampPrerequisite).Begin(TCModuleState.Busy)
                .End(TCModuleState.HalfClamped)
                .Execute(() => RunClamperSequence(TCSequence.Clamp, ServiceResponseCode.PrimeClampError, HALF_CLAMP_STEP));
        }

        public void ClampCartridge()
        {
            StateTransition.Prerequisite.Any(_clampPrerequisite).Begin(TCModuleState.Busy)
                .End(TCModuleState.Clamped)
                .Execute(() => RunClamperSequence(TCSequence.ClampCartridge, ServiceResponseCode.PrimeClampError));
        }

        public void MoveToAvoidPlateCollision()
        {
            // Unlike the other commands, this one sets no Begin or End state, and its failures
            // carry TCError.
            StateTransition.Prerequisite.Except(TCModuleState.Uninitialized)
                .Execute(() => RunClamperSequence(TCSequence.MoveToAvoidPlateCollision, ServiceResponseCode.TCError));
        }

        protected override IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo()
        {
            // The clamper motor is the one on the arm's configured axis. The thermo controller is
            // listed under its TCDeviceID.
            var clamper = ClamperArm.Motors[ClamperArm.Axis];
            return new[]
            {
                DeviceBasicInfo.Create(clamper.Name, clamper.GetVersion, clamper.GetSerialNumber, clamper.GetHardwareVersion, _logger),
                DeviceBasicInfo.Create(ThermoController.TCDeviceID, ThermoController.GetVersion, ThermoController.GetSerialNumber,
                    ThermoController.GetHardwareVersion, _logger)
            };
        }

        /// <summary>
        /// An empty continueUntil is the default and is passed to RunSequence as it is, with no
        /// argument in place of the overrides.
        /// </summary>
        private void RunClamperSequence(TCSequence sequence, ServiceResponseCode errorCode, string continueUntil = "")
        {
            try
            {
                RunSequence(sequence, null, continueUntil);
            }
            catch (Exception e)
            {
                // For example, a failed Clamp on module 1 gives "Error occurred while running
                // Clamp on TCModule1", which is logged and then thrown with the caller's error
                // code, keeping the cause as the inner exception.
                string message = $"Error occurred while running {sequence} on TCModule{ID}";
                _logger.LogException(message, e);
                throw new ServiceResponseException(message, errorCode, e);
            }
        }
    }
}
