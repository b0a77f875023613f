/*
 * Runs one drawer unit: a two-state arm that ejects and retracts, and a list of slots whose plate
 * presence is tracked from per-slot sensor readings. Eject takes a "before" sensor reading and
 * Retract or homing takes an "after" reading. PerformPlateRecognitionInSlots then reconciles the
 * two per slot, falling back to a barcode-scanner request over the message bus when a reading
 * failed. Slot presence flags are persisted through the config saver whenever they change. Arm and
 * slot events are subscribed in Initialize, re-raised with the module as sender, and unsubscribed
 * on shutdown. Rapid push requests are throttled into a fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel;
using Flash.DataModel.Modules;
using Flash.Driver.TwoStateArm;
using Flash.Features.Business.HardwareStatistics.Abstractions.Statistics.Drawer;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Maintenance.SelfTesting.Abstractions;
using Flash.Module.Common;
using Flash.Module.Drawer.Interfaces;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Illuminator;
using Talbetra.Flash.Driver.Sensor;
using Talbetra.Flash.Driver.Utility;

// ReSharper disable once CheckNamespace
namespace Flash.Module.Drawer
{
    public partial class DrawerModule : ModuleBase<DrawerModuleState>, IDrawerModule
    {
        /// <summary>
        /// Shared status object; UpdateDrawerPlatesStatusFile overwrites its SlotsStatus entries by
        /// SlotIndex before saving it.
        /// </summary>
        private readonly DrawerSlotsStatus _drawerSlotsStatuses;

        private readonly IConfigFileSaver _configFileSaver;

        private readonly IMessageBus _messageBus;

        /// <summary>
        /// Built once in the constructor from hex strings, so SetHmiLed only does a dictionary
        /// lookup; an event with no entry throws KeyNotFoundException there.
        /// </summary>
        private readonly IDictionary<HmiLedEvent, LedColor> _hmiLedEventMap;

        /// <summary>
        /// Guards _lastRequestEvent and _spamRequestCounter, which are updated from the arm's
        /// ChangeStateRequested handler.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Starts at DateTime default, so the first request is always more than 200 ms after it and
        /// resets the counter to 0.
        /// </summary>
        private DateTime _lastRequestEvent;

        /// <summary>
        /// Counts consecutive retract requests arriving less than 200 ms apart; above 5 the module
        /// is faulted.
        /// </summary>
        private int _spamRequestCounter;

        public event EventHandler<DrawerButtonPressedEventArgs> DrawerButtonPressed;

        public event EventHandler<DrawerPlateDetectionChangedEventArgs> DrawerSlotPlateDetectionChanged;

        public event EventHandler<DrawerPushedEventArgs> DrawerPushed;

        public event EventHandler<DrawerSlotStatusChanged> DrawerSlotStatusChanged;

        public DrawerModule
        (
            int id,
            Axis1DTwoStateArm drawerArm,
            List<IDrawerSlot> slots,
            IDictionary<HmiLedEvent, string> hmiLedEventMap,
            DrawerSlotsStatus drawerSlotsStatuses,
            ICSWLogger logger,
            IConfigFileSaver configFileSaver,
            IMessageBus messageBus
        ) : base(ModuleType.Drawer, id, logger)
        {
            Slots = slots;
            _configFileSaver = configFileSaver;
            _messageBus = messageBus;
            // Keys are kept, only the values are converted, so every HmiLedEvent in the input map
            // stays available to SetHmiLed.
            _hmiLedEventMap = hmiLedEventMap.ToDictionary(item => item.Key, item => LedColor.FromHexColor(item.Value));
            _drawerSlotsStatuses = drawerSlotsStatuses;
            DrawerArm = drawerArm;
        }

        public Axis1DTwoStateArm DrawerArm { get; }

        public List<IDrawerSlot> Slots { get; }

        public bool IsExternallyBooked { get; private set; }

        /// <summary>
        /// Null until the first ReleaseExternalBooking; that sets it false, and
        /// SetAsNotifiedAfterBookRelease sets it true only while no booking is held.
        /// </summary>
        public bool? HasBeenNotifiedAfterBookRelease { get; private set; }

        /// <summary>
        /// One code per slot, in the order of the Slots list, re-evaluated on each enumeration.
        /// </summary>
        public IEnumerable<ServiceResponseCode> SlotsErrorCode => Slots.Select(x => x.Status);

        /// <inheritdoc cref="IDrawerState.SlotCount" />
        public int SlotCount => Slots.Count;

        public override ServiceResponseCode GenericErrorCode => ServiceResponseCode.DrawerGenericError;

        public override ServiceResponseCode StillDetectedError => ServiceResponseCode.DrawerHomingStillDetectedError;

        public override ServiceResponseCode NotDetectedError => ServiceResponseCode.DrawerHomingNotDetectedError;

        /// <summary>
        /// After a fault is cleared the module goes back to Initializing rather than to an idle
        /// state.
        /// </summary>
        protected override DrawerModuleState StateAfterClearFault => DrawerModuleState.Initializing;

        protected override DrawerModuleState StateOnFault => DrawerModuleState.InternalServiceError;

        /// <summary>
        /// Only the drawer arm's base actuator is cleared; slot sensors and LEDs are not touched.
        /// </summary>
        protected override void ClearDeviceFaults()
        {
            _logger.LogInfo($"Module, {Name}, Clearing {Name} devices.");
            DrawerArm.Actuator.BaseActuator.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");
        }

        protected override IEnumerable<DeviceBasicInfo> GetDeviceBasicInfo()
        {
            return new[]
            {
                DeviceBasicInfo.Create
                (
                    DrawerArm.Actuator.Name,
                    DrawerArm.Actuator.GetVersion,
                    DrawerArm.Actuator.GetSerialNumber,
                    DrawerArm.Actuator.GetHardwareVersion,
                    _logger
                )
            };
        }

        /// <summary>
        /// Sensor diagnostics are keyed by SlotIndex, so two slots sharing an index would leave
        /// only the later entry.
        /// </summary>
        protected override DiagnosticInfo GetDiagnosticInfo()
        {
            // Initialize DrawerModuleDiagnosticInfo
            var result = new DrawerModuleDiagnosticInfo
            {
                Identifier = Name,
                DrawerArm = DrawerArm.GetDiagnosticInfo(),
                PlateDetectionSensors = new Dictionary<int, SensorDiagnosticInfo>()
            };
            // Iterate through each slot
            foreach (var slot in Slots)
            {
                // Only the plate sensor is collected here; the sealing sensor is reported
                // separately in SelfTestPlateSensorCheck.
                result.PlateDetectionSensors[slot.SlotIndex] = slot.PlateSensor.GetDiagnosticInfo();
            }

            return result;
        }

        protected override IList<MotorDiagnosticInfo> GetMotorDiagnostics()
        {
            // Motor diagnostics come only from the drawer arm, since the slots carry no motors.
            return DrawerArm.GetDiagnosticInfo().MotorDiagnostics.ToList();
        }

        /// <summary>
        /// Home runs inside try so that the finally block still reports every motor's homing data
        /// when homing throws. The exception then propagates after the reports. Each motor yields
        /// five Success reports whatever its home status says.
        /// </summary>
        protected override void SelfTestExtended(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            try
            {
                Home();
            }
            finally
            {
                ArmDiagnosticInfo diagnosticInfo = DrawerArm.GetDiagnosticInfo();
                foreach (var motor in diagnosticInfo.MotorDiagnostics)
                {
                    var results = new[]
                    {
                        $"{motor.Identifier}: homeStatus={motor.HomeStatus}",
                        $"{motor.Identifier}: homeFlag={motor.HomeFlagPosition}",
                        $"{motor.Identifier}: homePos={motor.HomePosition}",
                        $"{motor.Identifier}: posAfterHome={motor.PositionAfterHome}",
                        $"{motor.Identifier}: encoderPos={motor.EncoderPositionAfterHome}"
                    };

                    foreach (var result in results)
                    {
                        progressReport.Report(InstrumentTestReport.Success(result));
                    }
                }
            }
        }

        /// <summary>
        /// Plate presence is the cached IsPlatePresentInSlot flag, not a fresh sensor read. A
        /// sealing sensor failure is only logged, so the loop goes on and the slot's detectPlate
        /// line is still reported.
        /// </summary>
        protected override void SelfTestPlateSensorCheck(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            foreach (var slot in Slots)
            {
                var sensorIdentifier = slot.PlateSensor.GetDiagnosticInfo().Identifier;
                var detectPlate = slot.IsPlatePresentInSlot;

                _logger.LogInfo($"checking slot {slot.SlotIndex}");
                try
                {
                    var sealingSensorRgbValue = slot.SealingSensor.GetDiagnosticInfo();
                    _logger.LogInfo($"Identifier: {sealingSensorRgbValue.Identifier}, Sealing sensor returned rgb value: {sealingSensorRgbValue.PlateRgb}");
                    progressReport.Report(InstrumentTestReport.Success($"{sealingSensorRgbValue.Identifier}: Rgb: {sealingSensorRgbValue.PlateRgb}"));
                }
                catch (Exception e)
                {
                    _logger.LogError("Error Sealing sensor returned rgb value --- ", e);
                }

                progressReport.Report(InstrumentTestReport.Success($"{sensorIdentifier}: detectPlate={detectPlate}"));
            }
        }

        /// <summary>
        /// Allowed only from IdleRetracted or Idle. The "before" sensor snapshot is taken while the
        /// drawer is still in, then the arm is activated. Any failure in either step is rethrown as
        /// DrawerMovingError.
        /// </summary>
        public void Eject()
        {
            StateTransition
                .Prerequisite
                .Any(DrawerModuleState.IdleRetracted, DrawerModuleState.Idle)
                .Begin(DrawerModuleState.Moving)
                .End(DrawerModuleState.IdleEjected)
                .Execute
                (
                    () =>
                    {
                        try
                        {
                            // clear=true discards values left from the previous cycle.
                            // skipScanOnError=true means a failed read only marks BeforeHasError,
                            // with a scan result of false and no barcode request.
                            ReadCurrentToFSensorsValues(DrawerSensorContext.ScannedBeforeSequence, true, true);

                            DrawerArm.Activate();
                        }
                        catch (Exception e)
                        {
                            throw new ServiceResponseException
                            (
                                $"Error occurred when ejecting drawer{ID} module",
                                ServiceResponseCode.DrawerMovingError,
                                e
                            );
                        }
                    }
                );
        }

        /// <summary>
        /// Indexes Slots by list position; an index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException from the list.
        /// </summary>
        public ServiceResponseCode GetSlotStatus(int slot)
        {
            return Slots[slot].Status;
        }

        /// <summary>
        /// Only valid from NotInitialized, which also keeps SubscribeEvents from attaching the
        /// handlers twice.
        /// </summary>
        public void Initialize()
        {
            StateTransition
                .Prerequisite
                .Any(DrawerModuleState.NotInitialized)
                .Begin(DrawerModuleState.Initializing)
                .Execute
                (
                    () =>
                    {
                        try
                        {
                            DrawerArm.Initialize();
                            // Subscribed only after the arm initializes successfully;
                            // ShutdownDevices detaches the same handlers.
                            SubscribeEvents();
                        }
                        catch (Exception e)
                        {
                            // Logged here as well as wrapped, so the original failure is recorded
                            // even if the caller only inspects the DrawerInitializingError code.
                            _logger.LogException("Error occurred when initializing drawer module", e);
                            throw new ServiceResponseException
                            (
                                "Error occurred when initializing drawer module",
                                ServiceResponseCode.DrawerInitializingError,
                                e
                            );
                        }
                    }
                );
        }

        /// <summary>
        /// Returns the cached flag without touching the sensor; out-of-range indices throw, unlike
        /// IsPlateInSlot.
        /// </summary>
        public bool IsPlateExist(int slotIndex)
        {
            return Slots[slotIndex].IsPlatePresentInSlot;
        }

        /// <inheritdoc/>
        public bool IsPlateExist(int slotIndex, out ServiceResponseCode errorCode)
        {
            // Both values are read from the slot's cached state; no sensor access happens.
            errorCode = Slots[slotIndex].Status;
            return Slots[slotIndex].IsPlatePresentInSlot;
        }

        /// <inheritdoc/>
        public bool HasPlateInSlot(int slotIndex)
        {
            // Unlike IsPlateExist, this takes a fresh sensor reading before evaluating. The
            // "changed" part of the check result is discarded.
            IDrawerSlot slot = Slots[slotIndex];

            slot.ReadCurrentToFSensorValue();

            (_, bool platePresence) = slot.PerformPlateInSlotCheck();

            return platePresence;
        }

        /// <inheritdoc/>
        /// <summary>
        /// Note that the method will return null value if an error occurs,
        /// </summary>
        public bool? IsTopSealExist(int slotIndex, out ServiceResponseCode errorCode)
        {
            // Null means the sealing sensor threw a ServiceResponseException, whose code is
            // returned in errorCode; any other exception propagates.
            return GetDetectionSensorValue(Slots[slotIndex].SealingSensor, slotIndex, out errorCode);
        }

        /// <summary>
        /// Can only mark slots as occupied, never clear them: null and false entries are skipped.
        /// On a count mismatch nothing changes and nothing is saved. Example: slots [false, true,
        /// false] with input [true, null, false] sets slot 0 to true, sets hasChanged, and saves
        /// the file.
        /// </summary>
        public void SetPlateRecognitionInSlots(IReadOnlyCollection<bool?> platePresence)
        {
            if (platePresence.Count != Slots.Count)
            {
                _logger.LogWarn($"Module {Name}, plate presence count mismatch, expected: {Slots.Count}, actual: {platePresence.Count}");
                return;
            }

            var hasChanged = false;
            for (var i = 0; i < Slots.Count; i++)
            {
                if (!platePresence.ElementAt(i).GetValueOrDefault(false))
                {
                    continue;
                }

                // Becomes true once any slot flips from empty to occupied; a slot that was already
                // true does not trigger a save.
                hasChanged = (!Slots[i].IsPlatePresentInSlot) || hasChanged;
                Slots[i].IsPlatePresentInSlot = true;
            }

            if (hasChanged)
            {
                UpdateDrawerPlatesStatusFile();
            }
        }

        /// <summary>
        /// Reconciles each slot's before/after sensor state into IsPlatePresentInSlot, choosing a
        /// branch by which of the two reads failed. The status file is saved if any slot reports a
        /// change. The sensor context is always cleared at the end unless an exception escapes
        /// first.
        /// </summary>
        public void PerformPlateRecognitionInSlots(bool skipScanOnError = false)
        {
            var hasChanged = false;

            foreach (var slot in Slots)
            {
                bool? hasChangedInScan = null;
                switch (slot.SensorState)
                {
                    // Both reads failed, so the sensors cannot decide. Only an after-scan result
                    // updates presence. A null PlateChanged leaves hasChangedInScan null, which is
                    // logged below.
                    case { BeforeHasError: true, AfterHasError: true }:
                        {
                            hasChangedInScan = slot.SensorState.PlateChanged;
                            if (slot.SensorState.ScanResultPlatePresenceAfter.HasValue)
                            {
                                slot.IsPlatePresentInSlot = slot.SensorState.ScanResultPlatePresenceAfter.Value;
                            }

                            break;
                        }
                    // Successful read on before and after.
                    case { BeforeHasError: false, AfterHasError: false }:
                        {
                            // Both reads succeeded, so the slot compares them itself; Item1 is the
                            // changed flag.
                            hasChangedInScan = slot.PerformPlateInSlotCheck().Item1;
                            break;
                        }
                    // Read error on before, successful on after.
                    case { BeforeHasError: true, AfterHasError: false }:
                        {
                            // With skipScanOnError true, no scan is requested and the result is
                            // false, so the slot is marked empty.
                            bool plateFoundViaScan = !skipScanOnError &&
                                                     ForcePlateSlotRecognitionWithBarcodeScanner
                                                     (
                                                         slot.SlotIndex,
                                                         $"PlateRecognition inconsistency. bef:{slot.SensorState.BeforeHasError} aft:{slot.SensorState.AfterHasError}."
                                                     );

                            // Set Scan results so that the state machine can decide what to do if error does not allow recognition
                            slot.SensorState.ScanResultPlatePresenceAfter = plateFoundViaScan;
                            // Forced to true so the after state is treated as scan-derived, not
                            // sensor-derived, by anything reading SensorState later.
                            slot.SensorState.AfterHasError = true;

                            slot.IsPlatePresentInSlot = plateFoundViaScan;

                            // PlateChanged is nullable; a false or null value leaves
                            // hasChangedInScan null, which is then logged as a warning rather than
                            // counted.
                            if (slot.SensorState.PlateChanged is true)
                            {
                                hasChangedInScan = true;
                            }

                            break;
                        }
                    // Successful read on before, read error on after.
                    case { BeforeHasError: false, AfterHasError: true }:
                        {
                            // Only an available after-scan result updates presence. The slot
                            // always counts as changed, so the status file is rewritten.
                            if (slot.SensorState.ScanResultPlatePresenceAfter.HasValue)
                            {
                                slot.IsPlatePresentInSlot = slot.SensorState.ScanResultPlatePresenceAfter.Value;
                            }

                            hasChangedInScan = true;
                            break;
                        }
                }

                _logger.LogInfo
                (
                    $"D{ID}S{slot.SlotIndex} :: BeforeHasError: {slot.SensorState.BeforeHasError} | AfterHasError: {slot.SensorState.AfterHasError}. " +
                    $"{(slot.SensorState.BeforeHasError is true ? $"BeforeScanBarcodeResult: {slot.SensorState.ScanResultPlatePresenceBefore} | " : "")}" +
                    $"{(slot.SensorState.AfterHasError is true ? $"AfterScanBarcodeResult: {slot.SensorState.ScanResultPlatePresenceAfter}" : "")}. "
                );

                // A null result is logged but does not reset hasChanged gathered from earlier
                // slots.
                if (hasChangedInScan is null)
                {
                    _logger.LogWarn($"Module {Name}, Null value for plate distance measurement in drawer {ID} on slot {slot.SlotIndex}");
                }
                else
                {
                    hasChanged = hasChanged || hasChangedInScan.Value;
                }
            }

            if (hasChanged)
            {
                UpdateDrawerPlatesStatusFile();
            }

            // Runs even when nothing changed, so the next Eject starts from an empty before/after
            // state.
            ClearSensorContextState();
        }

        /// <summary>
        /// For each slot, optionally clears the stored value, then reads the sensor. The read
        /// outcome is recorded in the before or after flags chosen by context. Only a
        /// SensorException with GenericError is caught. Any other exception, including the
        /// out-of-range context on the success path, stops the loop and leaves later slots unread.
        /// </summary>
        public void ReadCurrentToFSensorsValues(DrawerSensorContext context, bool clear = false, bool skipScanOnError = false)
        {
            foreach (var slot in Slots)
            {
                if (clear)
                {
                    slot.ClearToFSensorValue();
                }

                try
                {
                    slot.ReadCurrentToFSensorValue();

                    switch (context)
                    {
                        case DrawerSensorContext.ScannedBeforeSequence:
                            slot.SensorState.BeforeHasError = false;
                            break;
                        case DrawerSensorContext.ScannedAfterSequence:
                            slot.SensorState.AfterHasError = false;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(context), context, null);
                    }
                }
                catch (SensorException e) when (e.ErrorType is SensorError.GenericError)
                {
                    // A barcode scan is requested only when skipScanOnError is false; otherwise
                    // the recorded scan result is false.
                    var scanResult = !skipScanOnError && ForcePlateSlotRecognitionWithBarcodeScanner(slot.SlotIndex, $"GenericError during reading {context} on D{ID}S{slot}.");
                    switch (context)
                    {
                        case DrawerSensorContext.ScannedBeforeSequence:
                            slot.SensorState.BeforeHasError = true;
                            slot.SensorState.ScanResultPlatePresenceBefore = scanResult;
                            break;
                        case DrawerSensorContext.ScannedAfterSequence:
                            slot.SensorState.AfterHasError = true;
                            slot.SensorState.ScanResultPlatePresenceAfter = scanResult;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(context), context, null);
                    }
                }
            }
        }

        /// <summary>
        /// Publishes a SensorReadErrorRequest carrying this drawer's ID and the slot index, and
        /// returns the bool answer of the request as the plate presence.
        /// </summary>
        public bool ForcePlateSlotRecognitionWithBarcodeScanner(int slotIndex, string reason)
        {
            _logger.LogInfo("Reason: " + reason + ".");
            return _messageBus.PublishRequest<SensorReadErrorRequest, bool>
            (
                new SensorReadErrorRequest
                {
                    DrawerId = ID,
                    DrawerSlot = slotIndex
                }
            );
        }

        /// <summary>
        /// Allowed only from IdleEjected or Idle. The arm is deactivated first so the "after"
        /// reading is taken with the drawer back in. Both the read and the reconciliation skip
        /// scanning, so failed reads resolve to false and mark slots empty. Any failure becomes
        /// DrawerMovingError.
        /// </summary>
        public void Retract()
        {
            StateTransition
                .Prerequisite
                .Any(DrawerModuleState.IdleEjected, DrawerModuleState.Idle)
                .Begin(DrawerModuleState.Moving)
                .End(DrawerModuleState.IdleRetracted)
                .Execute
                (
                    () =>
                    {
                        try
                        {
                            DrawerArm.Deactivate();
                            ReadCurrentToFSensorsValues(DrawerSensorContext.ScannedAfterSequence, skipScanOnError: true);
                            PerformPlateRecognitionInSlots(true);
                        }
                        catch (Exception e)
                        {
                            throw new ServiceResponseException
                            (
                                $"Error occurred when retracting drawer{ID} module",
                                ServiceResponseCode.DrawerMovingError,
                                e
                            );
                        }
                    }
                );
        }

        /// <summary>
        /// The event's colour is looked up and passed as its R, G, B bytes to the private overload,
        /// which picks the slot by list position.
        /// </summary>
        public void SetHmiLed(int slot, HmiLedEvent ledEvent)
        {
            LedColor ledColor = _hmiLedEventMap[ledEvent];
            SetHmiLed(slot, ledColor.R, ledColor.G, ledColor.B);
        }

        /// <summary>
        /// Copies every slot's flag into the shared status by SlotIndex, then saves it under a key
        /// chosen by ID: 0 uses DrawerSlotsStatus1 and any other ID uses DrawerSlotsStatus2.
        /// </summary>
        public void UpdateDrawerPlatesStatusFile()
        {
            foreach (IDrawerSlot slot in Slots)
            {
                _drawerSlotsStatuses.SlotsStatus[slot.SlotIndex] = slot.IsPlatePresentInSlot;
            }

            _configFileSaver.Save(_drawerSlotsStatuses, ID == 0 ? ConfigCacheKey.DrawerSlotsStatus1 : ConfigCacheKey.DrawerSlotsStatus2);
        }

        /// <summary>
        /// Succeeds only in IdleRetracted; Idle and IdleEjected refuse. Booking again while idle
        /// returns true again, and the module state itself is not changed.
        /// </summary>
        public bool BookExternally()
        {
            if (!IsIdle())
            {
                return false;
            }

            IsExternallyBooked = true;
            return true;
        }

        /// <summary>
        /// Resetting the notified flag to false lets SetAsNotifiedAfterBookRelease record one later
        /// notification.
        /// </summary>
        public void ReleaseExternalBooking()
        {
            IsExternallyBooked = false;
            HasBeenNotifiedAfterBookRelease = false;
        }

        /// <summary>
        /// Ignored while a booking is held, so a notification sent during a booking does not count
        /// as the post-release one.
        /// </summary>
        public void SetAsNotifiedAfterBookRelease()
        {
            if (!IsExternallyBooked)
            {
                HasBeenNotifiedAfterBookRelease = true;
            }
        }

        /// <summary>
        /// Only slots whose Status is not OK are reset. A slot with OK status but a temporary error
        /// or the excluded flag set is left as it is.
        /// </summary>
        public void ClearErrorsForAllSlots()
        {
            foreach (var slot in Slots.Where(s => s.Status != ServiceResponseCode.OK))
            {
                slot.SetStatus(ServiceResponseCode.OK);
                slot.SetTemporaryError(ServiceResponseCode.OK);
                slot.SetExcluded(false);
            }
        }

        /// <summary>
        /// Invalid indices, negative or not below Count, give false instead of throwing.
        /// </summary>
        public bool IsPlateInSlot(int slot)
        {
            try
            {
                return Slots[slot].IsPlatePresentInSlot;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when the arm is not homed, or is
        /// moving, or neither limit switch is active. Example: homed, stopped,
        /// LOWER_LIMIT_SWITCH_ACTIVATED gives false. ID 0 selects DrawerUnit1 and any other ID
        /// selects DrawerUnit2. First throws InvalidOperationException if no motor has that
        /// identifier.
        /// </summary>
        public bool IsDrawerForcedOut()
        {
            var homed = DrawerArm.IsHomed();
            var moving = DrawerArm.IsMoving();
            var drawerIdentifier = ID == 0 ? DeviceType.DrawerUnit1.ToString() : DeviceType.DrawerUnit2.ToString();

            var diagInfo = DrawerArm.GetDiagnosticInfo();
            var drawerMotor = diagInfo.MotorDiagnostics.First(m => m.Identifier == drawerIdentifier);

            return !homed || moving || !drawerMotor.MotorStatus.Contains("LOWER_LIMIT_SWITCH_ACTIVATED") &&
                   !drawerMotor.MotorStatus.Contains("UPPER_LIMIT_SWITCH_ACTIVATED");
        }

        /// <summary>
        /// Eject requests are ignored. Each retract request less than 200 ms after the previous one
        /// raises the counter, and a longer gap resets it to 0. Seven requests each under 200 ms
        /// apart give counters 0 to 6, so the seventh faults the module with
        /// DrawerExcessiveStateRequest and is dropped.
        /// </summary>
        private void DrawerArmOnChangeStateRequested(bool isRequestToEject)
        {
            if (isRequestToEject)
            {
                return;
            }

            lock (_syncRoot)
            {
                var now = DateTime.UtcNow;
                if ((now - _lastRequestEvent).TotalMilliseconds < 200.0)
                {
                    _spamRequestCounter += 1;
                }
                else
                {
                    _spamRequestCounter = 0;
                }

                // Updated even for blocked requests, so continued rapid requests keep faulting
                // instead of resetting.
                _lastRequestEvent = now;

                if (_spamRequestCounter > 5)
                {
                    _logger.LogWarn($"Module {Name}, excessive request detected, blocking the request..");
                    SetFault(ServiceResponseCode.DrawerExcessiveStateRequest);
                    return;
                }
            }

            // Only IdleEjected moves to Idle; in any other state the state is left alone, but
            // DrawerPushed is still raised.
            if (CurrentState == DrawerModuleState.IdleEjected)
            {
                ChangeState(DrawerModuleState.Idle);
            }

            DrawerPushed?.Invoke(this, new DrawerPushedEventArgs(this));
        }

        /// <summary>
        /// The arm's sender is dropped and the module is sent instead, so subscribers see the
        /// drawer, not the arm.
        /// </summary>
        private void DrawerArmOnToggleStateRequested(object sender)
        {
            DrawerButtonPressed?.Invoke(this, new DrawerButtonPressedEventArgs(this));
        }

        /// <summary>
        /// errorCode stays OK and the detection value is returned unless a ServiceResponseException
        /// occurs. In that case the exception's code is returned and detection remains null.
        /// </summary>
        private bool? GetDetectionSensorValue(DrawerSlotSensor sensor, int slotIndex, out ServiceResponseCode errorCode)
        {
            errorCode = ServiceResponseCode.OK;
            bool? detection = null;
            try
            {
                detection = sensor.IsDetected();
            }
            catch (ServiceResponseException e)
            {
                errorCode = e.ResponseCode;
                _logger.LogException($"Error occurred while getting sensor value at slot {slotIndex}.", e);
            }

            return detection;
        }

        /// <summary>
        /// Re-raised with the module as sender so listeners subscribe once per drawer, not per
        /// slot.
        /// </summary>
        private void OnDrawerSlotStatusChanged(object sender, DrawerSlotStatusChanged e)
        {
            DrawerSlotStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Logged before forwarding so every presence change is recorded even with no subscribers.
        /// </summary>
        private void OnSlotPlateDetectionChanged(object sender, DrawerPlateDetectionChangedEventArgs e)
        {
            _logger.LogInfo($"Module, {Name}, {e}");
            DrawerSlotPlateDetectionChanged?.Invoke(this, e);
        }

        private void SetHmiLed(int slotIndex, byte red, byte green, byte blue)
        {
            // The slot is picked by list position, not SlotIndex.
            DrawerLEDIndicator hmiLed = Slots[slotIndex].HmiLed;
            hmiLed.SetColor(red, green, blue);
        }

        /// <summary>
        /// Must be paired with UnsubscribeEvents; Initialize's prerequisite keeps this from running
        /// twice.
        /// </summary>
        private void SubscribeEvents()
        {
            DrawerArm.ToggleStateRequested += DrawerArmOnToggleStateRequested;
            DrawerArm.ChangeStateRequested += DrawerArmOnChangeStateRequested;
            foreach (IDrawerSlot slot in Slots)
            {
                slot.PlatePresenceChanged += OnSlotPlateDetectionChanged;
                slot.DrawerSlotStatusChanged += OnDrawerSlotStatusChanged;
            }
        }

        private void UnsubscribeEvents()
        {
            DrawerArm.ToggleStateRequested -= DrawerArmOnToggleStateRequested;
            DrawerArm.ChangeStateRequested -= DrawerArmOnChangeStateRequested;
            foreach (IDrawerSlot slot in Slots)
            {
                slot.PlatePresenceChanged -= OnSlotPlateDetectionChanged;
                slot.DrawerSlotStatusChanged -= OnDrawerSlotStatusChanged;
            }
        }

        /// <summary>
        /// Resets each slot's before/after error flags and scan results at the end of a recognition
        /// pass.
        /// </summary>
        private void ClearSensorContextState()
        {
            foreach (var slot in Slots)
            {
                slot.ClearSensorState();
            }
        }

        /// <summary>
        /// Same post-move sequence as Retract: home, read the "after" values without scanning, then
        /// reconcile. Any failure becomes DrawerHomingError.
        /// </summary>
        private void HomeDrawerArm()
        {
            try
            {
                DrawerArm.Home();
                ReadCurrentToFSensorsValues(DrawerSensorContext.ScannedAfterSequence, skipScanOnError: true);
                PerformPlateRecognitionInSlots(true);
            }
            catch (Exception e)
            {
                throw new ServiceResponseException($"Error occurred when homing drawer{ID} module", ServiceResponseCode.DrawerHomingError, e);
            }
        }

        /// <summary>
        /// Handlers are detached first, so events the arm raises while shutting down are not
        /// forwarded; then the arm and each slot LED are shut down.
        /// </summary>
        private void ShutdownDevices()
        {
            UnsubscribeEvents();
            DrawerArm.Shutdown();
            foreach (IDrawerSlot slot in Slots)
            {
                slot.HmiLed.Shutdown();
            }
        }

        /// <summary>
        /// Only IdleRetracted counts as idle here, which is what BookExternally checks.
        /// </summary>
        private bool IsIdle()
        {
            return CurrentState == DrawerModuleState.IdleRetracted;
        }
    }
}
