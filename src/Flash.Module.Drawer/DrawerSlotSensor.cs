/*
 * Detection sensor tagged with its slot index. The four-argument constructor also stores a ToF
 * threshold, which otherwise stays 0. DrawerSlot checks Slot against its own index.
 */
using Flash.Driver.Sensor;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Module.Drawer;

public class DrawerSlotSensor : DetectionSensor
{
    public DrawerSlotSensor(ISensorValueType<bool> sensor, int slot, ICSWLogger logger)
        : base(sensor, logger)
    {
        Slot = slot;
    }

    public DrawerSlotSensor(ISensorValueType<bool> sensor, int slot, double tofThreshold, ICSWLogger logger)
    : this(sensor, slot, logger)
    {
        ToFThreshold = tofThreshold;
    }

    public double ToFThreshold { get; }
    public int Slot { get; }
}
