/*
 * Polls a thermocycler module once per second while a maintenance task runs, pushing forward-only
 * progress into the task's report and then refreshing status and temperatures. Start and Stop
 * switch the timer on and off, and Dispose detaches the handler and releases the timer. One lock
 * serialises those calls with each tick.
 */
using System.Timers;
using Flash.Module.Thermocycler;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;

internal class TcMaintenanceWatchDog : IDisposable
{
    private readonly ITCModule _tcModule;
    private readonly TcMaintenanceTask _task;
    private readonly Action _updateAction;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread every 1000 ms until it is
    /// stopped.
    /// </summary>
    private readonly System.Timers.Timer _timer = new(1000);
    private readonly object _lock = new();

    public TcMaintenanceWatchDog(ITCModule tcModule, TcMaintenanceTask task, Action updateAction)
    {
        _tcModule = tcModule;
        _task = task;
        _updateAction = updateAction;
        _timer.Elapsed += OnElapsed;
    }

    public void Start()
    {
        lock (_lock)
        {
            _timer.Start();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _timer.Stop();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _timer.Stop();
            _timer.Elapsed -= OnElapsed;
            _timer.Dispose();
        }
    }

    private void OnElapsed(object? sender, ElapsedEventArgs e)
    {
        lock (_lock)
        {
            // Progress is accepted only when it is higher: with the report at 40, a reading of 35
            // is ignored, while a reading of 55 is stored and the update callback fires.
            if (_task.TaskProgressReport.ProgressPercentage < 100)
            {
                int newProgressPercentage = _tcModule.GetThermoMaintenanceStatus();
                if (newProgressPercentage > _task.TaskProgressReport.ProgressPercentage)
                {
                    _task.TaskProgressReport.ProgressPercentage = newProgressPercentage;
                    // The callback runs inside the lock, and Monitor locks are reentrant, so a
                    // Stop called from it on this thread takes effect at once; the Enabled checks
                    // below then skip the remaining reads.
                    _updateAction();
                }
            }

            //Exploit the condition where timer is stop during maintenance (process finished/timeout/error)
            //to decide to whether or not to continue the next TC module functions
            if (!_timer.Enabled)
                return;

            // Get thermocycler status
            _tcModule.GetThermoStatus();

            if (!_timer.Enabled) 
                return;

            // Get thermocycler sensors temperature
            _tcModule.GetThermoTemperature();

            if (!_timer.Enabled) 
                return;

            // Get thermocycler peltiers temperature
            _tcModule.GetThermoCyclerTemperatures();

            if (!_timer.Enabled) 
                return;

            // Get thermocycler cartridge temperature
            _tcModule.GetThermoCyclerCartridgeTemperatures();
        }
    }
}
