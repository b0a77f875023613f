namespace Talbetra.Flash.Driver.ThermoController;

public enum CyclerMaintenanceType
{
    Calibration,
    Adjustment,
    ReadOutAdjustment,
    CartridgeEnabled
}
