/*
 * Shared base for instrument modules. It holds identity, the current state, a latched error code,
 * a temporary error and an excluded flag, and it provides the plumbing for self-tests and
 * diagnostics. Every state change goes through ChangeState, which logs the change and raises
 * OnStateChanged. SetFault stores a code and moves the module to the subclass's StateOnFault;
 * ClearFault undoes this by resetting the codes, clearing device faults and moving to
 * StateAfterClearFault. Subclasses supply the error codes, the fault states, device information
 * and diagnostics, while StateTransition hands out transitions bound to this module.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Flash.Common.ServiceResponse;
using Flash.DataModel;
using Flash.DataModel.Modules;
using Talbetra.Flash.Driver.Diagnostics;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Module.Common.States;

namespace Flash.Module.Common
{
    public abstract class ModuleBase<TStateType> : IModule<TStateType>, ISelfTestModule
    {
        protected readonly ICSWLogger _logger;
        private IEnumerable<DeviceBasicInfo> _deviceInfos;

        protected ModuleBase(ModuleType moduleType, int id, ICSWLogger logger)
        {
            ModuleType = moduleType;
            ID = id;
            _logger = logger;

            // The module starts in default(TStateType); for ModuleState that is Uninitialized, the
            // first member with value 0.
            CurrentState = default;

            // Only RailLeft and LocatorVision put the id in their names. For example, RailLeft
            // with id 0 gives Name "RailLeft0" and FriendlyName "RAILLEFT [1]" after the
            // upper-casing below; other types use the bare type name.
            var isBaseModule = moduleType is ModuleType.RailLeft or ModuleType.LocatorVision;

            Name = isBaseModule ? $"{moduleType}{id}" : moduleType.ToString();

            FriendlyName = isBaseModule ? $"{moduleType} [{id + 1}]" : moduleType.ToString();

            FriendlyName = FriendlyName.ToUpperInvariant();
        }

        public ICommand BookedBy { get; set; }

        /// <summary>
        /// True whenever any command is assigned to BookedBy; setting BookedBy back to null
        /// releases the booking.
        /// </summary>
        public bool Booked => BookedBy != null;

        public int ID { get; }

        public ModuleType ModuleType { get; }

        /// <summary>
        /// Set by SetFault and reset to Ok only by ClearFault.
        /// </summary>
        public ServiceResponseCode ErrorCode { get; private set; }

        public string Name { get; set; }

        public TStateType CurrentState { get; private set; }

        public abstract ServiceResponseCode GenericErrorCode { get; }

        public abstract ServiceResponseCode StillDetectedError { get; }

        public abstract ServiceResponseCode NotDetectedError { get; }

        protected abstract TStateType StateAfterClearFault { get; }

        protected abstract TStateType StateOnFault { get; }

        public bool Excluded { get; private set; }

        public ServiceResponseCode TemporaryError { get; private set; }

        private string FriendlyName { get; }

        /// <summary>
        /// Uses the default equality of the state type, so an alias that shares StateOnFault's
        /// value also counts as faulted.
        /// </summary>
        public bool IsFaulted => EqualityComparer<TStateType>.Default.Equals(CurrentState, StateOnFault);

        public event EventHandler OnFaultCleared;
        
        public event EventHandler<ModuleStateChangedEventArgs<TStateType>> OnStateChanged;

        /// <summary>
        /// Each read builds a new transition, so the begin, end and callback settings of one chain
        /// never carry over into another.
        /// </summary>
        protected ModuleStateTransition<TStateType> StateTransition => new(this);

        public virtual IReadOnlyList<ModuleDebugInfo> GetDebugInfos()
        {
            return new[]
            {
                new ModuleDebugInfo("Name", Name),
                new ModuleDebugInfo("FriendlyName", FriendlyName),
                new ModuleDebugInfo("ModuleType", ModuleType.ToString()),
                new ModuleDebugInfo("ID", ID.ToString()),
                new ModuleDebugInfo("IsFaulted", IsFaulted.ToString()),
                new ModuleDebugInfo("CurrentState", CurrentState.ToString()),
                new ModuleDebugInfo("ErrorCode", ErrorCode.ToString()),
                new ModuleDebugInfo("BookedBy", BookedBy?.GetType().Name ?? "not booked")
            };
        }

        /// <summary>
        /// Assigns and notifies even when newState equals the current state. Handlers run
        /// synchronously on the calling thread before this method returns.
        /// </summary>
        protected internal void ChangeState(TStateType newState, string reason = null, bool playSoundWhenError = true)
        {
            _logger.LogInfo($"{ModuleType} ChangeState {CurrentState} ==> {newState}");
            CurrentState = newState;
            OnStateChanged?.Invoke(this,
                new ModuleStateChangedEventArgs<TStateType>(this, newState, reason, playSoundWhenError));
        }

        protected abstract void ClearDeviceFaults();

        protected abstract IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo();

        protected virtual IList<MotorDiagnosticInfo> GetMotorDiagnostics()
        {
            return new List<MotorDiagnosticInfo>();
        }

        protected abstract DiagnosticInfo GetDiagnosticInfo();

        protected virtual void SelfTest(IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancellationToken)
        {
            // The motor sections appear only when a subclass returns diagnostics; with the base's
            // empty list, only the plate sensor section is reported.
            var motorDiagnosticInfos = GetMotorDiagnostics();
            if (motorDiagnosticInfos.Count > 0)
            {
                progressReport.Report(InstrumentTestReport.PreProcess("# Board TEMPERATURE check"));

                foreach (var motoDiagnosticInfo in motorDiagnosticInfos)
                {
                    var result = InstrumentTestReport.Success(motoDiagnosticInfo.Identifier + ": " + motoDiagnosticInfo.BoardTemperatureInfo);
                    progressReport.Report(result);
                }

                progressReport.Report(InstrumentTestReport.PreProcess("# EXT POWER check"));

                foreach (var motoDiagnosticInfo in motorDiagnosticInfos)
                {
                    var result = InstrumentTestReport.Success(motoDiagnosticInfo.Identifier + ": " + motoDiagnosticInfo.ExternalPowerInfo);
                    progressReport.Report(result);
                }

                progressReport.Report(InstrumentTestReport.PreProcess("#LIGHT FORK check"));

                foreach (var motoDiagnosticInfo in motorDiagnosticInfos)
                {
                    var result = InstrumentTestReport.Success(motoDiagnosticInfo.Identifier + ": MotorStatus: " + motoDiagnosticInfo.MotorStatus);
                    progressReport.Report(result);
                }

                progressReport.Report(InstrumentTestReport.PreProcess("#MOTOR ERROR check"));

                foreach (var motoDiagnosticInfo in motorDiagnosticInfos)
                {
                    // A MotorError equal to the text "0" is left out of the report; any other
                    // value is reported as a Success entry.
                    if (motoDiagnosticInfo.MotorError != "0")
                    {
                        var result = InstrumentTestReport.Success(motoDiagnosticInfo.Identifier + ": MotorError: " + motoDiagnosticInfo.MotorError);
                        progressReport.Report(result);
                    }
                }
            }


            progressReport.Report(InstrumentTestReport.PreProcess("# PLATE SENSOR check"));
            SelfTestPlateSensorCheck(progressReport, cancellationToken);
        }

        protected virtual void SelfTestExtended(IProgress<InstrumentTestReport> progressReport,
            CancellationToken cancellationToken)
        {
        }

        protected virtual void SelfTestPlateSensorCheck(IProgress<InstrumentTestReport> progressReport, 
            CancellationToken cancellationToken)
        {
        }

        public void ClearFault()
        {
            try
            {
                // ErrorCode is set to Ok first. If ClearDeviceFaults then throws, the state change
                // and the later resets do not happen, and the exception is logged and rethrown.
                ErrorCode = ServiceResponseCode.Ok;

                ClearDeviceFaults();
               
                ChangeState(StateAfterClearFault);
                
                SetTemporaryError(ServiceResponseCode.Ok);
                
                SetExcluded(false);
                
                // Raised last, after the state, the temporary error and the exclusion flag have
                // all been reset.
                OnFaultCleared?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogException("Clear fault operation attempt failed!.", ex);
                throw;
            }
        }

        public IEnumerable<DeviceBasicInfo> GetDevicesInfo()
        {
            // Device info is fetched once and then cached until ResetDevicesInfo refetches it; a
            // null result is not treated as cached, so the next call fetches again.
            if (_deviceInfos != null)
            {
                return _deviceInfos;
            }
            _deviceInfos = GetDeviceBasicInfo();
            return _deviceInfos;
        }

        public string GetDiagnostics()
        {
            return GetDiagnosticInfo().ToString();
        }

        public void ResetDevicesInfo()
        {
            _deviceInfos = GetDeviceBasicInfo();
        }

        public void SetFault(ServiceResponseCode errorCode)
        {
            // An Ok code is ignored, so passing a success code never moves the module into the
            // fault state or changes ErrorCode.
            if (errorCode == ServiceResponseCode.Ok)
                return;

            _logger.LogError($"{Name}, Error occurred, Set state to fault ({errorCode}).");
            ErrorCode = errorCode;
            ChangeState(StateOnFault);
        }

        /// <summary>
        /// Behaves like the other overload, but passes the caller's sound flag on to the
        /// state-change event arguments.
        /// </summary>
        public void SetFault(ServiceResponseCode errorCode, bool playSoundWhenError)
        {
            if (errorCode == ServiceResponseCode.Ok)
                return;

            _logger.LogError($"{Name}, Error occurred, Set state to fault ({errorCode}).");
            ErrorCode = errorCode;
            ChangeState(StateOnFault, playSoundWhenError:playSoundWhenError);
        }

        public void StartSelfTest(IProgress<InstrumentTestReport> progressReport, bool isExtendedTest,
            CancellationToken cancellationToken)
        {
            progressReport.Report(InstrumentTestReport.PreProcess($"## Module {FriendlyName} SELF test"));
            SelfTest(progressReport, cancellationToken);

            // Read after SelfTest has run, so a fault raised during the basic test also blocks the
            // extended test.
            var isModuleFaulted = IsFaulted;

            // A faulted module still runs the basic test; the fault is only reported afterwards
            // with its code.
            if (isModuleFaulted)
            {
                progressReport.Report(InstrumentTestReport.PreProcess(
                    $"#ERR: module is in FAULTED state (CODE: {ErrorCode})"));
            }

            if (isExtendedTest)
            {
                progressReport.Report(InstrumentTestReport.PreProcess($"## Module {FriendlyName} EXTENDED SELF test"));
                if (isModuleFaulted)
                {
                    progressReport.Report(InstrumentTestReport.PreProcess(
                        $"#ERR: extended test cannot be run on a faulted state"));
                    progressReport.Report(InstrumentTestReport.PreProcess($"#ERR: Please clear the fault and restart the instrument"));
                }
                else
                    SelfTestExtended(progressReport, cancellationToken);
            }
        }

        /// <summary>
        /// Only logs and stores the code; ClearFault resets it to Ok.
        /// </summary>
        public void SetTemporaryError(ServiceResponseCode errorCode)
        {
            _logger.LogWarn(
                $"Setting temporary error for module {Name} to {errorCode}. Handling subsequent error.");
            TemporaryError = errorCode;
        }

        public void SetExcluded(bool excluded)
        {
            // Logs "Excluding" or "Restoring" according to the flag.
            _logger.LogWarn($"{(excluded ? "Excluding" : "Restoring")} module {Name}.");
            Excluded = excluded;
        }
    }
}
