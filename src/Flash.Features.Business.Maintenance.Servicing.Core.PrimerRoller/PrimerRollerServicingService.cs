/*
 * Drives primer/roller servicing as three separate calls, each checked by the maintenance command
 * evaluator before it acts: store a plate, prime it, return it. The store and return calls each
 * build a MovePlateCommand, register it in the command container under the primer's name, start it
 * inside the check, and then wait in Finish. Finish removes the command again. Priming registers a
 * PrimeServiceCommand, runs it to the end on the caller's thread and removes it. The barcodes
 * tracker links the calls: the drawer slot recorded when the plate is stored is where the return
 * takes it back.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Microplate;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Core.PrimerRoller.Concrete;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.PrimerRoller;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Servicing.Core.PrimerRoller
{
    /// <inheritdoc />
    public class PrimerRollerServicingService : IPrimerRollerServicingService
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IPrimerRollerModule _module;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IMicroplateReferenceRepository _microplateRepository;
        private readonly IMaintenanceCommandEvaluator _commandEvaluator;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly IMessageBus _messageBus;
        private readonly ICSWLogger _logger;

        public PrimerRollerServicingService(IHardwareInfo hardwareInfo, IBarcodesTracker barcodesTracker,
            IMicroplateReferenceRepository microplateRepository, IMaintenanceCommandEvaluator commandEvaluator,
            IMaintenanceCommandContainer commandContainer, IMessageBus messageBus, ICSWLogger logger)
        {
            _hardwareInfo = hardwareInfo;
            // The primer module is taken once from the hardware info and used for every check,
            // move and command name.
            _module = hardwareInfo.PrimerRollerModule;
            _barcodesTracker = barcodesTracker;
            _microplateRepository = microplateRepository;
            _commandEvaluator = commandEvaluator;
            _commandContainer = commandContainer;
            _messageBus = messageBus;
            _logger = logger;
        }

        public ServiceResponseCode MovePlateToPrimer(string barcode)
        {
            // CheckAndProceed runs the lambda only when every check passes. It hands back the
            // lambda's command and running task, and gives the result through code.
            var (command, process) = _commandEvaluator
                .IsNoOtherCommandRun(_module.Name, nameof(PrimeServiceCommand))
                .IsModuleReady(_module)
                .IsNoPlateInModule(_module)
                .IsHandReady()
                .IsDrawerWithPlateReady(barcode)
                .CheckAndProceed(() =>
                {
                    // The module unclamps before the hand brings the plate in, but only when it
                    // reports that it can.
                    if (_module.IsReadyToUnclamp())
                    {
                        _module.UnClamp();
                    }

                    // The slot found by barcode is the move's origin and also the PlateInfo's
                    // initial drawer position. ReturnPlateFromPrimer reads that position back from
                    // the tracker as its target.
                    PlatePositionAtDrawer from = _barcodesTracker.SearchBarcodeInDrawer(barcode);
                    return MovePlate(new PlateInfo(barcode, null, null, from), from, new PlatePosition(_module), from);
                }, out ServiceResponseCode code);
            // On a failed check no command was created or registered, so the code is returned with
            // nothing to clean up.
            if (code != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Could not move plate {barcode} to {_module.Name}: {code}");
                return code;
            }

            // Finish waits for the move and removes it from the container. The primer clamps only
            // after a successful move, and after a failed move it is left as it is.
            ServiceResponseCode response = Finish(command, process);
            if (response == ServiceResponseCode.Success)
            {
                _module.Clamp();
            }

            return response;
        }

        public ServiceResponseCode PrimeFilling(string uuid)
        {
            // The plate the tracker holds for the primer. When there is none, code 243 is returned
            // before any lookup.
            IPlateInfo plateInfo = _barcodesTracker.GetPlateInfo(_module.Name);
            if (plateInfo is null)
            {
                return ServiceResponseCode.ThereIsNoPlateOnPrimerRollerNeeded243;
            }

            // The profile is matched case-insensitively by uuid, so "AB12" finds "ab12". A missing
            // microplate reference, a null profile list and no match all end in NotFound.
            VelocityProfile profile = _microplateRepository.GetFirstOrNull(plateInfo.Barcode)?.VelocityProfiles?
                .Find(p => string.Equals(p.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            if (profile is null)
            {
                _logger.LogWarn($"No velocity profile {uuid} for plate {plateInfo.Barcode}");
                return ServiceResponseCode.NotFound;
            }

            // SetCommand's result is the registered command, so the same instance is run below and
            // later removed. The notifier is null.
            PrimeServiceCommand command = _commandEvaluator
                .IsNoOtherCommandRun(_module.Name, nameof(PrimeServiceCommand))
                .IsModuleReady(_module)
                .IsAnyPlateInModule(_module)
                .CheckAndProceed(() => _commandContainer.SetCommand(
                    new PrimeServiceCommand(_module, new PrimeServiceTask(profile), null, _logger)), out ServiceResponseCode code);
            if (code != ServiceResponseCode.Success)
            {
                return code;
            }

            // Blocks the caller until the prime ends. The command is removed whether it succeeded
            // or failed.
            command.RunAsync().GetAwaiter().GetResult();
            _commandContainer.AbandonCommand<PrimeServiceCommand>();
            // Done maps to Success, and any other end state returns the task's own ErrorCode.
            return command.CommandTask.State == TaskState.Done ? ServiceResponseCode.Success : command.CommandTask.ErrorCode;
        }

        public ServiceResponseCode ReturnPlateFromPrimer(string barcode)
        {
            IPlateInfo plateInfo = _barcodesTracker.GetPlateInfo(_module.Name);
            // Both a primer with no plate and a plate with a different barcode give code 243.
            if (plateInfo?.Barcode != barcode)
            {
                return ServiceResponseCode.ThereIsNoPlateOnPrimerRollerNeeded243;
            }

            // The return target is the slot the plate came from when it was stored.
            PlatePositionAtDrawer to = plateInfo.InitialPositionAtDrawer;
            var (command, process) = _commandEvaluator
                .IsNoOtherCommandRun(_module.Name, nameof(PrimeServiceCommand))
                .IsModuleReady(_module)
                .IsAnyPlateInModule(_module)
                .IsHandReady()
                .IsDrawerReadyForHostingPlate(to)
                .CheckAndProceed(() => MovePlate(plateInfo, new PlatePosition(_module), to, to), out ServiceResponseCode code);
            if (code != ServiceResponseCode.Success)
            {
                _logger.LogWarn($"Could not return plate {barcode} from {_module.Name}: {code}");
                return code;
            }

            return Finish(command, process);
        }

        /// <summary>
        /// The drawer module is chosen by the drawer slot's module ID. The command is registered
        /// under the primer's name before it starts, and the running task is returned unawaited so
        /// the check chain can hand it out.
        /// </summary>
        private (MovePlateCommand, Task) MovePlate(IPlateInfo plateInfo, PlatePosition from, PlatePosition to,
            PlatePositionAtDrawer atDrawer)
        {
            var command = new MovePlateCommand(_hardwareInfo.HandModule, from, to,
                new MovePlateTask(plateInfo, ReturnTaskType.AtDrawer, true),
                _hardwareInfo.DrawerModules[atDrawer.Module.ID], null, _hardwareInfo.ThermoCyclerModules,
                _hardwareInfo.BarcodeScannerModule, _logger, _messageBus, _barcodesTracker);
            _commandContainer.SetCommand(command, _module.Name);
            return (command, command.RunAsync());
        }

        /// <summary>
        /// Blocks until the move ends, then removes it. The result is the protocol task's
        /// ErrorCode; the state is only logged.
        /// </summary>
        private ServiceResponseCode Finish(MovePlateCommand command, Task process)
        {
            process.GetAwaiter().GetResult();
            _commandContainer.AbandonCommand<MovePlateCommand>(_module.Name);

            ServiceResponseCode response = command.ProtocolTask.ErrorCode;
            _logger.LogInfo($"Move plate {command.ProtocolTask.PlateInfo.Barcode} ended with {response}, state {command.ProtocolTask.State}");
            return response;
        }
    }
}
