using System.Collections.Generic;
using System.Linq;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel;
using Flash.DataModel.Modules;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto.Enums;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;

namespace Flash.Features.Business.Maintenance.ErrorClearing.Core
{
    /// <summary>
    /// Sends the error clearing progress to the UI over SignalR, topic <see cref="BusTopic.ErrorClearing" />:
    /// the faulted modules at the start, then each step (a module, the plate storing, the barcode scanning) with its state.
    /// A clearing that ends in an exception is told on <see cref="BusTopic.ErrorClearingException" />.
    /// </summary>
    public class ErrorClearingProgressNotifier : IErrorClearingProgressNotifier
    {
        public const string StartStep = "Start";
        public const string PlateStoringStep = "PlateStoring";
        public const string BarcodeScanningStep = "BarcodeScanning";

        private readonly ISignalRMessageSender _signalRMessageSender;

        public ErrorClearingProgressNotifier(ISignalRMessageSender signalRMessageSender)
        {
            _signalRMessageSender = signalRMessageSender;
        }

        public void NotifyErrorClearingStart(IHardwareInfo hardwareInfo)
        {
            var faultedModules = hardwareInfo.AllModules.Where(m => m.IsFaulted).Select(m => m.Name).ToList();
            Send(new ErrorClearingProgress(StartStep, null, ErrorClearingState.StartedClearingErrors, faultedModules));
        }

        public void NotifyErrorClearingProgress(IModule module, ErrorClearingState state)
        {
            Send(new ErrorClearingProgress(module.Name, module.Name, state));
        }

        public void NotifyPlateStoringProgress(ErrorClearingState state)
        {
            Send(new ErrorClearingProgress(PlateStoringStep, null, state));
        }

        public void NotifyBarcodeScanningProgress(ErrorClearingState state)
        {
            Send(new ErrorClearingProgress(BarcodeScanningStep, null, state));
        }

        public void NotifyErrorClearingWithRestartException()
        {
            _signalRMessageSender.Send(new PayloadMessage<bool>(BusTopic.ErrorClearingException, true));
        }

        private void Send(ErrorClearingProgress progress)
        {
            _signalRMessageSender.Send(new PayloadMessage<ErrorClearingProgress>(BusTopic.ErrorClearing, progress));
        }
    }

    /// <summary>
    /// One step of the error clearing: <see cref="Step" /> is a module's name or one of the notifier's steps.
    /// </summary>
    public sealed record ErrorClearingProgress(string Step, string ModuleName, ErrorClearingState State, IReadOnlyList<string> FaultedModules = null);
}
