/*
 * Runs as a hosted background service that, every 15 minutes, homes the instrument's hand when it
 * is idle. Each tick checks the hand module and the task sequencer, and calls HomeIfNeeded only
 * when the hand is free, no plates are running and the hand holds no plate. Homing errors are
 * logged and the loop keeps going.
 */
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Module.Hand;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.Hosting;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.BackgroundWorkers
{
    public class HandHomingWorker : BackgroundService
    {
        private const int BACKGROUND_JOB_INTERVAL_IN_MINUTES = 15;
        private readonly IHandModule _handModule;
        private readonly ITaskSequencer _taskSequencer;
        private readonly ICSWLogger _cswLogger;

        public HandHomingWorker(IInstrumentModules modules, ITaskSequencer taskSequencer, ICSWLogger cswLogger)
        {
            _handModule = modules.Hand;
            _taskSequencer = taskSequencer;
            _cswLogger = cswLogger;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // StartNew returns a Task<Task> for the async loop; Unwrap makes the host wait on the
            // whole loop rather than just its first await.
            return Task.Factory.StartNew(() => WorkerLoop(cancellationToken), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current).Unwrap();
        }

        private async Task WorkerLoop(CancellationToken cancellationToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(BACKGROUND_JOB_INTERVAL_IN_MINUTES));

            // The first check comes 15 minutes after start, not at startup; cancellation ends the
            // loop by throwing.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                _cswLogger.LogDebug($"{nameof(HandHomingWorker)} executed checking conditions for trigger hand homing.");

                // All three conditions must hold, so a running plate or a held plate skips homing
                // until a later tick.
                if (_handModule.Free && !_taskSequencer.IsAnyRunningPlates() && !_handModule.HasPlate())
                {
                    _cswLogger.LogDebug($"{nameof(HandHomingWorker)} will home the hand if needed");
                    try
                    {
                        _handModule.HomeIfNeeded();
                    }
                    catch (Exception e)
                    {
                        // Catching here keeps one failed homing from ending the loop.
                        _cswLogger.LogException($"{nameof(HandHomingWorker)} hand homing failed", e);
                    }
                }
            }
        }
    }
}
