/*
 * Constructs the primer/roller and runs its home and shutdown state transitions. The constructor
 * keeps the three arms and the sensor, and subscribes to the sensor's errors. It creates the
 * sequence arm map, a signaled reset event and a one-minute duty timer, and fixes the states from
 * which a clamp or an unclamp may start. Home runs the home sequence into ClampP2. Shutdown
 * detaches the press handler and then shuts down the fill, roller and pressure arms, leaving the
 * module UnInitialized. PrimerRollerSequence names the sequences that can be run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.Driver.TwoStateArm;
using Flash.Driver.PressureArm;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.CustomTimer;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Module.PrimerRoller
{
    public partial class PrimerRollerModule
    {
        /// <summary>
        /// The duty timer ticks once a minute: the statistics count the module's up time in minutes.
        /// </summary>
        private const double DUTY_TIMER_INTERVAL_MILLISECONDS = 60_000;

        public PrimerRollerModule(int id, Axis1DMultiTargetArm fillArm, Axis1DPressureArm pressureArm,
            Axis1DTwoStateArm rollerArm, DetectionSensor platePresenceSensor, PrimerRollerModuleSettings moduleSettings,
            RollerExchangeSettings rollerExchangeSettings, IPrimerRollerStatisticsService statisticsService,
            ICSWLogger logger, ICacheService cacheService)
            : base(ModuleType.PrimerRoller, id, logger, cacheService)
        {
            FillArm = fillArm;
            PressureArm = pressureArm;
            RollerArm = rollerArm;
            PlatePresenceSensor = platePresenceSensor;
            // The sensor's errors reach the module from construction onward. The handler is
            // attached here, not in Initialize.
            PlatePresenceSensor.ErrorOccurred += PlatePresenceSensorErrorOccurred;

            _moduleSettings = moduleSettings;
            _rollerExchangeSettings = rollerExchangeSettings;
            _statisticsService = statisticsService;
            _supportSequenceArm = new Dictionary<string, ISupportSequenceArm>();
            // Created signaled, so a wait on it passes at once until something resets it.
            _sequenceManualResetEventSlim = new ManualResetEventSlim(true);
            // The timer is created with its one-minute interval and its handler is attached. Each
            // tick runs OnDutyTimerElapsed.
            _dutyTimer = new HighResolutionTimer(DUTY_TIMER_INTERVAL_MILLISECONDS);
            _dutyTimer.Elapsed += OnDutyTimerElapsed;

            // A clamp may start only from the Uncamp state.
            _clampPrerequisite = new[] { PrimerRollerModuleState.Uncamp };
            // An unclamp may start from three states: ClampP2 (after homing or a clamp), PostRoll
            // and Maintenance.
            _unclampPrerequisite = new[]
                { PrimerRollerModuleState.ClampP2, PrimerRollerModuleState.PostRoll, PrimerRollerModuleState.Maintenance };
        }

        /// <summary>
        /// Runs the home sequence; the module ends clamped (its safe position), from where it is unclamped to take a
        /// plate (plate processing starts a prime and roll only then) or its pressure arm is opened (roller exchange).
        /// </summary>
        public void Home()
        {
            _logger.LogDebug($"Module, {Name}, ");

            // Homing is allowed from any state but UnInitialized. The module is Homing while the
            // sequence runs and ClampP2 once it completes.
            StateTransition
                .Prerequisite
                .Except(PrimerRollerModuleState.UnInitialized)
                .Begin(PrimerRollerModuleState.Homing)
                .End(PrimerRollerModuleState.ClampP2)
                .Execute(() =>
                {
                    try
                    {
                        RunSequence(PrimerRollerSequence.Home);
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the home sequence reaches callers as ModuleHomingError,
                        // with the original exception kept as the inner one.
                        throw new ServiceResponseException("Error occurred when homing PrimerRoller module",
                            ServiceResponseCode.ModuleHomingError, ex);
                    }
                });
        }

        public void Shutdown()
        {
            _logger.LogDebug($"Module, {Name}, ");

            // UnInitialized is both the state this transition ends in and the only state excluded
            // as a start, so a second Shutdown does not pass the prerequisite.
            StateTransition
                .Prerequisite
                .Except(PrimerRollerModuleState.UnInitialized)
                .Begin(PrimerRollerModuleState.ShuttingDown)
                .End(PrimerRollerModuleState.UnInitialized)
                .Execute(() =>
                {
                    // The press handler is detached before the arms shut down, so a press
                    // interruption raised during shutdown is not handled by the module.
                    PressureArm.PressInterrupted -= HandlePressInterrupted;
                    FillArm.Shutdown();
                    RollerArm.Shutdown();
                    PressureArm.Shutdown();
                });
        }
    }

    public enum PrimerRollerSequence
    {
        Home,
        Clamp,
        UnClamp,
        ServiceUnClamp,
        PrepareToRoll,
        Roll,
        Abort
    }
}
