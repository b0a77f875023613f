/*
 * Represents one drawer slot built from a plate ToF sensor, a sealing sensor and an HMI LED, all
 * of which must carry the slot's index. Plate presence comes from a two-step cycle.
 * ReadCurrentToFSensorValue stores readings in PlateDistanceMeasurements. PerformPlateInSlotCheck
 * then compares them and, on a change, updates IsPlatePresentInSlot and raises
 * PlatePresenceChanged. Errors from either sensor go to SetStatus, which raises
 * DrawerSlotStatusChanged only when the status actually changes. Exclusion and temporary error
 * values are stored and logged.
 */
using Flash.Module.Drawer.Interfaces;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Talbetra.Flash.Driver.Illuminator;
using Talbetra.Flash.Driver.Sensor;
using System;

namespace Flash.Module.Drawer;

public class DrawerSlot : IDrawerSlot
{
    private readonly ICSWLogger _logger;

    public DrawerSlot(int drawerId, int slotIndex, DrawerSlotSensor plateSensor, DrawerSlotSensor sealingSensor,
        DrawerLEDIndicator hmiLed, ICSWLogger logger)
    {
        // Null parts and index mismatches throw before any field is set, so a constructed slot has
        // three parts whose indices match it.
        if (plateSensor == null)
            throw new ArgumentNullException(nameof(plateSensor));

        if (sealingSensor == null)
            throw new ArgumentNullException(nameof(sealingSensor));

        if (hmiLed == null)
            throw new ArgumentNullException(nameof(hmiLed));

        if (plateSensor.Slot != slotIndex)
            throw new ArgumentException($"Plate sensor index mismatch (actual: {plateSensor.Slot}, expected: {slotIndex})");

        if (sealingSensor.Slot != slotIndex)
            throw new ArgumentException($"Sealing sensor index mismatch (actual: {sealingSensor.Slot}, expected: {slotIndex})");

        if (hmiLed.Slot != slotIndex)
            throw new ArgumentException($"HMI LED index mismatch (actual: {hmiLed.Slot}, expected: {slotIndex})");

        _logger = logger;
        SlotIndex = slotIndex;
        DrawerId = drawerId;
        PlateSensor = plateSensor;
        SealingSensor = sealingSensor;
        HmiLed = hmiLed;

        // Both sensors report errors through the same handler, so Status holds the latest distinct
        // error from either sensor.
        PlateSensor.ErrorOccurred += SensorErrorOccurred;
        SealingSensor.ErrorOccurred += SensorErrorOccurred;
        PlateDistanceMeasurements = new PlateDistanceMeasurements(DrawerId, SlotIndex, _logger);
        SensorState = new SlotSensorState();
    }

    public bool IsPlatePresentInSlot { get; set; } = false;
    public DrawerLEDIndicator HmiLed { get; }
    public DrawerSlotSensor PlateSensor { get; }
    public DrawerSlotSensor SealingSensor { get; }
    public SlotSensorState SensorState { get; private set; }
    public int SlotIndex { get; }
    public int DrawerId { get; }
    public PlateDistanceMeasurements PlateDistanceMeasurements { get; set; }
    public ServiceResponseCode Status { get; private set; }

    public override string ToString() => $"[{SlotIndex}] Has Plate: {IsPlatePresentInSlot}, Status: {Status}";

    public void ClearToFSensorValue()
    {
        PlateDistanceMeasurements.ClearValues();
    }
    /// <summary>
    /// Calculate if plate has changed state
    /// </summary>
    public (bool? Result, bool PlateState) PerformPlateInSlotCheck()
    {
        // plateState starts from the stored presence and is overwritten only when the measurements
        // show a change. Example: stored false, base 100, current 60, threshold 20: 60 <= 80, so
        // the result is (true, true) and the event fires.
        bool plateState = IsPlatePresentInSlot;
        var isPlateChanged = PlateDistanceMeasurements.CalculatePlateChange(PlateSensor.ToFThreshold, ref plateState);
        
        if (isPlateChanged.HasValue)
        {
            if (isPlateChanged.Value == true)
            {
                SealingSensor.IsDetected();
                IsPlatePresentInSlot = plateState;
                var e = new DrawerPlateDetectionChangedEventArgs(SlotIndex, plateState);
                _logger.LogDebug($"{e}");
                PlatePresenceChanged?.Invoke(this, e);
            }
            // A false result means the readings stayed within the threshold, and
            // IsPlatePresentInSlot is left unchanged.
            return (isPlateChanged.Value, plateState);
        }

        // Null when a reading is missing or inconclusive, so no change is recorded and the stored
        // presence is returned.
        return (null, plateState);
    }


    /// <summary>
    /// Scan current ToF value from sensor.
    /// </summary>
    public void ReadCurrentToFSensorValue()
    {
        // The first read after a clear becomes the base; later reads replace only the current
        // value.
        PlateDistanceMeasurements.SetValue(PlateSensor.GetCurrentReadingValue());
    }
    /// <summary>
    /// Set status and notify anything listening if it has changed.
    /// </summary>
    public void SetStatus(ServiceResponseCode status)
    {
        // Setting the same status again raises no event, so listeners see each change once.
        if (Status == status)
            return;

        Status = status;
        DrawerSlotStatusChanged?.Invoke(this, new DrawerSlotStatusChanged(SlotIndex, status));
    }

    public void ClearSensorState()
    {
        // Replaces the object rather than resetting its fields, so holders of the previous state
        // keep its values.
        SensorState = new SlotSensorState();
    }

    public event EventHandler<DrawerPlateDetectionChangedEventArgs> PlatePresenceChanged;

    public event EventHandler<DrawerSlotStatusChanged> DrawerSlotStatusChanged;

    private void SensorErrorOccurred(object sender, ServiceResponseCode e) => SetStatus(e);

    public bool Excluded { get; private set; }

    public ServiceResponseCode TemporaryError { get; private set; }

    /// <summary>
    /// Stores and logs the code; nothing else in this class reads TemporaryError.
    /// </summary>
    public void SetTemporaryError(ServiceResponseCode errorCode)
    {
        _logger.LogWarn($"Setting temporary error for drawer {DrawerId} slot {SlotIndex} to {errorCode}. Handling subsequent error.");
        TemporaryError = errorCode;
    }

    public void SetExcluded(bool excluded)
    {
        var logMessage = excluded ? "Excluding" : "Restoring";
        _logger.LogWarn($"{logMessage} drawer {DrawerId} slot {SlotIndex}.");
        Excluded = excluded;
    }
}
