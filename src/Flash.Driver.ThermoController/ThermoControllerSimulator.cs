/*
 * Simulates a thermo controller on a background thread that ticks every 100 ms. Initialize starts
 * the thread, and Shutdown stops and joins it. While the controller is enabled, each tick counts
 * duty time, ramps the zones toward the targets set by SetTargetTemperature or
 * SetTargetGradientTemperature, and logs the temperatures every tenth tick. Callers and the tick
 * thread share all mutable state under _sync, and events are raised only after that lock is
 * released. Maintenance requests wait in a queue until the next tick, which completes them whether
 * or not the controller is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Driver.ThermoController
{
    /// <summary>
    ///     The thermo controller of the simulated instrument (<see cref="ThermoControllerType.Simulation" />). Once
    ///     enabled it ramps its zones to the set temperatures at the requested rate and reports
    ///     <see cref="TemperatureReached" />, and logs its temperatures every second of duty. A maintenance process
    ///     completes at its next step.
    /// </summary>
    public class ThermoControllerSimulator : IThermoController, ISimulatedDevice
    {
        /// <summary>
        /// One tick of the simulation; Ramp scales a ramp rate in deg C/s by this to get the change
        /// per tick.
        /// </summary>
        private const int STEP_MILLISECONDS = 100;
        /// <summary>
        /// Ten ticks make one second; duty time and logging count ticks taken while enabled, not
        /// wall-clock time.
        /// </summary>
        private const int STEPS_PER_SECOND = 1000 / STEP_MILLISECONDS;
        private const float ROOM_TEMPERATURE = 25f;

        private readonly object _sync = new();
        private readonly ThermoControllerSetting _setting;
        private readonly ICSWLogger _logger;
        private readonly List<CyclerMaintenanceType> _pendingMaintenance = new();
        /// <summary>
        /// Starts as one zone at room temperature; SetTargets resizes it to the number of targets,
        /// which lets Ramp index _targets with the same bound.
        /// </summary>
        private float[] _temperatures = { ROOM_TEMPERATURE };
        /// <summary>
        /// Null means no ramp is in progress; Step clears it once the target is reached, so
        /// TemperatureReached fires once per target set, and Disable clears it to stop a ramp.
        /// </summary>
        private float[] _targets;
        private float _rampRate;
        private bool _enabled;
        /// <summary>
        /// Ticks taken while enabled; CyclerDutyMinutes and CreateLog add them to the configured
        /// TotalDutyMinutes.
        /// </summary>
        private long _dutySteps;
        /// <summary>
        /// The last maintenance process id handed out; the first completion gets 1.
        /// </summary>
        private int _processId;
        private Thread _thread;
        /// <summary>
        /// Run reads this in its loop test without the lock; volatile makes a flag cleared by
        /// Shutdown visible to the tick thread.
        /// </summary>
        private volatile bool _running;

        public ThermoControllerSimulator(ThermoControllerSetting setting, ICSWLogger logger)
        {
            _setting = setting;
            _logger = logger;
        }

        public event EventHandler DeviceStarted;
        public event EventHandler RampingStarted;
        public event EventHandler<CyclerMaintenanceCompletedEventArgs> CyclerMaintenanceCompleted;
        public event EventHandler<TCFinalTemperaturesDto> TemperatureReached;
        public event EventHandler<TemperatureLoggingData> TemperatureLogUpdate;

        // the simulated cycler has no errors
        public event EventHandler<TCErrorCode> CyclerErrorOccurred { add { } remove { } }
        public event EventHandler<TCErrorCode> DeviceGenericErrorOccurred { add { } remove { } }

        public float MaxRampSpeed => _setting.MaxRampSpeed;
        public float MaxTemperature => _setting.MaxTemperature;
        public float MinAmbientTemperature => _setting.MinAmbientTemperature;
        public float MinRampSpeed => _setting.MinRampSpeed;
        public float MinTemperature => _setting.MinTemperature;
        public int EnableTimeout => _setting.EnableTimeout;
        public int RampingTimeoutPercentage => _setting.RampingTimeoutPercentage;
        public string TCDeviceID => _setting.TCDeviceID;
        public bool IsSimulatedDevice => true;

        public uint CyclerDutyMinutes
        {
            get
            {
                // Integer division truncates: 1250 ticks are 125 seconds and add 2 minutes.
                lock (_sync)
                    return _setting.TotalDutyMinutes + (uint)(_dutySteps / STEPS_PER_SECOND / 60);
            }
        }

        public override string ToString() => $"{nameof(ThermoControllerSimulator)} {TCDeviceID}";

        public void Initialize()
        {
            lock (_sync)
            {
                // Repeated calls while the thread runs start no second thread.
                if (_running)
                    return;

                _running = true;
                // A background thread does not keep the process alive.
                _thread = new Thread(Run) { IsBackground = true, Name = ToString() };
                _thread.Start();
            }
        }

        public void Shutdown()
        {
            Thread thread;
            lock (_sync)
            {
                // Clearing _running and _thread under the lock makes Run's loop test fail at its
                // next check.
                _running = false;
                _enabled = false;
                thread = _thread;
                _thread = null;
            }

            // The join happens outside the lock because the tick thread takes _sync in Step and
            // could not finish otherwise; skipping it on the tick thread itself lets an event
            // handler call Shutdown without waiting on its own thread.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void ClearFaults()
        {
        }

        public DiagnosticInfo GetDiagnosticInfo() => new CyclerDiagnosticInfo { Identifier = TCDeviceID };

        public int GetHardwareVersion() => 0;

        public string GetSerialNumber() => $"SIM-{TCDeviceID}";

        public Version GetVersion() => new(0, 0);

        public void Enable()
        {
            _logger.LogInfo($"{this}, Enable");
            lock (_sync)
                _enabled = true;
            DeviceStarted?.Invoke(this, EventArgs.Empty);
        }

        public void Disable()
        {
            _logger.LogInfo($"{this}, Disable");
            lock (_sync)
            {
                _enabled = false;
                // Dropping the targets stops the ramp; the zones keep their current temperatures,
                // since nothing moves them back toward room temperature.
                _targets = null;
            }
        }

        public void Restart()
        {
            _logger.LogInfo($"{this}, Restart");
            // Restart leaves the controller disabled, so ticks count no duty and ramp nothing
            // until Enable is called again.
            Disable();
            DeviceStarted?.Invoke(this, EventArgs.Empty);
        }

        public void EnableCalibrationCartridge() => _logger.LogInfo($"{this}, calibration cartridge enabled");

        public void DisableCalibrationCartridge() => _logger.LogInfo($"{this}, calibration cartridge disabled");

        public string GetCartridgeSerialNumber() => $"SIM-CARTRIDGE-{TCDeviceID}";

        public void GetCyclerCartridgeTemperatures()
        {
        }

        public byte GetCyclerMaintenanceStatus() => 0;

        public void GetCyclerTemperatures()
        {
        }

        public void GetStatus()
        {
        }

        public float GetTemperature()
        {
            lock (_sync)
                return _temperatures.Average();
        }

        public void SetTargetTemperature(float temperaturetarget, float rampRate) =>
            SetTargets(new[] { temperaturetarget }, rampRate);

        public void SetTargetGradientTemperature(float[] targetGradient, float rampRate) =>
            SetTargets(targetGradient, rampRate);

        public void StartMaintenanceProcess(CyclerMaintenanceType type)
        {
            _logger.LogInfo($"{this}, StartMaintenanceProcess {type}");
            lock (_sync)
                _pendingMaintenance.Add(type);
        }

        public void AbortMaintenanceProcess(CyclerMaintenanceType type)
        {
            _logger.LogInfo($"{this}, AbortMaintenanceProcess {type}");
            // Only requests still in the queue are removed; one already taken by a tick completes
            // anyway.
            lock (_sync)
                _pendingMaintenance.RemoveAll(t => t == type);
        }

        private void SetTargets(float[] targets, float rampRate)
        {
            _logger.LogInfo($"{this}, set temperature {string.Join("/", targets)} at {rampRate} deg C/s");
            lock (_sync)
            {
                // Every zone of the new set starts from the average of the old zones; for example,
                // one zone at 25 with targets 60/70 gives two zones at 25, ramping to 60 and 70.
                float current = _temperatures.Average();
                _temperatures = targets.Select(_ => current).ToArray();
                _targets = targets.ToArray();
                _rampRate = rampRate;
            }

            RampingStarted?.Invoke(this, EventArgs.Empty);
        }

        private void Run()
        {
            // Comparing _thread with the current thread also ends an old thread once Shutdown and
            // a new Initialize have replaced it.
            while (_running && Volatile.Read(ref _thread) == Thread.CurrentThread)
            {
                Thread.Sleep(STEP_MILLISECONDS);
                Step();
            }
        }

        private void Step()
        {
            TCFinalTemperaturesDto reached = null;
            TemperatureLoggingData log = null;
            List<CyclerMaintenanceCompletedEventArgs> completed;
            lock (_sync)
            {
                if (_enabled)
                {
                    _dutySteps++;
                    if (_targets != null && Ramp())
                    {
                        reached = new TCFinalTemperaturesDto { Temperatures = _temperatures.ToArray() };
                        _targets = null;
                    }

                    // Every tenth enabled tick, which is once per second of duty.
                    if (_dutySteps % STEPS_PER_SECOND == 0)
                        log = CreateLog();
                }

                // Maintenance completes on the first tick after it is requested, enabled or not,
                // and each completion gets the next process id.
                completed = _pendingMaintenance.Select(type => new CyclerMaintenanceCompletedEventArgs(++_processId, type)).ToList();
                _pendingMaintenance.Clear();
            }

            // These run on the tick thread after _sync is released, so handlers do not hold the
            // lock.
            if (reached != null)
                TemperatureReached?.Invoke(this, reached);
            if (log != null)
                TemperatureLogUpdate?.Invoke(this, log);
            foreach (var e in completed)
            {
                _logger.LogInfo($"{this}, maintenance process {e.ProcessID} ({e.Type}) completed");
                CyclerMaintenanceCompleted?.Invoke(this, e);
            }
        }

        // one step of the ramp; true when every zone is at its target
        private bool Ramp()
        {
            // Change per tick: at 2 deg C/s a zone moves 0.2 per tick, so going from 25 to 95
            // takes 350 ticks, about 35 seconds.
            float step = _rampRate * STEP_MILLISECONDS / 1000f;
            bool reached = true;
            for (int i = 0; i < _temperatures.Length; i++)
            {
                float difference = _targets[i] - _temperatures[i];
                // Snapping to the target when within one step makes the equality test below exact
                // and prevents overshoot.
                _temperatures[i] = Math.Abs(difference) <= step ? _targets[i] : _temperatures[i] + Math.Sign(difference) * step;
                reached &= _temperatures[i] == _targets[i];
            }

            return reached;
        }

        private TemperatureLoggingData CreateLog()
        {
            // The seconds are split into minutes added to the configured duty and a 0 to 59
            // counter; for example, 125 s gives 2 minutes and a counter of 5.
            long seconds = _dutySteps / STEPS_PER_SECOND;
            // The six logged zones map onto however many zones exist by wrapping: with one zone
            // all six report it, and with 60/70, L0, L2 and R1 report 60 while L1, R0 and R2
            // report 70.
            float Zone(int i) => _temperatures[i % _temperatures.Length];
            return new TemperatureLoggingData
            {
                DutyMinutes = _setting.TotalDutyMinutes + (uint)(seconds / 60),
                DutyCounter = (byte)(seconds % 60),
                TemperatureL0 = Zone(0),
                TemperatureL1 = Zone(1),
                TemperatureL2 = Zone(2),
                TemperatureR0 = Zone(3),
                TemperatureR1 = Zone(4),
                TemperatureR2 = Zone(5)
            };
        }
    }
}
