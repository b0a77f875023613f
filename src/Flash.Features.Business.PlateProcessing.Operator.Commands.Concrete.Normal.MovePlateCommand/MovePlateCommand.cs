/*
 * Moves a plate between two positions with the hand, booking the hand, the target drawer and,
 * unless the source is a process module, the source module while the move runs. RunAsync books,
 * logs and notifies the start on the caller's thread, then on a worker task retrieves from the
 * source and stores to the target only when the two module types differ. Failures go to
 * HandleTransportError, and the finally block releases the bookings, stores the abort flag and
 * notifies the end.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Infrastructure.Messaging.Abstractions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand
{
  /// <summary>
  /// Command that move a plate from one position to another
  /// </summary>
  public class MovePlateCommand : CommandBaseWithHandMovement<MovePlateTask, ITriggerNotifier>, INormalProtocolCommand
  {
    private readonly IDrawerModule _targetDrawer;
    private readonly PlatePosition _from;
    private readonly PlatePosition _to;
    private IModule _plateOrigin;

    public MovePlateCommand(
      IHandModule handModule,
      PlatePosition from,
      PlatePosition to,
      MovePlateTask task,
      IDrawerModule targetDrawer,
      ITriggerNotifier notifier,
      IEnumerable<ITCModule> thermoCyclerModules,
      IBarcodeScannerModule barcodeScannerModule,
      ICSWLogger logger,
      IMessageBus messageBus,
      IBarcodesTracker barcodesTracker
    ) : base(handModule, task, notifier, @from,
      thermoCyclerModules, barcodeScannerModule, logger, messageBus, barcodesTracker)
    {
      _from = from;
      // A process-module source leaves the origin null, so RunAsync neither books nor releases it.
      if (from.Module.ModuleType != ModuleType.ProcessModule)
      {
        _plateOrigin = from.Module;
      }
      _to = to;
      _targetDrawer = targetDrawer;
    }

    public PlatePosition CurrentPlatePosition
    {
      get => base.CurrentPlatePosition;
      set => base.CurrentPlatePosition = value;
    }

    public TaskWithPlateBase ProtocolTask => CommandTask;

    public IModule TargetModule => _to.Module;

    public IModule FromModule => _from.Module;

    private string BarcodeSection => "[Barcode:" + CommandTask.PlateInfo.Barcode + "]";

    public Task RunAsync()
    {
      // Seeds the abort flag from the task, so an abort recorded earlier still counts.
      Aborted = CommandTask.HasBeenAborted;

      HandModule.BookedBy = this;
      _targetDrawer.BookedBy = this;
      if (_plateOrigin != null)
      {
        _plateOrigin.BookedBy = this;
      }

      _logger.LogInfoForLogAnalyzer(BarcodeSection + $", Start.");
      NotifyTaskStart();

      return Task.Run(() =>
      {
        try
        {
          // When both ends share a module type, nothing moves and the task is still marked
          // Finished.
          if (_from.Module.ModuleType != _to.Module.ModuleType)
          {
            // A plate in a process module is not retrieved; only the store step runs.
            if (_from.Module.ModuleType != ModuleType.ProcessModule)
            {
              _logger.LogInfoForLogAnalyzer(BarcodeSection + $", Retrieve plate from {_from}");
              // Alternative unclamp is requested only when the source is not a thermocycler and
              // the task asks for it.
              Retrieve(_from, _from.Module.ModuleType != ModuleType.ThermoCycler && CommandTask.UseAlternativeUnclamp, false);
              // Frees the source module once the plate has left it, before the store finishes.
              UnbookPlateOrigin();
            }
            _logger.LogInfoForLogAnalyzer(BarcodeSection + $", Store plate to {_to}");
            Store(_to, _to.Module.ModuleType != ModuleType.ThermoCycler && CommandTask.UseAlternativeUnclamp);
            // The hand is homed only when the plate started on the hand itself.
            HomeHandIfNeeded();
          }

          CommandTask.State = TaskState.Finished;
        }
        catch (System.Exception e)
        {
          HandleTransportError(e);
        }
        finally
        {
          // Records an abort that was pending at the start or that happened during transport.
          CommandTask.HasBeenAborted = Aborted || AbortedDuringTransport;
          HandModule.BookedBy = null;
          _targetDrawer.BookedBy = null;
          // Calling this a second time does nothing, because the first call cleared the field.
          UnbookPlateOrigin();
          _logger.LogInfoForLogAnalyzer(BarcodeSection + $", End ({CommandTask.State})");
          NotifyTaskEnd();
        }
      });
    }

    private void HomeHandIfNeeded()
    {
      if (_from.Module.ModuleType != ModuleType.Hand) return;

      HandModule.HomeIfNeeded();
    }

    private void UnbookPlateOrigin()
    {
      if (_plateOrigin != null)
      {
        _plateOrigin.BookedBy = null;
        _plateOrigin = null;
      }
    }
  }
}
