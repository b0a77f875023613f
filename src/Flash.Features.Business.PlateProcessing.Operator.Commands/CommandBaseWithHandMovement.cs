using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands
{
    /// <summary>
    /// A command whose plate the hand carries: it retrieves the plate from where it is and stores it at its target,
    /// keeping <see cref="CurrentPlatePosition"/> (the commands container tracks the plate through it), the task's
    /// transport state and the barcodes tracker right.
    /// </summary>
    public abstract class CommandBaseWithHandMovement<TTask, TNotifier> : CommandBase<TTask, TNotifier>
        where TTask : TaskWithPlateBase
        where TNotifier : ICommandNotifier
    {
        protected readonly IEnumerable<ITCModule> ThermoCyclerModules;
        protected readonly IBarcodeScannerModule BarcodeScannerModule;
        protected readonly IMessageBus MessageBus;
        protected readonly IBarcodesTracker BarcodesTracker;

        protected CommandBaseWithHandMovement(IHandModule handModule, TTask task, TNotifier notifier,
            PlatePosition currentPlatePosition, IEnumerable<ITCModule> thermoCyclerModules,
            IBarcodeScannerModule barcodeScannerModule, ICSWLogger logger, IMessageBus messageBus,
            IBarcodesTracker barcodesTracker) : base(task, notifier, logger)
        {
            HandModule = handModule;
            CurrentPlatePosition = currentPlatePosition;
            ThermoCyclerModules = thermoCyclerModules;
            BarcodeScannerModule = barcodeScannerModule;
            MessageBus = messageBus;
            BarcodesTracker = barcodesTracker;
        }

        public IHandModule HandModule { get; }

        public PlatePosition CurrentPlatePosition { get; protected set; }

        protected bool Aborted { get; set; }

        protected bool AbortedDuringTransport { get; set; }

        protected bool Interrupted { get; set; }

        /// <summary>
        /// Books the hand, the module the plate is in and the module it goes to.
        /// </summary>
        protected void BookModule()
        {
            HandModule.BookedBy = (ICommand)this;
            CurrentPlatePosition.Module.BookedBy = (ICommand)this;
            if (this is INormalProtocolCommand { TargetModule: not null } protocolCommand)
            {
                protocolCommand.TargetModule.BookedBy = (ICommand)this;
            }
        }

        protected void NotifyTransportStart()
        {
            CommandTask.State = TaskState.Transporting;
            NotifyTaskEnd();
        }

        protected void HandleTransportError(Exception ex)
        {
            _logger.LogException($"{GetType().Name}, transport of plate {CommandTask.PlateInfo.Barcode} failed ({CommandTask.PlateTransportState})", ex);
            CommandTask.ErrorCode = GetErrorCode(ex);
            CommandTask.ErrorMessage = ex.Message;
            CommandTask.State = TaskState.Error;
        }

        /// <summary>
        /// Releases the modules the command booked and tells the end of the task.
        /// </summary>
        protected void AfterCommandExecution()
        {
            Release(HandModule);
            Release(CurrentPlatePosition?.Module);
            if (this is INormalProtocolCommand protocolCommand)
            {
                Release(protocolCommand.TargetModule);
            }

            NotifyTaskEnd();

            // The commands with a process (PrimerThermocyclerImagerCommandBase) let an abort or interrupt waiting on it go on.
            var processDone = GetType().GetField("WaitForCommandProcess", BindingFlags.Instance | BindingFlags.NonPublic);
            (processDone?.GetValue(this) as ManualResetEvent)?.Set();
        }

        /// <summary>
        /// Takes the plate out of its module, which is opened for it (an idle primer/roller or cycler stands clamped)
        /// and closed again once empty.
        /// </summary>
        protected virtual void Retrieve(PlatePosition positionFrom, bool useAlternativeUnClamp = false, bool isSensorCheck = false)
        {
            CommandTask.PlateTransportState = PlateTransportState.Retrieving;
            UnClamp(positionFrom, useAlternativeUnClamp);

            HandModule.Retrieve(positionFrom);
            if (positionFrom.Module is IModuleWithClamper emptied && emptied.CanBeClamped())
            {
                emptied.Clamp();
            }

            CheckDrawerSlot(positionFrom);

            CurrentPlatePosition = new PlatePosition(HandModule);
            BarcodesTracker.ReportPlatePosition(HandModule.Name, CommandTask.PlateInfo);
            CommandTask.PlateTransportState = PlateTransportState.OnPosition;
        }

        protected void Store(PlatePosition positionTo, bool useAlternativeUnClamp = false)
        {
            CommandTask.PlateTransportState = PlateTransportState.Storing;
            UnClamp(positionTo, useAlternativeUnClamp);

            HandModule.Store(positionTo);
            CheckDrawerSlot(positionTo);

            CurrentPlatePosition = positionTo;
            if (positionTo is PlatePositionAtDrawer atDrawer)
            {
                BarcodesTracker.PlateLeftModule(CommandTask.PlateInfo.Barcode);
                BarcodesTracker.SetPlateBarcodeAt(atDrawer.Module.ID, atDrawer.DrawerSlot, CommandTask.PlateInfo.Barcode);
            }
            else
            {
                BarcodesTracker.ReportPlatePosition(positionTo.Module.Name, CommandTask.PlateInfo);
            }

            CommandTask.PlateTransportState = PlateTransportState.PlateInTargetModule;
        }

        /// <summary>
        /// A drawer slot the plate left or came to reads its plate sensor again (the return checks the slot is free).
        /// </summary>
        private static void CheckDrawerSlot(PlatePosition position)
        {
            if (position is PlatePositionAtDrawer atDrawer && atDrawer.Module is IDrawerModuleWithPlate drawer)
            {
                drawer.HasPlateInSlot(atDrawer.DrawerSlot);
            }
        }

        private static void UnClamp(PlatePosition position, bool useAlternativeUnClamp)
        {
            if (position.Module is IModuleWithClamper clamper && clamper.IsReadyToUnclamp())
            {
                if (useAlternativeUnClamp && clamper is ITCModule tcModule)
                    tcModule.ShortUnClamp();
                else
                    clamper.UnClamp();
            }
        }

        private void Release(IModule module)
        {
            if (module != null && ReferenceEquals(module.BookedBy, this))
            {
                module.BookedBy = null;
            }
        }
    }
}
