/*
 * Holds the maintenance command currently registered for each instrument area, so other code can
 * store, look up and drop it. Primer roller commands are keyed by command class name, thermocycler
 * commands by module name, and the hand, imager and transport lock each have a single slot. Set,
 * abandon and get all take one static lock, so their dictionary and slot updates happen one at a
 * time across every instance. SetCommand routes on the runtime type of the command, while
 * AbandonCommand and GetCommand route on the class name of the type argument.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Flash.DataModel.Modules;
using Flash.Features.Business.HandCalibration.Core.AutomaticCalibration.Concrete;
using Flash.Features.Business.HandCalibration.Core.ManualCalibration.Concrete;
using Flash.Features.Business.Maintenance.Calibration.Core.Imager.Concrete;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;
using Flash.Features.Business.Maintenance.Servicing.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler.Concrete;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Talbetra.Flash.Common.Logger;
using Flash.Features.Business.Maintenance.ExchangeRoller.Core;
using Flash.Features.Business.Maintenance.Calibration.Core.TransportLock.Concrete;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Operator
{
    public class MaintenanceCommandContainer : IMaintenanceCommandContainer
    {
        /// <summary>
        /// Static, so one lock is shared by every container instance, not just this one.
        /// </summary>
        private static readonly object _lock = new();
        private readonly ICSWLogger _logger;

        /// <summary>
        /// Keyed by module name, so each thermocycler module can hold its own command at the same
        /// time.
        /// </summary>
        public Dictionary<string, ICommand> ThermocyclerCommands { get; } = new();
        /// <summary>
        /// Keyed by command class name, for example "PrimeServiceCommand". An abandoned entry keeps
        /// its key with a null value.
        /// </summary>
        public Dictionary<string, ICommand> PrimerCommands { get; } = new();
        public ICommand ImagerCommand { get; set; }
        public ICommand HandCommand { get; set; }
        /// <summary>
        /// Starts occupied, so GetCommand for the transport lock returns a command before any
        /// SetCommand call.
        /// </summary>
        public ICommand TransportLockCommand { get; set; } = new TransportLockCalibrationCommand();

        public MaintenanceCommandContainer(ICSWLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Stores the command in the slot chosen by its runtime type and returns the same instance.
        /// The assignment yields the command, which is already a T, so the default branch is not
        /// reached for a stored command.
        /// </summary>
        public T SetCommand<T>(T command, string moduleName = null) where T : ICommand
        {
            _logger.LogInfo($"Setting command: {typeof(T).Name} on module {moduleName}.");

            lock (_lock)
            {
                // Type patterns never match null, so a null command falls to the last arm and
                // throws. An unlisted command type throws the same way. A thermocycler command
                // with a null moduleName fails as a null dictionary key.
                return command switch
                {
                    ExchangeRollerCommand
                        or PrimerRollCalibrationCommand
                        or PrimerFillingCalibrationCommand
                        or PrimeServiceCommand =>
                        (PrimerCommands[command.GetType().Name] = command) is T result ? result : default,
                    ThermocycleServicingCommand or ThermocycleCalibrationCommand or ThermocycleAdjustmentCommand =>
                        (ThermocyclerCommands[moduleName] = command) is T result ? result : default,
                    AutomaticHandCalibrationCommand or ManualHandCalibrationCommand or MovePlateCommand =>
                        (HandCommand = command) is T result ? result : default,
                    ImagerCalibrationCommand =>
                        (ImagerCommand = command) is T result ? result : default,
                    TransportLockCalibrationCommand =>
                        (TransportLockCommand = command) is T result ? result : default,
                    _ => throw new SwitchExpressionException($"Missing switch case for {typeof(T).Name}")
                };
            }
        }

        /// <summary>
        /// Clears the slot for the command type T. A type not listed in the switch throws rather
        /// than being ignored.
        /// </summary>
        public void AbandonCommand<T>(string moduleName = null) where T : class, ICommand
        {
            _logger.LogInfo($"Abandon command: {typeof(T).Name} on module {moduleName}.");

            lock (_lock)
            {
                switch (typeof(T).Name)
                {
                    case nameof(PrimerRollCalibrationCommand):
                    case nameof(PrimerFillingCalibrationCommand):
                    case nameof(PrimeServiceCommand):
                    case nameof(ExchangeRollerCommand):
                        // Sets the entry to null instead of removing it. GetCommand and the
                        // evaluator's conflict check both treat a null entry as empty.
                        PrimerCommands[typeof(T).Name] = null;
                        break;
                    case nameof(ThermocycleServicingCommand):
                    case nameof(ThermocycleCalibrationCommand):
                    case nameof(ThermocycleAdjustmentCommand):
                        // Removes the key for this module only. Commands on other thermocycler
                        // modules stay.
                        ThermocyclerCommands.Remove(moduleName);
                        break;
                    case nameof(AutomaticHandCalibrationCommand):
                    case nameof(ManualHandCalibrationCommand):
                    case nameof(MovePlateCommand):
                        // One hand slot serves all three hand command types, so abandoning any of
                        // them clears whichever one is stored.
                        HandCommand = null;
                        break;
                    case nameof(ImagerCalibrationCommand):
                        ImagerCommand = null;
                        break;
                    case nameof(TransportLockCalibrationCommand):
                        TransportLockCommand = null;
                        break;
                    default:
                        throw new SwitchExpressionException($"Missing switch case for {typeof(T).Name}");
                }
            }
        }

        /// <summary>
        /// Returns the stored command if it is a T, otherwise null. For example, with a
        /// ManualHandCalibrationCommand in the hand slot,
        /// GetCommand&lt;AutomaticHandCalibrationCommand&gt;() returns null, because the slot
        /// content fails the type test.
        /// </summary>
        public T GetCommand<T>(string moduleName = null) where T : class, ICommand
        {
            lock (_lock)
            {
                string type = typeof(T).Name;
                _logger.LogDebug($"Getting command: {type} on module {moduleName}.");

                // Chooses the slot from the name of T, not from what is stored. An unlisted T
                // throws instead of returning null.
                return type switch
                {
                    nameof(ExchangeRollerCommand) or nameof(PrimeServiceCommand) or nameof(PrimerRollCalibrationCommand) or nameof(PrimerFillingCalibrationCommand) =>
                        (PrimerCommands.TryGetValue(type, out ICommand command) ? command : null) is T result ? result : null,
                    nameof(ThermocycleServicingCommand) or nameof(ThermocycleCalibrationCommand) or nameof(ThermocycleAdjustmentCommand) =>
                        ThermocyclerCommands.GetValueOrDefault(moduleName) is T result ? result : null,
                    nameof(AutomaticHandCalibrationCommand) or nameof(ManualHandCalibrationCommand) or nameof(MovePlateCommand) =>
                        HandCommand is T result ? result : null,
                    nameof(ImagerCalibrationCommand) =>
                        ImagerCommand is T result ? result : null,
                    nameof(TransportLockCalibrationCommand) =>
                        TransportLockCommand is T result ? result : null,
                    _ => throw new SwitchExpressionException($"Missing switch case for {type}")
                };
            }
        }
    }
}
