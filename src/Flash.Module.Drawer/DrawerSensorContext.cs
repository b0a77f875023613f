/*
 * Tells whether a sensor scan happens before or after a sequence.
 */
namespace Flash.Module.Drawer;

public enum DrawerSensorContext
{
    ScannedBeforeSequence,
    ScannedAfterSequence,
}
