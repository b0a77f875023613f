/*
 * Names the cycler maintenance processes that can be started or aborted.
 */
namespace Talbetra.Flash.Driver.ThermoController;

public enum CyclerMaintenanceType
{
    Calibration,
    Adjustment,
    ReadOutAdjustment,
    CartridgeEnabled,
    Cal,
    Adjst,
    Universal
}
