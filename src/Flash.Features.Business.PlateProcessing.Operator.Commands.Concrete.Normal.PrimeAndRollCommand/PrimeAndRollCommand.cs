/*
 * Brings a plate into a primer-roller module and then runs the prime-and-roll sequence on it.
 * RunAsync books the modules and starts a timing counter, then runs two chained tasks on the
 * shutdown token. The first retrieves the plate, unless it is already in a process module, and
 * stores it in the roller. The continuation runs clamp, prepare, optional fill, roll and home when
 * nothing errored, aborted or interrupted, and then sets the final task state. Aborts use two
 * reset events: AbortSpecificModule waits until filling is done before it calls Module.Abort, and
 * PrimeAndRoll then waits for that abort to finish and rethrows any exception it raised.
 */
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Helpers.Debugging.ExecutionTimeCounters;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Common;
using Flash.Module.Hand;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Common.ServiceResponse;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Motor;
using Flash.Infrastructure.Messaging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Flash.Features.Debugging.ExecutionTimeCounters;
using Flash.Features.Debugging.ExecutionTimeCounters.Extensions;
using Flash.Features.Debugging.ExecutionTimeCounters.SafeWrapper;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.PrimeAndRollCommand
{
  public class PrimeAndRollCommand : PrimerThermocyclerImagerCommandBase<PrimeAndRollTask, IPrimerRollerModule, PrimerRollerModuleState, ITriggerNotifier>
  {
    /// <summary>
    /// Set by AbortSpecificModule once Module.Abort has returned or thrown; PrimeAndRoll waits on
    /// it when aborted.
    /// </summary>
    private readonly ManualResetEventSlim _abortProcess;
    /// <summary>
    /// Set by PrimeAndRoll after filling; AbortSpecificModule blocks until then, so clamp, prepare
    /// and fill are never aborted midway.
    /// </summary>
    private readonly ManualResetEventSlim _waitForAbortableProcess;
    /// <summary>
    /// Holds the exception from Module.Abort so it can be rethrown on the PrimeAndRoll thread.
    /// </summary>
    private Exception _abortException;

    public PrimeAndRollCommand(
      IPrimerRollerModule primerRollerModule,
      IHandModule handModule,
      PrimeAndRollTask task,
      PlatePosition currentPlatePos,
      ITriggerNotifier notifier,
      IEnumerable<ITCModule> thermoCyclerModules,
      IBarcodeScannerModule barcodeScannerModule,
      ICSWLogger logger,
      IMessageBus messageBus,
      IBarcodesTracker barcodesTracker) : base(handModule, task, currentPlatePos, primerRollerModule, notifier, thermoCyclerModules, barcodeScannerModule, logger, messageBus, barcodesTracker)
    {
      // Both events start unsignaled and are not reset here, so each instance handles one abort
      // handshake.
      _waitForAbortableProcess = new ManualResetEventSlim(false);
      _abortProcess = new ManualResetEventSlim(false);
    }

    protected override ServiceResponseCode TaskAbortedErrorCode => ServiceResponseCode.PrimeAndRollWasAbortedPreviously;

    public override Task RunAsync()
    {
      Aborted = CommandTask.HasBeenAborted;
      BookModule();

      _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Start. {TaskState.Running}");
      NotifyTransportStart();

      // The root counter spans the whole command; retrieve, store and the process add
      // sub-counters, and the report is produced in the continuation.
      var executionTimeCounter = new SafeExecutionTimeCounter(new ExecutionTimeCounter());
      var primingRollingCommandCounter = executionTimeCounter.StartRootCounter("Prime and Roll Command", "total-primeAndRoll-command-all");
      return Task.Run(() =>
      {
        try
        {
          // A plate already in a process module needs no hand retrieval.
          bool skipRetrieving = CurrentPlatePosition.Module.ModuleType == ModuleType.ProcessModule;

          _logger.LogInfoForLogAnalyzer(BarcodeSection + " " +
                               (skipRetrieving
                                 ? "No need to retrieve. Plate already in "
                                 : "Retrieve plate from ") +
                                " " +
                                CurrentPlatePosition);
          if (!skipRetrieving)
          {
            using (primingRollingCommandCounter.StartSubCounterScope(
                     "Retrieve plate from " + CurrentPlatePosition.Module.Name, "plate-retrieve"))
            {
              Retrieve(CurrentPlatePosition, false, false);
            }
          }

          // The origin is released before storing, whether or not a retrieve took place.
          UnBookPlateOrigin();
          // The target is the roller module this command runs on.
          var targetPlatePos = new PlatePosition(Module);
          _logger.LogInfoForLogAnalyzer(BarcodeSection + " Store plate to " + targetPlatePos);
          using (primingRollingCommandCounter.StartSubCounterScope($"Store plate to {targetPlatePos}", "plate-store"))
          {
            Store(targetPlatePos, false);
          }
        }
        catch (Exception e)
        {
          _logger.LogException(e.Message, e);
          HandleTransportError(e);
        }
        finally
        {
          // Combines the abort from the start with one raised during transport before the
          // continuation reads the flags.
          CommandTask.HasBeenAborted = Aborted || AbortedDuringTransport;
          AfterRetrieveAndStorePlate();
        }
      }, SoftwareShutdownTokenSource.Token).ContinueWith(task =>
      {
        try
        {
          // A transport error skips the process, but the finally block still runs
          // AfterCommandExecution and logs the end.
          if (CommandTask.State == TaskState.Error)
          {
            return;
          }

          // An abort seen at this point came before or during transport, so it is marked as
          // handled there.
          if (Aborted)
          {
            AbortedDuringTransport = true;
          }

          if (!Aborted && !Interrupted)
          {
            // Set before processing starts, once the plate is in the roller.
            ProcessRunning = true;
            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Start. {TaskState.ProcessActionRunning}");

            NotifyTaskStart();
            try
            {
              using var executionCounter =
                primingRollingCommandCounter.StartSubCounterScope("PrimeAndRoll process", "prime-and-roll-process");
              PrimeAndRoll(executionCounter);
            }
            finally
            {
              // Logged and reported in the finally block, so timing is written even when the
              // process throws.
              _logger.LogInfo($"{BarcodeSection}. PrimingRolling - estimated step time: {TimeSpan.FromMilliseconds(CommandTask.TaskProgressInfo.EstimatedTotalStepTime)}");
              primingRollingCommandCounter.FinishCounting();
              executionTimeCounter.FinishAndGenerateReport(_logger);
            }

          }
          // Example: Aborted with AbortedDuringTransport gives Aborted. An abort that arrives
          // after the check above leaves AbortedDuringTransport false and gives AbortFailed.
          // Otherwise Interrupted gives Interrupted, and every remaining case gives Finished.
          CommandTask.State = Aborted ? (AbortedDuringTransport ? TaskState.Aborted : TaskState.AbortFailed): Interrupted? TaskState.Interrupted: TaskState.Finished;
        }
        catch (Exception commandException)
        {
          _logger.LogException(commandException.Message, commandException);
          // Also reached when PrimeAndRoll rethrows the exception captured from Module.Abort.
          HandleError(commandException);
        }
        finally
        {
          AfterCommandExecution();
          _logger.LogInfoForLogAnalyzer($"{BarcodeSection} End ({CommandTask.State}).");
        }
      }, SoftwareShutdownTokenSource.Token);
    }

    public override void InstrumentShutdownAbort()
    {
      _logger.LogInfoForLogAnalyzer(BarcodeSection + " Abortion due to instrument shut down requested.");
      // Only adds a log line before the base shutdown abort.
      base.InstrumentShutdownAbort();
    }

    protected override void AbortSpecificModule()
    {
      _logger.LogInfoForLogAnalyzer(BarcodeSection + " Abort requested.");

      _logger.LogInfoForLogAnalyzer(BarcodeSection + " wait for abort process.");
      // continue only when rolling command has signaled
      _waitForAbortableProcess.Wait();
      try
      {
        // The exception is captured rather than thrown, so _abortProcess is still set and
        // PrimeAndRoll is not left waiting forever.
        Module.Abort();
      }
      catch (Exception ex)
      {
        _abortException = ex;
      }

      _abortProcess.Set();
      _logger.LogInfoForLogAnalyzer(BarcodeSection + " Aborted.");
    }

    protected void PrimeAndRoll(ITimeSubCounterCreator counterCreator)
    {
      // The hand is released and the next task triggered before the module starts, so the hand can
      // serve other work during the process.
      HandModule.BookedBy = null;

      Notifier.TriggerProcessNextTask();

      _logger.LogInfoForLogAnalyzer(BarcodeSection + " Start clamping");
      using (counterCreator.StartSubCounterScope("Module.Clamp()", "clamp"))
      {
        Module.Clamp();
      }

      _logger.LogInfoForLogAnalyzer(BarcodeSection + " Preparing to roll");
      using (counterCreator.StartSubCounterScope("Module.PrepareToRoll()", "roll-preparation"))
      {
        Module.PrepareToRoll();
      }

      // With the automatic sealer, filling is skipped, but clamping and roll preparation still
      // run.
      if (!CommandTask.IsAutomaticSealerUsed)
      {
        _logger.LogInfoForLogAnalyzer(BarcodeSection + " Start filling");
        using (counterCreator.StartSubCounterScope("Module.Fill()", "fill"))
        {
          Module.Fill(CommandTask.Waypoints.ToArray());
        }
      }
      else
      {
        _logger.LogInfoForLogAnalyzer(BarcodeSection + " Filling skipped. Automatic sealer profile chosen.");
      }
      // From here on an abort may proceed; before this point AbortSpecificModule stays blocked.
      _waitForAbortableProcess.Set();

      // Each step checks Aborted first, so an abort arriving after rolling also skips homing.
      Execute(() => {
        _logger.LogInfoForLogAnalyzer(BarcodeSection + " Start rolling");
        using (counterCreator.StartSubCounterScope("Module.Roll()", "roll")){
          // Force and velocity come from the task and override the module's sequence defaults.
          Module.Roll(new SequenceOverrides {
            Force = CommandTask.Force,
            Velocity = CommandTask.Velocity });
        }
      });
      Execute(() =>
      {
        _logger.LogInfoForLogAnalyzer(BarcodeSection + " Homing module");
        using (counterCreator.StartSubCounterScope("Module.Home()", "home"))
        {
          Module.Home();
        }
      });

      // Waits for AbortSpecificModule to finish Module.Abort before returning, then rethrows its
      // failure to the continuation's catch.
      if (Aborted)
      {
        _abortProcess.Wait();
        if (_abortException != null)
        {
          throw _abortException;
        }
      }
    }
    /// <summary>
    /// Execute action if it is not aborted
    /// </summary>
    private void Execute(Action action)
    {
      if (!Aborted)
      {
        action();
      }
    }
    private void SetTaskErrorCodeToAborted()
    {
      CommandTask.ErrorCode = ServiceResponseCode.PrimeAndRollWasAbortedPreviously;
    }
  }
}
