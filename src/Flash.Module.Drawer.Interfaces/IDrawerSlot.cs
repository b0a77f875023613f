/*
 * Contract for one drawer slot, covering its plate and sealing sensors, HMI LED, index and status,
 * plus a ToF reading cycle that feeds PerformPlateInSlotCheck. It also exposes events for plate
 * presence and status changes.
 */
using Flash.DataModel.Modules;
using Flash.Common.ServiceResponse;
using System;

namespace Flash.Module.Drawer.Interfaces
{
    public interface IDrawerSlot : IExcludableModule
    {
        event EventHandler<DrawerPlateDetectionChangedEventArgs> PlatePresenceChanged;

        event EventHandler<DrawerSlotStatusChanged> DrawerSlotStatusChanged;

        bool IsPlatePresentInSlot { get; set; }

        PlateDistanceMeasurements PlateDistanceMeasurements { get; }

        DrawerLEDIndicator HmiLed { get; }

        DrawerSlotSensor PlateSensor { get; }

        DrawerSlotSensor SealingSensor { get; }

        SlotSensorState SensorState { get; }

        void ClearSensorState();

        int SlotIndex { get; }

        ServiceResponseCode Status { get; }
        void ClearToFSensorValue();

        (bool? Result, bool PlateState) PerformPlateInSlotCheck();

        /// <summary>
        /// Each call stores one reading; in DrawerSlot the first reading after a clear becomes the
        /// base and later ones the comparison value.
        /// </summary>
        void ReadCurrentToFSensorValue();

        void SetStatus(ServiceResponseCode status);
    }
}
