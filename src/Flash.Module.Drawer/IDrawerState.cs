using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.Module.Common;
using Flash.Common.ServiceResponse;
using System;
using System.Collections.Generic;

namespace Flash.Module.Drawer;

/// <summary>
/// Subset of drawer behaviour for code that needs only slot status, plate detection events and LED
/// control.
/// </summary>
public interface IDrawerState : IModule<DrawerModuleState>
{
    /// <summary>
    /// An event which raise when drawer slot is detect an event from plate detection sensor.
    ///     For now, the threshold is fixed to be "absolute value of elapsed time before and after
    ///     difference less than or equal to threshold"
    /// </summary>
    event EventHandler<DrawerPlateDetectionChangedEventArgs> DrawerSlotPlateDetectionChanged;

    IEnumerable<ServiceResponseCode> SlotsErrorCode { get; }

    int SlotCount { get; }

    ServiceResponseCode GetSlotStatus(int slot);

    void SetHmiLed(int slot, HmiLedEvent ledEvent);
}
