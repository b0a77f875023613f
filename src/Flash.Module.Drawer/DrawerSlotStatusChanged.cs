/*
 * Event data pairing a slot index with its new service response code, raised by
 * DrawerSlot.SetStatus.
 */
using Flash.Common.ServiceResponse;
using System;

namespace Flash.Module.Drawer;

public class DrawerSlotStatusChanged : EventArgs
{
    public DrawerSlotStatusChanged(int index, ServiceResponseCode status)
    {
        SlotIndex = index;
        Status = status;
    }

    public int SlotIndex { get; }
    public ServiceResponseCode Status { get; }
}
