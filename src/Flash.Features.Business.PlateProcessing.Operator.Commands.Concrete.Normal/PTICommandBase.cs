/*
 * Base for commands that run a process in a module with statistics, adding abort and shutdown
 * handling on top of the hand-movement command base. Abort sets the Aborted flag and asks the
 * subclass to stop the module only while ProcessRunning is true. It then blocks on
 * WaitForCommandProcess until that event is signalled. In this file the event is set only in
 * AfterRetrieveAndStorePlate, after statistics are saved, and only once shutdown cancellation has
 * been requested. Any other path that should release Abort has to set the event itself, or Abort
 * blocks indefinitely.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Common;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal;

/// <summary>
/// Use this base class to create Command that have a Primer, a Thermocycler and an Imager.
/// </summary>
public abstract class PrimerThermocyclerImagerCommandBase<TTask, TModule, TModuleState, TNotifier> : CommandBaseWithHandMovement<TTask, TNotifier>, IAbortableCommand, IPCRCommand, INormalProtocolCommand
    where TTask : ProgressiveTaskBase
    where TModule : class, IModuleWithStatistics<TModuleState>
    where TNotifier : ITriggerNotifier
{
    protected readonly CancellationTokenSource SoftwareShutdownTokenSource;
    protected readonly CancellationTokenSource TokenSource;

    protected readonly TModule Module;

    protected TimeSpan ElapsedCommandTime = TimeSpan.Zero;
    protected bool ProcessRunning;
    protected IModule PlateOrigin;
    /// <summary>
    /// Starts unsignalled, so the first Abort call waits until something sets it.
    /// </summary>
    protected ManualResetEvent WaitForCommandProcess;

    protected PrimerThermocyclerImagerCommandBase(IHandModule handModule, TTask task, PlatePosition currentPlatePos, TModule module, 
        TNotifier taskStateChangeInvoke, IEnumerable<ITCModule> thermoCyclerModules, IBarcodeScannerModule barcodeScannerModule,
        ICSWLogger logger, IMessageBus messageBus, IBarcodesTracker barcodeTracker) 
        : base(handModule, task, taskStateChangeInvoke, currentPlatePos, thermoCyclerModules, barcodeScannerModule, logger, messageBus, barcodeTracker)
    {
        Module = module;
        TokenSource = new CancellationTokenSource();
        SoftwareShutdownTokenSource = new CancellationTokenSource();
        ProcessRunning = false;
        WaitForCommandProcess = new ManualResetEvent(false);
        // A plate already sitting in the target module has no separate origin, so PlateOrigin
        // stays null and UnBookPlateOrigin does nothing.
        if (currentPlatePos.Module != module)
            PlateOrigin = currentPlatePos.Module;
    }
    

    protected abstract ServiceResponseCode TaskAbortedErrorCode { get; }

    public ProgressiveTaskBase PCRTask => CommandTask;

    public PlatePosition CurrentPlatePosition
    {
        get => base.CurrentPlatePosition;
        set => base.CurrentPlatePosition = value;
    }

    public TaskWithPlateBase ProtocolTask => CommandTask;

    public IModule TargetModule => Module;

    public virtual void Abort()
    {
        Aborted = true;
        // With no process running the module is not told to stop, but Abort still waits on the
        // event below.
        if (ProcessRunning)
            AbortSpecificModule();

        // need to wait software abort to finish first
        WaitForCommandProcess.WaitOne();
    }

    public virtual void InstrumentShutdownAbort()
    {
        // Cancelling before Abort means AfterRetrieveAndStorePlate sees the request and sets the
        // event that Abort waits on.
        SoftwareShutdownTokenSource?.Cancel();
        Abort();
    }

    protected abstract void AbortSpecificModule();

    protected virtual string BarcodeSection => $"[Barcode:{CommandTask.PlateInfo.Barcode}]";

    protected void CleanUp()
    {
        // Both sources are disposed together, so neither token should be used after this call.
        TokenSource?.Dispose();
        SoftwareShutdownTokenSource?.Dispose();
    }

    protected void UnBookPlateOrigin()
    {
        if (PlateOrigin != null)
        {
            // The booking is cleared and the reference dropped, so a second call finds null and
            // returns without effect.
            PlateOrigin.BookedBy = null;
            PlateOrigin = null;
        }
    }
    
    protected void AfterRetrieveAndStorePlate()
    {
        Module.SaveStatistics();
        // Outside an instrument shutdown the event is not set here, and a waiting Abort keeps
        // blocking.
        if (SoftwareShutdownTokenSource.Token.IsCancellationRequested)
        {
            WaitForCommandProcess.Set();
            _logger.LogInfo($"{nameof(WaitForCommandProcess)} was set");
        }
    }

    public abstract Task RunAsync();
}
